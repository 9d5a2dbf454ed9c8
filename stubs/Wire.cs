// Part of the stand-ins (see README): the wire between the System.Management.Automation stand-in
// under Mono and the PowerShell 7 engine program. A message is one tag character and a list of
// strings, null allowed. Both sides compile this file.
namespace PWSHHelpCtrl.Stubs
{
    using System.IO;

    static class Wire
    {
        public static void Send(BinaryWriter writer, char tag, params string[] parts)
        {
            lock (writer)
            {
                writer.Write(tag);
                writer.Write(parts.Length);
                foreach (string part in parts)
                {
                    writer.Write(part != null);
                    writer.Write(part ?? "");
                }
                writer.Flush();
            }
        }

        public static string[] Receive(BinaryReader reader, out char tag)
        {
            tag = reader.ReadChar();
            string[] parts = new string[reader.ReadInt32()];
            for (int i = 0; i < parts.Length; i++)
            {
                bool present = reader.ReadBoolean();
                string part = reader.ReadString();
                parts[i] = present ? part : null;
            }
            return parts;
        }
    }
}

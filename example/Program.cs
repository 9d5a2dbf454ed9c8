using System;
using System.IO;
using PWSHHelpCtrl;

namespace PWSHHelpCtrlExample
{
    // plays the editor's part: creates the control, runs one .ps1 file through it and closes it;
    // what the script writes comes out as the window's messages
    class Program
    {
        const uint HostWindow = 1;

        static void Main(string[] args)
        {
            IPWSHHelp Help = new CPWSHHelp();
            Help.Init(HostWindow);
            Help.RunScript(File.ReadAllText(args[0]), string.Join(" ", args, 1, args.Length - 1));
            Help.Close();
        }
    }
}

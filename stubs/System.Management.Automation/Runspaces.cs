// Stand-in for System.Management.Automation.Runspaces under Mono (see README): each Runspace is one
// PowerShell 7 engine process (stubs/PWSHEngine), found through the install's ApplicationBase. A
// pipeline goes to it as the control built it; while it runs, every host call the engine makes is
// made here on the control's own PSHost and its answer, or its exception, goes back.
namespace System.Management.Automation.Runspaces
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Management.Automation.Host;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Threading;
    using Microsoft.Win32;
    using PWSHHelpCtrl.Stubs;

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            // The runspace gets no PSHost here, unlike the library, which supplies a default host;
            // Open then starts the engine without its host argument.
            return new Runspace(null);
        }

        public static Runspace CreateRunspace(PSHost host)
        {
            return new Runspace(host);
        }
    }

    public class Runspace : IDisposable
    {
        private PSHost m_Host;
        private Process m_Engine;
        private BinaryWriter m_Input;
        private BinaryReader m_Output;

        internal Runspace(PSHost host)
        {
            m_Host = host;
        }

        public SessionStateProxy SessionStateProxy
        {
            get
            {
                return new SessionStateProxy(this);
            }
        }

        public void Open()
        {
            string Home = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine", "ApplicationBase", "");
            string Engine = Path.Combine(Home ?? "", "PWSHEngine.dll");
            if (!File.Exists(Engine))
            {
                throw new FileNotFoundException("PowerShell is not installed", Engine);
            }
            ProcessStartInfo Info = new ProcessStartInfo("dotnet", "\"" + Engine + "\"" + (m_Host == null ? "" : " host"));
            Info.UseShellExecute = false;
            Info.RedirectStandardInput = true;
            Info.RedirectStandardOutput = true;
            m_Engine = Process.Start(Info);
            m_Input = new BinaryWriter(m_Engine.StandardInput.BaseStream);
            m_Output = new BinaryReader(m_Engine.StandardOutput.BaseStream);
        }

        // the engine ends when its input does
        public void Close()
        {
            m_Input.Close();
            m_Engine.WaitForExit();
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public Pipeline CreatePipeline(string command)
        {
            Pipeline Pipe = new Pipeline(this);
            Pipe.Commands.AddScript(command);
            return Pipe;
        }

        internal void Send(char tag, params string[] parts)
        {
            Wire.Send(m_Input, tag, parts);
        }

        // sends a request and serves the engine's host calls until its answer comes
        internal string[] Request(char tag, params string[] parts)
        {
            Send(tag, parts);
            while (true)
            {
                char Kind;
                string[] Message = Wire.Receive(m_Output, out Kind);
                if (Kind == 'R')
                {
                    return Message;
                }
                if (Kind == 'X')
                {
                    throw new RuntimeException(Message[0], int.Parse(Message[1]));
                }
                string[] Answer;
                try
                {
                    Answer = CallHost(Message);
                }
                catch (Exception e)
                {
                    Send('E', e.Message);
                    continue;
                }
                Send('A', Answer);
            }
        }

        private string[] CallHost(string[] c)
        {
            PSHostUserInterface UI = m_Host.UI;
            switch (c[0])
            {
                case "Write":
                    if (c.Length == 2)
                        UI.Write(c[1]);
                    else
                        UI.Write((ConsoleColor)int.Parse(c[1]), (ConsoleColor)int.Parse(c[2]), c[3]);
                    break;
                case "WriteLine":
                    if (c.Length == 1)
                        UI.WriteLine();
                    else if (c.Length == 2)
                        UI.WriteLine(c[1]);
                    else
                        UI.WriteLine((ConsoleColor)int.Parse(c[1]), (ConsoleColor)int.Parse(c[2]), c[3]);
                    break;
                case "WriteErrorLine":
                    UI.WriteErrorLine(c[1]);
                    break;
                case "WriteDebugLine":
                    UI.WriteDebugLine(c[1]);
                    break;
                case "WriteVerboseLine":
                    UI.WriteVerboseLine(c[1]);
                    break;
                case "WriteWarningLine":
                    UI.WriteWarningLine(c[1]);
                    break;
                case "WriteProgress":
                    ProgressRecord Record = new ProgressRecord();
                    Record.Activity = c[2];
                    Record.StatusDescription = c[3];
                    Record.CurrentOperation = c[4];
                    Record.PercentComplete = int.Parse(c[5]);
                    Record.SecondsRemaining = int.Parse(c[6]);
                    Record.RecordType = (ProgressRecordType)int.Parse(c[7]);
                    UI.WriteProgress(long.Parse(c[1]), Record);
                    break;
                case "Prompt":
                    Collection<FieldDescription> Fields = new Collection<FieldDescription>();
                    for (int i = 3; i < c.Length; i += 2)
                    {
                        Fields.Add(new FieldDescription(c[i], c[i + 1]));
                    }
                    List<string> Values = new List<string>();
                    foreach (KeyValuePair<string, PSObject> Field in UI.Prompt(c[1], c[2], Fields))
                    {
                        Values.Add(Field.Key);
                        Values.Add(Convert.ToString(Field.Value));
                    }
                    return Values.ToArray();
                case "PromptForChoice":
                    Collection<ChoiceDescription> Choices = new Collection<ChoiceDescription>();
                    for (int i = 4; i < c.Length; i++)
                    {
                        Choices.Add(new ChoiceDescription(c[i]));
                    }
                    return new string[] { UI.PromptForChoice(c[1], c[2], Choices, int.Parse(c[3])).ToString() };
                case "PromptForCredential":
                    PSCredential Credential = c.Length == 5 ? UI.PromptForCredential(c[1], c[2], c[3], c[4]) :
                        UI.PromptForCredential(c[1], c[2], c[3], c[4], (PSCredentialTypes)int.Parse(c[5]), (PSCredentialUIOptions)int.Parse(c[6]));
                    return new string[] { Credential.m_UserName, PlainText(Credential.m_Password) };
                case "ReadLine":
                    return new string[] { UI.ReadLine() };
                case "ReadLineAsSecureString":
                    return new string[] { PlainText(UI.ReadLineAsSecureString()) };
                case "BufferSize":
                    if (c.Length == 1)
                    {
                        Size Buffer = UI.RawUI.BufferSize;
                        return new string[] { Buffer.Width.ToString(), Buffer.Height.ToString() };
                    }
                    Size NewBuffer = new Size();
                    NewBuffer.Width = int.Parse(c[1]);
                    NewBuffer.Height = int.Parse(c[2]);
                    UI.RawUI.BufferSize = NewBuffer;
                    break;
            }
            return new string[0];
        }

        private static string PlainText(SecureString secure)
        {
            IntPtr Text = Marshal.SecureStringToBSTR(secure);
            try
            {
                return Marshal.PtrToStringBSTR(Text);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(Text);
            }
        }
    }

    public class SessionStateProxy
    {
        private Runspace m_Runspace;

        internal SessionStateProxy(Runspace runspace)
        {
            m_Runspace = runspace;
        }

        // the engine's EngineIntrinsics stand here for themselves, any other value as its text
        public object GetVariable(string name)
        {
            string[] Value = m_Runspace.Request('V', name);
            if (Value[0] == "EngineIntrinsics")
            {
                return new EngineIntrinsics(m_Runspace);
            }
            return Value[1];
        }
    }

    public enum PipelineState
    {
        NotStarted = 0,
        Running = 1,
        Stopping = 2,
        Stopped = 3,
        Completed = 4,
        /// <summary>
        /// The library's enum also has a Disconnected state, which this stub lacks.
        /// </summary>
        Failed = 5
    }

    public enum PipelineResultTypes
    {
        /// <summary>
        /// Only three values here, while the library's enum also has Warning, Verbose, Debug,
        /// Information, All and Null.
        /// </summary>
        None = 0,
        Output = 1,
        Error = 2
    }

    public class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state)
        {
            State = state;
        }

        public PipelineState State { get; private set; }
    }

    public class Pipeline : IDisposable
    {
        private Runspace m_Runspace;
        private PipelineState m_State = PipelineState.NotStarted;
        private ManualResetEvent m_Done = new ManualResetEvent(false);

        internal Pipeline(Runspace runspace)
        {
            m_Runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; private set; }

        public PipelineStateInfo PipelineStateInfo
        {
            get
            {
                return new PipelineStateInfo(m_State);
            }
        }

        /// <summary>
        /// The library throws InvalidPipelineStateException when a pipeline is invoked a second
        /// time, but this stub has no such check and sends the commands again.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            List<string> Parts = new List<string>();
            foreach (Command Cmd in Commands)
            {
                Parts.AddRange(new string[] { Cmd.m_IsScript ? "S" : "C", Cmd.m_Text, Cmd.m_UseLocalScope,
                    ((int)Cmd.m_MergeFrom).ToString(), ((int)Cmd.m_MergeTo).ToString(), Cmd.Parameters.Count.ToString() });
                Parts.AddRange(Cmd.Parameters);
            }
            m_State = PipelineState.Running;
            try
            {
                Collection<PSObject> Results = new Collection<PSObject>();
                foreach (string Result in m_Runspace.Request('I', Parts.ToArray()))
                {
                    // Each result arrives as text, so the PSObject here wraps a string, unlike the
                    // library, where it wraps the object the pipeline produced.
                    Results.Add(Result == null ? null : new PSObject(Result));
                }
                m_State = PipelineState.Completed;
                return Results;
            }
            catch (Exception)
            {
                m_State = m_State == PipelineState.Stopping ? PipelineState.Stopped : PipelineState.Failed;
                throw;
            }
            finally
            {
                m_Done.Set();
            }
        }

        // may come from another thread; returns when the pipeline has ended
        public void Stop()
        {
            if (m_State != PipelineState.Running)
                return;
            m_State = PipelineState.Stopping;
            m_Runspace.Send('S');
            m_Done.WaitOne();
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's Dispose releases the pipeline.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Command
    {
        internal string m_Text;
        internal bool m_IsScript;
        internal string m_UseLocalScope;
        internal PipelineResultTypes m_MergeFrom;
        internal PipelineResultTypes m_MergeTo;

        /// <summary>
        /// Internal here, while the library's Command has public constructors that take a command
        /// text and, optionally, a script flag and a local-scope flag.
        /// </summary>
        internal Command(string text, bool isScript, string useLocalScope)
        {
            m_Text = text;
            m_IsScript = isScript;
            m_UseLocalScope = useLocalScope;
            Parameters = new CommandParameterCollection();
        }

        public CommandParameterCollection Parameters { get; private set; }

        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult)
        {
            m_MergeFrom = myResult;
            m_MergeTo = toResult;
        }
    }

    // parameter names, added without a value
    public class CommandParameterCollection : Collection<string>
    {
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string command)
        {
            Add(new Command(command, false, ""));
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true, ""));
        }

        public void AddScript(string scriptContents, bool useLocalScope)
        {
            Add(new Command(scriptContents, true, useLocalScope.ToString()));
        }
    }
}

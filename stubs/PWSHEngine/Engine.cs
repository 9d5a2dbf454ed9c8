// Stand-in for Windows PowerShell 5.1 (see README): a PowerShell 7 engine that runs one runspace for
// the System.Management.Automation stand-in under Mono. Requests come on standard input; answers and
// host calls go out on the standard output the program had at its start, while what scripts and
// native commands write to the process's own output goes to standard error.
namespace PWSHHelpCtrl.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Management.Automation.Runspaces;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;

    static class Engine
    {
        private static BinaryWriter s_Output;
        private static BlockingCollection<(char, string[])> s_Answers = new BlockingCollection<(char, string[])>();
        private static Runspace s_Runspace;
        private static Pipeline s_Pipeline;

        [DllImport("libc")]
        private static extern int dup(int fd);
        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        static void Main(string[] args)
        {
            int Protocol = dup(1);
            dup2(2, 1);
            s_Output = new BinaryWriter(new FileStream(new SafeFileHandle(Protocol, true), FileAccess.Write));
            BinaryReader Input = new BinaryReader(Console.OpenStandardInput());
            InitialSessionState State = WindowsParts.AddTo(InitialSessionState.CreateDefault());
            s_Runspace = args.Length > 0 ? RunspaceFactory.CreateRunspace(new ProxyHost(), State) : RunspaceFactory.CreateRunspace(State);
            s_Runspace.Open();
            try
            {
                while (true)
                {
                    string[] Message = Wire.Receive(Input, out char Tag);
                    switch (Tag)
                    {
                        case 'I':
                            Pipeline Pipe = s_Pipeline = Build(Message);
                            new Thread(() => Reply(() => Pipe.Invoke().Select(o => o?.ToString()).ToArray())).Start();
                            break;
                        case 'S':
                            s_Pipeline.StopAsync();
                            break;
                        case 'A':
                        case 'E':
                            s_Answers.Add((Tag, Message));
                            break;
                        case 'P':
                            // Windows PowerShell's NewScriptBlock gives back the parsed block.
                            // Here the engine parses and drops it and replies with nothing, so
                            // only a parse error reaches the control.
                            Reply(() => { Intrinsics().InvokeCommand.NewScriptBlock(Message[0]); return new string[0]; });
                            break;
                        case 'V':
                            Reply(() =>
                            {
                                object Value = s_Runspace.SessionStateProxy.GetVariable(Message[0]);
                                return new string[] { Value is EngineIntrinsics ? "EngineIntrinsics" : "", Value?.ToString() };
                            });
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            Environment.Exit(0);
        }

        private static EngineIntrinsics Intrinsics()
        {
            return (EngineIntrinsics)s_Runspace.SessionStateProxy.GetVariable("ExecutionContext");
        }

        // the pipeline as the control built it: per command its kind, text, useLocalScope,
        // MergeMyResults and parameter names
        private static Pipeline Build(string[] m)
        {
            Pipeline Pipe = s_Runspace.CreatePipeline();
            for (int i = 0; i < m.Length; i += 6 + int.Parse(m[i + 5]))
            {
                Command Cmd = m[i] == "C" ? new Command(m[i + 1]) :
                    m[i + 2] == "" ? new Command(m[i + 1], true) : new Command(m[i + 1], true, bool.Parse(m[i + 2]));
                if (m[i + 3] != "0")
                {
                    Cmd.MergeMyResults((PipelineResultTypes)int.Parse(m[i + 3]), (PipelineResultTypes)int.Parse(m[i + 4]));
                }
                for (int n = 0; n < int.Parse(m[i + 5]); n++)
                {
                    Cmd.Parameters.Add(m[i + 6 + n]);
                }
                Pipe.Commands.Add(Cmd);
            }
            return Pipe;
        }

        // the answer, or the engine's error with the script line it names
        private static void Reply(Func<string[]> work)
        {
            try
            {
                Wire.Send(s_Output, 'R', work());
            }
            catch (Exception e)
            {
                int Line = (e as IContainsErrorRecord)?.ErrorRecord?.InvocationInfo?.ScriptLineNumber ?? 0;
                Wire.Send(s_Output, 'X', e.Message, Line.ToString());
            }
        }

        internal static string[] CallHost(params string[] call)
        {
            Wire.Send(s_Output, 'H', call);
            (char Tag, string[] Answer) = s_Answers.Take();
            if (Tag == 'E')
            {
                throw new HostException(Answer[0]);
            }
            return Answer;
        }
    }
}

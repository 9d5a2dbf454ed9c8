using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PWSHHelpCtrl.Tests
{
    // the editor's part in a test: the control on a window whose messages the window stand-in
    // writes to a file
    public class Editor : IDisposable
    {
        /// <summary>
        /// This is the window handle passed to Init. Messages() keeps only log lines for this
        /// handle.
        /// </summary>
        public const uint Window = 7;
        public IPWSHHelp Help = new CPWSHHelp();
        private string m_Log = Path.GetTempFileName();

        public Editor(Action<IPWSHHelp> beforeInit = null)
        {
            // The variable must be set before Init. It is process-wide, so the latest Editor's log
            // receives the messages, and the tests run one at a time.
            Environment.SetEnvironmentVariable("PWSHHELP_WINDOW_LOG", m_Log);
            if (beforeInit != null)
            {
                beforeInit(Help);
            }
            Help.Init(Window);
        }

        // each message to the window: number, wParam and text
        public List<string[]> Messages()
        {
            // Each line is split into at most four parts so the text keeps its spaces. The handle
            // is dropped, leaving number, wParam and text.
            return File.ReadAllLines(m_Log).Select(l => l.Split(new[] { ' ' }, 4))
                .Where(m => m[0] == Window.ToString()).Select(m => m.Skip(1).ToArray()).ToList();
        }

        // the lines written to the window
        public string Output()
        {
            return string.Join("\n", Messages().Where(m => m[0] == "2032").Select(m => m[2]));
        }

        public string Run(string script, string arguments = "")
        {
            Help.RunScript(script, arguments);
            return Output();
        }

        // a module on PSModulePath, with a function and an about_ topic
        public static string TestModule()
        {
            string Modules = Path.Combine(Path.GetTempPath(), "pwshhelp-modules");
            Directory.CreateDirectory(Path.Combine(Modules, "TestMod", "en-US"));
            File.WriteAllText(Path.Combine(Modules, "TestMod", "TestMod.psm1"), "function Get-TestThing { param($Name) \"thing $Name\" }");
            File.WriteAllText(Path.Combine(Modules, "TestMod", "en-US", "about_TestMod.help.txt"), "TOPIC\n    about_TestMod\n\nSHORT DESCRIPTION\n    Things for tests.\n");
            Environment.SetEnvironmentVariable("PSModulePath", Modules);
            return "TestMod";
        }

        // the processes this process started: the engines
        public static int[] Engines()
        {
            string Me = Process.GetCurrentProcess().Id.ToString();
            // Only direct children count, matched on the PPid line of /proc/<pid>/status.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Where(Pid =>
            {
                try
                {
                    return File.ReadAllLines("/proc/" + Pid + "/status").Contains("PPid:\t" + Me);
                }
                catch (IOException)
                {
                    // A process can end between the directory listing and the read.
                    return false;
                }
            }).Select(int.Parse).ToArray();
        }

        public void Dispose()
        {
            Help.Close();
            File.Delete(m_Log);
        }

        // answers the next dialogs of type T that show, one fill each, as a user does: fills each in
        // and presses OK
        public static void Answer<T>(params Action<T>[] fills) where T : Form
        {
            Thread User = new Thread(() =>
            {
                foreach (Action<T> Fill in fills)
                {
                    T Dialog = null;
                    while (Dialog == null)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            // OpenForms can change while this thread enumerates it. The
                            // InvalidOperationException that results is ignored and the next poll
                            // tries again.
                            Dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                    // The fill and the click run on the dialog's own thread. AcceptButton must be
                    // a Button.
                    Dialog.Invoke((MethodInvoker)delegate
                    {
                        Fill(Dialog);
                        ((Button)Dialog.AcceptButton).PerformClick();
                    });
                    // Waits until the dialog hides so the next fill does not find the same one.
                    while (Dialog.Visible)
                    {
                        Thread.Sleep(50);
                    }
                }
            });
            // A background thread cannot keep the test process alive if a dialog never shows.
            User.IsBackground = true;
            User.Start();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    // the debugger, driven as the editor does: DebugScript runs on a thread of its own with the
    // editor's output code, the editor steps it from its thread
    public class DebuggerTests
    {
        /// <summary>
        /// These are the editor's output functions. Outvar lists only x and y from the caller's
        /// scope (Scope 1), so GetVariables never holds other variables.
        /// </summary>
        private const string OutputCode =
            "function global:psdbg-Line($n) { $host.UI.Write('White', 'Black', \"@@#@@$n\") }\n" +
            "function global:psdbg-Enter($name) { $host.UI.Write('White', 'Black', \"@@#++$name\") }\n" +
            "function global:psdbg-Leave { $host.UI.Write('White', 'Black', '@@#--') }\n" +
            "function global:psdbg-Outvar { $host.UI.Write('White', 'Black', '@@#((')\n" +
            "    Get-Variable -Scope 1 | Where-Object Name -in 'x', 'y' | ForEach-Object { $host.UI.Write('White', 'Black', \"Var=$($_.Name)=$($_.Value)\") }\n" +
            "    $host.UI.Write('White', 'Black', '@@#))') }\n";

        // each line run after a variable listing and its line marker
        private const string Script =
            "psdbg-Outvar; psdbg-Line 1; $x = 1\n" +
            "psdbg-Outvar; psdbg-Line 2; $y = $x + 1\n" +
            "psdbg-Outvar; psdbg-Line 3; \"sum $($x + $y)\"\n" +
            "psdbg-Outvar; psdbg-Line 4; 'four'\n" +
            "psdbg-Outvar; psdbg-Line 5; 'five'\n";

        private const string FunctionScript =
            "function Add-One($n) {\n" +
            "psdbg-Enter 'Add-One'; psdbg-Line 2; $r = $n + 1\n" +
            "psdbg-Line 3; $r; psdbg-Leave\n" +
            "}\n" +
            "psdbg-Line 5; $x = Add-One 1\n" +
            "psdbg-Line 6; \"x=$x\"\n";

        /// <summary>
        /// These are the DebuggerState values the tests wait for.
        /// </summary>
        private const int Stopped = 0, Break = 5;

        private class Session : Editor
        {
            private Thread m_Debugging;

            public Session(Action<IPWSHHelp> beforeInit = null) : base(beforeInit)
            {
            }

            public void Start(string script, string arguments = "")
            {
                // End expects this value back as the wParam of the final 2004 message.
                Help.DebugView = 77;
                Help.InitDebugger();
                // DebugScript returns only when the run ends. It therefore runs on its own thread
                // while the test thread steps it, as the editor's thread does.
                m_Debugging = new Thread(() => Help.DebugScript(script, arguments, OutputCode));
                m_Debugging.Start();
            }

            // waits for the next break and gives its line
            public int Break()
            {
                // Fails after 30 seconds, or as soon as the debug thread has ended without
                // reaching a break.
                DateTime Until = DateTime.Now.AddSeconds(30);
                while (Help.DebuggerState != DebuggerTests.Break)
                {
                    Assert.True(DateTime.Now < Until && m_Debugging.IsAlive, "no break came");
                    Thread.Sleep(50);
                }
                // Only the message number and wParam are compared. The line of the break is the
                // wParam of the latest 2041 message.
                Assert.Equal(new[] { "2042", "1" }, Messages().Last(m => m[0] == "2042").Take(2));
                return int.Parse(Messages().Last(m => m[0] == "2041")[1]);
            }

            public void End()
            {
                // Join must succeed before the messages are read, so the final 2004 message is
                // already in the log.
                Assert.True(m_Debugging.Join(TimeSpan.FromSeconds(30)), "the debug run did not end");
                Assert.Equal(new[] { "2004", "77" }, Messages().Last().Take(2));
                Assert.Equal(Stopped, Help.DebuggerState);
            }
        }

        [Fact]
        public void DebugScriptBreaksOnTheFirstLineStepsAndRunsToTheEnd()
        {
            using (Session Debug = new Session())
            {
                Debug.Start(Script);
                Assert.Equal(1, Debug.Break());
                Debug.Help.DebugStep();
                Assert.Equal(2, Debug.Break());
                Debug.Help.DebugRun();
                Debug.End();
                Assert.Contains("sum 3", Debug.Output());
                Assert.Contains("five", Debug.Output());
            }
        }

        [Fact]
        public void BreakpointsAreAddedRemovedAndCleared()
        {
            using (Session Debug = new Session())
            {
                Debug.Start(Script);
                Assert.Equal(1, Debug.Break());
                Debug.Help.AddBreakPoint(3);
                Debug.Help.AddBreakPoint(4);
                Debug.Help.RemoveBreakpoint(3);
                Debug.Help.DebugRun();
                Assert.Equal(4, Debug.Break());
                Debug.Help.AddBreakPoint(5);
                Debug.Help.ClearBreakpoints();
                Debug.Help.DebugRun();
                Debug.End();
                Assert.Equal(2, Debug.Messages().Count(m => m[0] == "2041"));
            }
        }

        [Fact]
        public void StepIntoEntersAFunctionAndStepOutReturnsToTheCaller()
        {
            using (Session Debug = new Session())
            {
                Debug.Start(FunctionScript);
                Assert.Equal(5, Debug.Break());
                Debug.Help.DebugStepInto();
                Assert.Equal(2, Debug.Break());
                // The call stack lists the innermost frame first, and each frame ends with "\n".
                Assert.Equal("Add-One\n(Global Code)\n", Debug.Help.GetCallStack());
                Debug.Help.DebugStepOut();
                Assert.Equal(6, Debug.Break());
                Assert.Equal("(Global Code)\n", Debug.Help.GetCallStack());
                Debug.Help.DebugRun();
                Debug.End();
                Assert.Contains("x=2", Debug.Output());
            }
        }

        [Fact]
        public void RunToLineBreaksThereAndTheVariablesAreThoseOfTheLastListing()
        {
            using (Session Debug = new Session())
            {
                Debug.Start(Script);
                Assert.Equal(1, Debug.Break());
                Debug.Help.RunToLine(4);
                Assert.Equal(4, Debug.Break());
                Assert.Equal("2", Debug.Help.GetValue("$y"));
                Assert.Equal(new[] { "x=1", "y=2" }, Debug.Help.GetVariables().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(v => v));
                Debug.Help.DebugRun();
                Debug.End();
            }
        }

        [Fact]
        public void DebugStopEndsTheRun()
        {
            using (Session Debug = new Session())
            {
                Debug.Start(Script);
                Assert.Equal(1, Debug.Break());
                Debug.Help.DebugStop();
                Debug.End();
                Assert.DoesNotContain("sum 3", Debug.Output());
            }
        }

        [Fact]
        public void AThrowInTheDebuggedScriptReachesTheWindowWithItsLine()
        {
            using (Session Debug = new Session())
            {
                Debug.Start("psdbg-Line 1; 'one'\npsdbg-Line 2; throw 'boom'\n");
                Assert.Equal(1, Debug.Break());
                Debug.Help.DebugRun();
                Debug.End();
                Assert.Contains("Line 3: boom", Debug.Output());
            }
        }

        [Fact]
        public void TheArgumentsAndErrorsAreThoseOfTheDebuggedScript()
        {
            using (Session Debug = new Session())
            {
                // The argument "first" is expected to reach the script as "-first".
                Debug.Start("psdbg-Line 1; \"args: $args\"\npsdbg-Line 2; Write-Error 'oops'\n", "first");
                Assert.Equal(1, Debug.Break());
                Debug.Help.DebugRun();
                Debug.End();
                Assert.Contains("args: -first", Debug.Output());
                Assert.Contains("oops", Debug.Output());
            }
        }

        [Fact]
        public void InitDebuggerRunsTheDebugProfileAndOpensAnewWhenItChanges()
        {
            string Profile = Path.GetTempFileName(), DebugProfile = Path.GetTempFileName();
            File.WriteAllText(Profile, "'private profile ran'\n");
            File.WriteAllText(DebugProfile, "'debug profile ran'\n");
            using (Editor Editor = new Editor(h => h.SetPrivateProfile(Profile)))
            {
                Editor.Help.InitDebugger();
                // The private profile runs once in Init's engine and once more in the debugger's.
                Assert.Equal(2, Editor.Output().Split('\n').Count(l => l == "private profile ran"));
                Editor.Help.DebugProfile = DebugProfile;
                Editor.Help.InitDebugger();
                Assert.Contains("debug profile ran", Editor.Output());
                // There are still three engines after InitDebugger ran twice. The debugger's
                // engine is replaced, not added to.
                Assert.Equal(3, Editor.Engines().Length);
            }
        }

        [Fact]
        public void WithoutProfilesForTheDebuggerInitDebuggerRunsNone()
        {
            string Profile = Path.GetTempFileName();
            File.WriteAllText(Profile, "'private profile ran'\n");
            using (Editor Editor = new Editor(h => { h.SetPrivateProfile(Profile); h.LoadProfilesforDebugger = false; }))
            {
                Editor.Help.InitDebugger();
                // The private profile line appears once, from Init only. Loading profiles for the
                // debugger is off, yet InitDebugger still adds an engine.
                Assert.Single(Editor.Output().Split('\n'), l => l == "private profile ran");
                Assert.Equal(3, Editor.Engines().Length);
            }
        }
    }
}

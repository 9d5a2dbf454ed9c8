/*
 * Runs scripts through the real engine with Editor.Run and checks the window text for output,
 * formatting width, thrown errors, script arguments and stopping. In the stop test, a second
 * thread polls Editor.Output until the script's first line appears. It then calls StopScript while
 * Run is still blocked in Start-Sleep.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    // RunScript and StopScript through the real engine
    public class ScriptTests
    {
        [Fact]
        public void RunScriptWritesOutputLinesToTheWindow()
        {
            using (Editor Editor = new Editor())
            {
                Assert.Contains("hello 42", Editor.Run("'hello ' + (40 + 2)"));
            }
        }

        [Fact]
        public void OutputWidthSetsTheWidthOfFormattedOutput()
        {
            using (Editor Editor = new Editor())
            {
                // At width 120 the 300-character value has to wrap, so the widest line lands
                // between 100 and 120 instead of running past 300.
                Editor.Help.OutputWidth = 120;
                string Output = Editor.Run("[pscustomobject]@{ Text = 'y' * 300 } | Format-List");
                int Widest = Output.Split('\n').Max(l => l.Length);
                Assert.InRange(Widest, 100, 120);
            }
        }

        [Fact]
        public void AThrowReachesTheWindowWithItsLine()
        {
            using (Editor Editor = new Editor())
            {
                Assert.Contains("Line 3: boom", Editor.Run("'before'\nthrow 'boom'\n'after'"));
            }
        }

        [Fact]
        public void TheArgumentsAndErrorsAreThoseOfTheScript()
        {
            using (Editor Editor = new Editor())
            {
                // The extra Run argument reaches the script as -first, so "$args" interpolates to
                // that text.
                Assert.Contains("args: -first", Editor.Run("\"args: $args\"", "first"));
                Editor.Answer<CPrompt>(d => d.m_Text.Text = "Ann");
                // With a param block, the extra argument still lands in $args instead of binding
                // to $Name, which is answered through the prompt.
                string Output = Editor.Run("param($Name)\n\"args: $args\"\nWrite-Error 'oops'", "second");
                Assert.Contains("args: -second", Output);
                Assert.Contains("oops", Output);
            }
        }

        [Fact]
        public void StopScriptFromAnotherThreadEndsTheScript()
        {
            using (Editor Editor = new Editor())
            {
                new Thread(() =>
                {
                    // Polls every 100 ms until 'started' shows, so StopScript is only called once
                    // the script has moved on to Start-Sleep.
                    while (!Editor.Output().Contains("started"))
                    {
                        Thread.Sleep(100);
                    }
                    Editor.Help.StopScript();
                }).Start();
                Stopwatch Clock = Stopwatch.StartNew();
                string Output = Editor.Run("'started'\nStart-Sleep 60\n'not reached'");
                // Far under the 60-second sleep, which shows that the stop cut the sleep short.
                Assert.True(Clock.Elapsed < TimeSpan.FromSeconds(30));
                Assert.DoesNotContain("not reached", Output);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    // Init, the help and command lists, CheckSyntax and Close through the real engine
    public class ControlTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InitLoadsThePrivateProfileUnlessProfilesAreOff(bool bLoad)
        {
            // Settings made in beforeInit run before Init, so they decide what Init loads. With
            // loading off, neither the profile's alias nor its output may appear.
            string Profile = Path.GetTempFileName();
            File.WriteAllText(Profile, "Set-Alias zzlist Get-ChildItem\n'profile ran'\n");
            using (Editor Editor = new Editor(h => { h.SetPrivateProfile(Profile); h.SetLoadProfiles(bLoad); }))
            {
                string Aliases;
                Editor.Help.GetAliases(out Aliases);
                Assert.Equal(bLoad, Aliases.Split('\n').Contains("zzlist"));
                Assert.Equal(bLoad, Editor.Output().Contains("profile ran"));
            }
        }

        [Fact]
        public void AProfileWithPscxIsNotLoadedAndTheWindowIsWarned()
        {
            // Because the profile adds the Pscx snap-in, none of it runs, including the alias set
            // before that line. Only the warning reaches the window.
            string Profile = Path.GetTempFileName();
            File.WriteAllText(Profile, "Set-Alias zzlist Get-ChildItem\nAdd-PSSnapin Pscx\n");
            using (Editor Editor = new Editor(h => h.SetPrivateProfile(Profile)))
            {
                string Aliases;
                Editor.Help.GetAliases(out Aliases);
                Assert.DoesNotContain("zzlist", Aliases.Split('\n'));
                Assert.Contains("PowerShell Community Extensions detected, profile not loaded", Editor.Output());
            }
        }

        /// <summary>
        /// Removes the engine's registered ApplicationBase for this one test. The value is read
        /// first so the finally block can restore it for the tests that follow.
        /// </summary>
        [Fact]
        public void WithNoRegisteredEngineEveryCallAnswersEmpty()
        {
            const string Key = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine";
            string Home = (string)Registry.LocalMachine.OpenSubKey(Key).GetValue("ApplicationBase");
            Registry.LocalMachine.OpenSubKey(Key, true).DeleteValue("ApplicationBase");
            try
            {
                // With no engine, each call gives its empty answer: "" for lists, 0 for a help
                // length, -1 for a syntax line, no output and no child processes.
                using (Editor Editor = new Editor())
                {
                    string List, Message;
                    int Length;
                    Editor.Help.GetCmdLets(out List);
                    Assert.Equal("", List);
                    Editor.Help.GetAliases(out List);
                    Assert.Equal("", List);
                    Editor.Help.GetHelp("Get-Date", out Length);
                    Assert.Equal(0, Length);
                    Editor.Help.CheckSyntax("$a = (", out Message, out Length);
                    Assert.Equal(-1, Length);
                    Assert.Equal("", Editor.Run("'out'"));
                    Assert.Empty(Editor.Engines());
                }
            }
            finally
            {
                Registry.LocalMachine.OpenSubKey(Key, true).SetValue("ApplicationBase", Home);
            }
        }

        [Fact]
        public void GetHelpGivesTheCommandsInformation()
        {
            using (Editor Editor = new Editor())
            {
                int Length;
                string Text;
                // The length GetHelp reports is the length of the text GetHelpText then gives.
                Assert.True(Editor.Help.GetHelp("Get-ChildItem", out Length));
                Editor.Help.GetHelpText(out Text);
                Assert.Equal(Text.Length, Length);
                Assert.StartsWith("Name             : Get-ChildItem", Text);
                Assert.Contains("CommandType      : Cmdlet", Text);
            }
        }

        [Fact]
        public void GetCommandHelpGivesSyntaxAndHelpOrTheEnginesMessage()
        {
            using (Editor Editor = new Editor())
            {
                string Syntax, Help;
                Editor.Help.GetCommandHelp("Get-Date", out Syntax, out Help);
                Assert.Contains("Get-Date [[-Date] <datetime>]", Syntax);
                Assert.Contains("SYNTAX", Help);
                // For an unknown command, the engine's own error messages stand in place of the
                // syntax and the help.
                Editor.Help.GetCommandHelp("Get-NoSuchThing", out Syntax, out Help);
                Assert.Contains("The term 'Get-NoSuchThing' is not recognized", Syntax);
                Assert.Contains("Get-Help could not find Get-NoSuchThing", Help);
            }
        }

        [Fact]
        public void ListsHoldCmdletsFunctionsAliasesAndAboutTopics()
        {
            // PSModulePath must be set before the Editor starts its engines so that they find the
            // test module.
            Editor.TestModule();
            using (Editor Editor = new Editor())
            {
                string List;
                Editor.Help.GetCmdLets(out List);
                Assert.Contains("Get-ChildItem", List.Split('\n'));
                Editor.Help.GetCmdLetSyntax(out List);
                // Each syntax entry is the command name, a space, then its syntax, so the name
                // shows twice. Alias entries are built the same way.
                Assert.Contains("Get-TestThing Get-TestThing [[-Name] <Object>]", List);
                Editor.Help.GetAliasList(out List);
                Assert.Contains("gci gci (alias) -> Get-ChildItem", List);
                Editor.Help.GetAboutList(out List);
                Assert.Contains("Things for tests.", List);
            }
        }

        [Fact]
        public void CheckSyntaxGivesTheFirstErrorAndItsLine()
        {
            using (Editor Editor = new Editor())
            {
                string Message;
                int Line;
                // Line numbers count from 1, so an error on the second line gives 2.
                Editor.Help.CheckSyntax("$a = 1\n$b = (2\n", out Message, out Line);
                Assert.Contains("Missing closing ')' in expression.", Message);
                Assert.Equal(2, Line);
                // When there is no error, Message is "" and Line is -1.
                Editor.Help.CheckSyntax("$a = 1\n", out Message, out Line);
                Assert.Equal("", Message);
                Assert.Equal(-1, Line);
            }
        }

        [Fact]
        public void CloseEndsTheEngines()
        {
            Editor Editor = new Editor();
            // Init starts two engines. Engines() counts every child of this process, so an Editor
            // left undisposed by another test would change this count.
            Assert.Equal(2, Editor.Engines().Length);
            Editor.Dispose();
            Assert.Empty(Editor.Engines());
        }
    }
}

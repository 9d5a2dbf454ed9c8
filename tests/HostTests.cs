/*
 * Drives the control's PowerShell host through Editor.Run and answers each dialog the script opens
 * with the actions queued by Answer. Each test then checks the text that reaches the output window
 * or the values its answers captured. Every test builds and disposes its own Editor. The tests
 * cover parameter prompts, Read-Host, Get-Credential, PromptForChoice, Write-Progress and the
 * warning, verbose, debug and error lines.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    // the host's dialogs and lines, through RunScript, the dialogs answered as a user does
    public class HostTests
    {
        [Fact]
        public void AParamBlockIsAskedFieldByFieldWithItsDefaultOnAnEmptyAnswer()
        {
            using (Editor Editor = new Editor())
            {
                // Collects each prompt's label, so the order and wording of the field prompts can
                // be checked, including the default shown for $Count.
                string Asked = "";
                // The first answer fills $Name; the second leaves the text as it is, so $Count
                // keeps its default of 3.
                Editor.Answer<CPrompt>(d => { Asked += d.m_Field.Text; d.m_Text.Text = "Ann"; }, d => { Asked += d.m_Field.Text; });
                string Output = Editor.Run("param($Name, $Count = 3)\n\"name=$Name count=$Count\"");
                Assert.Contains("name=Ann count=3", Output);
                Assert.Equal("Please enter a value for $Name: Please enter a value for $Count (Default: 3): ", Asked);
                // A later script on the same Editor gets its own answer, Bo, rather than reusing
                // Ann.
                Editor.Answer<CPrompt>(d => d.m_Text.Text = "Bo");
                Assert.Contains("n=Bo", Editor.Run("param($n)\n\"n=$n\""));
            }
        }

        [Fact]
        public void ReadHostWithoutAPromptReadsALine()
        {
            using (Editor Editor = new Editor())
            {
                // Read-Host with no prompt text still opens the prompt dialog, and what is typed
                // there becomes $x.
                Editor.Answer<CPrompt>(d => d.m_Text.Text = "typed text");
                Assert.Contains("got typed text", Editor.Run("$x = Read-Host\n\"got $x\""));
            }
        }

        [Fact]
        public void GetCredentialGivesTheTypedUserAndPassword()
        {
            using (Editor Editor = new Editor())
            {
                Editor.Answer<Credentials>(d => { d.m_UserName.Text = "ann"; d.m_Password.Text = "s3cret"; });
                // GetNetworkCredential turns the secure password back into plain text, so it can
                // be compared with what was typed.
                string Output = Editor.Run("$c = Get-Credential -Message 'Sign in'\n\"$($c.UserName):$($c.GetNetworkCredential().Password)\"");
                Assert.Contains("ann:s3cret", Output);
            }
        }

        [Fact]
        public void PromptForChoiceGivesTheIndexOfTheChosenItem()
        {
            using (Editor Editor = new Editor())
            {
                string Items = "";
                // Records the list as the dialog shows it, which must hold the labels without
                // their ampersands. It then picks the third item, so PromptForChoice returns 2
                // even though the default is 0.
                Editor.Answer<PromptChoiceDlg>(d => { Items = string.Join(",", d.m_Choices.Items.Cast<string>()); d.m_Choices.SelectedIndex = 2; });
                string Output = Editor.Run("$c = [System.Management.Automation.Host.ChoiceDescription[]]@('&Red', '&Green', '&Blue')\n" +
                    "\"chose $($host.UI.PromptForChoice('Colour', 'Which one?', $c, 0))\"");
                Assert.Contains("chose 2", Output);
                Assert.Equal("Red,Green,Blue", Items);
            }
        }

        [Fact]
        public void WriteProgressShowsADialogUntilCompleted()
        {
            using (Editor Editor = new Editor())
            {
                string Shown = null, Left = null;
                // Lists every open Progress form as caption|status|bar value, joined by
                // semicolons; an empty string means no progress dialog is open.
                Func<string> Dialogs = () => string.Join(";", Application.OpenForms.OfType<Progress>().Select(p =>
                    p.m_Caption + "|" + p.m_Status.Text + "|" + p.Controls.OfType<ProgressBar>().Single().Value));
                // The two Read-Host calls pause the script, so each answer takes a snapshot: the
                // first while progress is at 40, the second after -Completed.
                Editor.Answer<CPrompt>(d => Shown = Dialogs(), d => Left = Dialogs());
                Editor.Run("Write-Progress -Activity 'Copying' -Status 'Half way' -PercentComplete 40\n$null = Read-Host\n" +
                    "Write-Progress -Activity 'Copying' -Completed\n$null = Read-Host");
                Assert.Equal("Copying|Half way|40", Shown);
                Assert.Equal("", Left);
            }
        }

        [Fact]
        public void WarningVerboseDebugAndErrorLinesReachTheWindow()
        {
            using (Editor Editor = new Editor())
            {
                string Output = Editor.Run("Write-Warning 'w1'; Write-Verbose 'v1' -Verbose; Write-Debug 'd1' -Debug; Write-Error 'e1'");
                Assert.Contains("WARNING: w1", Output);
                Assert.Contains("VERBOSE: v1", Output);
                Assert.Contains("DEBUG: d1", Output);
                // Exactly one line may start with ERROR:, and it must carry e1, so the error is
                // written once and with its prefix.
                Assert.Contains("e1", Output.Split('\n').Single(l => l.StartsWith("ERROR:")));
            }
        }
    }
}

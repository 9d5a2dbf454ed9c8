// Part of the engine stand-in (see README): the engine's PSHost, which makes every call on the
// control's own PSHost under Mono and hands back its answer.
namespace PWSHHelpCtrl.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Net;
    using System.Security;

    class ProxyHost : PSHost
    {
        private Guid m_Id = Guid.NewGuid();
        private ProxyUserInterface m_UI = new ProxyUserInterface();

        public override string Name => "PWSHHelpCtrl";
        public override Version Version => new Version(1, 0);
        public override Guid InstanceId => m_Id;
        public override PSHostUserInterface UI => m_UI;
        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override void SetShouldExit(int exitCode) { }
        public override void EnterNestedPrompt() => throw new NotSupportedException();
        public override void ExitNestedPrompt() => throw new NotSupportedException();
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
    }

    class ProxyUserInterface : PSHostUserInterface
    {
        private ProxyRawUserInterface m_RawUI = new ProxyRawUserInterface();

        public override PSHostRawUserInterface RawUI => m_RawUI;
        public override void Write(string value) => Engine.CallHost("Write", Plain(value));
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) =>
            Engine.CallHost("Write", ((int)foregroundColor).ToString(), ((int)backgroundColor).ToString(), Plain(value));
        public override void WriteLine() => Engine.CallHost("WriteLine");
        public override void WriteLine(string value) => Engine.CallHost("WriteLine", Plain(value));
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) =>
            Engine.CallHost("WriteLine", ((int)foregroundColor).ToString(), ((int)backgroundColor).ToString(), Plain(value));
        public override void WriteErrorLine(string value) => Engine.CallHost("WriteErrorLine", Plain(value));
        public override void WriteDebugLine(string message) => Engine.CallHost("WriteDebugLine", Plain(message));
        public override void WriteVerboseLine(string message) => Engine.CallHost("WriteVerboseLine", Plain(message));
        public override void WriteWarningLine(string message) => Engine.CallHost("WriteWarningLine", Plain(message));
        public override void WriteProgress(long sourceId, ProgressRecord record) =>
            Engine.CallHost("WriteProgress", sourceId.ToString(), record.Activity, record.StatusDescription, record.CurrentOperation,
                record.PercentComplete.ToString(), record.SecondsRemaining.ToString(), ((int)record.RecordType).ToString());
        public override string ReadLine() => Engine.CallHost("ReadLine")[0];
        public override SecureString ReadLineAsSecureString() => Secure(Engine.CallHost("ReadLineAsSecureString")[0]);

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            string[] Answer = Engine.CallHost(new[] { "Prompt", caption, message }.Concat(descriptions.SelectMany(d => new[] { d.Name, d.Label })).ToArray());
            Dictionary<string, PSObject> Result = new Dictionary<string, PSObject>();
            for (int i = 0; i < Answer.Length; i += 2)
            {
                Result[Answer[i]] = PSObject.AsPSObject(Answer[i + 1] ?? "");
            }
            return Result;
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice) =>
            int.Parse(Engine.CallHost(new[] { "PromptForChoice", caption, message, defaultChoice.ToString() }.Concat(choices.Select(c => c.Label)).ToArray())[0]);

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) =>
            Credential(Engine.CallHost("PromptForCredential", caption, message, userName, targetName));

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) =>
            Credential(Engine.CallHost("PromptForCredential", caption, message, userName, targetName,
                ((int)allowedCredentialTypes).ToString(), ((int)options).ToString()));

        // the control's host shows no escape sequences, as Windows PowerShell writes none
        private static string Plain(string text) => GetOutputString(text, false);

        private static PSCredential Credential(string[] answer) => new PSCredential(answer[0], Secure(answer[1]));

        private static SecureString Secure(string text) => new NetworkCredential("", text ?? "").SecurePassword;
    }

    // only BufferSize belongs to the control's host; the rest are the engine's own plain values
    class ProxyRawUserInterface : PSHostRawUserInterface
    {
        public override ConsoleColor ForegroundColor { get; set; } = ConsoleColor.Gray;
        public override ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;
        public override Coordinates CursorPosition { get; set; }
        public override Coordinates WindowPosition { get; set; }
        public override int CursorSize { get; set; }
        public override Size WindowSize { get; set; }
        public override string WindowTitle { get; set; } = "";
        public override Size MaxWindowSize => WindowSize;
        public override Size MaxPhysicalWindowSize => WindowSize;
        public override bool KeyAvailable => false;

        public override Size BufferSize
        {
            get
            {
                string[] Buffer = Engine.CallHost("BufferSize");
                return new Size(int.Parse(Buffer[0]), int.Parse(Buffer[1]));
            }
            set => Engine.CallHost("BufferSize", value.Width.ToString(), value.Height.ToString());
        }

        public override void FlushInputBuffer() { }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle) => throw new NotSupportedException();
        public override KeyInfo ReadKey(ReadKeyOptions options) => throw new NotSupportedException();
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill) => throw new NotSupportedException();
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents) => throw new NotSupportedException();
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill) => throw new NotSupportedException();
    }
}

// Stand-in for Windows PowerShell's System.Management.Automation under Mono (see README): only the
// types and members that the control uses. It runs no PowerShell itself; each Runspace hands its
// work to a PowerShell 7 engine program (Runspaces.cs).
namespace System.Management.Automation
{
    using System.Security;

    public class PSObject
    {
        private object m_Base;

        internal PSObject(object obj)
        {
            m_Base = obj;
        }

        /// <summary>
        /// A null argument gives a PSObject whose text is empty, whereas PowerShell's AsPSObject
        /// throws ArgumentNullException.
        /// </summary>
        public static PSObject AsPSObject(object obj)
        {
            return obj as PSObject ?? new PSObject(obj);
        }

        public override string ToString()
        {
            return m_Base == null ? "" : m_Base.ToString();
        }
    }

    public class InvocationInfo
    {
        internal InvocationInfo(int line)
        {
            ScriptLineNumber = line;
        }

        public int ScriptLineNumber { get; private set; }
    }

    public class ErrorRecord
    {
        internal ErrorRecord(InvocationInfo info)
        {
            InvocationInfo = info;
        }

        public InvocationInfo InvocationInfo { get; private set; }
    }

    // an error of the engine: its message and the script line it names
    public class RuntimeException : Exception
    {
        internal RuntimeException(string message, int line) : base(message)
        {
            ErrorRecord = new ErrorRecord(new InvocationInfo(line));
        }

        public ErrorRecord ErrorRecord { get; private set; }
    }

    public class ScriptBlock
    {
        internal ScriptBlock()
        {
        }
    }

    public class EngineIntrinsics
    {
        internal EngineIntrinsics(Runspaces.Runspace runspace)
        {
            InvokeCommand = new CommandInvocationIntrinsics(runspace);
        }

        public CommandInvocationIntrinsics InvokeCommand { get; private set; }
    }

    public class CommandInvocationIntrinsics
    {
        private Runspaces.Runspace m_Runspace;

        internal CommandInvocationIntrinsics(Runspaces.Runspace runspace)
        {
            m_Runspace = runspace;
        }

        // the engine parses the script; a parse error comes back as RuntimeException
        public ScriptBlock NewScriptBlock(string scriptText)
        {
            m_Runspace.Request('P', scriptText);
            // The ScriptBlock handed back holds nothing of the script, unlike PowerShell's, which
            // carries the parsed code and can be invoked. Only a parse failure is passed on.
            return new ScriptBlock();
        }
    }

    public enum PSCredentialTypes
    {
        Generic = 1,
        Domain = 2,
        Default = Generic | Domain
    }

    public enum PSCredentialUIOptions
    {
        None = 0,
        ValidateUserNameSyntax = 1,
        AlwaysPrompt = 2,
        ReadOnlyUserName = 3,
        Default = ValidateUserNameSyntax
    }

    public class PSCredential
    {
        /// <summary>
        /// Name and password sit in internal fields. PowerShell's PSCredential offers public
        /// UserName and Password properties and GetNetworkCredential, none of which this stub has.
        /// </summary>
        internal string m_UserName;
        internal SecureString m_Password;

        public PSCredential(string userName, SecureString password)
        {
            m_UserName = userName;
            m_Password = password;
        }
    }

    public enum ProgressRecordType
    {
        Processing,
        Completed
    }

    public class ProgressRecord
    {
        /// <summary>
        /// The setters are internal and there is no public constructor, unlike PowerShell's
        /// ProgressRecord. That class is built from an activity id, activity and status, can be set
        /// by callers, and also carries ActivityId and ParentActivityId.
        /// </summary>
        public string Activity { get; internal set; }
        public string StatusDescription { get; internal set; }
        public string CurrentOperation { get; internal set; }
        public int PercentComplete { get; internal set; }
        public int SecondsRemaining { get; internal set; }
        public ProgressRecordType RecordType { get; internal set; }
    }
}

namespace System.Management.Automation.Language
{
    using System.Text;

    public static class CodeGeneration
    {
        // doubles every kind of single quote, as PowerShell reads a doubled one as one
        public static string EscapeSingleQuotedStringContent(string value)
        {
            StringBuilder Builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                Builder.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b')
                {
                    Builder.Append(c);
                }
            }
            return Builder.ToString();
        }
    }
}

namespace System.Management.Automation.Host
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Security;

    public abstract class PSHost
    {
        public abstract PSHostUserInterface UI { get; }
    }

    public abstract class PSHostUserInterface
    {
        public abstract PSHostRawUserInterface RawUI { get; }
        public abstract Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions);
        public abstract int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice);
        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName);
        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options);
        public abstract string ReadLine();
        public abstract SecureString ReadLineAsSecureString();
        public abstract void Write(string value);
        public abstract void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);
        public abstract void WriteLine();
        public abstract void WriteLine(string value);
        public abstract void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);
        public abstract void WriteErrorLine(string value);
        public abstract void WriteDebugLine(string message);
        public abstract void WriteVerboseLine(string message);
        public abstract void WriteWarningLine(string message);
        public abstract void WriteProgress(long sourceId, ProgressRecord record);
    }

    public abstract class PSHostRawUserInterface
    {
        public abstract Size BufferSize { get; set; }
    }

    public struct Size
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class FieldDescription
    {
        internal FieldDescription(string name, string label)
        {
            Name = name;
            Label = label;
        }

        public string Name { get; private set; }
        public string Label { get; private set; }
    }

    public class ChoiceDescription
    {
        internal ChoiceDescription(string label)
        {
            Label = label;
        }

        public string Label { get; private set; }
    }
}

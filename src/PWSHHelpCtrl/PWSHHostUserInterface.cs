using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using System.Collections.ObjectModel;
using System.Security;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PWSHHelpCtrl
{
    class PWSHHostUserInterface : PSHostUserInterface
    {
        const uint WMU_WRITELINE = 0x7F0;
        const uint WMU_JUMPTODEBUGLINE = 0x7F9;
        const uint WMU_SETBREAKSTATE = 0x7FA;

        public enum EEngineState
        {
            EngineStopped = 0,
            EngineSingleStep = 1,
            EngineStepOut = 2,
            EngineStepIn = 3,
            EngineRun = 4,
            EngineBreak = 5,
            EngineBreakOnFirst = 6,
            EngineRunTo = 7
        };

        public EEngineState m_EngineState = EEngineState.EngineRun;
        private Dictionary<long, Progress> ProgressDialogs = new Dictionary<long, Progress>();
        private Hashtable m_BreakPoints = new Hashtable();
        private ArrayList FunctionContexts = new ArrayList();
        private Stack CallStack = new Stack();
        private Hashtable m_VariablesCollection = new Hashtable();

        [DllImport("User32.dll", EntryPoint = "SendMessage")]

        public static extern UInt32 SendMessage
        (
            UInt32 hWnd,
              // handle to destination window 
            UInt32 Msg,       // message 
            IntPtr wParam,    // first message parameter 
              [MarshalAs(UnmanagedType.LPStr)]
            string lParam     // second message parameter 
        );

        private PWSHRawUserInterface myRawUi = new PWSHRawUserInterface();
        public UInt32 m_HostWindow;
        public bool m_bFirstInstruction;
        public Int64 m_LineTarget;

        // 
        // Summary:
        //     Prompts the user for multiple field values.
        //
        // Parameters:
        //   caption:
        //     The caption or title of the prompting field.
        //
        //   message:
        //     A text description of the set of fields.
        //
        //   descriptions:
        //     A Collection of System.Management.Automation.Host.FieldDescription objects
        //     that describe each field of the prompt.
        //
        // Returns:
        //     A dictionary object populated with the result of the prompt.//
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            // create dialog
            CPrompt Pr = new CPrompt();
            // populate it with repective fields from "Prompt"
            Pr.m_Caption = caption;
            if (Pr.m_Caption.Length == 0)
                Pr.m_Caption = "Prompt";
            Pr.m_Message.Text = message;

            Dictionary<string, PSObject> PromptResult = new Dictionary<string, PSObject>();
            foreach (FieldDescription fdes in descriptions)
            {
                // Text box label
                // parameter is a 'System.String' we show "Parameter: (string)"
                if (fdes.Label.Length == 0)
                    Pr.m_Field.Text = fdes.Name.Replace("&", String.Empty) + ": ";
                else
                    Pr.m_Field.Text = fdes.Label.Replace("&", String.Empty) + ": ";
                Pr.ShowDialog();
                // store the result per field
                PromptResult[fdes.Name] = PSObject.AsPSObject(Pr.m_Text.Text);
            }

            // clean and return
            Pr.Dispose();
            return PromptResult;
        }

        // 
        // Summary:
        //     Presents a list of choices to the user and returns the selection they made.
        //
        // Parameters:
        //   caption:
        //     A caption or title for the prompt.
        //
        //   message:
        //     A message accompanying the prompt.
        //
        //   choices:
        //     A collection of System.Management.Automation.Host.ChoiceDescription objects
        //     that describe each choice.
        //
        //   defaultChoice:
        //     The index of the label in the choices parameter collection element to be presented
        //     to the user as the default choice.
        //
        // Returns:
        //     The index of the choices parameter collection element that corresponds to the
        //     option that is selected.
        // 
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            int Selection = -1;
            PromptChoiceDlg pc = new PromptChoiceDlg();
            pc.m_Message.Text = message;
            pc.m_Caption = caption;
            int Count = choices.Count;
            for (int n = 0; n < Count; n++)
            {
                String ToAdd = choices[n].Label;
                // remove accelerator mnemonic & from string
                ToAdd = ToAdd.Replace("&", String.Empty);
                pc.m_Choices.Items.Add(ToAdd);
            }
            pc.ShowDialog();
            Selection = pc.m_Selection;

            // clean and return
            pc.Dispose();
            return Selection;
        }

        // 
        // Summary:
        //     Prompts the user.
        //
        // Parameters:
        //   caption:
        //     This is the caption of the prompt.
        //
        //   message:
        //     This is a text description of the user of credential.
        //
        //   userName:
        //     This is the name of the user whose credential is to be prompted for.
        //
        //   targetName:
        //     This is the name of the target for which the credential is collected.
        //
        // Returns:
        //     The System.Management.Automation.PSCredentialobject.//
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            Credentials Cr = new Credentials();
            Cr.m_Caption = caption;
            Cr.m_Target.Text = targetName;
            Cr.m_Message.Text = message;
            Cr.m_UserName.Text = userName;
            Cr.ShowDialog();
            char[] ArrayChar = Cr.m_Password.Text.ToCharArray();
            SecureString sstr = new SecureString();
            foreach (char c in ArrayChar)
            {
                sstr.AppendChar(c);
            }
            PSCredential  pscred = new PSCredential(Cr.m_UserName.Text, sstr);
            Cr.Dispose();
            return pscred;

        }

        // 
        // Summary:
        //     Prompts the user.
        //
        // Parameters:
        //   caption:
        //     This is the caption of the prompt.
        //
        //   message:
        //     This is a text description of the user of credential.
        //
        //   userName:
        //     This is the name of the user whose credential is to be prompted for.
        //
        //   targetName:
        //     This is the name of the target for which the credential is collected.
        //
        //   allowedCredentialTypes:
        //     This contains the allowed credential types.
        //
        //   options:
        //     This contains options that affect the visual behavior of the prompt.
        //
        // Returns:
        //     The System.Management.Automation.PSCredential instance./
        public override PSCredential PromptForCredential(
            string caption,
            string message,
            string userName,
            string targetName,
            PSCredentialTypes allowedCredentialTypes,
            PSCredentialUIOptions options)
        {
            Credentials Cr = new Credentials();
            Cr.m_Caption = caption;
            Cr.m_Target.Text = targetName;
            Cr.m_Message.Text = message;
            Cr.m_UserName.Text = userName;
            Cr.ShowDialog();
            char[] ArrayChar = Cr.m_Password.Text.ToCharArray();
            SecureString sstr = new SecureString();
            foreach (char c in ArrayChar)
            {
                sstr.AppendChar(c);
            }
            PSCredential pscred = new PSCredential(Cr.m_UserName.Text, sstr);
            Cr.Dispose();
            return pscred;
        }

        // 
        // Summary:
        //     System.Management.Automation.Host.PSHostRawUserInterface instance
        //     that is returned by the System.Management.Automation.Host.PSHostUserInterface.RawUI
        //     property.
        //
        // Returns:
        //     A System.Management.Automation.Host.PSHostRawUserInterface object.
        //
        // getter... this is the instance of the implementation of PSHostRawUserInterface
        public override PSHostRawUserInterface RawUI
        {
            get
            {

                return myRawUi;
            }
        }

        // read line from console
        public override string ReadLine()
        {
            CPrompt Pr = new CPrompt();
            Pr.m_Caption = "PowerShell Input";
            Pr.m_Message.Text = "Please enter text input";
            Pr.m_Field.Text = "";
            Pr.ShowDialog();
            String Rds = Pr.m_Text.Text;
            Pr.Dispose();
            return Rds;
        }

        // reading secure input is not supported by this host
        public override System.Security.SecureString ReadLineAsSecureString()
        {
            throw new NotSupportedException("Reading a secure string is not supported by this host.");
        }
        
        #region Writing methods

        //
        // Summary:
        //     Writes a string of characters to the output display of the host.
        //
        // Parameters:
        //   value:
        //     The string to be output.
        //
        public override void Write(string value)
        {
            SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, value);
        }

        // 
        // Summary:
        //     Writes a string of characters to the output display of the host.
        //
        // Parameters:
        //   foregroundColor:
        //     The color of the characters.
        //
        //   backgroundColor:
        //     The background color to use.
        //
        //   value:
        //     The string to be output.
        //
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (value.StartsWith("@@#(("))
            {
                m_bVariableListing = true;
                bEatNextWriteLine = true;
                m_VariablesCollection.Clear();
            }
            else if (value.StartsWith("@@#))"))
            {
                m_bVariableListing = false;
                bEatNextWriteLine = true;
            }
            else if (m_bVariableListing)
            {
                // add entry 
                if (value.StartsWith("Var="))
                {
                    VarKey = value.Substring(4);
                    int index = VarKey.IndexOf('=');
                    if (index != -1)
                    {
                        VarValue = VarKey.Substring(index + 1);
                        VarKey = VarKey.Substring(0, index);
                        if (!m_VariablesCollection.ContainsKey(VarKey))
                        {
                            m_VariablesCollection.Add(VarKey, VarValue);
                        }
                    }
                }
                bEatNextWriteLine = true;

            }
            else if (value.StartsWith("@@#++"))
            {
                value = value.Substring(5);
                CallStack.Push(value);
                bEatNextWriteLine = true;
                // this must be a user function
                if (m_EngineState == EEngineState.EngineStepIn)
                {
                    m_EngineState = EEngineState.EngineSingleStep;
                }
            }
            else if (value.StartsWith("@@#--"))
            {
                CallStack.Pop();
                bEatNextWriteLine = true;
                // this must be a user function
                if (m_EngineState == EEngineState.EngineStepOut)
                {
                    m_EngineState = EEngineState.EngineSingleStep;
                }
            }
            else if (value.StartsWith("@@#@@"))
            {
                // check for breakpoints,
                value = value.Substring(5);
                long DebugLine = int.Parse(value);

                // if breakonfirst step
                if (m_EngineState == EEngineState.EngineStepIn
                    || (m_EngineState == EEngineState.EngineBreakOnFirst && m_bFirstInstruction == false)
                    || IsBreakPoint(DebugLine))
                {
                    SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)1, "");
                    SendMessage(m_HostWindow, WMU_JUMPTODEBUGLINE, (IntPtr)DebugLine, "");
                    m_EngineState = EEngineState.EngineBreak;
                    while (m_EngineState == EEngineState.EngineBreak)
                    {
                        System.Threading.Thread.Sleep(250);
                    }
                    SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)0, "");
                    m_bFirstInstruction = true;
                    bEatNextWriteLine = true;
                }
                // check for step out, step in
                else if (m_EngineState == EEngineState.EngineStepOut
                    || m_EngineState == EEngineState.EngineSingleStep)
                {
                    if (StackLevelTarget >= CallStack.Count)
                    {
                        SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)1, "");
                        SendMessage(m_HostWindow, WMU_JUMPTODEBUGLINE, (IntPtr)DebugLine, "");
                        m_EngineState = EEngineState.EngineBreak;
                        while (m_EngineState == EEngineState.EngineBreak)
                        {
                            System.Threading.Thread.Sleep(250);
                        }
                        SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)0, "");
                    }
                    m_bFirstInstruction = true;
                    bEatNextWriteLine = true;
                }
                else if (m_EngineState == EEngineState.EngineRunTo && DebugLine == m_LineTarget)
                {
                    SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)1, "");
                    SendMessage(m_HostWindow, WMU_JUMPTODEBUGLINE, (IntPtr)DebugLine, "");
                    m_EngineState = EEngineState.EngineBreak;
                    while (m_EngineState == EEngineState.EngineBreak)
                    {
                        System.Threading.Thread.Sleep(250);
                    }
                    SendMessage(m_HostWindow, WMU_SETBREAKSTATE, (IntPtr)0, "");
                }
                m_bFirstInstruction = true;
                bEatNextWriteLine = true;
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, value);
            }
        }

        // 
        // Summary:
        //     Writes a debug message to the output display of the host.
        //
        // Parameters:
        //   message:
        //     The message to display.
        //
        public override void WriteDebugLine(string message)
        {
            SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)5,
                String.Format(CultureInfo.CurrentCulture,
                "DEBUG: {0}", message));
        }

        // 
        // Summary:
        //     Writes an error message to the output display of the host.
        // Parameters:
        //   value:
        //     The message to display.
        public override void WriteErrorLine(string value)
        {
            SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2,
                String.Format(CultureInfo.CurrentCulture, "ERROR: {0}", value));
        }

        // 
        // Summary:
        //     Writes a blank line to the output display of the host.
        //
        private bool bEatNextWriteLine;

        public override void WriteLine()
        {
            if (bEatNextWriteLine)
            {
                bEatNextWriteLine = false;
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "");
            }
        }

        // 
        // Summary:
        //     Writes a string of characters to the output display of the host, followed
        //     by a newline.
        // Parameters:
        //   value:
        //     The string to be output.
        public override void WriteLine(string value)
        {
            if (value.Length == 0 && bEatNextWriteLine)
            {
                bEatNextWriteLine = false;
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, value);
            }
        }

        // 
        // Summary:
        //     Writes a string of characters to the output display of the host, followed
        //     by a newline.
        //
        // Parameters:
        //   value:
        //     The string to be output.
        //
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (value.Length == 0 && bEatNextWriteLine)
            {
                bEatNextWriteLine = false;
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, value);
            }
        }

        public void CleanProgressDialogs()
        {
            foreach (KeyValuePair<long, Progress> KO in ProgressDialogs)
            {
                KO.Value.Dispose();
            }
            ProgressDialogs.Clear();
        }
        // 
        // Summary:
        //     Displays a progress record in the window.
        //
        // Parameters:
        //   sourceId:
        //     Each Cmdlet can be running multiple pipelines. This is the identifier of the
        //     pipeline on which this record reported progress.
        //
        //   record:
        //     The description of a progress activity of some long running operation that
        //     is being executed by a Cmdlet.
        public override void WriteProgress(Int64 sourceId, ProgressRecord record)
        {
            // check if there is a dialog for this already.. then 
            Progress Dlg;
            if (ProgressDialogs.TryGetValue(sourceId, out Dlg) == true)
            {
                // update and check for completion
                // in which case remove it.
                if (record.RecordType == ProgressRecordType.Completed)
                {
                    ProgressDialogs.Remove(sourceId);
                    Dlg.Dispose();
                }
                else
                {
                    if (!Dlg.IsHandleCreated)
                    {
                        // existing dialog, but closed by other means, remove/dispose and create new one
                        ProgressDialogs.Remove(sourceId);
                        Dlg.Dispose();
                        Dlg = new Progress();
                        Dlg.m_Caption = record.Activity;
                        Dlg.m_id = sourceId;
                        Dlg.m_Operation.Text = record.CurrentOperation;
                        if (record.SecondsRemaining != -1)
                        {
                            Dlg.m_Remaining.Text = record.SecondsRemaining.ToString() + "s remaining";

                        }
                        else
                        {
                            Dlg.m_Remaining.Text = "";
                        }
                        Dlg.m_Status.Text = record.StatusDescription;
                        if (record.PercentComplete != -1)
                        {
                            Dlg.SetProgress(record.PercentComplete);
                        }
                        else
                        {
                            Dlg.SetProgress(0);
                        }
                        ProgressDialogs.Add(sourceId, Dlg);
                        Dlg.Show();
                    }
                    else
                    {
                        // existing found - update it
                        Dlg.m_Caption = record.Activity;
                        Dlg.m_id = sourceId;
                        Dlg.m_Operation.Text = record.CurrentOperation;
                        if (record.SecondsRemaining != -1)
                        {
                            Dlg.m_Remaining.Text = record.SecondsRemaining.ToString() + "s remaining";

                        }
                        Dlg.m_Status.Text = record.StatusDescription;

                        if (record.PercentComplete != -1)
                        {
                            Dlg.SetProgress(record.PercentComplete);
                        }
                        Dlg.Update();
                    }
                }
            }
            else
            {
                // create new progress entry 
                Dlg = new Progress();
                Dlg.m_Caption = record.Activity;
                Dlg.m_id = sourceId;
                Dlg.m_Operation.Text = record.CurrentOperation;
                if (record.SecondsRemaining != -1)
                {
                    Dlg.m_Remaining.Text = record.SecondsRemaining.ToString() + "s remaining";

                }
                else
                {
                    Dlg.m_Remaining.Text = "";
                }
                Dlg.m_Status.Text = record.StatusDescription;

                if (record.PercentComplete != -1)
                {
                    Dlg.SetProgress(record.PercentComplete);
                }
                else
                {
                    Dlg.SetProgress(0);
                }
                ProgressDialogs.Add(sourceId, Dlg);
                Dlg.Show();

            }
        }

        // 
        // Summary:
        //     Writes a verbose message to the output display of the host.
        //
        // Parameters:
        //   message:
        //     The message to display.
        //
        public override void WriteVerboseLine(string message)
        {
            SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2,
                String.Format(CultureInfo.CurrentCulture,
                "VERBOSE: {0}", message));
        }

        // 
        // Summary:
        //     Writes a warning message to the output display of the host.
        //
        // Parameters:
        //   message:
        //     The message to display.
        //
        public override void WriteWarningLine(string message)
        {
            SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2,
                String.Format(CultureInfo.CurrentCulture,
                "WARNING: {0}", message));
        }

        #endregion

        #region Content methods

        public void AddBreakPoint(Int64 line)
        {
            // add an entry for breakpoints
            m_BreakPoints.Add(line, 1);
        }
        public void RemoveBreakpoint(Int64 line)
        {
            m_BreakPoints.Remove(line);
        }

        public void ClearBreakPoints()
        {
            m_BreakPoints.Clear();
        }

        public bool IsBreakPoint(Int64 line)
        {
            return m_BreakPoints.ContainsKey(line);
        }

        public bool HasBreakPoints()
        {
            if (m_BreakPoints.Count > 0)
                return true;
            return false;
        }

        public void AddFunctionContext(string name, Int64 start, Int64 end)
        {
            FunctionContext fc = new FunctionContext();
            fc.Name = name;
            fc.StartLine = start;
            fc.EndLine = end;
            FunctionContexts.Add(fc);
        }

        public void ClearFunctionContext()
        {
            FunctionContexts.Clear();
        }

        public void ClearCallStack()
        {
            CallStack.Clear();
        }

        public string GetCallStack()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string st in CallStack)
            {
                sb.Append(st);
                sb.Append("\n");
            }
            sb.Append("(Global Code)\n");
            return sb.ToString();
        }

        private int StackLevelTarget;
        public System.Management.Automation.Runspaces.Runspace m_ScriptRunSpace;

        public void SetStackTarget(int levelmod)
        {
            StackLevelTarget = CallStack.Count + levelmod;
        }

        public string GetValue(string name)
        {
            return (String)m_VariablesCollection[name];
        }

        // the last variable listing, one name=value line each
        public string GetVariables()
        {
            StringBuilder sb = new StringBuilder();
            foreach (DictionaryEntry Entry in m_VariablesCollection)
            {
                sb.AppendFormat("{0}={1}\n", Entry.Key, Entry.Value);
            }
            return sb.ToString();
        }

        // listing variables: 
        bool m_bVariableListing;
        private string VarKey;
        private string VarValue;

        #endregion
    }
}

/*
 * Wraps PowerShell for a host window: it finds the engine through the registry, then opens a plain
 * query runspace, a script runspace bound to a custom PWSHHost, and later a debug runspace that
 * shares that host. Query methods build small PowerShell scripts, usually prefixed with alias,
 * snap-in and variable lines collected from the profiles, and return the output as
 * newline-separated text, while command syntax and alias lists are cached once during Init.
 * RunScript and DebugScript first pass the script through ParamQuery, which comments out a leading
 * param block and prompts for each parameter with Read-Host, then invoke it with output sent to
 * out-default on the host. Debugging is driven by writing state values into the host's
 * PWSHHostUserInterface object while DebugScript blocks in Invoke. Text and status go back to the
 * host window through SendMessage, and Init must be called before everything else.
 */
namespace PWSHHelpCtrl
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Management.Automation.Language;
    using System.Management.Automation.Runspaces;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32;

    /// <summary>
    /// The fixed Guid gives the class a stable identifier when it is exposed through COM, and the
    /// members of IPWSHHelp are the public entry points that the host calls.
    /// </summary>
    [Guid("88D65B47-5A5B-4340-8B79-363D7E0E0299")]
    public class CPWSHHelp : IPWSHHelp
    {
        #region Windows interop
        /// <summary>
        /// Message id for text lines sent to the host window; the text travels in lParam, and
        /// callers pass 4 in wParam for most messages and 2 for the debugger failure notice.
        /// </summary>
        const uint WMU_WRITELINE = 2000 + 32;
        /// <summary>
        /// SendMessage is synchronous in Win32, so every output line waits until the host window
        /// has handled it; the handle is a uint taken from the value passed to Init.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern uint SendMessage(uint hWnd,uint Msg,IntPtr wParam,string lParam);
        /// <summary>
        /// Sent once at the end of every DebugScript call, with the debug view handle in wParam and
        /// an empty string.
        /// </summary>
        const uint WMU_DEBUGSTOP=2000+4;
        #endregion Windows interop

        #region Script engine Internals
        /// <summary>
        /// Shared by the script runspace and the debug runspace; every debugger method casts its UI
        /// to PWSHHostUserInterface, so those methods need Init to have created it.
        /// </summary>
        private PWSHHost m_ScriptHost;
        /// <summary>
        /// When false, LoadDebuggerProfile returns without assigning DebuggerProfile; it only
        /// matters before InitDebugger creates the debug runspace.
        /// </summary>
        private bool m_LoadProfilesforDebugger=true;
        /// <summary>
        /// Opened once in Init with the combined profile already run in it, so state left behind by
        /// scripts run through RunScript can persist between runs.
        /// </summary>
        private Runspace m_ScriptRunSpace;
        /// <summary>
        /// Created lazily by InitDebugger and disposed by the DebugProfile setter so it can be
        /// built again with a new profile.
        /// </summary>
        private Runspace m_DebugRunSpace;
        private string m_DebugProfile;
        /// <summary>
        /// True only while m_DebugRunSpace exists and is open; DebugScript refuses to run and
        /// _Close skips the debug runspace while it is false.
        /// </summary>
        private bool m_InitializedDebugRunSpace=false;
        private uint m_HostWindow;
        private uint m_DebugView;
        private string m_DebugFile;
        /// <summary>
        /// Set for the whole time DebugScript is inside Invoke; it blocks a second DebugScript or
        /// InitDebugger and makes the stepping methods return without effect.
        /// </summary>
        private bool m_bDebugging=false;
        /// <summary>
        /// Passed as useLocalScope to AddScript for every debugger pipeline command, so true runs
        /// each command in its own scope rather than in the runspace's global scope.
        /// </summary>
        private bool m_UsePrivateNameSpaceDebugger=true;
        private bool m_UsePrivateNameSpaceRunScript=true;
        /// <summary>
        /// Written only by the DebuggerState getter just before it returns.
        /// </summary>
        private int m_DebuggerState;
        /// <summary>
        /// Widths below 80 are raised to 80 when the buffer size is set for a run.
        /// </summary>
        private int m_outputwidth=80;
        #endregion Script engine Internals

        #region Stand-Alone Script engine internals

        /// <summary>
        /// Result of the last _GetHelp call; GetHelpText returns it, so GetHelp has to come first,
        /// and it is null until then.
        /// </summary>
        private string HelpText;
        /// <summary>
        /// Default-host runspace opened in _Init for every query; profiles are never run in it, and
        /// instead each query script is prefixed with SenseProfile.
        /// </summary>
        private Runspace myRunSpace;
        /// <summary>
        /// The pipeline of the current RunScript or DebugScript call; StopScript reads it, so a run
        /// must have created it first.
        /// </summary>
        private Pipeline ScriptPipe;
        /// <summary>
        /// Set true once the query runspace opens and cleared on any setup failure; most query
        /// methods return empty results while it is false.
        /// </summary>
        private bool m_bPowerShellInstalled;
        /// <summary>
        /// Computed once in _Init from get-command and get-alias output and only handed out
        /// afterwards, so later snap-ins or profile changes are not reflected.
        /// </summary>
        private string m_strCmdlets;
        private string m_strAliases;
        /// <summary>
        /// Profile1 to Profile4 first hold a file path and are then overwritten by that file's
        /// text, or by an empty string when the file is absent.
        /// </summary>
        private string Profile1;
        /// <summary>
        /// A path set by SetPrivateProfile; a non-empty value becomes the path for Profile2 the
        /// next time LoadProfiles runs.
        /// </summary>
        private string PrivateProfile="";
        private string Profile2;
        private string Profile3;
        private string Profile4;
        private string DebuggerProfile;
        /// <summary>
        /// The four profile texts joined in order; Init runs it in the script runspace, and the
        /// debugger falls back to it when no custom debugger profile file exists.
        /// </summary>
        private string CompleteProfile;
        /// <summary>
        /// Only the set-alias, add-pssnapin and set lines from the profiles, prepended to query
        /// scripts so that aliases and snap-ins from profiles show up in results without running
        /// whole profiles in the query runspace.
        /// </summary>
        private string SenseProfile;
        /// <summary>
        /// Read only by LoadProfiles, so SetLoadProfiles has to be called before Init to have any
        /// effect.
        /// </summary>
        private bool bLoadProfiles = true;
        #endregion	Stand-Alone Script engine internals

        #region ScriptEngine Methods

        /// <summary>
        /// The order matters: _Init loads the profiles and caches the lists in the query runspace
        /// first, then the host and script runspace are created, and the combined profile is run in
        /// that runspace so later scripts see its definitions.
        /// </summary>
        public void Init(uint HostWindow)
        {
            try
            {

                m_HostWindow = HostWindow;
                _Init();
                //create the host 
                m_ScriptHost = new PWSHHost(m_HostWindow);
                //create the Run Space
                m_ScriptRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);

                //open the run space
                m_ScriptRunSpace.Open();

                // The profile pipeline is created even when there is no profile text, and it is
                // then never invoked.
                Pipeline ProfilePipeline = m_ScriptRunSpace.CreatePipeline();

                // A failing profile is ignored so that the script runspace stays usable.
                try
                {
                    if (CompleteProfile.Length > 0)
                    {
                        ProfilePipeline.Commands.AddScript(CompleteProfile);
                        ProfilePipeline.Commands.Add("out-default");
                        // Command 0 is the profile script; merging its errors into its output lets
                        // out-default print them on the host along with normal output.
                        ProfilePipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                        ProfilePipeline.Invoke();
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // Any failure during setup, including one from the registry lookup, marks
                // PowerShell as unavailable so later calls return empty results.
                m_bPowerShellInstalled = false;

            }

        }
        public void Close()
        {
            _Close();
        }
        public bool GetHelpText(out string text)
        {
            text = HelpText;
            return true;
        }
        /// <summary>
        /// The out value is the length of the trimmed help text, or 0 when PowerShell is
        /// unavailable; the return value is true in every case.
        /// </summary>
        public bool GetHelp(string command, out int len)
        {

            len = _GetHelp(command);
            return true;
        }
        /// <summary>
        /// Only affects profile loading that happens later, which in the shown code is inside Init.
        /// </summary>
        public void SetLoadProfiles(bool bLoad)
        {
            bLoadProfiles = bLoad;
        }
        #endregion	ScriptEngine Methods

        #region Implementation

        /// <summary>
        /// Produces a single-quoted PowerShell literal, so the value is passed as text and not
        /// parsed as code; for example it's becomes 'it''s'. A null or empty value yields nothing,
        /// so the argument simply disappears from the command line.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value) + "'";
        }

        private int _Init()
        {
            // GetValue returns the default empty string when the value is missing; it returns null
            // when the key itself is missing, and the exception from Length then reaches the catch
            // in Init.
            string PowerShellHome = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine", "ApplicationBase", "");
            if (PowerShellHome.Length <= 0)
            {
                m_bPowerShellInstalled = false;
                return 0;
            }
            // No custom host here, so query results come back only as returned objects and nothing
            // is printed to the host window.
            myRunSpace = RunspaceFactory.CreateRunspace();
            myRunSpace.Open();
            m_bPowerShellInstalled = true;
            // Profiles must be loaded before the two caches are built, because both cached queries
            // prepend SenseProfile.
            LoadProfiles();
            m_strCmdlets = _GetCmdLetSyntax();
            m_strAliases = _GetAliasList();
            return 0;
        }
        /// <summary>
        /// Reads the file line by line, left-trims each line, and rebuilds the text with \n
        /// endings; lines starting with set-alias, add-pssnapin or "set " (case-insensitive) are
        /// also collected for SenseProfile. For example, "  Set-Alias ll Get-ChildItem" is kept as
        /// "Set-Alias ll Get-ChildItem" in both outputs.
        /// </summary>
        private string LoadProfile(string ProfileName)
        {
            StringBuilder Profile = new StringBuilder();
            StringBuilder SenseProf = new StringBuilder();
            // StreamReader throws if the file cannot be opened, so callers check File.Exists
            // first.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(ProfileName))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // A null trim-character array makes TrimStart remove whitespace.
                    line = line.TrimStart(null);
                    if (line.StartsWith("add-pssnapin pscx", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string warning = "PowerShell Community Extensions detected, profile not loaded";
                        SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, warning);
                        // Returning here drops the whole file, including any lines already
                        // collected for SenseProfile from it.
                        return "";
                    }
                    Profile.Append(line);
                    Profile.Append("\n");
                    //sense Aliases, Snapins and variables from profile
                    if (line.StartsWith("set-alias", StringComparison.CurrentCultureIgnoreCase) ||
                        line.StartsWith("add-pssnapin", StringComparison.CurrentCultureIgnoreCase) ||
                        line.StartsWith("set ", StringComparison.CurrentCultureIgnoreCase))
                    {
                        SenseProf.Append(line);
                        SenseProf.Append("\n");
                    }
                }
            }
            // Appended rather than assigned, so SenseProfile accumulates the lines from every file
            // read since LoadProfiles reset it, including a custom debugger profile.
            SenseProfile += SenseProf.ToString();
            return Profile.ToString();
        }
        /// <summary>
        /// Builds the machine profile path under the system folder and the user profile path under
        /// Documents, takes the private profile path for Profile2, then replaces each of the four
        /// slots with its file text or an empty string before joining them.
        /// </summary>
        private int LoadProfiles()
        {
            // Reset before the early return so that query methods can always read its Length.
            SenseProfile = "";
            if (bLoadProfiles == false)
                return 0;
            string Win32Folder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string MyDocsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            StringBuilder Builder = new StringBuilder();
            Builder.Append(Win32Folder);
            Builder.Append("\\WindowsPowerShell\\v1.0\\profile.ps1");
            Profile1 = Builder.ToString();
            Builder.Remove(0, Builder.Length);
            Builder.Append(MyDocsFolder);
            Builder.Append("\\WindowsPowerShell\\profile.ps1");
            Profile3 = Builder.ToString();
            // With no private profile, Profile2 keeps its earlier value; on the first call that is
            // null, File.Exists returns false for null, and the slot becomes empty.
            if (PrivateProfile.Length > 0)
            {
                Profile2 = PrivateProfile;
            }

            string ProfileContents;
            if (System.IO.File.Exists(Profile1))
            {
                ProfileContents = LoadProfile(Profile1);
                Profile1 = ProfileContents;
            }
            else
            {
                Profile1 = "";
            }
            if (System.IO.File.Exists(Profile2))
            {
                ProfileContents = LoadProfile(Profile2);
                Profile2 = ProfileContents;
            }
            else
            {
                Profile2 = "";
            }
            if (System.IO.File.Exists(Profile3))
            {
                ProfileContents = LoadProfile(Profile3);
                Profile3 = ProfileContents;
            }
            else
            {
                Profile3 = "";
            }
            // Profile4 is given no path in this method, so its result depends on what it held
            // before; File.Exists returns false for null.
            if (System.IO.File.Exists(Profile4))
            {
                ProfileContents = LoadProfile(Profile4);
                Profile4 = ProfileContents;
            }
            else
            {
                Profile4 = "";
            }
            // The join order is machine, private, user, then Profile4, so when the text runs a
            // later definition replaces an earlier one with the same name.
            Builder.Remove(0, Builder.Length);
            Builder.Append(Profile1);
            Builder.Append(Profile2);
            Builder.Append(Profile3);
            Builder.Append(Profile4);

            CompleteProfile = Builder.ToString();
            return 0;
        }
        /// <summary>
        /// Uses the custom debugger profile file when it exists and otherwise the combined profile
        /// text; reading the custom file also adds its sensed lines to SenseProfile used by
        /// queries.
        /// </summary>
        private int LoadDebuggerProfile()
        {
            if (m_LoadProfilesforDebugger == false)
                return 0;
            if (System.IO.File.Exists(m_DebugProfile))
            {
                DebuggerProfile = LoadProfile(m_DebugProfile);
            }
            else
            {
                DebuggerProfile = CompleteProfile;
            }
            return 0;
        }
        /// <summary>
        /// Builds, for example, get-Command 'dir' | Format-List | out-string after any SenseProfile
        /// lines; out-string turns the formatted text into a string, so the first result object
        /// holds all of it.
        /// </summary>
        private int _GetHelp(string command)
        {
            if (m_bPowerShellInstalled == false)
                return 0;
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-Command ");
            Builder.Append(QuoteArgument(command));
            Builder.Append(" | Format-List | out-string");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            HelpText = PSOutput[0].ToString().Trim();
            return HelpText.Length;
        }
        /// <summary>
        /// Closes the query runspace, then the debug runspace if it was created, then the script
        /// runspace; nothing is closed when PowerShell was marked unavailable.
        /// </summary>
        private int _Close()
        {
            if (m_bPowerShellInstalled == false)
                return 0;
            myRunSpace.Close();
            if (m_InitializedDebugRunSpace)
            {
                m_DebugRunSpace.Close();
            }
            m_ScriptRunSpace.Close();
            return 0;
        }
        private string _GetCmdLetSyntax()
        {
            if (m_bPowerShellInstalled == false)
                return "";
            Collection<PSObject> PSOutput = null;
            Collection<PSObject> PSOutput2 = null;
            StringBuilder ListBuilder = new StringBuilder();
            StringBuilder Builder = new StringBuilder();
            StringBuilder Builder2 = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-command -syntax");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
            }
            MyPipeline.Dispose();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder2.Append(SenseProfile);
                Builder2.Append("\n");
            }
            Builder2.Append("get-command -commandtype function");
            MyPipeline = myRunSpace.CreatePipeline(Builder2.ToString());
            PSOutput = MyPipeline.Invoke();
            len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                string ObjectKey = PSOutput[i].ToString().Trim();
                // Names containing a colon and empty names are skipped so that no per-function
                // lookup runs for them.
                if (ObjectKey.Contains(":") == false && ObjectKey.Length > 0)
                {
                    StringBuilder Builder3 = new StringBuilder();
                    StringBuilder Builder1 = new StringBuilder();
                    Builder3.Append("get-command -name ");
                    Builder3.Append(ObjectKey);
                    Builder3.Append(" -syntax");
                    // The per-function lookup runs without SenseProfile and with the name
                    // unquoted.
                    Pipeline MyPipe = myRunSpace.CreatePipeline(Builder3.ToString());
                    PSOutput2 = MyPipe.Invoke();
                    Builder1.Append(ObjectKey);
                    Builder1.Append(" ");
                    Builder1.Append(PSOutput2[0].ToString().Trim());
                    string syntax = Builder1.ToString();
                    ListBuilder.AppendLine(syntax.Replace("\r\n", "@#@")); 
                }
            }
            return ListBuilder.ToString();
        }

        /// <summary>
        /// Returns the text cached during Init; it is null if Init never got that far.
        /// </summary>
        public void GetCmdLetSyntax(out string list)
        {
            list = m_strCmdlets;
        }
        /// <summary>
        /// Lists get-command results, one trimmed line per command, after the SenseProfile lines
        /// have run.
        /// </summary>
        public void GetCmdLets(out string list)
        {
            if (m_bPowerShellInstalled == false)
            {
                list = "";
                return;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder ListBuilder = new StringBuilder();
            StringBuilder Builder = new StringBuilder();
            StringBuilder Builder2 = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-command");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
            }
            MyPipeline.Dispose();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder2.Append(SenseProfile);
                Builder2.Append("\n");
            }
            Builder2.Append("get-command -commandtype function");
            MyPipeline = myRunSpace.CreatePipeline(Builder2.ToString());
            PSOutput = MyPipeline.Invoke();
            len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {

                string ObjectKey = PSOutput[i].ToString().Trim();
                if (ObjectKey.Contains(":") == false)
                {
                    ListBuilder.AppendLine();
                }
            }
            list = ListBuilder.ToString();
        }
        /// <summary>
        /// With bForceLoad, the first script adds the snap-in before listing its commands and the
        /// second script removes it again; both scripts run in the same query runspace, so the
        /// snap-in stays loaded only between the two calls.
        /// </summary>
        public string GetSnapinCmdlets(string snapin,bool bForceLoad)
        {
            if (m_bPowerShellInstalled == false)
            {
                return "";
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder ListBuilder = new StringBuilder();
            StringBuilder Builder = new StringBuilder();
            StringBuilder Builder2 = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            if (bForceLoad == true)
            {
                Builder.Append("Add-Pssnapin ");
                Builder.Append(QuoteArgument(snapin));
                Builder.Append("\n");
            }
            Builder.Append("get-command -pssnapin ");
            Builder.Append(QuoteArgument(snapin));
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
            }
            MyPipeline.Dispose();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder2.Append(SenseProfile);
                Builder2.Append("\n");
            }
            if (bForceLoad == true)
            {
                Builder2.Append("Remove-Pssnapin ");
                Builder2.Append(QuoteArgument(snapin));
                Builder2.Append("\n");
            }
            Builder2.Append("get-command -commandtype function");
            MyPipeline = myRunSpace.CreatePipeline(Builder2.ToString());
            PSOutput = MyPipeline.Invoke();
            len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {

                string ObjectKey = PSOutput[i].ToString().Trim();
                if (ObjectKey.Contains(":") == false)
                {
                    ListBuilder.AppendLine();
                }
            }
            return ListBuilder.ToString();
        }
        /// <summary>
        /// Runs get-alias on each call, unlike GetAliasList, which returns the list cached at Init.
        /// </summary>
        public void GetAliases(out string list)
        {
            if (m_bPowerShellInstalled == false)
            {
                list = "";
                return;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder ListBuilder = new StringBuilder();
            StringBuilder Builder = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-alias");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
            }
            list = ListBuilder.ToString();
        }
        /// <summary>
        /// Runs get-command -syntax on the alias name without quoting and returns the first trimmed
        /// result; the replacement below changes every question mark in the name, not only the
        /// leading one.
        /// </summary>
        private string GetAliasName(string alias)
        {
            if (m_bPowerShellInstalled == false)
                return "";
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-command -syntax ");
            //Fix to precede ? with escaping backticks
            if (alias.StartsWith("?"))
            {
                alias = alias.Replace("?", "``?");
            }
            Builder.Append(alias);
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            return PSOutput[0].ToString().Trim();
        }
        /// <summary>
        /// Produces one line per alias in the form "alias syntax" by running GetAliasName for each
        /// alias, so one extra pipeline runs per alias during Init.
        /// </summary>
        private string _GetAliasList()
        {
            if (m_bPowerShellInstalled == false)
                return "";
            Collection<PSObject> PSOutput = null;
            StringBuilder ListBuilder = new StringBuilder();
            StringBuilder Builder = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-alias");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                string Alias = PSOutput[i].ToString().Trim();
                ListBuilder.Append(Alias);
                ListBuilder.Append(" ");
                string cmd = GetAliasName(Alias);
                ListBuilder.AppendLine(cmd);
            }
            return ListBuilder.ToString();
        }
        public void GetAliasList(out string list)
        {
            list = m_strAliases;
        }
        /// <summary>
        /// Runs without SenseProfile; out-string returns the help listing as text, and each result
        /// is trimmed and put on its own line.
        /// </summary>
        public void GetAboutList(out string list)
        {
            if (m_bPowerShellInstalled == false)
            {
                list = "";
                return;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder ListBuilder = new StringBuilder();

            Pipeline MyPipeline = myRunSpace.CreatePipeline("get-help about* | Format-List | out-string");
            PSOutput = MyPipeline.Invoke();
            int len = PSOutput.Count;
            for (int i = 0; i < len; i++)
            {
                ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
            }
            list = ListBuilder.ToString();
        }
        /// <summary>
        /// Returns the trimmed text of the first result object.
        /// </summary>
        public void GetExecutionPolicy(out string policy)
        {
            if (m_bPowerShellInstalled == false)
            {
                policy = "";
                return;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            Builder.Append("get-Executionpolicy");
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            PSOutput = MyPipeline.Invoke();
            policy = PSOutput[0].ToString().Trim();
        }
        /// <summary>
        /// The policy name is quoted as a literal, and failures from Invoke are not caught here, so
        /// they reach the caller.
        /// </summary>
        public void SetExecutionPolicy(string policy)
        {
            if (m_bPowerShellInstalled == false)
                return;
            StringBuilder Builder = new StringBuilder();
            Builder.Append("Set-Executionpolicy ");
            Builder.Append(QuoteArgument(policy));
            Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
            MyPipeline.Invoke();
        }
        /// <summary>
        /// Runs two separate scripts, both formatted at width 120. -ErrorAction Stop turns a
        /// command-not-found error into a RuntimeException, and its message is returned in place of
        /// the text, so each out value holds either the result or an error message.
        /// </summary>
        public void GetCommandHelp(string command, out string syntax, out string help)
        {
            if (m_bPowerShellInstalled == false)
            {
                help = "";
                syntax = "";
                return;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            // build the ProfileScript (SenseProfile contains profile stuff)
            if (SenseProfile.Length > 0)
            {
                Builder.Append(SenseProfile);
                Builder.Append("\n");
            }
            Builder.Append("get-Command ");
            Builder.Append(QuoteArgument(command));
            Builder.Append(" -ErrorAction Stop | Format-List | out-string -width 120");
            try
            {
                Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
                PSOutput = MyPipeline.Invoke();
                syntax = PSOutput[0].ToString().Trim();
            }
            catch (RuntimeException e)
            {
                syntax = e.Message;
            }
            // build the HelpScript (get help for command)
            Builder.Remove(0, Builder.Length);
            Builder.Append("get-help ");
            Builder.Append(QuoteArgument(command));
            Builder.Append(" -full -ErrorAction Stop | out-string -width 120");
            try
            {
                Pipeline  MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
                PSOutput = MyPipeline.Invoke();
                help = PSOutput[0].ToString().Trim();
            }
            catch (RuntimeException e)
            {
                help = e.Message;
            }
        }
        /// <summary>
        /// Lists registered snap-ins one per line; a RuntimeException leaves the result empty.
        /// </summary>
        public string GetSnapins()
        {
            string Snapins = "";
            if (m_bPowerShellInstalled == false)
            {
                return Snapins;
            }
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            StringBuilder ListBuilder = new StringBuilder();

            Builder.Append("Get-PSSnapin * -registered");
            try
            {
                Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
                PSOutput = MyPipeline.Invoke();
                int len = PSOutput.Count;
                for (int i = 0; i < len; i++)
                {
                    ListBuilder.AppendLine(PSOutput[i].ToString().Trim());
                }
                Snapins = ListBuilder.ToString();
            }
            catch (RuntimeException)
            {
            }
            return Snapins;
        }
        /// <summary>
        /// With an empty signature, the first code-signing certificate from CurrentUser\My is
        /// passed as the positional certificate; otherwise the certificate is read from the given
        /// file with Get-PfxCertificate. Each result line, or the error message, is sent to the
        /// host window.
        /// </summary>
        public void SignScriptFile(string script,string signature)
        {
            if (m_bPowerShellInstalled == false)
                return;
            Collection<PSObject> PSOutput = null;
            StringBuilder Builder = new StringBuilder();
            Builder.Append("Set-AuthenticodeSignature ");
            Builder.Append(QuoteArgument(script));
            Builder.Append(" ");
            if (signature.Length == 0)
            {
                Builder.Append("@(Get-ChildItem cert:\\CurrentUser\\My -codesigning)[0]");
            }
            else
            {
                Builder.Append("-cert (Get-PfxCertificate ");
                Builder.Append(QuoteArgument(signature));
                Builder.Append(")");
            }
            try
            {
                Pipeline MyPipeline = myRunSpace.CreatePipeline(Builder.ToString());
                PSOutput = MyPipeline.Invoke();
                int len = PSOutput.Count;
                for (int i = 0; i < len; i++)
                {
                    string message  = PSOutput[i].ToString().Trim();
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, message);
                }
            }
            catch (RuntimeException e)
            {
                string message = e.Message;
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, message);
            }
                return;
        }
        /// <summary>
        /// Compiles the script through the query runspace's ExecutionContext; NewScriptBlock parses
        /// without running, so a parse error arrives as a RuntimeException carrying its line
        /// number, while other exceptions give only a message and leave line at -1.
        /// </summary>
        public void CheckSyntax(string script,out string message,out int line)
        {
            if (m_bPowerShellInstalled == false)
            {
                message = "";
                line = -1;
                return;
            }
            EngineIntrinsics EngIntrinsics = (EngineIntrinsics)myRunSpace.SessionStateProxy.GetVariable("ExecutionContext");
            CommandInvocationIntrinsics MyIntrinsics = EngIntrinsics.InvokeCommand;
            line = -1;
            message = "";
            try
            {
                MyIntrinsics.NewScriptBlock(script);
            }
            catch (RuntimeException e)
            {
                message = e.Message;
                line = e.ErrorRecord.InvocationInfo.ScriptLineNumber;
            }
            catch (Exception e)
            {
                message = e.Message;
            }
        }
        /// <summary>
        /// Stops ScriptPipe only while it is running; it is meant to be called from another thread
        /// while RunScript or DebugScript blocks in Invoke.
        /// </summary>
        public void StopScript()
        {
            PipelineStateInfo MyPipelineState = ScriptPipe.PipelineStateInfo;
            if (MyPipelineState.State == PipelineState.Running)
            {
                ScriptPipe.Stop();
            }
        }
        /// <summary>
        /// The pipeline holds the optional parameter prompt script, then the rewritten user script,
        /// then out-default. ScriptCommand is the index of the user script, so the error merge and
        /// the arguments apply to it and not to the prompt script.
        /// </summary>
        public void RunScript(string script,string arguments)
        {
            if (m_bPowerShellInstalled == false)
                return;
            ScriptPipe = m_ScriptRunSpace.CreatePipeline();
            // ParamQuery may rewrite script through ref, commenting out its param block, so the
            // prompt code and the changed script have to be added together.
            string QueryScript = ParamQuery(ref script);
            try
            {
                Size BufSiz = new Size();
                BufSiz.Height = 25;
                if (m_outputwidth >= 80)
                {
                    BufSiz.Width = m_outputwidth;
                }
                else
                {
                    BufSiz.Width = 80;
                }
                // The buffer width sets how wide out-default formats the output during this run.
                m_ScriptHost.UI.RawUI.BufferSize = BufSiz;
                if (QueryScript.Length > 0)
                {
                    ScriptPipe.Commands.AddScript(QueryScript, m_UsePrivateNameSpaceRunScript);
                }
                int ScriptCommand = ScriptPipe.Commands.Count;
                ScriptPipe.Commands.AddScript(script, m_UsePrivateNameSpaceRunScript);
                ScriptPipe.Commands.Add("out-default");
                ScriptPipe.Commands[ScriptCommand].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                if (arguments.Length > 0)
                {
                    // The whole argument string is passed to Parameters.Add as one value.
                    ScriptPipe.Commands[ScriptCommand].Parameters.Add(arguments);
                }
                // Invoke blocks until the script ends or StopScript stops it.
                ScriptPipe.Invoke();
            }
            catch (RuntimeException e)
            {
                StringBuilder Builder = new StringBuilder();
                // The reported line is the script line number plus one.
                Builder.AppendFormat("Line {0}: {1}", e.ErrorRecord.InvocationInfo.ScriptLineNumber + 1, e.Message);
                string message = Builder.ToString();
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, message);
            }
            catch (Exception)
            {
            }
            // After every run, whatever the outcome, the buffer goes back to 400 columns and the
            // host's progress dialogs are cleaned up.
            Size RawBufSiz = new Size();
            RawBufSiz.Height = 25;
            RawBufSiz.Width = 400;
            m_ScriptHost.UI.RawUI.BufferSize = RawBufSiz;
            m_ScriptHost.CleanProgressDialogs();
            ScriptPipe.Dispose();
        }
        public int OutputWidth
        {
            set
            {
                m_outputwidth = value;
            }
        }
        /// <summary>
        /// Returns PowerShell code that prompts for each parameter of a leading param block and
        /// comments that block out of script in place. For "param([int]$count = 5,
        /// $name)\nwrite-host $name", script becomes "# param(...)\n..." and the code assigns
        /// [int]$global:count = Read-Host -prompt "Please enter a value for `$count (Default: 5)",
        /// sets 5 when the answer is empty, then prompts for $global:name with no default.
        /// </summary>
        private string ParamQuery(ref string script)
        {
            StringBuilder Builder = new StringBuilder();
            int i = 0;
            char c;
            int ParamBeginIdx = -1;
            int FunctionIdx = -1;
            // Skips comment lines and stops at the first letter or digit, so a param block counts
            // only when it is the script's first word; a function keyword in that place gives no
            // prompts.
            while (i < script.Length)
            {
                c = script[i];
                if (c == '#')
                {
                    while (i < script.Length && script[i] != '\n')
                    {
                        i++;
                    }
                }
                else
                {
                    if (char.IsLetterOrDigit(c) == true)
                    {
                        if (c == 'p' || c == 'P')
                        {
                            if (script.IndexOf("param", i, StringComparison.OrdinalIgnoreCase) == i)
                            {
                                ParamBeginIdx = i;
                            }
                        }
                        if (c == 'f' || c == 'F')
                        {

                            if (script.IndexOf("function", i, StringComparison.OrdinalIgnoreCase) == i)
                            {
                                FunctionIdx = i;
                            }
                        }
                        break;
                    }
                    i++;
                }
            }
            if (ParamBeginIdx == -1)
            {
                return "";
            }
            if ((ParamBeginIdx == -1) || 
                ((FunctionIdx < ParamBeginIdx) && FunctionIdx != -1))
            {
                return "";
            }

            // Commenting starts at the word param, and every newline up to the opening parenthesis
            // gets " # " after it so those lines stay commented.
            script = script.Insert(ParamBeginIdx, "# ");
            while (script[ParamBeginIdx] != '(')
            {
                if (script[ParamBeginIdx] == '\n')
                {
                    script = script.Insert(ParamBeginIdx + 1, " # ");
                    ParamBeginIdx += 3;
                }
                ParamBeginIdx++;
            }
            // QueryBegin marks the start of the current parameter text, QueryEnd is the scan
            // position, and NextEnd is the end of the text to cut, which is shifted when " # " is
            // inserted.
            int QueryEnd = ParamBeginIdx + 1;
            int QueryBegin = QueryEnd;
            int NextEnd = QueryBegin;
            string PromptParam;
            ArrayList ParamList = new ArrayList();
            int InnerParentheses = 0;
            // Scans to the closing parenthesis that matches the opening one; nested parentheses,
            // as in attribute arguments, are counted so their commas do not split parameters.
            while ((script[QueryEnd] != ')' || InnerParentheses != 0))
            {
                // skip over inner function calls
                if (script[QueryEnd] == '(')
                {
                    InnerParentheses++;
                }
                if (script[QueryEnd] == ')')
                {
                    InnerParentheses--;
                }
                // turn on multiple line continuation 
                if (script[QueryEnd] == '\n')
                {
                    script = script.Insert(QueryEnd + 1, " # ");
                    QueryEnd += 3;
                    NextEnd += 3;
                }
                //Found End of statement
                if (script[QueryEnd] == ',' && InnerParentheses == 0)
                {

                    // A top-level comma ends one parameter; the text before it becomes a list
                    // entry and the next entry starts after the comma.
                    PromptParam = script.Substring(QueryBegin, NextEnd - QueryBegin);
					QueryBegin = NextEnd + 1;
					QueryEnd++;
					NextEnd++;
                    ParamList.Add(PromptParam);
                    //Consume following space or tab
                    while (script[QueryEnd] == ' ' || script[QueryEnd] == '\t')
                    {
                        QueryEnd++;
                        QueryBegin++;
                        NextEnd++;
                    }
                    //consume trailing comments
                    if (script[QueryEnd] == '#')
                    {
                        while (script[QueryEnd] != '\n')
                        {
                            QueryEnd++;
                            QueryBegin++;
                            NextEnd++;
                        }
                    }
                    // add pound sign if new line to ensure correct statement break
                    if (script[QueryEnd] == '\n')
                    {
                        script = script.Insert(QueryEnd + 1, " # ");
                        QueryEnd += 3;
                        NextEnd += 3;
                    }
                }
                NextEnd++;
                QueryEnd++;
            }
            //Last param

            if (NextEnd > QueryBegin)
            {
                PromptParam = script.Substring(QueryBegin, NextEnd - QueryBegin);
                // Split on '#' to handle case where comment is 
                // encased in a comma
                int Index = PromptParam.IndexOf('#', Math.Min(3, PromptParam.Length));
                if (Index != -1)
                {
                    PromptParam = PromptParam.Substring(0, Index);
                }
                ParamList.Add(PromptParam);
            }
            // Each entry is cleaned, split into the optional [type] (from the first '[' to the
            // last ']'), the name and the default after '=', and stripped of comments.
            foreach (string VarStatement in ParamList)
            {
                PromptParam = VarStatement.Replace(" # ", "");
                PromptParam = PromptParam.Replace("\n", "");
                PromptParam = PromptParam.Trim();

                int TypeIndex = PromptParam.IndexOf('[');
                string Type;
                int TypeIndexEnd;
                if (TypeIndex != -1)
                {
                    TypeIndexEnd = PromptParam.LastIndexOf(']');
                    if (TypeIndexEnd == -1)
                        Type = "";
                    else
                    {
                        Type = PromptParam.Substring(TypeIndex, TypeIndexEnd - TypeIndex + 1);
                        PromptParam = PromptParam.Remove(TypeIndex, TypeIndexEnd - TypeIndex + 1);
                    }
                }
                else
                {
                    Type = "";
                }
                int IndexOfEqual = PromptParam.IndexOf('=');
                string DefaultValue;
                if (IndexOfEqual != -1)
                {
                    DefaultValue = PromptParam.Substring(IndexOfEqual + 1);
                    PromptParam = PromptParam.Substring(0, IndexOfEqual);
                }
                else
                {
                    DefaultValue = "";
                }
                // consume comments from default values and parameters
                if (DefaultValue.IndexOf('#') != -1)
                {
                    int CommentIndex = DefaultValue.IndexOf('#');
                    DefaultValue = DefaultValue.Substring(0, CommentIndex);
                }
                if (PromptParam.IndexOf('#') != -1)
                {
                    int CommentIndex = PromptParam.IndexOf('#');
                    PromptParam = PromptParam.Substring(0, CommentIndex);
                }
                PromptParam = PromptParam.Trim();
                DefaultValue = DefaultValue.Trim();
                string ParamName = PromptParam;
                // Assigning the $global: form lets the user script, run in its own scope, read the
                // prompted value through normal scope lookup.
                PromptParam = PromptParam.Replace("$", "$global:");
                StringBuilder PromptBuilder = new StringBuilder();
				// A default containing throw, as in the mandatory-parameter idiom, is treated as
				// no default so that it is never run from the prompt code.
				if(DefaultValue.Contains("throw"))
				{
					DefaultValue = "";
				}
                if (DefaultValue.Length == 0)
                {
                    // The backtick keeps the $ in the name from being expanded inside the
                    // double-quoted prompt.
                    PromptBuilder.AppendFormat("\"Please enter a value for `{0}\"", ParamName);
                }
                else
                {
                    // Escape inlined quotes
					string DefVal = DefaultValue.Replace("\"", "`\"");
                    PromptBuilder.AppendFormat("\"Please enter a value for `{0} (Default: {1})\"", ParamName, DefVal);
                }
                // Query user for any missing parameters
                Builder.AppendFormat("\t{0}{1} = Read-Host -prompt {2}\n", Type, PromptParam, PromptBuilder.ToString());
                // Provide default value for parameter if a default exists
                if (DefaultValue.Length > 0)
                {
                    try
                    {
                        // Applies the default only when the answer is null or empty, since
                        // Read-Host returns an empty string when the user just presses Enter.
                        Builder.AppendFormat("\tif( ({0} -eq $null) -or ( {0} -eq \"\")) ", PromptParam);
                        Builder.Append("{");
                        Builder.AppendFormat("{0} = {1}", PromptParam, DefaultValue);
                        Builder.Append("}\n");
                    }
                    catch (Exception e)
                    {
                        StringBuilder DumpBuilder = new StringBuilder();
                        DumpBuilder.AppendFormat("{1}", e.Message);
                        string message = DumpBuilder.ToString();
                        SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, message);
                    }
                }
            }
            Builder.Append("\n");
            return Builder.ToString();
        }
        public string DebugFile
        {
            set
            {
                m_DebugFile = value;
            }
        }
        /// <summary>
        /// Creates, opens and runs the debugger profile in the debug runspace on the shared host
        /// only once; it does nothing while debugging, and it has to run before DebugScript and
        /// again after the DebugProfile setter has discarded the runspace.
        /// </summary>
        public void InitDebugger()
        {
            if (m_bPowerShellInstalled == false)
                return;
            if (m_bDebugging == true)
                return;
            if (m_InitializedDebugRunSpace == false)
            {
                m_DebugRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
                m_DebugRunSpace.Open();
                m_InitializedDebugRunSpace = true;
                LoadDebuggerProfile();
                Pipeline OutputPipeline = m_DebugRunSpace.CreatePipeline();
                try
                {
                    if (DebuggerProfile.Length > 0)
                    {
                        OutputPipeline.Commands.AddScript(DebuggerProfile);
                        OutputPipeline.Commands.Add("out-default");
                        OutputPipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                        OutputPipeline.Invoke();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Pipeline order: save $DebugPreference, run the caller's outputcode, prompt for
        /// parameters, run the user script with out-default, then restore $DebugPreference. Invoke
        /// blocks while the host UI handles breaks, and when it returns the buffer and progress
        /// dialogs are reset, the debugging flag is cleared and the host gets WMU_DEBUGSTOP.
        /// </summary>
        public void DebugScript(string script,string arguments,string outputcode)
        {
            if ((m_bPowerShellInstalled == false) || (m_InitializedDebugRunSpace == false))
                return;
            if (m_bDebugging == true)
                return;
            m_bDebugging = true;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            ScriptPipe = m_DebugRunSpace.CreatePipeline();
            string QueryScript = ParamQuery(ref script);
            try
            {
                Size BufSiz = new Size();
                BufSiz.Height = 25;
                if (m_outputwidth >= 80)
                {
                    BufSiz.Width = m_outputwidth;
                }
                else
                {
                    BufSiz.Width = 80;
                }
                m_ScriptHost.UI.RawUI.BufferSize = BufSiz;
                ScriptPipe.Commands.AddScript("$Script:PSEDEBUGPREF = $Script:DebugPreference", m_UsePrivateNameSpaceDebugger);
                ScriptPipe.Commands.AddScript(outputcode,m_UsePrivateNameSpaceDebugger);
                if (QueryScript.Length > 0)
                {
                    ScriptPipe.Commands.AddScript(QueryScript, m_UsePrivateNameSpaceDebugger);
                }
                int ScriptCommand = ScriptPipe.Commands.Count;
                ScriptPipe.Commands.AddScript(script,m_UsePrivateNameSpaceDebugger);
                ScriptPipe.Commands.Add("out-default");
                ScriptPipe.Commands.AddScript("$Script:DebugPreference = $Script:PSEDEBUGPREF", m_UsePrivateNameSpaceDebugger);
                ScriptPipe.Commands.Add("out-default");

                MyUI.m_bFirstInstruction = false;
                MyUI.ClearCallStack();

                // With no breakpoints the engine starts in break-on-first mode, so execution halts
                // at the first statement instead of running straight through.
                if (MyUI.HasBreakPoints() == true)
                    MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineRun;
                else
                    MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineBreakOnFirst;

                // Points the UI at the debug runspace so that variable lookups during breaks read
                // from it.
                MyUI.m_ScriptRunSpace = m_DebugRunSpace; 
                ScriptPipe.Commands[ScriptCommand].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                if (arguments.Length > 0)
                {
                    ScriptPipe.Commands[ScriptCommand].Parameters.Add(arguments);
                }
                ScriptPipe.Invoke();
                
            }
            catch (RuntimeException e)
            {
                StringBuilder Builder = new StringBuilder();
                Builder.AppendFormat("Line {0}: {1}", e.ErrorRecord.InvocationInfo.ScriptLineNumber + 1, e.Message);
                string message = Builder.ToString();
                // The text from the psdbg-Outvar marker onward is cut from the message.
                if (message.Contains("psdbg-Outvar") == true)
                {
                    int index = message.IndexOf("psdbg-Outvar");
                    message = message.Substring(0, index);
                }
                // When nothing remains after the cut, a fixed multi-line notice is sent with
                // wParam 2 instead of an empty line.
                if (message.Length > 0)
                {
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, message);
                }
                else
                {
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "PrimalScript's PowerShell Debugger has encountered an error and cannot continue.\n");
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "You can help us improve this part of PrimalScript by emailing your script to\n");
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "support@vendor.example (please enclose in a zip file) after removing all personal\n");
                    SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "information, names, passwords, URLS etc.\n");                         
                }
            }
            catch (Exception)
            {
            }
            Size RawBufSiz = new Size();
            RawBufSiz.Height = 25;
            RawBufSiz.Width = 400;
            m_ScriptHost.UI.RawUI.BufferSize = RawBufSiz;
            m_ScriptHost.CleanProgressDialogs();
            ScriptPipe.Dispose();
            m_bDebugging = false;
            // The uint view handle is widened through long to build the IntPtr wParam.
            SendMessage(m_HostWindow, WMU_DEBUGSTOP, (IntPtr)(long)m_DebugView, "");
        }
        /// <summary>
        /// Reports EngineStopped whenever no debug run is in progress; otherwise it reports the
        /// UI's current engine state as an int.
        /// </summary>
        public int DebuggerState
        {
            get
            {
                m_DebuggerState = (int)PWSHHostUserInterface.EEngineState.EngineStopped;
                if (m_bDebugging == true)
                {
                    PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
                    m_DebuggerState = (int)MyUI.m_EngineState;
                }
                return m_DebuggerState;
            }
        }

        /// <summary>
        /// Passes the line to the UI; this works when not debugging, and breakpoints set before
        /// DebugScript decide whether a run starts in run mode.
        /// </summary>
        public void AddBreakPoint(long line)
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.AddBreakPoint(line);
        }
        public void RemoveBreakpoint(long line)
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.RemoveBreakpoint(line);
        }
        public void ClearBreakpoints()
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.ClearBreakPoints();
        }
        /// <summary>
        /// Each stepping command sets a stack target on the UI (0 for step, 1 for step into, -1 for
        /// step out) and then the matching engine state; the blocked DebugScript thread picks up
        /// the change.
        /// </summary>
        public void DebugStep()
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.SetStackTarget(0);
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineSingleStep;
        }
        public void DebugRun()
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineRun;
        }
        /// <summary>
        /// Switches to single-step and stops the pipeline; clearing the flag here makes further
        /// stepping calls return at once, and DebugScript clears it again when Invoke returns.
        /// </summary>
        public void DebugStop()
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineSingleStep;
            StopScript();
            m_bDebugging = false;
        }
        public void DebugStepInto()
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.SetStackTarget(1);
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineStepIn;
        }
        public void DebugStepOut()
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.SetStackTarget(-1);
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineStepOut;
        }
        /// <summary>
        /// The target line is stored before the state changes, so the UI never sees the run-to
        /// state with an old line.
        /// </summary>
        public void RunToLine(long line)
        {
            if (m_bDebugging == false)
                return;
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.m_LineTarget = line;
            MyUI.m_EngineState = PWSHHostUserInterface.EEngineState.EngineRunTo;
        }
        /// <summary>
        /// Returns variables from the UI only while a debug run is in progress; otherwise it
        /// returns an empty string.
        /// </summary>
        public string GetVariables()
        {
            if (m_bDebugging == false)
            {
                return "";
            }
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            return MyUI.GetVariables();
        }
        /// <summary>
        /// Handle sent back in wParam of WMU_DEBUGSTOP when a debug run ends.
        /// </summary>
        public uint DebugView
        {
            set
            {
                m_DebugView = value;
            }
        }
        public bool LoadProfilesforDebugger
        {
            set
            {
                m_LoadProfilesforDebugger = value;
            }
        }
        public bool UsePrivateNameSpaceDebugger
        {
            set
            {
                m_UsePrivateNameSpaceDebugger = value;
            }
        }
        public bool UsePrivateNameSpaceRunScript
        {
            set
            {
                m_UsePrivateNameSpaceRunScript = value;
            }
        }

        /// <summary>
        /// The debug runspace is discarded only when no debug run is in progress; during a run the
        /// new path is stored and takes effect the next time the runspace is built.
        /// </summary>
        public string DebugProfile
        {
            set
            {
                //used to specify a custom Debugger Profile Location
                m_DebugProfile = value;
                //if the debugger runspace has been created close it and
                //dispose it so it can be recreated with new params
                if (m_InitializedDebugRunSpace == true &&
                    m_bDebugging == false)
                {
                    m_DebugRunSpace.Close();
                    m_DebugRunSpace.Dispose();
                    m_InitializedDebugRunSpace = false;
                }
            }
        }
        /// <summary>
        /// Gives the UI a function name with its start and end lines.
        /// </summary>
        public void AddFunctionContext(string name, long start, long end)
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.AddFunctionContext(name, start, end);
        }

        public void ClearFunctionContext()
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            MyUI.ClearFunctionContext();
        }
        public string GetCallStack()
        {
            PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;
            return MyUI.GetCallStack();
        }
        /// <summary>
        /// Returns what EncDec.Encrypt gives for the code and password; its exceptions are not
        /// handled here.
        /// </summary>
        public string  EncryptString(string code, string Password)
        {
            string ciphertext = EncDec.Encrypt(code, Password);
            return ciphertext;
        }
        public string DecryptString(string code, string Password)
        {
            string plaintext = EncDec.Decrypt(code, Password);
            return plaintext;
        }
        /// <summary>
        /// Stores the path only; LoadProfiles reads it, so it has to be set before Init.
        /// </summary>
        public void SetPrivateProfile(string Profile)
        {
            PrivateProfile = Profile;
        }
        /// <summary>
        /// A leading $ is removed before the UI lookup, so "$x" and "x" find the same variable; any
        /// exception is reported to the host window and an empty string is returned.
        /// </summary>
        public string GetValue(string name)
        {
            try
            {
                PWSHHostUserInterface MyUI = (PWSHHostUserInterface)m_ScriptHost.UI;

                // If the variable starts with $ chop off the leading dollar sign
                if (name.StartsWith("$"))
                {
                    name = name.Substring(1);
                }

                return MyUI.GetValue(name);
            }
            catch (Exception e)
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, e.Message);
            }
            return "";
        }
        #endregion Implementation
    }
}

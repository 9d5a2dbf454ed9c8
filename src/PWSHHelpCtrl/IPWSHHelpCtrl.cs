/*
 * Declares the interface through which a host drives a PowerShell help, script-running and
 * debugging component, passing results back as out parameters, bools and plain strings. It
 * declares only signatures, so all behaviour lives in implementing classes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management.Automation;


namespace PWSHHelpCtrl
{
	/// <summary>
	/// The fixed GUID gives this interface a stable identity for COM interop, and changing it
	/// changes the identifier that COM clients bind to.
	/// </summary>
	[Guid("07F70260-57A1-4bd9-90B9-5872F1AD338C")]
	public interface IPWSHHelp
	{
		/// <summary>
		/// HostWindow is passed as a 32-bit unsigned integer, so any value handed in must fit in 32
		/// bits.
		/// </summary>
		void Init(UInt32 HostWindow);
		bool GetHelp(string command, out Int32 len);
		void Close();
		bool GetHelpText(out string text);
		void GetCmdLets(out string list);
		void GetAliases(out string list);
		void GetAboutList(out string list);
		void GetCommandHelp(string command, out string syntax, out string help);
		void SignScriptFile(string script, string signature);
		void GetExecutionPolicy(out string policy);
		void SetExecutionPolicy(string policy);
		void CheckSyntax(string script, out string message, out int line);
		void RunScript(string script, string arguments);
		void GetCmdLetSyntax(out string list);
		void GetAliasList(out string list);
		void SetLoadProfiles(bool bLoad);
		void StopScript();
		/// <summary>
		/// Write-only properties like this one let clients configure a value but never read it back
		/// through this interface.
		/// </summary>
		int OutputWidth
		{
			set;
		}
		string DebugFile
		{
			set;
		}
		/// <summary>
		/// DebuggerState is the one getter here, exposed as a 32-bit integer.
		/// </summary>
		Int32 DebuggerState
		{
			get;
		}
		void DebugScript(string script, string arguments, string outputcode);
		/// <summary>
		/// Breakpoint and run-to-line positions are long values, while CheckSyntax reports its line
		/// as int.
		/// </summary>
		void AddBreakPoint(long line);
		void RemoveBreakpoint(long line);
		void ClearBreakpoints();
		void DebugStep();
		void DebugRun();
		void DebugStop();
		void DebugStepInto();
		void DebugStepOut();
		void RunToLine(long line);
		string GetVariables();
		UInt32 DebugView
		{
			set;
		}
		void AddFunctionContext(string name, long start, long end);
		void ClearFunctionContext();
		string GetCallStack();
		string GetValue(string name);
		bool LoadProfilesforDebugger
		{
			set;
		}
		bool UsePrivateNameSpaceDebugger
		{
			set;
		}
		bool UsePrivateNameSpaceRunScript
		{
			set;
		}
		string DebugProfile
		{
			set;
		}
		void InitDebugger();
		string GetSnapins();
		string GetSnapinCmdlets(string snapin, bool bForceLoad);
		string EncryptString(string code, string Password);
		string DecryptString(string code, string Password);
		void SetPrivateProfile(string Profile);
	}
}

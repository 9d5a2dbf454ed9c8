// Part of the engine stand-in (see README): what Windows PowerShell has and PowerShell 7 on Linux
// lacks, supplied in every runspace the engine opens.
namespace PWSHHelpCtrl.Stubs
{
    using System.Management.Automation.Runspaces;

    static class WindowsParts
    {
        public static InitialSessionState AddTo(InitialSessionState state)
        {
            // Windows PowerShell has no alias without its command: Receive-PSSession is not here
            state.Commands.Remove("rcsn", typeof(SessionStateAliasEntry));
            return state;
        }
    }
}

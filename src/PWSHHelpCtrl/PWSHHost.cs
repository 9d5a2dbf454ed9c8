using System;
using System.Management.Automation.Host;

namespace PWSHHelpCtrl
{
    // the control's PSHost: its UI writes to the editor's window that Init was given
    class PWSHHost : PSHost
    {
        private PWSHHostUserInterface myHostUserInterface = new PWSHHostUserInterface();

        public PWSHHost(UInt32 HostWindow)
        {
            myHostUserInterface.m_HostWindow = HostWindow;
        }

        public override PSHostUserInterface UI
        {
            get
            {
                return myHostUserInterface;
            }
        }

        public void CleanProgressDialogs()
        {
            myHostUserInterface.CleanProgressDialogs();
        }
    }
}

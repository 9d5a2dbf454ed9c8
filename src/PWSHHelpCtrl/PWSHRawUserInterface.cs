using System;
using System.Management.Automation.Host;

namespace PWSHHelpCtrl
{
    // the width of formatted output: RunScript and DebugScript set it from OutputWidth
    class PWSHRawUserInterface : PSHostRawUserInterface
    {
        private Size m_BufferSize;

        public PWSHRawUserInterface()
        {
            m_BufferSize.Width = 400;
            m_BufferSize.Height = 25;
        }

        public override Size BufferSize
        {
            get
            {
                return m_BufferSize;
            }
            set
            {
                m_BufferSize = value;
            }
        }
    }
}

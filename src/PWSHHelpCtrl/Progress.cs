using System;
using System.Windows.Forms;

namespace PWSHHelpCtrl
{
    // modeless dialog of one Write-Progress activity: the activity is its caption
    class Progress : PWSHDialog
    {
        public Int64 m_id;
        public Label m_Status = new Label();
        public Label m_Operation = new Label();
        public Label m_Remaining = new Label();
        private ProgressBar m_Bar = new ProgressBar();

        public Progress()
        {
            Arrange(false, m_Status, m_Bar, m_Operation, m_Remaining);
        }

        public void SetProgress(int percent)
        {
            m_Bar.Value = percent;
            Application.DoEvents();
        }

        // the thread that runs the script pumps no messages: paint what has changed here
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Application.DoEvents();
        }
    }
}

/*
 * Choice dialog that lists the options under a message. m_Selection starts at -1, and only an OK
 * click copies the list's selected index into it, which is -1 if nothing is selected.
 */
using System;
using System.Windows.Forms;

namespace PWSHHelpCtrl
{
    // PromptForChoice: m_Selection is the index of the chosen item
    class PromptChoiceDlg : PWSHDialog
    {
        public Label m_Message = new Label();
        public ListBox m_Choices = new ListBox();
        public int m_Selection = -1;

        public PromptChoiceDlg()
        {
            Arrange(true, m_Message, m_Choices);
            m_OK.Click += delegate
            {
                m_Selection = m_Choices.SelectedIndex;
            };
        }
    }
}

using System;
using System.Windows.Forms;

namespace PWSHHelpCtrl
{
    // asks for one field: Read-Host, ReadLine and the param() questions of RunScript
    class CPrompt : PWSHDialog
    {
        public Label m_Message = new Label();
        public Label m_Field = new Label();
        public TextBox m_Text = new TextBox();

        public CPrompt()
        {
            Arrange(true, m_Message, m_Field, m_Text);
        }
    }
}

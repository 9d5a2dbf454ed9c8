using System;
using System.Windows.Forms;

namespace PWSHHelpCtrl
{
    // PromptForCredential (Get-Credential): user name and masked password
    class Credentials : PWSHDialog
    {
        public Label m_Message = new Label();
        public Label m_Target = new Label();
        public TextBox m_UserName = new TextBox();
        public TextBox m_Password = new TextBox();

        public Credentials()
        {
            Label UserLabel = new Label();
            UserLabel.Text = "User name:";
            Label PasswordLabel = new Label();
            PasswordLabel.Text = "Password:";
            // Typed characters show as asterisks, but Text still holds the real password.
            m_Password.PasswordChar = '*';
            Arrange(true, m_Message, m_Target, UserLabel, m_UserName, PasswordLabel, m_Password);
        }
    }
}

/*
 * Carries one login attempt to an event handler and back. The user name, password, chosen
 * connection and language id are fixed at construction, while the handler reports the outcome
 * through the settable LoginOk, LoginErrorCode, LoginErrorMessage and ExitApplication.
 */
using System;
using ZalleTor.U7.Base.AppConfiguration;

namespace ZalleTor.U7.Base.FormLogin
{
    public class DoLoginEventArgs : EventArgs
    {
        private readonly string userName;
        public string UserName
        {
            get { return userName; }
        }

        private readonly string password;
        public string Password
        {
            get { return password; }
        }

        private readonly ClientConnection selectedClientConnection;
        public ClientConnection SelectedClientConnection
        {
            get { return selectedClientConnection; }
        }

        /// <summary>
        /// Unlike the three fields above, this one is not readonly, but no member of this class
        /// writes it after the constructor.
        /// </summary>
        private string languageId;
        public string LanguageId
        {
            get { return languageId; }
        }

        /// <summary>
        /// Defaults to false, so a handler that sets nothing leaves LoginOk false, LoginErrorCode
        /// 0, LoginErrorMessage null and ExitApplication false.
        /// </summary>
        private bool loginOk;
        public bool LoginOk
        {
            get { return loginOk; }
            set { loginOk = value; }
        }

        private int loginErrorCode;
        public int LoginErrorCode
        {
            get { return loginErrorCode; }
            set { loginErrorCode = value; }
        }

        private string loginErrorMessage;
        public string LoginErrorMessage
        {
            get { return loginErrorMessage; }
            set { loginErrorMessage = value; }
        }

        private bool exitApplication;
        public bool ExitApplication
        {
            get { return exitApplication; }
            set { exitApplication = value; }
        }


        public DoLoginEventArgs(string userName, string password, ClientConnection selectedClientConnection, string languageId)
        {
            this.userName = userName;
            this.password = password;
            this.selectedClientConnection = selectedClientConnection;
            this.languageId = languageId;
        }
    }
}

/*
 * Holds the texts of one language for a login form: a language id and description, two button
 * captions, five labels and four error messages. The constructor fills every field by position,
 * and each property then reads or replaces one field without checks, so nulls or empty strings are
 * kept as given.
 */
namespace ZalleTor.U7.Base.AppConfiguration
{
    public class FormLoginText
    {
        /// <summary>
        /// These two identify which language the texts below belong to; nothing here ties them to a
        /// culture or checks their format.
        /// </summary>
        private string languageId;
        private string languageDescription;

        private string buttonCancel;
        private string buttonLogin;

        private string labelCaption;
        private string labelApplicationName;
        private string labelUserName;
        private string labelPassword;
        private string labelServer;

        /// <summary>
        /// Error messages are kept apart from the labels and buttons, and the constructor takes
        /// them last, in this same order.
        /// </summary>
        private string errorNotUserName;
        private string errorNotPassword;
        private string errorNotServer;
        private string errorLogin;

        /// <summary>
        /// All thirteen parameters are strings, so the compiler cannot catch a swapped argument;
        /// callers must pass them in the declared order: language id and description, two buttons,
        /// five labels, the three ErrorNot texts, then errorLogin.
        /// </summary>
        public FormLoginText(string languageId, string languageDescription,
                        string buttonCancel, string buttonLogin,
                        string labelCaption, string labelApplicationName, string labelUserName, string labelPassword, string labelServer,
                        string errorNotUserName, string errorNotPassword, string errorNotServer,
                        string errorLogin)
        {
            this.languageId = languageId;
            this.languageDescription = languageDescription;

            this.buttonCancel = buttonCancel;
            this.buttonLogin = buttonLogin;

            this.labelCaption = labelCaption;
            this.labelApplicationName = labelApplicationName;
            this.labelUserName = labelUserName;
            this.labelPassword = labelPassword;
            this.labelServer = labelServer;

            this.errorNotUserName = errorNotUserName;
            this.errorNotPassword = errorNotPassword;
            this.errorNotServer = errorNotServer;

            this.errorLogin = errorLogin;

        }

        /// <summary>
        /// Every setter lets a caller change a single text after construction, for example to patch
        /// one label without rebuilding the object.
        /// </summary>
        public string LanguageId
        {
            get { return languageId; }
            set { languageId = value; }
        }

        public string LanguageDescription
        {
            get { return languageDescription; }
            set { languageDescription = value; }
        }

        public string ButtonCancel
        {
            get { return buttonCancel; }
            set { buttonCancel = value; }
        }

        public string ButtonLogin
        {
            get { return buttonLogin; }
            set { buttonLogin = value; }
        }
        public string LabelCaption
        {
            get { return labelCaption; }
            set { labelCaption = value; }
        }
        public string LabelApplicationName
        {
            get { return labelApplicationName; }
            set { labelApplicationName = value; }
        }
        public string LabelUserName
        {
            get { return labelUserName; }
            set { labelUserName = value; }
        }

        public string LabelPassword
        {
            get { return labelPassword; }
            set { labelPassword = value; }
        }

        public string LabelServer
        {
            get { return labelServer; }
            set { labelServer = value; }
        }

        public string ErrorNotUserName
        {
            get { return errorNotUserName; }
            set { errorNotUserName = value; }
        }
        public string ErrorNotPassword
        {
            get { return errorNotPassword; }
            set { errorNotPassword = value; }
        }
        public string ErrorNotServer
        {
            get { return errorNotServer; }
            set { errorNotServer = value; }
        }
        public string ErrorLogin
        {
            get { return errorLogin; }
            set { errorLogin = value; }
        }
    }
}

/*
 * Collects the login form texts as an ordered list with one FormLoginText per entry. Add packs its
 * twelve strings into a new FormLoginText and appends it without checking for an entry with the
 * same language id, so duplicates are kept and a lookup that scans the list takes the first.
 * Readers get entries by index, with foreach, or as a copy of the list.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// Text list for form login (only part of the app axd configuration).
    /// </summary>
    public class FormLoginTextList
    {
        /// <summary>
        /// Add one data
        /// </summary>
        public void Add(string languageId,
                        string buttonCancel,
                        string buttonLogin,
                        string labelApplicationName,
                        string labelCaption,
                        string labelPassword,
                        string labelServer,
                        string labelUserName,
                        string errorNotPassword,
                        string errorNotServer,
                        string errorNotUserName,
                        string errorLogin)
        {
            FormLoginText formLoginText = new FormLoginText();

            formLoginText.LanguageId           = languageId;
            formLoginText.ButtonCancel         = buttonCancel;
            formLoginText.ButtonLogin          = buttonLogin;
            formLoginText.LabelApplicationName = labelApplicationName;
            formLoginText.LabelCaption         = labelCaption;
            formLoginText.LabelPassword        = labelPassword;
            formLoginText.LabelServer          = labelServer;
            formLoginText.LabelUserName        = labelUserName;

            formLoginText.ErrorNotPassword     = errorNotPassword;
            formLoginText.ErrorNotServer       = errorNotServer;
            formLoginText.ErrorNotUserName     = errorNotUserName;
            formLoginText.ErrorLogin           = errorLogin;

            // Appended at the end, so an entry's index is its order of addition.
            list.Add(formLoginText);
        }

        /// <summary>
        /// Return copy of the form login data list
        /// </summary>
        public List<FormLoginText> GetFormLoginDataList()
        {
            // GetRange over the whole list gives a new list holding the same FormLoginText
            // objects: adding or removing in the copy leaves this list alone, but changing a
            // property of an entry shows in both.
            return list.GetRange(0, list.Count);
        }

        /// <summary>
        /// Number of form login texts
        /// </summary>
        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Gets form login text by index.
        /// </summary>
        public FormLoginText this[int index]
        {
            // The index runs from 0 to Count - 1; outside that the inner list throws
            // ArgumentOutOfRangeException.
            get { return list[index]; }
        }

        /// <summary>
        /// A public GetEnumerator is enough for foreach to work over this class, though it
        /// implements no collection interface; the enumerator is the inner list's, so adding during
        /// a loop makes it throw.
        /// </summary>
        public IEnumerator<FormLoginText> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// The only store; every member reads or writes it, and nothing removes entries.
        /// </summary>
        private List<FormLoginText> list = new List<FormLoginText>();
    }

    /// <summary>
    /// Form login text.
    /// Exception is, that all form login texts must be stored in one place.
    /// </summary>
    public class FormLoginText
    {
        /// <summary>
        /// Every other field holds the text for the FormLoginLocalizerEnum value of the same name;
        /// this one tells which language the entry is for and is what
        /// FormLoginLocalizationController matches on.
        /// </summary>
        private string languageId;

        private string buttonCancel;
        private string buttonLogin;
        private string labelApplicationName;
        private string labelCaption;
        private string labelPassword;
        private string labelServer;
        private string labelUserName;

        private string errorNotPassword;
        private string errorNotServer;
        private string errorNotUserName;
        private string errorLogin;

        public string LanguageId
        {
            get { return languageId; }
            set { languageId = value; }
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

        public string LabelApplicationName
        {
            get { return labelApplicationName; }
            set { labelApplicationName = value; }
        }

        public string LabelCaption
        {
            get { return labelCaption; }
            set { labelCaption = value; }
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

        public string LabelUserName
        {
            get { return labelUserName; }
            set { labelUserName = value; }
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

        public string ErrorNotUserName
        {
            get { return errorNotUserName; }
            set { errorNotUserName = value; }
        }

        public string ErrorLogin
        {
            get { return errorLogin; }
            set { errorLogin = value; }
        }
    }
}

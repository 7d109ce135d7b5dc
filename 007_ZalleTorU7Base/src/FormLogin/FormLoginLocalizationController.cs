/*
 * Keeps the login form texts and the selected language in static state and answers text lookups
 * from them. FillLocalizedDatas must run first: it loads the list from the application
 * configuration and picks a language, and both it and the LanguageId setter install a new
 * FormLoginLocalizerAppConfig as the active localizer, which sends every lookup back to
 * GetLocalizedString here.
 */
using System.Collections.Generic;
using ZalleTor.U7.Base.Localization;
using ZalleTor.U7.Base.AppConfiguration;

namespace ZalleTor.U7.Base.FormLogin
{
    /// <summary>
    /// Controller for working with FormLogin localization.
    /// </summary>
    public class FormLoginLocalizationController
    {
        #region Private Members

        /// <summary>
        /// Null until FillLocalizedDatas runs; GetLocalizedString and GetLanguages loop over it, so
        /// calling them earlier throws NullReferenceException.
        /// </summary>
        private static FormLoginTextList formLoginTextList = null;

        #endregion

        #region Public Methods

        /// <summary>
        /// Fill all possible languages
        /// </summary>
        public static void FillLocalizedDatas(string languageId)
        {
            formLoginTextList = AppConfiguration.AppConfiguration.GetFormLoginTexts();
            // A non-empty argument wins, else the first configured entry's language, else cs. For
            // an empty argument and a list whose first entry is en, en is chosen. A null argument
            // throws here.
            if (languageId.Length > 0)
            {
                FormLoginLocalizationController.languageId = languageId;
            }
            else if (formLoginTextList != null && formLoginTextList.Count > 0)
            {
                FormLoginLocalizationController.languageId = formLoginTextList[0].LanguageId;
            }
            else
            {
                FormLoginLocalizationController.languageId = "cs";
            }
            raiseLanguageChanged();
        }

        private static string languageId = "";
        /// <summary>
        /// Selected language
        /// </summary>
        public static string LanguageId
        {
            get { return languageId; }
            set
            {
                languageId = value;
                raiseLanguageChanged();
            }
        }

        /// <summary>
        /// Scans the list in order and answers from the first entry whose language id equals the
        /// selected one exactly, case included; when no entry matches, the result is ??? rather
        /// than an exception.
        /// </summary>
        public static string GetLocalizedString(FormLoginLocalizerEnum id)
        {
            foreach (FormLoginText formLoginText in formLoginTextList)
            {
                if (formLoginText.LanguageId == languageId)
                {
                    switch (id)
                    {
                        case FormLoginLocalizerEnum.ButtonCancel:           { return formLoginText.ButtonCancel; }
                        case FormLoginLocalizerEnum.ButtonLogin:            { return formLoginText.ButtonLogin; }
                        case FormLoginLocalizerEnum.LabelApplicationName:   { return formLoginText.LabelApplicationName; }
                        case FormLoginLocalizerEnum.LabelCaption:           { return formLoginText.LabelCaption; }
                        case FormLoginLocalizerEnum.LabelPassword:          { return formLoginText.LabelPassword; }
                        case FormLoginLocalizerEnum.LabelServer:            { return formLoginText.LabelServer; }
                        case FormLoginLocalizerEnum.LabelUserName:          { return formLoginText.LabelUserName; }
                        case FormLoginLocalizerEnum.ErrorNotPassword:       { return formLoginText.ErrorNotPassword; }
                        case FormLoginLocalizerEnum.ErrorNotServer:         { return formLoginText.ErrorNotServer; }
                        case FormLoginLocalizerEnum.ErrorNotUserName:       { return formLoginText.ErrorNotUserName; }
                        case FormLoginLocalizerEnum.ErrorLogin:             { return formLoginText.ErrorLogin; }
                        // Reached only for a value outside the eleven named cases, such as an
                        // integer cast to the enum.
                        default:
                            return "Neznámý text";
                    }
                }
            }
            return "???";
        }

        /// <summary>
        /// One item per configured text, in list order; a language listed twice appears twice.
        /// </summary>
        public static List<string> GetLanguages()
        {
            List<string> res = new List<string>();

            foreach (FormLoginText formLoginText in formLoginTextList)
            {
                res.Add(formLoginText.LanguageId);
            }

            return res;
        }

        #endregion

        private static void raiseLanguageChanged()
        {
            Localization.AbstractLocalizer<FormLoginLocalizerEnum>.Active = new FormLoginLocalizerAppConfig();
        }
    }
}

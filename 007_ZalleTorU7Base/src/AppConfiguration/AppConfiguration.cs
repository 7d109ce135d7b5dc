using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// Access to the application configuration (app.config).
    /// </summary>
    public static class AppConfiguration
    {
        /// <summary>
        /// Name of the app.config section with the login form texts
        /// (handler FormLoginTextsConfigHandler).
        /// </summary>
        public const string FormLoginTextsSection = "formLoginTexts";

        /// <summary>
        /// Login form texts from app.config, one entry per language in the order of their first
        /// text; empty when the section is missing.
        /// </summary>
        public static FormLoginTextList GetFormLoginTexts()
        {
            FormLoginTextList result = new FormLoginTextList();
            List<LanguageItem> items = ConfigurationManager.GetSection(FormLoginTextsSection) as List<LanguageItem>;
            if (items == null)
            {
                return result;
            }

            List<string> languages = new List<string>();
            foreach (LanguageItem item in items)
            {
                if (!languages.Contains(item.LanguageId))
                {
                    languages.Add(item.LanguageId);
                }
            }

            foreach (string languageId in languages)
            {
                Dictionary<string, string> texts = new Dictionary<string, string>();
                foreach (LanguageItem item in items)
                {
                    if (item.LanguageId == languageId)
                    {
                        texts[item.TextId] = item.Text;
                    }
                }
                result.Add(languageId,
                    getText(texts, "ButtonCancel"), getText(texts, "ButtonLogin"),
                    getText(texts, "LabelApplicationName"), getText(texts, "LabelCaption"), getText(texts, "LabelPassword"),
                    getText(texts, "LabelServer"), getText(texts, "LabelUserName"),
                    getText(texts, "ErrorNotPassword"), getText(texts, "ErrorNotServer"), getText(texts, "ErrorNotUserName"),
                    getText(texts, "ErrorLogin"));
            }
            return result;
        }

        private static string getText(Dictionary<string, string> texts, string textId)
        {
            string text;
            texts.TryGetValue(textId, out text);
            return text;
        }
    }

    /// <summary>
    /// Handler for the formLoginTexts section: &lt;text language="cs" id="ButtonCancel"&gt;&amp;amp;Storno&lt;/text&gt;,
    /// id is a FormLoginLocalizerEnum name.
    /// </summary>
    public class FormLoginTextsConfigHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler Members

        public object Create(object parent, object configContext, XmlNode section)
        {
            List<LanguageItem> items = new List<LanguageItem>();
            foreach (XmlElement xmlElement in section.SelectNodes("text"))
            {
                items.Add(new LanguageItem(xmlElement.GetAttribute("language"), xmlElement.GetAttribute("id"), xmlElement.InnerText));
            }
            return items;
        }

        #endregion
    }
}

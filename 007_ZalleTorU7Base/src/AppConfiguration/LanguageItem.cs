/*
 * Holds one localized text: the language it belongs to, the id naming the text and the text
 * itself. All three are set only by the constructor and are read-only afterwards, so an item never
 * changes.
 */
namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// One localized text
    /// </summary>
    public class LanguageItem
    {
        private string languageId;
        private string textId;
        private string text;

        public LanguageItem(string languageId, string textId, string text)
        {
            this.languageId = languageId;
            this.textId = textId;
            this.text = text;
        }

        public string LanguageId
        {
            get { return languageId; }
        }
        public string TextId
        {
            get { return textId; }
        }
        public string Text
        {
            get { return text; }
        }
    }
}

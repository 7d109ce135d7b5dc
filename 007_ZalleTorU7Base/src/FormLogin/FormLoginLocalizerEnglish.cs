/*
 * Returns fixed English texts for the login form, one per FormLoginLocalizerEnum value, with the
 * same placeholder and kind of fallback as FormLoginLocalizerCzech; no configuration is read, so
 * it works before any is loaded.
 */
using ZalleTor.U7.Base.Localization;

namespace ZalleTor.U7.Base.FormLogin
{
    /// <summary>
    /// Localization texts for english language.
    /// </summary>
    public class FormLoginLocalizerEnglish : AbstractLocalizer<FormLoginLocalizerEnum>
    {

        public override string GetLocalizedString(FormLoginLocalizerEnum id)
        {
            switch (id)
            {
                case FormLoginLocalizerEnum.ButtonCancel:           { return "&Cancel"; }
                case FormLoginLocalizerEnum.ButtonLogin:            { return "&Login"; }
                case FormLoginLocalizerEnum.LabelApplicationName:   { return "{0}"; }
                case FormLoginLocalizerEnum.LabelCaption:           { return "Login into application"; }
                case FormLoginLocalizerEnum.LabelPassword:          { return "Password"; }
                case FormLoginLocalizerEnum.LabelServer:            { return "Server"; }
                case FormLoginLocalizerEnum.LabelUserName:          { return "User name"; }
                case FormLoginLocalizerEnum.ErrorNotPassword:       { return "Password is not enter!"; }
                case FormLoginLocalizerEnum.ErrorNotServer:         { return "Server is not select!"; }
                case FormLoginLocalizerEnum.ErrorNotUserName:       { return "User name is not enter!"; }
                case FormLoginLocalizerEnum.ErrorLogin:             { return "Login failed!"; }
                // Reached only for a value outside the eleven named cases, such as an integer cast
                // to the enum; the caller gets this text instead of an exception.
                default:
                    return "Unknown text";
            }
        }
    }
}

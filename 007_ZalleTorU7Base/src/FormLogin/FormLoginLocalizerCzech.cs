/*
 * Returns fixed Czech texts for the login form, one per FormLoginLocalizerEnum value, without
 * reading any configuration, so it works before anything is loaded; a value outside the switch
 * gets a fallback text instead of an exception.
 */
using ZalleTor.U7.Base.Localization;

namespace ZalleTor.U7.Base.FormLogin
{
    /// <summary>
    /// Localization texts for czech languages.
    /// </summary>
    public class FormLoginLocalizerCzech : AbstractLocalizer<FormLoginLocalizerEnum>
    {
        public override string GetLocalizedString(FormLoginLocalizerEnum id)
        {
            switch (id)
            {
                case FormLoginLocalizerEnum.ButtonCancel: { return "&Storno"; }
                case FormLoginLocalizerEnum.ButtonLogin: { return "&Přihlásit"; }
                // {0} is a composite-format placeholder: formatted with one argument it yields
                // that argument unchanged, so the text becomes exactly the value supplied.
                case FormLoginLocalizerEnum.LabelApplicationName: { return "{0}"; }
                case FormLoginLocalizerEnum.LabelCaption: { return "Přihlášení do aplikace"; }
                case FormLoginLocalizerEnum.LabelPassword: { return "Heslo"; }
                case FormLoginLocalizerEnum.LabelServer: { return "Server"; }
                case FormLoginLocalizerEnum.LabelUserName: { return "Uživatelské jméno"; }
                case FormLoginLocalizerEnum.ErrorNotPassword: { return "Není zadáno heslo!"; }
                case FormLoginLocalizerEnum.ErrorNotServer: { return "Není vybrán server!"; }
                case FormLoginLocalizerEnum.ErrorNotUserName: { return "Není zadáno uživatelské jméno!"; }
                case FormLoginLocalizerEnum.ErrorLogin: { return "Přihlášení se nepodařilo!"; }
                default:
                    return "Neznámý text";
            }
        }
    }
}

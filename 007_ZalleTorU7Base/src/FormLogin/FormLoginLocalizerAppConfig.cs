/*
 * Forwards every lookup to FormLoginLocalizationController, so the text follows that controller's
 * configured list and current language; the controller installs a fresh instance as active each
 * time the language changes.
 */
using ZalleTor.U7.Base.Localization;
using ZalleTor.U7.Base.FormLogin;
using ZalleTor.U7.Base.AppConfiguration;

namespace ZalleTor.U7.Base.FormLogin
{
    /// <summary>
    /// Localization texts for all languages from app.config.
    /// </summary>
    public class FormLoginLocalizerAppConfig : AbstractLocalizer<FormLoginLocalizerEnum>
    {
        #region AbstractLocalizer<FormLoginLocalizerEnum> Members

        public override string GetLocalizedString(FormLoginLocalizerEnum id)
        {
            return FormLoginLocalizationController.GetLocalizedString(id);
        }

        #endregion
    }
}

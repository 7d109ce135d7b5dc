/*
 * Supplies the DevExpress editor controls with UI texts from the shared localization cache, keyed
 * by numeric string id.
 */
using System;
using DevExpress.XtraEditors.Controls;

namespace ZalleTor.App.Client.Localization
{
    public class XtraEditorsLocalizer : Localizer
    {
        public override string GetLocalizedString(StringId id)
        {
            string text = LocalizationCache.Instance.GetText("DevExpress.XtraEditors", (int)id);
            // If no translation is found, the enum member's name is shown instead of blank text.
            if (String.IsNullOrEmpty(text))
                text = id.ToString();

            return text;
        }
    }
}

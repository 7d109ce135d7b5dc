/*
 * Answers grid string requests from LocalizationCache under DevExpress.XtraGrid, falling back to
 * the enum member name when the text is missing or empty.
 */
using System;
using DevExpress.XtraGrid.Localization;

namespace ZalleTor.App.Client.Localization
{
    public class XtraGridLocalizer: GridLocalizer
    {
        public override string  GetLocalizedString(GridStringId id)
        {
 	         string result = LocalizationCache.Instance.GetText("DevExpress.XtraGrid", (int)id);
            if(String.IsNullOrEmpty(result))
                result = id.ToString();
            return result;
        }
    }
}

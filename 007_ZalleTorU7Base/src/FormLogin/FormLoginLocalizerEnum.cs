namespace ZalleTor.U7.Base.FormLogin
{
    /// <summary>
    /// Id for localization FormLogin texts.
    /// </summary>
    public enum FormLoginLocalizerEnum 
    {
        /// <summary>
        /// Each value must be handled by both localizers and by the controller switch, or it falls
        /// back to the unknown-text string.
        /// </summary>
        ButtonCancel, ButtonLogin,
        LabelApplicationName, LabelCaption, LabelPassword, LabelServer, LabelUserName, 
        ErrorNotPassword, ErrorNotServer, ErrorNotUserName, ErrorLogin
    }
}

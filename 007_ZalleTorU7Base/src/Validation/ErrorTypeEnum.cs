namespace ZalleTor.U7.Base.Validation
{
    /// <summary>
    /// Severity of a validation error, from the lowest; a result keeps the highest one given.
    /// </summary>
    public enum ErrorTypeEnum
    {
        None,
        Warning,
        Critical
    }
}

namespace ZalleTor.App.CoreAPI.Remoting
{
    /// <summary>
    /// Služby poskytované agentem.
    /// </summary>
    public enum AgentServicesEnum
    {
        /// <summary>
        /// This value must stay in step with both switches in AgentFactoryCreator.
        /// </summary>
        ServiceFactory = 0
    }
}

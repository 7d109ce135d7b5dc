namespace ZalleTor.App.Core.Registration
{
    /// <summary>
    /// represents method that will handle registration notify event
    /// </summary>
    public delegate void RegistraionHandler(object sender, RegistrationEventArgs e);
}

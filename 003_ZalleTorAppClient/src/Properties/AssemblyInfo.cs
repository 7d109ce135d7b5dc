// log4net reads its configuration from App.Client.exe.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("App.Tests")]

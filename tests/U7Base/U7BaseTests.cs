/*
 * Checks the U7.Base helpers one small case at a time: app.config sections, XML config managers,
 * validation results, a generic cache, service stop and start order, LDAP paths, the
 * ServiceStarter executable and debug indentation. The config-section tests write a temporary
 * configuration file and run ConfigProbe in a fresh AppDomain that uses it. Results cross back
 * from that domain as string arrays. Each call gets its own domain, so static localization state
 * and ConfigurationManager's cached sections never carry over from one call to the next.
 */
using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using ZalleTor.U7.Base.AppConfiguration;
using ZalleTor.U7.Base.Cache;
using ZalleTor.U7.Base.Configurer;
using ZalleTor.U7.Base.FormLogin;
using ZalleTor.U7.Base.Localization;
using ZalleTor.U7.Base.Services;
using ZalleTor.U7.Base.Utility;
using ZalleTor.U7.Base.Utility.ActiveDirectory;
using ZalleTor.U7.Base.Validation;
using Xunit;
using ZalleTor.Tests.AppCore;
using ZalleTor.Tests.DeploymentServer;

namespace ZalleTor.Tests.U7Base
{
    /// <summary>Reads the app.config sections in a domain of its own, whose configuration file the test writes.</summary>
    public class ConfigProbe : MarshalByRefObject
    {
        /// <summary>
        /// Fills the localized texts for the language, then returns the chosen language, the active
        /// localizer's type name, two texts and the comma-joined list of configured languages.
        /// </summary>
        public string[] LoginTexts(string languageId)
        {
            FormLoginLocalizationController.FillLocalizedDatas(languageId);
            AbstractLocalizer<FormLoginLocalizerEnum> active = AbstractLocalizer<FormLoginLocalizerEnum>.Active;
            return new[] { FormLoginLocalizationController.LanguageId, active.GetType().Name,
                active.GetLocalizedString(FormLoginLocalizerEnum.LabelCaption), active.GetLocalizedString(FormLoginLocalizerEnum.ButtonLogin),
                string.Join(",", FormLoginLocalizationController.GetLanguages()) };
        }

        public string[] Connections()
        {
            // The section is read through the handler registered under configSections, so this
            // only works inside a domain whose configuration file declares it.
            ClientConnectionList list = (ClientConnectionList)ConfigurationManager.GetSection("clientConnections");
            return new[] { list[0].Name, list[0].Host, list[0].Port, list[1].Name, list[1].AnonymousLogin.ToString(), list[1].ChannelComponent };
        }
    }

    /// <summary>Config managers, localization, connections, LDAP path, validation, cache, service dependencies.</summary>
    public class U7BaseTests
    {
        private const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""formLoginTexts"" type=""ZalleTor.U7.Base.AppConfiguration.FormLoginTextsConfigHandler, U7.Base"" />
    <section name=""clientConnections"" type=""ZalleTor.U7.Base.AppConfiguration.ClientConnectionsConfigHandler, U7.Base"" />
  </configSections>
  <formLoginTexts>
    <text language=""de"" id=""LabelCaption"">Anmeldung</text>
    <text language=""en"" id=""LabelCaption"">Sign in</text>
    <text language=""en"" id=""ButtonLogin"">&amp;Go</text>
  </formLoginTexts>
  <clientConnections>
    <connection name=""local"" host=""localhost"" port=""8080"" windows-user-name="""" windows-user-password="""" anonymous-login=""false""
      anonymous-user-name="""" anonymous-user-company="""" anonymous-user-password="""" version=""1"" channel-component=""http"" />
    <connection name=""guest"" host=""127.0.0.1"" port=""9090"" windows-user-name="""" windows-user-password="""" anonymous-login=""true""
      anonymous-user-name=""guest"" anonymous-user-company=""c"" anonymous-user-password=""p"" version=""1"" channel-component=""tcp"" />
  </clientConnections>
</configuration>";

        /// <summary>
        /// Writes the config to a temp file and points a new domain's ConfigurationFile at it.
        /// ApplicationBase stays the current base directory, so the test assemblies still load
        /// there. The finally block unloads the domain and deletes the file even when the action
        /// throws.
        /// </summary>
        private static T WithConfig<T>(string config, Func<ConfigProbe, T> action)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, config);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file };
            AppDomain domain = AppDomain.CreateDomain("U7BaseConfig", null, setup);
            try
            {
                // ConfigProbe derives from MarshalByRefObject, so the unwrapped object is a proxy
                // and its methods run inside the new domain.
                return action((ConfigProbe)domain.CreateInstanceAndUnwrap(typeof(ConfigProbe).Assembly.FullName, typeof(ConfigProbe).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        /// <summary>
        /// An empty language id falls back to the first configured language, "de". The XML entity
        /// in "&amp;amp;Go" reaches the caller as "&amp;Go".
        /// </summary>
        [Fact]
        public void LoginTexts_FromAppConfig()
        {
            // the first configured language when none is given; a text missing for it is null
            Assert.Equal(new[] { "de", "FormLoginLocalizerAppConfig", "Anmeldung", null, "de,en" }, WithConfig(Config, p => p.LoginTexts("")));
            Assert.Equal(new[] { "en", "FormLoginLocalizerAppConfig", "Sign in", "&Go", "de,en" }, WithConfig(Config, p => p.LoginTexts("en")));
            // no section: Czech by default, and no texts
            Assert.Equal(new[] { "cs", "FormLoginLocalizerAppConfig", "???", "???", "" }, WithConfig("<configuration/>", p => p.LoginTexts("")));
        }

        [Fact]
        public void ClientConnections_FromAppConfig()
        {
            // Port comes back as the string "8080". The bool AnonymousLogin prints as "True"
            // through ToString.
            Assert.Equal(new[] { "local", "localhost", "8080", "guest", "True", "tcp" }, WithConfig(Config, p => p.Connections()));
        }

        [Fact]
        public void XmlMemoryConfigManager_SavesAndLoads()
        {
            // A null start string is accepted, and SaveConfig then produces XmlData that begins
            // with "<config>".
            XmlMemoryConfigManager manager = new XmlMemoryConfigManager(null);
            manager.SetString("text", "a <b> & \"c\"\r\nd");
            manager.SetString("none", null);
            manager.SetInt("count", 42);
            manager.SetGuid("id", Guid.Empty);
            manager.SetMemoryStream("bin", new MemoryStream(new byte[] { 0, 1, 255 }));
            manager.SaveConfig();
            Assert.StartsWith("<config>", manager.XmlData);

            // Loading from the saved XmlData must restore markup characters, quotes and CRLF
            // exactly.
            XmlMemoryConfigManager loaded = new XmlMemoryConfigManager(manager.XmlData);
            loaded.LoadConfig();
            Assert.Equal("a <b> & \"c\"\r\nd", loaded.GetString("text"));
            // A key set to null reads back as null and is not stored, as ContainsKey shows.
            Assert.Null(loaded.GetString("none"));
            Assert.False(loaded.ContainsKey("none"));
            Assert.Equal(42, loaded.GetInt("count"));
            Assert.Equal(Guid.Empty, loaded.GetGuid("id"));
            Assert.Equal(new byte[] { 0, 1, 255 }, loaded.GetMemoryStream("bin").ToArray());
            // GetInt returns a nullable, so a key that was never set gives null instead of zero.
            Assert.Null(loaded.GetInt("missing"));

            // After ClearConfig, save and load, the cleared string key is expected to read as "",
            // not null.
            loaded.ClearConfig();
            loaded.SaveConfig();
            loaded.LoadConfig();
            Assert.Equal("", loaded.GetString("text"));
        }

        [Fact]
        public void FileConfigManagers_CreateTheirFilesOnce_KeepWhatIsSavedUntilCleared()
        {
            // A fresh directory, named with a new Guid, keeps one run's files apart from any
            // other's.
            string dir = Path.Combine(Path.GetTempPath(), "u7config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The file is written beforehand so the assertion below can show that the
            // custom-controls manager keeps an existing file rather than replacing it.
            File.WriteAllText(Path.Combine(dir, "customcontrols.xml"), "<customControl><kept/></customControl>");
            AbstractConfigManager[] managers = { new ConfigManagerForms(dir), new ConfigManagerCustomControls(dir) };
            // Constructing the forms manager alone creates miscellaneous.xml with an empty form
            // skeleton.
            Assert.Equal("<form><controls></controls></form>", File.ReadAllText(Path.Combine(dir, "miscellaneous.xml")));
            Assert.Equal("<customControl><kept/></customControl>", File.ReadAllText(Path.Combine(dir, "customcontrols.xml")));

            foreach (AbstractConfigManager manager in managers)
            {
                manager.SetString("size", "10x20");
                manager.SaveConfig();
            }
            // New instances prove that values saved by the earlier instances persist in the files.
            AbstractConfigManager[] loaded = { new ConfigManagerForms(dir), new ConfigManagerCustomControls(dir) };
            foreach (AbstractConfigManager manager in loaded)
            {
                manager.LoadConfig();
                Assert.Equal("10x20", manager.GetString("size"));
                manager.ClearConfig();
                manager.SaveConfig();
            }
            ConfigManagerForms cleared = new ConfigManagerForms(dir);
            cleared.LoadConfig();
            Assert.Equal("", cleared.GetString("size"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Validation_KeepsHighestSeverity()
        {
            ValidationResultCollection errors = new ValidationResultCollection();
            errors.AddError("name", "short", ErrorTypeEnum.Warning);
            // This AddError call gives no type, and the result below becomes Critical. The later
            // Warning does not lower it, and all messages stay in insertion order.
            errors.AddError("name", "missing");
            errors.AddError("name", "odd", ErrorTypeEnum.Warning);
            errors.AddError("mail", "odd", ErrorTypeEnum.Warning);

            Assert.Equal(ErrorTypeEnum.Critical, errors["name"].ErrorType);
            Assert.Equal(new[] { "short", "missing", "odd" }, errors["name"].ErrorMesages);
            Assert.Equal(ErrorTypeEnum.Warning, errors["mail"].ErrorType);
            // The indexer returns null for a key that has no errors.
            Assert.Null(errors["other"]);
        }

        /// <summary>
        /// Adds nothing; it gives the test a concrete GenericCache type with int keys and string
        /// values.
        /// </summary>
        private class TextCache : GenericCache<int, string>
        {
        }

        [Fact]
        public void GenericCache_SetsReplacesRemoves()
        {
            TextCache cache = new TextCache();
            cache.SetCachedData(1, "a");
            cache.SetCachedData(1, "b");
            cache.SetCachedData(2, "c");
            cache.RemoveFromCache(2);
            // Removing key 3, which was never added, must not throw.
            cache.RemoveFromCache(3);

            string value;
            Assert.True(cache.TryGetValue(1, out value));
            Assert.Equal("b", value);
            Assert.False(cache.TryGetValue(2, out value));
            Assert.Equal(new[] { "b" }, cache.GetAllData());
        }

        [Fact]
        public void ServiceDependencies_OrderAndUnknownService()
        {
            // no service manager here, and an unknown service: no analysis
            Assert.Null(ServiceDependenciesList.Analyze("NoSuchService_U7Test"));

            // The tree is db, whose dependents are web and api, with proxy and cache under web.
            // The third argument grows by one per tree level.
            ServiceDependenciesList root = new ServiceDependenciesList("db", ServiceControllerStatus.Running, 0);
            ServiceDependenciesList web = new ServiceDependenciesList("web", ServiceControllerStatus.Running, 1);
            web.DependentServices.Add(new ServiceDependenciesList("proxy", ServiceControllerStatus.Stopped, 2));
            web.DependentServices.Add(new ServiceDependenciesList("cache", ServiceControllerStatus.Running, 2));
            root.DependentServices.Add(web);
            root.DependentServices.Add(new ServiceDependenciesList("api", ServiceControllerStatus.Running, 1));

            // The expected stop order puts dependents before the services they depend on: cache,
            // then web, then api, then db. Proxy is left out because it is already stopped. The
            // start order is exactly the reverse.
            Assert.Equal(new[] { "cache", "web", "api", "db" }, root.ListToStop);
            Assert.Equal(new[] { "db", "api", "web", "cache" }, root.ListToStart);
        }

        [Fact]
        public void LdapBrowser_PathFromRootToItem()
        {
            // The path runs from the root DC pair down to the item. Each entry's distinguished
            // name is a suffix of the full one.
            Assert.Equal(new[] { "DC=example,DC=org", "OU=People,DC=example,DC=org", "CN=Jan,OU=People,DC=example,DC=org" },
                LdapBrowser.CreatePathFromItem("CN=Jan,OU=People,DC=example,DC=org").ConvertAll(i => i.DistinquishedName));
        }

        [Fact]
        public void ServiceStarter_LogsItsUsage_AStopEndsAtTheServiceManager()
        {
            // ServiceStarter.exe runs under mono from the repository's bin folder.
            string folder = Path.Combine(DeploymentServerHost.RepositoryRoot(), "bin", "ServiceStarter");
            using (AgentProcess usage = new AgentProcess("mono", "ServiceStarter.exe", folder))
            {
                Assert.True(usage.WaitForExit());
                // With no arguments, the program logs its usage line and exits with 0.
                Assert.Contains("INFO  ServiceUtils.exe <start|stop> <service name> <timeout>", usage.Output);
                Assert.Equal(0, usage.ExitCode);
            }
            using (AgentProcess stop = new AgentProcess("mono", "ServiceStarter.exe stop U7TestService 1000", folder))
            {
                Assert.True(stop.WaitForExit());
                // Stopping a service that is not installed logs the stop message and an exception,
                // and the run is expected to exit with 255.
                Assert.Contains("Zastavuji službu U7TestService, timeout = 1000...", stop.Output);
                Assert.Contains("ERROR Exception!", stop.Output);
                Assert.Equal(255, stop.ExitCode);
            }
        }

        [Fact]
        public void DebugSupport_IndentsByLevel()
        {
            // With 2 spaces per level, two Indent calls give 2 × 2 = 4 spaces.
            DebugSupport debug = new DebugSupport(2);
            debug.Indent();
            debug.Indent();
            Assert.Equal("    ", debug.ActualPrefix);
            debug.DeIndent();
            debug.DeIndent();
            // This third DeIndent call comes after only two indents, and the prefix is expected to
            // end up empty.
            debug.DeIndent();
            Assert.Equal("", debug.ActualPrefix);
        }
    }
}

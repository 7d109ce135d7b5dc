using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    /// <summary>
    /// Element pro konfiguraci uloziste.
    /// </summary>
    public sealed class StorageElement : ConfigurationElement
    {
        /// <summary>
        /// Koeficient pro umisteni souboru oproti skutecne zabirane pameti.
        /// </summary>
        [ConfigurationProperty("diskSpaceCoefficient", DefaultValue = 1.5)]
        public double DiskSpaceCoefficient
        {
            // Multiplier applied to the real size. With the default 1.5, data taking 100 MB is
            // treated as needing 150 MB.
            get { return (double)this["diskSpaceCoefficient"]; }
        }

        /// <summary>
        /// Nastavení konfigurace výchozího adresáře.
        /// </summary>
        [ConfigurationProperty("defaultPath", DefaultValue = @"C:\AppCache")]
        public string DefaultPath
        {
            // Used when the configuration does not set defaultPath.
            get { return (string)this["defaultPath"]; }
        }

        /// <summary>
        /// Pracovni adresář používaný při stahování dat do cache.
        /// </summary>
        [ConfigurationProperty("tempPath", DefaultValue = @"C:\AppCache\Download")]
        public string TempPath
        {
            // The default lies inside the default cache directory; the two settings are
            // independent, so changing defaultPath does not move it.
            get { return (string)this["tempPath"]; }
        }
    }
}

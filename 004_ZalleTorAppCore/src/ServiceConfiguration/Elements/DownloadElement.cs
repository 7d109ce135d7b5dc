using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    /// <summary>
    /// Download settings read from the service configuration. The validators reject values below
    /// their minimums when the section is loaded.
    /// </summary>
    internal sealed class DownloadElement : ConfigurationElement
    {
        /// <summary>
        /// Largest block requested per call, in bytes. The default is 2,000,000, and values below
        /// 1000 are rejected.
        /// </summary>
        [ConfigurationProperty("defaultBlockSize", DefaultValue = 2000000)]
        [IntegerValidator(MinValue = 1000)]
        internal int DefaultBlockSize
        {
            get { return (int)base["defaultBlockSize"]; }
        }

        // První pokus a poté pokusy opakované pro daný soubor
        [ConfigurationProperty("requestMaxAttemptsCount", DefaultValue = 5)]
        [IntegerValidator(MinValue = 1)]
        internal int RequestMaxAttemptsCount
        {
            get { return (int)base["requestMaxAttemptsCount"]; }
        }

        // Maximální počet pokusů pro jeden soubor, pokud souborová výjimka vypadá, že může být řešena
        // opakováním.
        [ConfigurationProperty("fileMaxAttemptsCount", DefaultValue = 10)]
        [IntegerValidator(MinValue = 1)]
        internal int FileMaxAttemptsCount
        {
            get { return (int)base["fileMaxAttemptsCount"]; }
        }

        // Maximální počet pokusů pro přenáškový bod, pokud stále není možné odeslat požadavek na další blok
        // dat.
        [ConfigurationProperty("blockMaxAttemptsCount", DefaultValue = 100)]
        [IntegerValidator(MinValue = 1)]
        internal int BlockMaxAttemptsCount
        {
            get { return (int)base["blockMaxAttemptsCount"]; }
        }

        /// <summary>
        /// Must be at least 1.
        /// </summary>
        [ConfigurationProperty("fullQueueDelay", DefaultValue = 3)]
        [IntegerValidator(MinValue = 1)]
        internal int FullQueueDelay
        {
            get { return (int)base["fullQueueDelay"]; }
        }

        // Pokus pro stejný startovací blok se může opakovat jen tohoto pořadu, nemá smysl pokoušet se o jeden
        // blok poltisíckrát.
        [ConfigurationProperty("startRepeatDelay", DefaultValue = 10)]
        [IntegerValidator(MinValue = 1)]
        internal int StartRepeatDelay
        {
            get { return (int)base["startRepeatDelay"]; }
        }

        /// <summary>
        /// Must be at least 1.
        /// </summary>
        [ConfigurationProperty("networkErrorDelay", DefaultValue = 10)]
        [IntegerValidator(MinValue = 1)]
        internal int NetworkErrorDelay
        {
            get { return (int)base["networkErrorDelay"]; }
        }

        /// <summary>
        /// Must be at least 1. The name suggests it caps the number of entries kept in the download
        /// history log.
        /// </summary>
        [ConfigurationProperty("historyLogSize", DefaultValue = 1000)]
        [IntegerValidator(MinValue = 1)]
        internal int HistoryLogSize
        {
            get { return (int)base["historyLogSize"]; }
        }
    }
}

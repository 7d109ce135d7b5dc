/*
 * Keeps settings as an in-memory list of key and string value pairs that a subclass fills in
 * LoadConfig and writes out in SaveConfig. Each typed Get and Set pair finds a key with
 * getConfigData and converts between the type and its string form; Set adds a new entry when the
 * key is absent, so these setters never create a second entry for a key. Nothing reaches storage
 * until SaveConfig is called.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.IO;

namespace ZalleTor.U7.Base.Configurer
{
    public abstract class AbstractConfigManager
    {
        /// <summary>
        /// LoadConfig in ConfigManagerForms and ConfigManagerCustomControls replaces this list,
        /// dropping entries set before the load.
        /// </summary>
        protected List<ConfigData> configDatas;
        public abstract void LoadConfig();
        public abstract void SaveConfig();
        public abstract void ClearConfig();

        public AbstractConfigManager()
        {
            configDatas = new List<ConfigData>();
        }

        /// <summary>
        /// A key whose value is null or empty counts as absent here, though the getters still find
        /// it: GetString returns that value and the number getters throw on it.
        /// </summary>
        public bool ContainsKey(string param)
        {
            ConfigData cd = getConfigData(param);
            return (cd != null && !string.IsNullOrEmpty(cd.Value));
        }

        #region String

        public string GetString(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                return cd.Value;
            }
            else
            {
                // A missing key gives an empty string, not null, so a missing key and a stored
                // empty value look the same.
                return "";
            }
        }
        public void SetString(string param, string value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value;
        }

        #endregion

        #region Int

        public int? GetInt(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                // Null only means the key is missing; a present key whose text is not an integer,
                // or is empty, makes int.Parse throw rather than return null. The long, double,
                // DateTime and bool getters behave the same.
                return int.Parse(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetInt(string param, int value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value.ToString();
        }

        #endregion

        #region Long

        public long? GetLong(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                return long.Parse(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetLong(string param, long value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value.ToString();
        }

        #endregion

        #region Double

        public double? GetDouble(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                return double.Parse(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetDouble(string param, double value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            // ToString and the matching Parse both use the current culture, so the stored text
            // depends on it: 1.5 is written as 1,5 under a culture with a comma decimal, and
            // reading that under a culture with a dot decimal gives 15. SetDateTime and
            // GetDateTime share this dependence.
            cd.Value = value.ToString();
        }

        #endregion

        #region DateTime

        public DateTime? GetDateTime(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                return DateTime.Parse(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetDateTime(string param, DateTime value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value.ToString();
        }

        #endregion

        #region Bool


        public bool? GetBool(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                // bool.Parse ignores case and surrounding white space, so both the True written by
                // SetBool and a hand-typed true are read.
                return bool.Parse(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetBool(string param, bool value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value.ToString();
        }

        #endregion

        #region Guid

        public Guid? GetGuid(string param)
        {
            ConfigData cd = getConfigData(param);
            // Unlike the other typed getters, an empty value gives null here instead of an
            // exception; text that is not a Guid still makes the constructor throw.
            if (cd != null && !string.IsNullOrEmpty(cd.Value))
            {
                return new Guid(cd.Value);
            }
            else
            {
                return null;
            }
        }
        public void SetGuid(string param, Guid value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                configDatas.Add(cd);
            }
            cd.Value = value.ToString();
        }

        #endregion

        #region Binary data

        /// <summary>
        /// Load binary data from configurer.
        /// Warning! All binary data must be resolved separatly.
        /// </summary>
        /// <param name="param">Config parameter for binary data.</param>
        /// <returns>Binary data for config parameter.</returns>
        public string GetBinaryData(string param)
        {
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                return cd.Value;
            }
            else
            {
                // A missing key gives null here, unlike the empty string from GetString.
                return null;
            }
        }

        /// <summary>
        /// Store binary data into configurer.
        /// Warning! All binary data must be resolved separatly.
        /// </summary>
        /// <param name="param">Config parameter for binary data.</param>
        /// <param name="value">Binary data for config parameter.</param>
        public void SetBinaryData(string param, string value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                // The binary flag is set only when the entry is created; a key made first by
                // another setter keeps false when binary data is later written to it.
                cd.IsBinaryData = true;
                configDatas.Add(cd);
            }
            cd.Value = value;
        }

        public MemoryStream GetMemoryStream(string param)
        {
            MemoryStream result = null;
            ConfigData cd = getConfigData(param);
            if (cd != null)
            {
                // The value must be Base64, as SetMemoryStream writes it; GetBinaryData and
                // SetBinaryData pass their text through without this conversion.
                byte[] buffer = Convert.FromBase64String(cd.Value);
                result = new MemoryStream(buffer);
            }
            return result;
        }

        public void SetMemoryStream(string param, MemoryStream value)
        {
            ConfigData cd = getConfigData(param);
            if (cd == null)
            {
                cd = new ConfigData();
                cd.Param = param;
                cd.IsBinaryData = true;
                configDatas.Add(cd);
            }
            // ToArray copies the whole stream content whatever its Position, so the caller's
            // stream needs no rewinding.
            cd.Value = Convert.ToBase64String(value.ToArray());
        }

        /// <summary>
        /// A linear scan that returns the first entry whose key is equal by ordinal, case-sensitive
        /// comparison, or null; every getter and setter goes through it.
        /// </summary>
        private ConfigData getConfigData(string param)
        {
            ConfigData result = null;
            foreach (ConfigData cd in configDatas)
            {
                if (cd.Param == param)
                {
                    result = cd;
                    break;
                }
            }

            return result;
        }

        #endregion
    }
}

/*
 * Holds one setting: its key, its value always kept as text, and a flag that SetBinaryData or
 * SetMemoryStream sets when they create the entry.
 */
namespace ZalleTor.U7.Base.Configurer
{
    public class ConfigData
    {
        private string param;
        public string Param
        {
            get { return param; }
            set { param = value; }
        }

        private string value;
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        private bool isBinaryData;
        public bool IsBinaryData
        {
            get { return isBinaryData; }
            set { isBinaryData = value; }
        }
    }
}

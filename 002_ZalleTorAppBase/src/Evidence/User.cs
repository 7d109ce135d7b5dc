using System;

namespace ZalleTor.App.Base.Evidence
{
    /// <summary>
    /// Uživatel v evidenci.
    /// </summary>
    [Serializable]
    public class User
    {
        private Guid id;
        private string name;
        private string domain;

        /// <summary>
        /// Identikátor uživatele.
        /// </summary>
        public Guid ID { get => id; set => id = value; }

        /// <summary>
        /// Název uživatele na doméně.
        /// </summary>
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// Název domény uživatele, pokud existuje.
        /// </summary>
        public string Domain { get => domain; set => domain = value; }

        /// <summary>
        /// Plný název uživatele ve tvaru [domain\]userName.
        /// </summary>
        public string FullName
        {
            get
            {
                string retVal;

                // A null or empty domain gives just the name, with no leading backslash.
                if (!String.IsNullOrEmpty(domain))
                    retVal = domain + "\\" + name;
                else
                    retVal = name;

                return retVal;
            }
        }

        /// <summary>
        /// Zpracuje plné jméno uživatele na doméně a uloží je do patřičných vlastností.
        /// </summary>
        /// <param name="value">Název.</param>
        public void ParseFromFullName(string value)
        {
            // The last backslash splits the value, so "a\b\c" gives domain "a\b" and name "c". A
            // null value throws.
            int index = value.LastIndexOf("\\");
            if (index > -1)
            {
                domain = value.Substring(0, index);
                name = value.Substring(index + 1);
            }
            else
            {
                domain = null;
                name = value;
            }
        }
    }
}

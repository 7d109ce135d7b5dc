/*
 * A string-to-string dictionary from placeholder tokens to resolved local values. GetVariables
 * builds it from the token list in ClientVariablesEnum, and ReplaceVariables rewrites a path by
 * substituting each value for its token. The serialization constructor lets the dictionary be
 * rebuilt when it crosses the service boundary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace ZalleTor.App.CoreAPI.Variables
{
    [Serializable]
    public class ClientVariables : Dictionary<String, String>
    {
        #region Static methods

        public static ClientVariables GetVariables()
        {
            Dictionary<String, String> dictionary = new Dictionary<String, String>();
            foreach (String name in ClientVariablesEnum.Values) {
                // Where an entry lists alternatives separated by '|', only the first is expanded,
                // but the whole entry stays the key. For example, "%temp%|%tmp%" is keyed as
                // written and resolved from %temp% alone.
                String value = name.Split('|')[0];

                // GetFullPath makes the value absolute, so an expansion that is not a path, such
                // as a user name, is resolved against the current directory.
                dictionary.Add(name, Path.GetFullPath(Environment.ExpandEnvironmentVariables(value)));
            }
            return new ClientVariables(dictionary);
        }
        public static String ReplaceVariables(String path, ClientVariables variables)
        {
            if (variables == null) {
                throw new ArgumentNullException("variables");
            }
            foreach (KeyValuePair<String, String> item in variables) {
                String name = item.Key;
                String value = item.Value;
                // Each key is used as a case-insensitive regex pattern, so "%APPDATA%\x" matches
                // the key "%appdata%". A '|' key acts as an alternation, so %tmp% is also replaced
                // by the %temp% value. The value is treated as a replacement pattern, so a '$' in
                // it is read as a substitution.
                path = Regex.Replace(path, name, value, RegexOptions.IgnoreCase);
            }
            return path;
        }

        #endregion


        public ClientVariables() { }
        public ClientVariables(Int32 capacity) : base(capacity) { }
        public ClientVariables(IEqualityComparer<String> comparer) : base(comparer) { }
        public ClientVariables(Int32 capacity, IEqualityComparer<String> comparer) : base(capacity, comparer) { }
        public ClientVariables(IDictionary<String, String> dictionary) : base(dictionary) { }
        public ClientVariables(IDictionary<String, String> dictionary, IEqualityComparer<String> comparer) : base(dictionary, comparer) { }
        protected ClientVariables(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

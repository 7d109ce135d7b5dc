using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

namespace ZalleTor.U7.Base.Utility.ActiveDirectory
{
    /// <summary>
    /// Returns AD entries as ADItem name and distinguished-name pairs.
    /// </summary>
    public class LdapBrowser
    {
        public ADItem GetRoot()
        {
            // A DirectoryEntry with no path binds to the default domain root.
            DirectoryEntry e = new DirectoryEntry();

            ADItem i = new ADItem();
            i.Name = e.Name;
            i.DistinquishedName = (string)e.Properties["distinguishedName"].Value;

            return i;
        }

        public List<ADItem> ChildItems(ADItem parent)
        {
            List<ADItem> list = new List<ADItem>();
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + parent.DistinquishedName);

            foreach (DirectoryEntry e in entry.Children)
            {
                ADItem i = new ADItem();
                i.Name = e.Name;
                i.DistinquishedName = (string)e.Properties["distinguishedName"].Value;
                list.Add(i);
            }

            return list;
        }

        /// <summary>
        /// Builds the chain from the root down to the given item by cutting off the leading
        /// component at each comma. For example, "CN=A,OU=B,DC=x,DC=y" gives "DC=x,DC=y", then
        /// "OU=B,DC=x,DC=y", then the full name.
        /// </summary>
        public static List<ADItem> CreatePathFromItem(string distinguishedName)
        {
            List<ADItem> list = new List<ADItem>();
            ADItem i = new ADItem(distinguishedName);

            while (i != null)
            {
                list.Add(i);

                // The first remainder starting with "DC" is the root, so all DC parts stay
                // together as one item.
                if (i.DistinquishedName.StartsWith("DC")) // toto je root
                {
                    break;
                }

                int index = i.DistinquishedName.IndexOf(",");
                if (index >= 0)
                {
                    string previousItem = i.DistinquishedName.Substring(index + 1);
                    i = new ADItem(previousItem);
                }
                else
                {
                    i = null;
                }
            }

            // Items are collected leaf first and reversed so the root comes first.
            list.Reverse();
            return list;
        }
    }
}

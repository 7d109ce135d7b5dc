/*
 * Browses Active Directory through System.DirectoryServices, turning entries into ADItem values
 * with a Name and DistinquishedName. GetRoot reads the entry bound with no path, and ChildItems
 * binds to a parent by its distinguished name and lists its direct children. CreatePathFromItem
 * works on the text alone, with no directory call, building the chain of ancestors from the root
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

namespace ZalleTor.U7.Base.Utility.ActiveDirectory
{
    public class LdapBrowser
    {
        public ADItem GetRoot()
        {
            DirectoryEntry rootEntry = new DirectoryEntry();

            ADItem item = new ADItem();
            item.Name = rootEntry.Name;
            item.DistinquishedName = (string)rootEntry.Properties["distinguishedName"].Value;

            return item;
        }

        public List<ADItem> ChildItems(ADItem parent)
        {
            List<ADItem> list = new List<ADItem>();
            DirectoryEntry entry = new DirectoryEntry("LDAP://" + parent.DistinquishedName);

            foreach (DirectoryEntry childEntry in entry.Children)
            {
                ADItem item = new ADItem();
                item.Name = childEntry.Name;
                item.DistinquishedName = (string)childEntry.Properties["distinguishedName"].Value;
                list.Add(item);
            }

            return list;
        }

        public static List<ADItem> CreatePathFromItem(string distinguishedName)
        {
            List<ADItem> list = new List<ADItem>();
            ADItem item = new ADItem(distinguishedName);

            while (item != null)
            {
                list.Add(item);

                if (item.DistinquishedName.StartsWith("DC")) // toto je root
                {
                    break;
                }

                // Each pass drops the first component: an item whose DistinquishedName is
                // "OU=A,DC=x,DC=y" is followed by one built from "DC=x,DC=y", which starts with DC
                // and ends the walk, and reversing puts the root first.
                int index = item.DistinquishedName.IndexOf(",");
                if (index >= 0)
                {
                    string parentDistinguishedName = item.DistinquishedName.Substring(index + 1);
                    item = new ADItem(parentDistinguishedName);
                }
                else
                {
                    item = null;
                }
            }

            list.Reverse();
            return list;
        }
    }
}

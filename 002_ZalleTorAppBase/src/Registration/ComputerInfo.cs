/*
 * Describes a registered computer by name, a list of identifying addresses and the IP address it
 * signed in from. It compares instances either by full equality of name and address set, or by a
 * looser match that needs the same name and at least one shared address. It can also deep-copy
 * itself.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Registration
{
    /// <summary>
    /// Informace o počítači registrovaném v systému
    /// </summary>
    [Serializable]
    public class ComputerInfo : IEquatable<ComputerInfo>, ICloneable
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        
        /// <summary>
        /// IP adresy, MAC adresy a další adresy které jednoznačně identifikují přihlašovaný počítač
        /// </summary>
        private List<String> addresses;
        /// <summary>
        /// Returns the stored list itself, so a caller's changes change this object; the
        /// constructor ensures the list is never null.
        /// </summary>
        public List<String> Addresses
        {
            get 
            { 
                return addresses; 
            }
        }


        /// <summary>
        /// Joins the addresses with commas, so ["a","b"] gives "a,b"; an empty list gives null.
        /// </summary>
        public string AddressesString
        {
            get
            {
                if (addresses != null && addresses.Count > 0)
                    return String.Join(",", addresses.ToArray());
                else
                    return null;
            }
        }

        //Nastavení a načtení IP adresy přihlášením
        private string ipAddress;
        public string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        /// A null or empty name throws ArgumentNullException. A null address list becomes an empty
        /// one, and any other list is stored as passed.
        /// </summary>
        public ComputerInfo(string name, List<string> addresses)
        {
            if (String.IsNullOrEmpty(name)) throw new ArgumentNullException();
            this.name = name;
            if (addresses != null)
                this.addresses = addresses;
            else
                this.addresses = new List<string>();
        }

        /// <summary>
        /// Gives the name alone, or the name, a space and the addresses joined by "; ".
        /// </summary>
        public override string ToString()
        {
            string result = name;
            if (this.addresses.Count != 0)
            {
                result += " ";
                result += String.Join("; ", this.addresses.ToArray());
            }
            return result;
        }
        
        /// <summary>
        /// Test obsahuje obsahuje provided počítač - alespoň jedna ip adresa v sobě. Pokud jsou prázdná (tj. nejsou uvedeny) - je obsahován.
        /// Jméno musí být uvedeno - jinak metoda vrací false
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool ContainsAny(ComputerInfo other)
        {
            bool result = false;

            // The names must match as StringUtility.EqualsStringsNullAsEmpty judges them. If this
            // computer lists no addresses, any computer with that name matches; otherwise one
            // shared address is enough.
            if(other!=null && StringUtility.EqualsStringsNullAsEmpty(this.name, other.name, false, true))
            {
                if (this.addresses != null && this.addresses.Count > 0)
                {
                    foreach (string address in this.addresses)
                    {
                        if (other.addresses.Contains(address))
                        {
                            result = true;
                            break;
                        }
                    }
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }


        public bool Equals(ComputerInfo other)
        {
            if (other == null) return false;
            bool result = false;
            // Requires matching names and equal address counts, then checks that each of this
            // object's addresses is in the other's list.
            if (StringUtility.EqualsStringsNullAsEmpty(this.name, other.Name,false,true) &&
                this.addresses.Count == other.Addresses.Count)
            {
                foreach (string address in this.addresses)
                {
                    result = other.Addresses.Contains(address);
                    if (result == false) break;
                }
            }

            return result;
        }


        #region ICloneable Members

        public ComputerInfo Clone()
        {
            // Copies the address list into a new list so that the two objects don't share it, and
            // carries IpAddress over as well.
            ComputerInfo clone = new ComputerInfo(this.name,new List<string>(this.addresses));
            clone.IpAddress = this.IpAddress;

            return clone;
        }

        /// <summary>
        /// The ICloneable method passes the call to the typed Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion
    }
}

/*
 * Holds one user's registry items keyed by package id and defines its own XML form. The wrapper
 * element carries a user attribute, and each entry is written as one serialized RegistryItem
 * element. ReadXml and WriteXml mirror each other.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Core.Files.Storage;

namespace ZalleTor.App.Core.Packages.Registry
{
    [XmlRoot("registry_item_list")]
    public class RegistryItemList : Dictionary<Guid, RegistryItem>, IXmlSerializable
    {
        [XmlIgnore]
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        #region IXmlSerializable Members

        public RegistryItemList()
            : base()
        { }
        public RegistryItemList(UserInfo user)
            : base()
        {
            // The system user is stored as the literal marker "[SYSTEM]" instead of a name.
            userName = (user == UserInfo.System) ? "[SYSTEM]" : user.Name;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer itemSerializer = new XmlSerializer(typeof(RegistryItem));

            // A self-closing wrapper has no items, so it is consumed by the single Read in the
            // else branch.
            bool isEmptyElement = reader.IsEmptyElement;

            this.userName = reader.GetAttribute(USER);

            if (!isEmptyElement)
            {
                // read first (list) element
                reader.Read();

                // Each Deserialize call consumes one item element, and the loop stops at the
                // wrapper's end tag. Add throws on a repeated PackageId, so duplicate items make
                // the read fail.
                while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
                {
                    RegistryItem item = (RegistryItem)itemSerializer.Deserialize(reader);
                    this.Add(item.PackageId, item);
                    // is there another item
                    reader.MoveToContent();
                }
                // Consumes the wrapper's end tag so the caller's reader continues after this
                // element.
                reader.ReadEndElement();
            }
            else
                reader.Read();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RegistryItem));
            // The caller writes the wrapper element itself; only its attribute and child elements
            // are written here.
            writer.WriteAttributeString(USER, this.userName);
            foreach (RegistryItem item in Values)
            {
                serializer.Serialize(writer, item, null);
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion

        private const string USER = "user";

        private string userName = null;
    }
}

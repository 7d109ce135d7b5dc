/*
 * Maps each user to the file holding that user's list of installed applications, with custom XML
 * serialization. Each entry is written as an `item` element carrying `user` and `file` attributes.
 * Reading rebuilds the dictionary, turning an empty or missing user into `UserInfo.System`.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Core.Packages.Registry
{
	
	///<summary>Index všech seznamů nainstalovaných aplikací</summary>
	[XmlRoot("registry_index")]
	public class RegistryIndex : Dictionary<UserInfo, string>, IXmlSerializable
	{
		private const string ITEM = "item";
		private const string USER = "user";
		private const string FILE = "file";
		
	    /// <summary>
	    /// Načte stav instance z <see cref="XmlReader"/>.
	    /// </summary>
	    /// <param name="reader"><see cref="XmlReader"/>.</param>
	    void  IXmlSerializable.ReadXml(XmlReader reader)
        {
            // An empty root element adds nothing; the reader just moves past it.
            bool wasEmpty = reader.IsEmptyElement;
            if (!wasEmpty)
            {
            	// Moves from the root start tag to its first child.
            	reader.Read();
            	while (reader.NodeType != XmlNodeType.EndElement) {
            		// Any child that is not an `item` with exactly two attributes rejects the
            		// whole document.
            		if (reader.Name == ITEM && reader.AttributeCount == 2) {
            			string userName = reader.GetAttribute(USER);
            			string file = reader.GetAttribute(FILE);
            			// `Dictionary.Add` throws if an equal `UserInfo` key was already read, so
            			// duplicate users fail deserialization.
            			Add(
            				(string.IsNullOrEmpty(userName) ? UserInfo.System : new UserInfo(userName)),
            				file
            			);
            		}
            		else {
            			throw new XmlException("Index seznamů nainstalovaných aplikací nelze deserializovat.");
            		}
            		
            		// Items written by `WriteXml` have no content, so one `Read` moves to the next
            		// item or to the root's end tag.
            		reader.Read();
            	}
            	
                // Consumes the root's end tag so the reader is left after this element.
                reader.ReadEndElement();
            }
            else
            {
                reader.Read();
            }
        }

	    /// <summary>
	    /// Uloží stav instance do <see cref="XmlWriter"/>.
	    /// </summary>
	    /// <param name="writer"><see cref="XmlWriter"/>.</param>
	    void IXmlSerializable.WriteXml(XmlWriter writer)
	    {
	        foreach (var kvp in this) {
	        	
	        	writer.WriteStartElement(ITEM);
	        	// The key's `Name` is written as given; reading maps only an empty or null name
	        	// back to `UserInfo.System`.
	        	writer.WriteAttributeString(USER, kvp.Key.Name);
	        	writer.WriteAttributeString(FILE, kvp.Value);
	        	writer.WriteEndElement();
	        }
	    }

	    XmlSchema IXmlSerializable.GetSchema()
	    {
	        // No schema is provided; the format is defined only by `ReadXml` and `WriteXml`.
	        return null;
	    }
	}
}

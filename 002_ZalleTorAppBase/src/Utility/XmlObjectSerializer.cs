/*
 * Reads and writes objects of any type as XML through caller-owned file streams, logging debug
 * messages around each operation. LoadFromXml rewinds the stream and reads from the start, and
 * SaveToXml truncates it and writes from scratch, so both need a seekable stream.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace ZalleTor.App.Base.Utility
{
	public static class XmlObjectSerializer
	{
		public static T LoadFromXml<T>(FileStream stream)
		{
			T result = default(T);
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Zahajuji XML deserializaci objektu typu \"{0}\" ze souboru \"{1}\".", typeof(T).Name, stream.Name);
			}
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			XmlReader xmlReader = null;
			try
			{
				stream.Position = 0L;
				xmlReader = XmlReader.Create(stream);
				// CanDeserialize checks that the root element matches the one the serializer
				// expects for T, such as install_structure for InstallStructure. A mismatch is
				// logged as a warning and thrown as XmlException.
				if (xmlSerializer.CanDeserialize(xmlReader))
				{
					result = (T)xmlSerializer.Deserialize(xmlReader);
				}
				else
				{
					string message = string.Format("Soubor \"{0}\" není možné deserializovat na objekt typu \"{1}\".", stream.Name, typeof(T).Name);
					if (Logger.Log.IsWarnEnabled)
					{
						Logger.Log.Warn(message);
					}
					throw new XmlException(message);
				}
			}
			finally
			{
				if (xmlReader != null)
				{
					// Closing the reader releases it but leaves the caller's stream open, because
					// XmlReader.Create does not own the stream by default.
					xmlReader.Close();
				}
			}
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Ukončuji XML deserializaci objektu typu \"{0}\" ze souboru \"{1}\".", typeof(T).Name, stream.Name);
			}
			return result;
		}

		public static void SaveToXml<T>(T instance, FileStream stream)
		{
			XmlWriter xmlWriter = null;
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Zahajuji XML serializaci objektu typu \"{0}\" do souboru \"{1}\".", typeof(T).Name, stream.Name);
			}
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
				// Truncating first keeps the tail of a longer earlier file from trailing the new
				// document.
				stream.SetLength(0L);
				xmlWriter = XmlWriter.Create(stream);
				xmlSerializer.Serialize(xmlWriter, instance);
			}
			finally
			{
				if (xmlWriter != null)
				{
					// Closing flushes the buffered XML into the stream; the stream itself stays
					// open for the caller.
					xmlWriter.Close();
				}
			}
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Ukončuji XML serializaci objektu typu \"{0}\" do souboru \"{1}\".", typeof(T).Name, stream.Name);
			}
		}
	}
}

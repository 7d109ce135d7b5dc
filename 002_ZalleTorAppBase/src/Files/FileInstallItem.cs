/*
 * Describes a file to be installed and carries its byte length and an MD5 string as XML attributes
 * of install_file. Equality adds both values to the base comparison.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ZalleTor.App.Base.Files;

[Serializable]
[XmlRoot("install_file")]
public class FileInstallItem : AbstractInstallItem
{
    [XmlAttribute("md5")]
    public string Md5 { get; set; }

    [XmlAttribute("length")]
    public long Length { get; set; }

    public override string ToString()
    {
        return $"File: \"{relativePath}\", Length: {this.Length}, MD5: {Md5}";
    }

    public FileInstallItem(FileInfo fileInfo, string relativePathPrefix)
        : base(fileInfo, relativePathPrefix)
    {
        // Only the length is read from disk here; Md5 stays null until a caller assigns it.
        Length = fileInfo.Length;
    }

    public FileInstallItem()
    {
    }

    public override bool Equals(AbstractInstallItem other)
    {
        FileInstallItem item = other as FileInstallItem;
        if (item == null)
        {
            return false;
        }
        else
        {
            bool baseEquals = base.Equals(item);

            // Both Md5 and Length must also match. Two items whose Md5 is still null count as
            // equal on that field.
            return baseEquals
                && Md5 == item.Md5
                && Length == item.Length;
        }
    }
}

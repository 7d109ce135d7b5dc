/*
 * Describes a directory to be installed, serialized to XML under the root name install_directory.
 * Its equality only ever matches another directory item and then defers to the base comparison.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ZalleTor.App.Base.Files;

[Serializable]
[XmlRoot("install_directory")]
public class DirectoryInstallItem : AbstractInstallItem
{
    public override string ToString()
    {
        return string.Format("Dir: \"{0}\"", relativePath);
    }

    public DirectoryInstallItem()
    {
    }

    public DirectoryInstallItem(DirectoryInfo directoryInfo, string relativePathPrefix)
        : base(directoryInfo, relativePathPrefix)
    {
    }

    public override bool Equals(AbstractInstallItem other)
    {
        // A file item with the same relative path fails this cast and compares unequal, so files
        // and directories never match each other.
        DirectoryInstallItem item = other as DirectoryInstallItem;
        if (item== null)
        {
            return false;
        }
        else
        {
            return base.Equals(item);
        }
    }
}

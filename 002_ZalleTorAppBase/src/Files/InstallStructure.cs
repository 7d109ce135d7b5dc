/*
 * XML-serializable description of what a package installs: the package id, the time it was
 * computed, a source path and a list of directory and file items. IsComplete reports whether both
 * a source path and at least one item are present. Two structures are equal when they have the
 * same package id and the same set of items.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalleTor.App.Base.Files
{
	[Serializable]
	[XmlRoot("install_structure")]
	public class InstallStructure : IEquatable<InstallStructure>
	{
		private Guid packageId;

		private DateTime computeTime;

		private List<AbstractInstallItem> items = new List<AbstractInstallItem>();

		/// <summary>
		/// Excluded from binary serialization here and from XML by XmlIgnore on the property, so a
		/// loaded instance has version 0 until a caller sets it.
		/// </summary>
		[NonSerialized]
		private int packageVersion;

		private string sourcePath;

		[XmlAttribute("package_id")]
		public Guid PackageId
		{
			get
			{
				return this.packageId;
			}
			set
			{
				this.packageId = value;
			}
		}

		[XmlAttribute("compute_time")]
		public DateTime ComputeTime
		{
			get
			{
				return this.computeTime;
			}
			set
			{
				this.computeTime = value;
			}
		}

		/// <summary>
		/// Items are written inside install_items: DirectoryInstallItem elements are named
		/// install_directory and FileInstallItem elements install_file, and the element name tells
		/// the deserializer which subclass to create.
		/// </summary>
		[XmlArrayItem(typeof(DirectoryInstallItem), ElementName = "install_directory")]
		[XmlArray("install_items")]
		[XmlArrayItem(typeof(FileInstallItem), ElementName = "install_file")]
		public List<AbstractInstallItem> Items
		{
			get
			{
				return this.items;
			}
			set
			{
				this.items = value;
			}
		}

		[XmlIgnore]
		public int PackageVersion
		{
			get
			{
				return this.packageVersion;
			}
			set
			{
				this.packageVersion = value;
			}
		}

		[XmlAttribute("source_path")]
		public string SourcePath
		{
			get
			{
				return this.sourcePath;
			}
			set
			{
				this.sourcePath = value;
			}
		}

		public bool ContainesSourcePath
		{
			get
			{
				// A path made only of whitespace counts as absent.
				return this.sourcePath != null && this.sourcePath.Trim() != string.Empty;
			}
		}

		public bool IsComplete
		{
			get
			{
				return this.ContainesSourcePath && this.items != null && this.items.Count > 0;
			}
		}

		/// <summary>
		/// The field initializer gives both constructors an empty item list.
		/// </summary>
		public InstallStructure(Guid packageId)
		{
			this.packageId = packageId;
		}

		public InstallStructure()
		{
		}

		public bool Equals(InstallStructure other)
		{
			// Order is ignored. The counts must agree, and each item of this list only has to
			// appear somewhere in other's list, matched through the items' own Equals. ComputeTime
			// and SourcePath are not compared.
			if (other == null || this.packageId != other.packageId || this.items.Count != other.items.Count)
			{
				return false;
			}
			using (List<AbstractInstallItem>.Enumerator enumerator = this.items.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					AbstractInstallItem item = enumerator.Current;
					if (!other.items.Contains(item))
					{
						return false;
					}
				}
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as InstallStructure);
		}

		public override int GetHashCode()
		{
			return this.packageId.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("ItemsCount: \"{0}\", CoumputeTime: \"{1}\"", (this.items == null) ? "NULL" : this.items.Count.ToString(), this.computeTime);
		}
	}
}

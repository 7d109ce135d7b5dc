/*
 * Identifies a user by lowercased name for package queries, with a shared System instance that
 * carries an empty name.
 */
using System;
using System.Xml.Serialization;

namespace ZalleTor.App.Base.Package.Query
{
	[Serializable]
	[XmlRoot("user")]
	public class UserInfo : ICloneable
	{
		private string name;

		[XmlAttribute("name")]
		public string Name
		{
			get
			{
				return this.name;
			}
		}

		[XmlIgnore]
		public static UserInfo System
		{
			get
			{
				return UserInfo.system;
			}
		}

		/// <summary>
		/// Rejects null or empty names and lowercases the rest, so "Admin" and "admin" are equal
		/// and hash alike.
		/// </summary>
		public UserInfo(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("domainName", "Jméno uživatele nemůže být prázdné!");
			}
			this.name = name.ToLower();
		}

		/// <summary>
		/// Used for the System singleton and its clones, which have an empty name and so can never
		/// equal a constructed user.
		/// </summary>
		private UserInfo()
		{
			this.name = string.Empty;
		}

		public override int GetHashCode()
		{
			return this.name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			UserInfo userInfo = obj as UserInfo;
			bool result = false;
			if (userInfo != null)
			{
				result = this.name.Equals(userInfo.name);
			}
			return result;
		}

		public UserInfo Clone()
		{
			// An empty name can only come from the private constructor, because the public one
			// throws on it.
			return this.name.Length == 0 ? new UserInfo() : new UserInfo(this.name);
		}

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		public override string ToString()
		{
			// != is a reference comparison here because the class defines no operator, so only the
			// instance returned by System prints as [SYSTEM].
			if (this != UserInfo.System)
			{
				return "\"" + this.Name + "\"";
			}
			return "[SYSTEM]";
		}

		private static readonly UserInfo system = new UserInfo();
	}
}

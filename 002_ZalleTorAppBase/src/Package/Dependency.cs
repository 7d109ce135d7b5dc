/*
 * Describes a dependency of a package on another package by package id and dependency type, and
 * compares dependencies by value over both fields.
 */
using System;

namespace ZalleTor.App.Base.Package {

	/// <summary>
	/// Třídy určuje závislost na jiném balíčku.
	/// </summary>
	[Serializable]
	public class Dependency : IEquatable<Dependency> {

		/// <summary>
		/// Typ závislosti.
		/// </summary>
		private DependencyTypeEnum type;

		/// <summary>
		/// Id balíčku.
		/// </summary>
		private Guid packageId;

		public DependencyTypeEnum Type {
			get { return type; }
			set { type = value; }
		}

		public Guid PackageId {
			get { return packageId; }
			set { packageId = value; }
		}

		#region Overrides

		public override string ToString() {
			return packageId.ToString() + " - " + type.ToString();
		}

		#region IEquatable<Dependency> Members

		public bool Equals(Dependency other) {
            if (other == null) return false;

			// Two dependencies match only when both package id and type match.
			return this.packageId == other.packageId &&
				this.type == other.type;
		}

		#endregion

		/// <summary>
		/// An object of another type becomes null here and compares unequal.
		/// </summary>
		public override bool Equals(object obj) {
			return this.Equals(obj as Dependency);
		}

        public override int GetHashCode() {
            // Hashes the id-and-type text built by ToString, so equal dependencies give equal hash
            // codes.
            return this.ToString().GetHashCode();
        }

		#endregion
	}
}

/*
 * Key for the timing dictionary: one scheduled package for one user. Two keys are equal only when
 * package id and user both match.
 */
using System;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Core.Packages.Timing
{
  /// <summary>
  /// Slouží pro identifikaci idividuální instance balíčku započítanému do plánovení časového spouštění
  /// </summary>
  internal class PackageTimingInfoId : IEquatable<PackageTimingInfoId>
  {
    private Guid packageId;
    private UserInfo user;

    public PackageTimingInfoId(Guid packageId, UserInfo user)
    {
      this.packageId = packageId;
      this.user = user;
    }

    internal Guid PackageId
    {
      get { return this.packageId; }
    }

    internal UserInfo User
    {
      get { return this.user; }
    }

    public override int GetHashCode()
    {
      // Hash uses only the package id, which stays consistent with Equals; entries for one package
      // under different users share a bucket.
      return this.packageId.GetHashCode();
    }

    public bool Equals(PackageTimingInfoId other)
    {
      if (other == null) return false;
      if (this.packageId.Equals(other.PackageId) && this.user.Equals(other.User)) return true;
      return false;
    }
  }
}

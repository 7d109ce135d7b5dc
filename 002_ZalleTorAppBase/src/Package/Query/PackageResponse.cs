/*
 * Carries the result of a package query. It holds system-wide and per-user lists of application
 * GUIDs, the state of each package keyed by GUID, the GUIDs of inactive and deleted device
 * packages, and the server time.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Package.Query;

[Serializable]
public class PackageResponse
{
    private List<Guid> systemApplicationList;
    public List<Guid> SystemApplicationList
    {
        get { return systemApplicationList; }
        set { systemApplicationList = value; }
    }

    /// <summary>
    /// Created eagerly and given no setter, so callers fill this existing dictionary. The list
    /// properties start null until they are assigned.
    /// </summary>
    private Dictionary<Guid, ActualPackageState> packages = new Dictionary<Guid, ActualPackageState>();
    public Dictionary<Guid, ActualPackageState> Packages
    {
        get
        {
            return packages;
        }
    }

    /// <summary>
    /// Lookups by user depend on how UserInfo implements Equals and GetHashCode.
    /// </summary>
    private Dictionary<UserInfo, List<Guid>> usersApplicationList;
    public Dictionary<UserInfo, List<Guid>> UsersApplicationList
    {
        get { return usersApplicationList; }
        set { usersApplicationList = value; }
    }

	private List<Guid> inActiveDevicePackages;
    public List<Guid> InActiveDevicePackages
    {
        get { return inActiveDevicePackages; }
        set { inActiveDevicePackages = value; }
    }

    private List<Guid> deletedDevicePackages;
    public List<Guid> DeletedDevicePackages
    {
        get { return deletedDevicePackages; }
        set { deletedDevicePackages = value; }
    }

    private DateTime serverTime;
    public DateTime ServerTime
    {
        get
        {
            return serverTime;
        }
        set
        {
            serverTime = value;
        }
    }
}

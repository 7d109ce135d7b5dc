using System;
using System.Collections.Generic;
using System.Threading;

using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI.Applications;

namespace ZalleTor.App.Core.Packages.Applications
{

	/// <summary>
	/// Launcher of application packages.
	/// </summary>
	class ApplicationLauncher
	{

		#region Singleton

		/// <summary>
		/// Instance of the worker.
		/// </summary>
		private static ApplicationLauncher instance;
		/// <summary>
		/// Object synchronizing multithreading creation and doing of the instance.
		/// </summary>
		private static Object singletonLock = new Object();

		/// <summary>
		/// Gets the instance of the package installer.
		/// </summary>
		internal static ApplicationLauncher Instance { get { return instance; } }

		/// <summary>
		/// Initializes the installer instance.
		/// </summary>
		internal static void Init()
		{
			lock (singletonLock)
			{
				if(instance == null)
				{
					instance = new ApplicationLauncher(ServiceRuntime.Instance.PackageInstaller);
				}
			}
		}

		/// <summary>
		/// Uninitializes of the installer instance.
		/// </summary>
		internal static void Uninit()
		{
			lock (singletonLock)
			{
				if(instance != null)
				{
					// The instance is dropped without unsubscribing from InstallationFinished, so
					// the installer keeps calling the old instance.
					instance = null;
				}
			}
		}

		#endregion

		#region Variables

		/// <summary>
		/// Available application for each user.
		/// </summary>
		private Dictionary<UserInfo, Dictionary<Guid, ApplicationLaunchInfo>> launchList =
			new Dictionary<UserInfo, Dictionary<Guid, ApplicationLaunchInfo>>();

		/// <summary>
		/// Queue of system applications to be launched each user, waiting for installation completion.
		/// </summary>
		private Dictionary<Guid, HashSet<UserInfo>> launchRequestQueue =
			new Dictionary<Guid, HashSet<UserInfo>>();

		/// <summary>
		/// Locker providing synchronization access.
		/// </summary>
		private ReaderWriterLockSlim rwLocker = new ReaderWriterLockSlim();

		#endregion

		/// <summary>
		/// Default constructor.
		/// </summary>
		private ApplicationLauncher(ServicePackageInstaller packageInstaller)
		{
			packageInstaller.InstallationFinished +=
				new InstallationHandler(packageInstaller_InstallationFinished);
		}

		/// <summary>
		/// Gets list of the applications to run.
		/// </summary>
		/// <param name="user">User.</param>
		/// <param name="applications">Founded application.</param>
		/// <returns><b>True</b> if some applications have been found and <paramref name="applications"/> is not null,
		/// otherwise <b>false</b>.</returns>
		internal Boolean GetApplicationsToRun(UserInfo user,
		                                      out List<ApplicationLaunchInfo> applications)
		{
			Boolean returnValue = false;

			if(PeriodicalLogger.Log.IsDebugEnabled)
				PeriodicalLogger.Log.DebugFormat("GetApplicationsToRun() - Start\tuser: {0}", user);

			rwLocker.EnterUpgradeableReadLock();
			try
			{
				Dictionary<Guid, ApplicationLaunchInfo> appList;
				// The launch list of each user is taken and emptied at once, so each application
				// is returned to one call only.
				if(launchList.TryGetValue(user, out appList))
				{
					applications = new List<ApplicationLaunchInfo>(appList.Values);
					if(applications.Count==0)
						applications = null;
					else
					{
						returnValue = true;

						// The write lock is entered from the upgradeable read lock, which is the
						// only upgrade ReaderWriterLockSlim allows; plain read locks cannot be
						// upgraded.
						rwLocker.EnterWriteLock();
						try
						{
							appList.Clear();
						}
						finally { rwLocker.ExitWriteLock(); }
					}
				}
				else
					applications = null;
			}
			finally
			{
				rwLocker.ExitUpgradeableReadLock();
			}

			if(PeriodicalLogger.Log.IsDebugEnabled)
				PeriodicalLogger.Log.DebugFormat("GetApplicationsToRun() - End\tuser: {0}", user);

			return returnValue;
		}

		/// <summary>
		/// Launches the application after installation process finished.
		/// </summary>
		/// <param name="packageId">Package ID of the installer package.</param>
		/// <param name="user">Non-system user.</param>
		internal void EnqueueApplicationLaunch(Guid packageId, UserInfo user)
		{
			// Requests are queued only for active users who are neither null nor System; others
			// are dropped without any message.
			if(  user!=null && user!=UserInfo.System 
			  && ClientCache.Instance.IsUserActive(user))
			{
				if(Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("EnqueueApplicationLaunch() - Start\tuser: {0}\tpackageId: {1}", user, packageId);

				rwLocker.EnterWriteLock();
				try
				{
					HashSet<UserInfo> userList;
					// The HashSet makes repeated requests for the same user and package count
					// once.
					if(!launchRequestQueue.TryGetValue(packageId, out userList))
					{
						userList = new HashSet<UserInfo>();
						userList.Add(user);
						launchRequestQueue[packageId] = userList;
					}
					else if(!userList.Contains(user))
						userList.Add(user);
				}
				finally
				{
					rwLocker.ExitWriteLock();
				}


				if(Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("EnqueueApplicationLaunch() - End\tuser: {0}\tpackageId: {1}", user, packageId);
			}
		}

		/// <summary>
		/// Discard all application of the user.
		/// </summary>
		/// <param name="user">Client user</param>
		internal void RemoveUsersApplications(UserInfo user)
		{
			if( user!=null && user!=UserInfo.System) 
			{
				if(Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("RemoveUsersApplications() - Start\tuser: {0}", user);

				rwLocker.EnterWriteLock();
				try
				{
					launchList.Remove(user);

					// remove from launchRequestQueue
					var keys = new List<Guid>(launchRequestQueue.Keys);
					HashSet<UserInfo> userList;
					foreach(var packageId in keys)
					{
						userList = launchRequestQueue[packageId];
						// Package entries whose user set ends up empty are removed so the queue
						// holds no empty entries.
						if(userList==null || userList.Count==0)
							launchRequestQueue.Remove(packageId);
						else if(userList.Remove(user) && userList.Count==0)
							launchRequestQueue.Remove(packageId);
					}
				}
				finally
				{
					rwLocker.ExitWriteLock();
				}

				if(Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("RemoveUsersApplications() - End\tuser: {0}", user);
			}
		}

		/// <summary>
		/// Process finishing installation of application package installation.
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Event argumets</param>
		private void packageInstaller_InstallationFinished(object sender, InstallationEventArgs e)
		{
			rwLocker.EnterUpgradeableReadLock();
			try
			{
				HashSet<UserInfo> userList;
				if(launchRequestQueue.TryGetValue(e.PackageId, out userList))
				{
					if(userList!=null && userList.Count>0)
					{
						if(e.IsLaunchable && !e.RestartRequired)
						{
							rwLocker.EnterWriteLock();
							try
							{
								// An installation done as System serves every waiting user at once
								// and clears the whole package entry.
								if(e.User==UserInfo.System)
								{
									launchApplication(e.Package, userList);
									launchRequestQueue.Remove(e.PackageId);
								}
								else
								{
									// A per-user installation serves only that user; the others
									// stay queued for their own installation events.
									launchApplication(e.Package, e.User);
									if(userList.Remove(e.User) && userList.Count==0)
										launchRequestQueue.Remove(e.PackageId);
								}
							}
							finally { rwLocker.ExitWriteLock(); }

						}
						else
						{
							// When the package cannot be launched or needs a restart, the pending
							// requests are dropped instead of kept for later.
							rwLocker.EnterWriteLock();
							try
							{
								if(e.User==UserInfo.System)
									launchRequestQueue.Remove(e.PackageId);
								else
								{
									if(userList.Remove(e.User) && userList.Count==0)
										launchRequestQueue.Remove(e.PackageId);
								}
							}
							finally { rwLocker.ExitWriteLock(); }

						}
					}
					else
					{
						rwLocker.EnterWriteLock();
						try { launchRequestQueue.Remove(e.PackageId); }
						finally { rwLocker.ExitWriteLock(); }
					}
				}
			}
			finally
			{
				rwLocker.ExitUpgradeableReadLock();
			}
		}

		/// <summary>
		/// Launches the system application.
		/// </summary>
		/// <param name="package">Application package.</param>
		/// <param name="user">User of the application.</param>
		private void launchApplication(Package package, UserInfo user)
		{
			// Nothing is added unless the package is launchable, even when the event reported it
			// as launchable.
			if(package!=null && package.IsLaunchable)
			{
				Dictionary<Guid, ApplicationLaunchInfo> appList;
				var command = PathUtility.ReplaceDefaultPathVariable(package.ActualVersion.RunCommand,
					ServiceRuntime.Instance.DefaultStoragePath);
				
				if(!launchList.TryGetValue(user, out appList))
				{
					appList = new Dictionary<Guid, ApplicationLaunchInfo>();
					appList.Add(package.Id, new ApplicationLaunchInfo(package.Id, command, package.Name));
					launchList[user] = appList;
				}
				else
				{
					// An application already waiting for the user is not added twice, and its
					// first command stays in the list.
					if(!appList.ContainsKey(package.Id))
						appList.Add(package.Id, new ApplicationLaunchInfo(package.Id, command, package.Name));
				}
				
			}
		}

		/// <summary>
		/// Launches the single application for all users.
		/// </summary>
		/// <param name="package">Application package.</param>
		/// <param name="userList">Users waiting for apllication.</param>
		private void launchApplication(Package package, HashSet<UserInfo> userList)
		{
			if(package!=null && userList!=null && userList.Count>0)
			{
				foreach(var user in userList)
					launchApplication(package, user);
			}
		}
	}

}

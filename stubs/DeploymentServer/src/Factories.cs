// Stand-in for the deployment server, for running the agent here: the six remoting factories of
// App.ServerAPI. Only the members the agent calls do work; the others throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Installations;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.ServerAPI.Files;
using ZalleTor.App.ServerAPI.IAudit;
using ZalleTor.App.ServerAPI.Package;
using ZalleTor.App.ServerAPI.Registration;
using ZalleTor.App.ServerAPI.Runtime;
using ZalleTor.App.ServerAPI.Update;

namespace ZalleTor.Stubs.DeploymentServer
{
	/// <summary>
	/// Published singletons live as long as the program.
	/// </summary>
	abstract class Factory : MarshalByRefObject
	{
		protected readonly Store store;

		protected Factory(Store store) { this.store = store; }

		public override object InitializeLifetimeService() { return null; }
	}

	class RegistrationFactory : Factory, IRegistrationFactory
	{
		public RegistrationFactory(Store store) : base(store) { }

		public Guid Login(RegistrationRequest request, out Guid securityToken) { return store.Login(request, out securityToken); }

		public void Logout(Guid securityToken) { store.Logout(securityToken); }

		public void Ping(Guid securityToken) { store.CheckToken(securityToken); }
	}

	class PackageFactory : Factory, IPackageFactory
	{
		public PackageFactory(Store store) : base(store) { }

		public Guid QueryPackages(Guid securityToken, PackageQuery query)
		{
			Guid agentId = store.CheckToken(securityToken);
			PackageResponse response = store.QueryPackages(query);
			Store.Log("QueryPackages from agent {0}: {1} packages, {2} users{3}", agentId, response.Packages.Count, query.UserList.Count, query.LastServerTime.HasValue ? ", changes only" : "");
			return store.Answer(response);
		}

		public bool GetQueryResponse(Guid queryId, out PackageResponse response) { response = store.Fetch<PackageResponse>(queryId); return true; }

		/// <summary>
		/// The state is always computed from the data as it is now, whatever computeTime says.
		/// </summary>
		public Guid QueryPackage(Guid packageId, Guid securityToken, DateTime computeTime) { return QueryPackage(packageId, securityToken); }

		public Guid QueryPackage(Guid packageId, Guid securityToken)
		{
			store.CheckToken(securityToken);
			string folder = store.FindFolder(packageId, store.PackagesPath, store.UpdatesPath);
			if (folder == null)
				throw new PackageNotFoundException();
			return store.Answer(store.LoadState(folder));
		}

		public bool GetQueryResponse(Guid queryId, out ActualPackageState packageState) { packageState = store.Fetch<ActualPackageState>(queryId); return true; }

		public void SaveInstallResult(Guid securityToken, InstallationResult result)
		{
			Guid agentId = store.CheckToken(securityToken);
			store.WriteText(Path.Combine("results", result.InstallResultId + ".xml"), new XElement("installation_result",
				new XAttribute("agent_id", agentId), new XAttribute("package_id", result.PackageId),
				new XAttribute("user", result.User == null ? "" : result.User.Name), new XAttribute("operation", result.OperationType),
				new XAttribute("uninstall", result.IsUninstall), new XAttribute("time", result.Time),
				new XAttribute("exit_code", result.ExitCode), new XAttribute("completed", result.Completed),
				new XElement("error", result.ErrorDescription ?? "")).ToString());
			Store.Log("SaveInstallResult from agent {0}: package {1}, {2}, exit code {3}", agentId, result.PackageId, result.OperationType, result.ExitCode);
		}

		public byte[] LoadPackageFile(Guid securityToken, Guid packageId, PackageFileTypeEnum type)
		{
			store.CheckToken(securityToken);
			string folder = store.FindFolder(packageId, store.PackagesPath, store.UpdatesPath);
			if (folder == null)
				throw new PackageNotFoundException();
			Package package = store.LoadState(folder).Package;
			string name = type == PackageFileTypeEnum.Icon ? package.IconFileName : package.CheckScriptFileName;
			if (string.IsNullOrEmpty(name) || !File.Exists(Path.Combine(folder, name)))
				throw new FileNotFoundException("Balíček nemá soubor typu " + type + ".", name);
			return File.ReadAllBytes(Path.Combine(folder, name));
		}

		public bool SavePackage(PackageExt package) { throw new NotSupportedException(); }
		public void DisablePackages(List<Guid> ids) { throw new NotSupportedException(); }
		public void DeletePackages(List<Guid> ids) { throw new NotSupportedException(); }
		public Package FindPackage(Guid packageId) { throw new NotSupportedException(); }
		public bool TryGetInstallStructure(Guid packageId, out InstallStructure installStructure) { throw new NotSupportedException(); }
	}

	class FilesFactory : Factory, IFilesFactory
	{
		public FilesFactory(Store store) : base(store) { }

		public Guid StartDownload(Guid securityToken, string filePath, ref long fileSize, ref DateTime lastWriteTime)
		{
			store.CheckToken(securityToken);
			return store.Downloads.Start(store.DataPath, filePath, ref fileSize, ref lastWriteTime);
		}

		public FileDownloadStateEnum Download(Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData) { return store.Downloads.Download(downloadSessionId, blockPosition, maxBlockSize, out fileData); }

		public void CommitBlock(Guid downloadSessionId) { store.Downloads.CommitBlock(downloadSessionId); }

		public void StopDownload(Guid downloadSessionId) { store.Downloads.Stop(downloadSessionId); }

		/// <summary>
		/// True when every directory still exists with the last write time the agent knows.
		/// </summary>
		public bool CheckDirectories(Guid securityToken, Dictionary<string, DateTime> directoryLastWriteTimes)
		{
			store.CheckToken(securityToken);
			foreach (KeyValuePair<string, DateTime> directory in directoryLastWriteTimes)
				if (!Directory.Exists(directory.Key) || !CompareUtility.EqualsDateTimes(Directory.GetLastWriteTimeUtc(directory.Key), directory.Value))
					return false;
			return true;
		}
	}

	class RuntimeFactory : Factory, IRuntimeFactory
	{
		public RuntimeFactory(Store store) : base(store) { }

		public void SendExceptionReportMessage(Guid agentId, string exceptionDetail, string comment, DateTime raisedTime, string machineName, string agentVersion)
		{
			store.WriteText(Path.Combine("exceptions", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + agentId + ".txt"), string.Format(
				"Agent: {0}\nComputer: {1}\nAgent version: {2}\nRaised: {3:yyyy-MM-dd HH:mm:ss}\nComment: {4}\n\n{5}\n",
				agentId, machineName, agentVersion, raisedTime, comment, exceptionDetail));
			Store.Log("Exception report from agent {0}: {1}", agentId, comment);
		}

		public bool IsFullVersion() { throw new NotSupportedException(); }
		public Guid? GetUSevenUpdateId() { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Serves update packages (updates/ of the data folder) without a session, as the agent asks for
	/// them before it logs in.
	/// </summary>
	class UpdateFactory : Factory, IUpdateFactory
	{
		public UpdateFactory(Store store) : base(store) { }

		public string GetServerVersion() { return store.ServerVersion; }

		public Guid QueryPackage(Guid packageId)
		{
			string folder = store.FindFolder(packageId, store.UpdatesPath);
			if (folder == null)
				throw new PackageNotFoundException();
			Store.Log("Update package {0} asked for", packageId);
			return store.Answer(store.LoadState(folder));
		}

		public bool GetQueryResponse(Guid queryId, out ActualPackageState packageState) { packageState = store.Fetch<ActualPackageState>(queryId); return true; }

		public Guid StartDownload(string filePath, ref long fileSize, ref DateTime lastWriteTime) { return store.Downloads.Start(store.UpdatesPath, filePath, ref fileSize, ref lastWriteTime); }

		public FileDownloadStateEnum Download(Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData) { return store.Downloads.Download(downloadSessionId, blockPosition, maxBlockSize, out fileData); }

		public void CommitBlock(Guid downloadSessionId) { store.Downloads.CommitBlock(downloadSessionId); }

		public void StopDownload(Guid downloadSessionId) { store.Downloads.Stop(downloadSessionId); }

		public Guid GetAgentPackageId() { throw new NotSupportedException(); }
		public Guid GetServerPackageId() { throw new NotSupportedException(); }
	}

	class IAuditFactory : Factory, IIAuditFactory
	{
		public IAuditFactory(Store store) : base(store) { }

		public bool SaveResult(string filename, byte[] data, out string errorMessage)
		{
			try
			{
				store.Write(Path.Combine("iaudit", Path.GetFileName(filename)), data);
				Store.Log("IAudit result {0} ({1} B)", filename, data.Length);
				errorMessage = null;
				return true;
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				return false;
			}
		}
	}
}

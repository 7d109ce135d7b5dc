// Stand-in for the deployment server, for running the agent here: the data folder it serves and the
// output folder it records into, with the sessions (security tokens) and pending query answers.
//
// Data folder:
//   packages/<any>/package.xml   a ZalleTor.App.Base.Package.Package as XmlSerializer writes it;
//                                AccountType System offers it to the device, User to each queried user
//   packages/<any>/files/        the package's install data (its InstallStructure, MD5 computed here)
//   packages/<any>/<icon>, <check script>   the files package.xml names in iconFileName / checkScriptFileName
//   packages/<any>/schedules.xml, dependencies.xml   optional <ArrayOfScheduleDefinition>,
//                                <ArrayOfDependency> (XmlSerializer of List<ScheduleDefinition>, List<Dependency>)
//   updates/<any>/...            the same, for update packages (agent self-update, U7 client update)
//   version.txt                  optional server version; without it, this program's assembly version
// Output folder: registrations/, results/, exceptions/, iaudit/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Package.Timing;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Base.Runtime;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.Stubs.DeploymentServer
{
	class Store
	{
		public readonly string DataPath, OutPath, PackagesPath, UpdatesPath;
		public readonly Downloads Downloads = new Downloads();

		private readonly object sync = new object();
		private readonly Dictionary<Guid, Guid> agentsByToken = new Dictionary<Guid, Guid>();
		private readonly Dictionary<Guid, ComputerInfo> computers = new Dictionary<Guid, ComputerInfo>();
		private readonly Dictionary<Guid, object> answers = new Dictionary<Guid, object>();

		public Store(string dataPath, string outPath)
		{
			DataPath = Path.GetFullPath(dataPath);
			OutPath = Path.GetFullPath(outPath);
			PackagesPath = Path.Combine(DataPath, "packages");
			UpdatesPath = Path.Combine(DataPath, "updates");
		}

		public static void Log(string format, params object[] args)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + format, args);
		}

		#region Sessions

		/// <summary>
		/// Reuses the id the agent sends, else the id of a known computer that matches, else a new one.
		/// </summary>
		public Guid Login(RegistrationRequest request, out Guid securityToken)
		{
			Guid agentId = request.AgentId;
			lock (sync)
			{
				foreach (KeyValuePair<Guid, ComputerInfo> known in computers)
					if (agentId == Guid.Empty && known.Value.ContainsAny(request.ComputerInfo))
						agentId = known.Key;
				if (agentId == Guid.Empty)
					agentId = Guid.NewGuid();
				computers[agentId] = request.ComputerInfo;
				securityToken = Guid.NewGuid();
				agentsByToken[securityToken] = agentId;
			}
			ComputerInfo computer = request.ComputerInfo;
			XElement addresses = new XElement("addresses");
			foreach (string address in computer.Addresses)
				addresses.Add(new XElement("address", address));
			WriteText(Path.Combine("registrations", agentId + ".xml"), new XElement("registration",
				new XAttribute("agent_id", agentId), new XAttribute("requested_id", request.AgentId), new XAttribute("time", DateTime.Now),
				new XAttribute("computer", computer.Name), new XAttribute("ip", computer.IpAddress ?? ""), addresses).ToString());
			Log("Login {0} -> agent {1}", computer.Name, agentId);
			return agentId;
		}

		/// <summary>
		/// Ends the session; the agent's registration is marked logged out.
		/// </summary>
		public void Logout(Guid securityToken)
		{
			Guid agentId = CheckToken(securityToken);
			lock (sync)
				agentsByToken.Remove(securityToken);
			string registration = Path.Combine("registrations", agentId + ".xml");
			XElement element = XElement.Load(Path.Combine(OutPath, registration));
			element.SetAttributeValue("logged_out", DateTime.Now);
			WriteText(registration, element.ToString());
			Log("Logout agent {0}", agentId);
		}

		/// <summary>
		/// Returns the agent id of a session; an unknown token throws UnknownSecurityTokenException,
		/// which the agent answers by registering again.
		/// </summary>
		public Guid CheckToken(Guid securityToken)
		{
			Guid agentId;
			lock (sync)
				if (agentsByToken.TryGetValue(securityToken, out agentId))
					return agentId;
			throw new UnknownSecurityTokenException();
		}

		#endregion

		#region Queries

		/// <summary>
		/// Queries are answered at once; the answer waits under a query id until it is fetched.
		/// </summary>
		public Guid Answer(object answer)
		{
			Guid queryId = Guid.NewGuid();
			lock (sync)
				answers[queryId] = answer;
			return queryId;
		}

		/// <summary>
		/// An unknown, already fetched or differently typed query throws ResponseNotFoundException.
		/// </summary>
		public T Fetch<T>(Guid queryId)
		{
			object answer;
			lock (sync)
			{
				if (!answers.TryGetValue(queryId, out answer) || !(answer is T))
					throw new ResponseNotFoundException(queryId.ToString());
				answers.Remove(queryId);
			}
			return (T)answer;
		}

		public PackageResponse QueryPackages(PackageQuery query)
		{
			PackageResponse response = new PackageResponse();
			response.ServerTime = DateTime.UtcNow;
			response.SystemApplicationList = new List<Guid>();
			response.UsersApplicationList = new Dictionary<UserInfo, List<Guid>>();
			foreach (UserInfo user in query.UserList)
				response.UsersApplicationList[user] = new List<Guid>();

			foreach (string folder in packageFolders(PackagesPath))
			{
				// A differential query (LastServerTime set) gets only the packages changed since then.
				string lastName;
				DateTime? changed = new FileStructureReader().FindLastChange(folder, out lastName);
				if (query.LastServerTime.HasValue && changed.HasValue && changed.Value.ToUniversalTime() <= query.LastServerTime.Value)
					continue;
				ActualPackageState state = LoadState(folder);
				response.Packages[state.PackageId] = state;
				if (state.Package.AccountType == AccountTypeEnum.System)
					response.SystemApplicationList.Add(state.PackageId);
				else
					foreach (List<Guid> userList in response.UsersApplicationList.Values)
						userList.Add(state.PackageId);
			}
			// Packages asked for by id (such as the U7 update package) come as definitions only.
			foreach (Guid packageId in query.QueryPackageIds)
			{
				string folder = FindFolder(packageId, PackagesPath, UpdatesPath);
				if (folder != null)
					response.Packages[packageId] = LoadState(folder);
			}
			return response;
		}

		#endregion

		#region Data

		private static IEnumerable<string> packageFolders(string root)
		{
			if (!Directory.Exists(root))
				yield break;
			foreach (string folder in Directory.GetDirectories(root))
				if (File.Exists(Path.Combine(folder, "package.xml")))
					yield return folder;
		}

		private static T load<T>(string path)
		{
			using (FileStream stream = File.OpenRead(path))
				return XmlObjectSerializer.LoadFromXml<T>(stream);
		}

		/// <summary>
		/// Folder of the package with this id under one of the roots, or null.
		/// </summary>
		public string FindFolder(Guid packageId, params string[] roots)
		{
			foreach (string root in roots)
				foreach (string folder in packageFolders(root))
					if (load<Package>(Path.Combine(folder, "package.xml")).Id == packageId)
						return folder;
			return null;
		}

		/// <summary>
		/// Reads the package definition and computes from the folder what the XML does not hold:
		/// the install structure of files/ with MD5s, the icon and check script MD5s, schedules and
		/// dependencies.
		/// </summary>
		public ActualPackageState LoadState(string folder)
		{
			Package package = load<Package>(Path.Combine(folder, "package.xml"));
			string schedules = Path.Combine(folder, "schedules.xml"), dependencies = Path.Combine(folder, "dependencies.xml");
			if (File.Exists(schedules))
				package.ScheduleDefinition.AddRange(load<List<ScheduleDefinition>>(schedules));
			if (File.Exists(dependencies))
				package.PackageDependencies.AddRange(load<List<Dependency>>(dependencies));
			package.IconMd5 = fileMd5(folder, package.IconFileName);
			package.CheckScriptMd5 = fileMd5(folder, package.CheckScriptFileName);

			string files = Path.Combine(folder, "files");
			InstallStructure structure = Directory.Exists(files)
				? new FileStructureReader().GetInstallStructure(files, true)
				: new InstallStructure();
			structure.PackageId = package.Id;
			structure.ComputeTime = DateTime.UtcNow;
			if (package.ActualVersion != null)
			{
				package.ActualVersion.PackageId = package.Id;
				package.ActualVersion.SourcePath = structure.SourcePath;
			}
			return new ActualPackageState { Package = package, InstallStructure = structure };
		}

		private static string fileMd5(string folder, string fileName)
		{
			return string.IsNullOrEmpty(fileName) ? null : MD5Utility.GetFileHash(new FileInfo(Path.Combine(folder, fileName)));
		}

		/// <summary>
		/// The version the agent must match; a different one makes the agent update itself.
		/// </summary>
		public string ServerVersion
		{
			get
			{
				string file = Path.Combine(DataPath, "version.txt");
				return File.Exists(file) ? File.ReadAllText(file).Trim() : typeof(Store).Assembly.GetName().Version.ToString();
			}
		}

		#endregion

		/// <summary>
		/// Writes a record into the output folder, relativePath including its subfolder.
		/// </summary>
		public void Write(string relativePath, byte[] content)
		{
			string path = Path.Combine(OutPath, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
		}

		public void WriteText(string relativePath, string text)
		{
			Write(relativePath, System.Text.Encoding.UTF8.GetBytes(text));
		}
	}
}

// Stand-in for the deployment server, for running the agent here (the real server is not part of
// this project). Publishes the six App.ServerAPI factories over a .NET Remoting tcp channel on
// 127.0.0.1, at the endpoints ServerFactoryCreator names, answering from a data folder.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ZalleTor.App.ServerAPI.Remoting;

namespace ZalleTor.Stubs.DeploymentServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port;
			if (args.Length < 2 || !int.TryParse(args[0], out port) || !Directory.Exists(args[1]))
			{
				Console.Error.WriteLine("Usage: DeploymentServer.exe <port> <data folder> [<output folder>, default <data folder>/out]");
				return 1;
			}
			Store store = new Store(args[1], args.Length > 2 ? args[2] : Path.Combine(args[1], "out"));

			Hashtable properties = new Hashtable { { "name", "DeploymentServer" }, { "port", port }, { "bindTo", "127.0.0.1" } };
			BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
			ChannelServices.RegisterChannel(new TcpServerChannel(properties, formatter), false);

			publish(new RegistrationFactory(store), ServerServicesEnum.RegistrationFactory);
			publish(new PackageFactory(store), ServerServicesEnum.PackageFactory);
			publish(new FilesFactory(store), ServerServicesEnum.FilesFactory);
			publish(new RuntimeFactory(store), ServerServicesEnum.RuntimeFactory);
			publish(new UpdateFactory(store), ServerServicesEnum.UpdateFactory);
			publish(new IAuditFactory(store), ServerServicesEnum.IAuditFactory);

			Console.WriteLine("Deployment server stand-in listening on tcp://127.0.0.1:{0}, data \"{1}\", output \"{2}\".", port, store.DataPath, store.OutPath);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		private static void publish(MarshalByRefObject factory, ServerServicesEnum service)
		{
			RemotingServices.Marshal(factory, ServerFactoryCreator.GetRemoteServiceRelativeLocation(service));
		}
	}
}

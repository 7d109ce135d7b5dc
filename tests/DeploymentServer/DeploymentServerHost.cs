// Test helper, not a test: runs the deployment server stand-in (bin/DeploymentServer) on a free
// loopback port (or a given one) for tests of the agent against it; its output folder defaults to a new
// temp folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZalleTor.Tests.DeploymentServer
{
    public sealed class DeploymentServerHost : IDisposable
    {
        private readonly Process process = new Process();

        /// <summary>Lines the stand-in printed (its call log).</summary>
        public readonly List<string> Output = new List<string>();

        public int Port { get; }
        public string OutPath { get; }

        /// <summary>The agent's ServerUrl for this server.</summary>
        public string Url => "tcp://127.0.0.1:" + Port;

        public DeploymentServerHost(string dataPath = null, string outPath = null, int port = 0)
        {
            string root = RepositoryRoot();
            dataPath = dataPath ?? Path.Combine(root, "stubs", "DeploymentServer", "data");
            OutPath = outPath ?? Path.Combine(Path.GetTempPath(), "DeploymentServer-" + Guid.NewGuid().ToString("N"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string exe = Path.Combine(root, "bin", "DeploymentServer", "DeploymentServer.exe");
            string args = $"{Port} \"{dataPath}\" \"{OutPath}\"";
            bool mono = Type.GetType("Mono.Runtime") != null;
            process.StartInfo = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args) { UseShellExecute = false, RedirectStandardOutput = true };
            process.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            ManualResetEventSlim listening = new ManualResetEventSlim();
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (Output) Output.Add(e.Data); listening.Set(); } };
            process.Start();
            process.BeginOutputReadLine();
            // The first line is printed once every factory is published.
            if (!listening.Wait(TimeSpan.FromSeconds(30)))
            {
                Dispose();
                throw new TimeoutException("The deployment server stand-in did not start: " + exe);
            }
        }

        public static string RepositoryRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "App.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            process.Dispose();
        }
    }
}

// Stand-in for the deployment server, for running the agent here: block downloads of data-folder
// files, shared by IFilesFactory and IUpdateFactory. StartDownload opens a session and tells the
// file's size and last write time; Download hands out the block at an offset; CommitBlock confirms
// the block handed out last; StopDownload closes the session.
using System;
using System.Collections.Generic;
using System.IO;
using ZalleTor.App.ServerAPI.Files;

namespace ZalleTor.Stubs.DeploymentServer
{
	class Downloads
	{
		private class Session
		{
			public string Path;
			public long Size, Sent, Committed;
			public DateTime LastWriteTime;
		}

		private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();

		/// <summary>
		/// Only files under root are served; any other path is reported as not found.
		/// </summary>
		public Guid Start(string root, string filePath, ref long fileSize, ref DateTime lastWriteTime)
		{
			FileInfo file = new FileInfo(Path.GetFullPath(filePath));
			if (!file.FullName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !file.Exists)
				throw new FileNotFoundException("Soubor na serveru neexistuje.", filePath);
			fileSize = file.Length;
			lastWriteTime = file.LastWriteTimeUtc;
			Guid sessionId = Guid.NewGuid();
			lock (sessions)
				sessions[sessionId] = new Session { Path = file.FullName, Size = fileSize, LastWriteTime = lastWriteTime };
			Store.Log("StartDownload {0} ({1} B) -> {2}", file.FullName, fileSize, sessionId);
			return sessionId;
		}

		public FileDownloadStateEnum Download(Guid sessionId, long blockPosition, int maxBlockSize, out byte[] fileData)
		{
			fileData = null;
			Session session;
			lock (sessions)
				if (!sessions.TryGetValue(sessionId, out session))
					return FileDownloadStateEnum.InvalidSession;
			FileInfo file = new FileInfo(session.Path);
			if (!file.Exists)
				return FileDownloadStateEnum.FileNotFound;
			if (file.Length != session.Size || file.LastWriteTimeUtc != session.LastWriteTime)
				return FileDownloadStateEnum.FileChanged;

			byte[] block = new byte[Math.Max(0, Math.Min(maxBlockSize, session.Size - blockPosition))];
			int read = 0, count;
			using (FileStream stream = file.OpenRead())
			{
				stream.Position = blockPosition;
				while (read < block.Length && (count = stream.Read(block, read, block.Length - read)) > 0)
					read += count;
			}
			if (read < block.Length)
				return FileDownloadStateEnum.FileChanged;
			session.Sent = blockPosition + block.Length;
			fileData = block;
			return FileDownloadStateEnum.Ok;
		}

		public void CommitBlock(Guid sessionId)
		{
			lock (sessions)
			{
				Session session;
				if (sessions.TryGetValue(sessionId, out session))
					session.Committed = session.Sent;
			}
		}

		public void Stop(Guid sessionId)
		{
			lock (sessions)
			{
				Session session;
				if (sessions.TryGetValue(sessionId, out session))
					Store.Log("StopDownload {0}: {1} of {2} B confirmed", sessionId, session.Committed, session.Size);
				sessions.Remove(sessionId);
			}
		}
	}
}

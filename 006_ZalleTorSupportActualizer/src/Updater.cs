/*
 * Drives one update. The constructor loads the definition, and FixExternalVariables or
 * RemoveExternalVariables can then rewrite or prune it. DoUpgrade and CheckUpgradeAvailable find
 * the source files that match the definition and compare them with the destination. When something
 * changed, DoUpgrade records dependent services, stops the defined services, replaces the files
 * through FileCopier and starts services from the recorded lists. Progress lines go to the debug
 * log and to the optional ProgressDelegate.
 */
using System;
using System.Collections.Generic;
using ZalleTor.Support.Actualizer.Definition;
using ZalleTor.Support.Actualizer.Files;
using ZalleTor.Support.Actualizer.Services;
using ZalleTor.U7.Base.Services;

namespace ZalleTor.Support.Actualizer
{
	public class Updater
	{
		/// <summary>
		/// Receives human-readable progress lines. It may be null, and every caller checks for that
		/// first.
		/// </summary>
		public delegate void ProgressInfoDelegate(string message);

		private UpdateDefinition definition;
		private string sourcePath;
		private string destinationPath;
		private ProgressInfoDelegate progressDelegate;

		public UpdateDefinition Definition
		{
			get { return definition; }
			set { definition = value; }
		}

		public string SourcePath
		{
			get { return sourcePath; }
			set { sourcePath = value; }
		}

		public string DestinationPath
		{
			get { return destinationPath; }
			set { destinationPath = value; }
		}

		public ProgressInfoDelegate ProgressDelegate
		{
			get { return progressDelegate; }
			set { progressDelegate = value; }
		}

		public Updater(string definitionXMLFile, string sourcePath, string destinationPath)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Inicializace Updater spuštěno ...");
				Logger.Log.DebugFormat("  definitionXMLFile = {0}", definitionXMLFile);
				Logger.Log.DebugFormat("  sourcePath = {0}", sourcePath);
				Logger.Log.DebugFormat("  destinationPath = {0}", destinationPath);
			}
			this.sourcePath = sourcePath;
			this.destinationPath = destinationPath;
			// The definition loads here, so a missing or malformed file throws ExitCodeException
			// from the constructor itself.
			this.definition = DefinitionLoader.LoadFromFile(definitionXMLFile);
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("Inicializace Updater hotovo.");
			}
		}

		private void report(string message)
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat(message);
			}
			if (progressDelegate != null)
			{
				progressDelegate(message);
			}
		}

		/// <summary>
		/// Plain substring replacement in each file's Source and Destination and in each service
		/// name, one variable at a time. For example, key "$VER$" with value "7" turns
		/// "App$VER$\*.dll" into "App7\*.dll". A value containing another key can be replaced again
		/// when that key comes later. Call this before DoUpgrade for it to take effect.
		/// </summary>
		public void FixExternalVariables(Dictionary<string, string> variables)
		{
			foreach (var item in variables)
			{
				var key = item.Key;
				var value = item.Value;
				foreach (var fi in definition.Files)
				{
					if (fi.Source.Contains(key))
					{
						fi.Source = fi.Source.Replace(key, value);
					}
					if (fi.Destination.Contains(key))
					{
						fi.Destination = fi.Destination.Replace(key, value);
					}
				}

				foreach (var si in definition.Services)
				{
					if (si.Name.Contains(key))
					{
						si.Name = si.Name.Replace(key, value);
					}
				}
			}
		}

		/// <summary>
		/// Removes every file entry whose Source or Destination contains any listed text, and every
		/// service whose name does. Looping backwards keeps the indices valid while RemoveAt shifts
		/// later items.
		/// </summary>
		public void RemoveExternalVariables(List<string> variables)
		{
			foreach (var item in variables)
			{
				for (int i = definition.Files.Count - 1; i >= 0; i--)
				{
					var fi = definition.Files[i];
					if (fi.Source.Contains(item) || fi.Destination.Contains(item))
					{
						definition.Files.RemoveAt(i);
					}
				}
				for (int i = definition.Services.Count - 1; i >= 0; i--)
				{
					var si = definition.Services[i];
					if (si.Name.Contains(item))
					{
						definition.Services.RemoveAt(i);
					}
				}
			}
		}
		
		/// <summary>
		/// Runs the same analysis as DoUpgrade without copying files or touching services. It
		/// returns true when at least one matched file is missing at the destination or differs
		/// there in size or modification time.
		/// </summary>
		public bool CheckUpgradeAvailable()
		{
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("CheckUpgradeAvailable() spuštěno ...");
				Logger.Log.DebugFormat("  sourcePath = {0}", sourcePath);
				Logger.Log.DebugFormat("  destinationPath = {0}", destinationPath);
			}
			report("Analýza souborů dle definice aktualizace...");
			List<UpdateFileInfo> allUpdateFiles = FileAnalyzer.FindAllFiles(sourcePath, definition.Files);
			report(string.Format("  nalezeno {0} souborů", allUpdateFiles.Count));
			report("Analýza změněných souborů oproti instalované verzi...");
			List<UpdateFileInfo> changedFiles = FileAnalyzer.AnalyzeChangedFiles(destinationPath, allUpdateFiles);
			report(string.Format("  nalezeno {0} změněných souborů", changedFiles.Count));
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.DebugFormat("CheckUpgradeAvailable() hotovo, result = {0}", changedFiles.Count > 0);
			}
			return (changedFiles.Count > 0);
		}

		public ExitCodes DoUpgrade()
		{
			return DoUpgrade(false);
		}

		/// <summary>
		/// dontReportAnalyze hides only the analysis progress lines; logging and the rest of the
		/// run stay the same. The method returns InstallOk whether or not anything changed, and
		/// failures arrive as exceptions.
		/// </summary>
		public ExitCodes DoUpgrade(bool dontReportAnalyze)
		{
			if (Logger.Log.IsInfoEnabled)
			{
				Logger.Log.Info("DoUpgrade() spuštěno ...");
				Logger.Log.InfoFormat("  sourcePath = {0}", sourcePath);
				Logger.Log.InfoFormat("  destinationPath = {0}", destinationPath);
			}
			if(!dontReportAnalyze) report("Analýza souborů dle definice aktualizace...");
			List<UpdateFileInfo> allUpdateFiles = FileAnalyzer.FindAllFiles(sourcePath, definition.Files);
			if(!dontReportAnalyze) report(string.Format("  nalezeno {0} souborů", allUpdateFiles.Count));
			if(!dontReportAnalyze) report("Analýza změněných souborů oproti instalované verzi...");
			List<UpdateFileInfo> changedFiles = FileAnalyzer.AnalyzeChangedFiles(destinationPath, allUpdateFiles);
			if(!dontReportAnalyze) report(string.Format("  nalezeno {0} souborů", changedFiles.Count));
			if (changedFiles.Count > 0)
			{
				if (Logger.Log.IsInfoEnabled)
				{
					Logger.Log.InfoFormat("  Bylo zjištěno {0} změněných souborů, provádím aktualizaci...", changedFiles.Count);
				}
				Dictionary<ServiceInfo, ServiceDependenciesList> serviceDependencies;
				// Dependencies are collected while the services still run, because the start phase
				// restarts what was running then.
				findServiceDependencies(definition, out serviceDependencies);
				// A stop failure throws here, before any file is copied.
				possibleStopServices(definition);
				report("Přepis souborů...");
				// An exception while copying propagates out of DoUpgrade, so the start phase below
				// does not run.
				FileCopier.ReplaceFiles(destinationPath, changedFiles, progressDelegate);
				possibleStartServices(definition, serviceDependencies);
				if (Logger.Log.IsInfoEnabled)
				{
					Logger.Log.Info("Aktualizace byla dokončena.");
				}
			}
			else
			{
				if (Logger.Log.IsInfoEnabled)
				{
					Logger.Log.Info("Nebyly zjištěny žádné nové soubory, nebudu provádět aktualizaci...");
				}
			}
			return ExitCodes.InstallOk;
		}

		/// <summary>
		/// Only services whose ListToStop is non-empty get an entry; a service that was not running
		/// or is unknown has none, and possibleStartServices does not start it.
		/// </summary>
		private void findServiceDependencies(UpdateDefinition definition, out Dictionary<ServiceInfo, ServiceDependenciesList> dependencies)
		{
			// Keyed by the same ServiceInfo objects that possibleStartServices looks up later, so
			// the definition lists must not be replaced between the two calls.
			dependencies = new Dictionary<ServiceInfo, ServiceDependenciesList>();
            
			if (definition.Services.Count > 0)
			{
				report("Zahajuji vyhledávání závislých služeb");
				for (int i = definition.Services.Count - 1; i >= 0; i--)
				{
					var si = definition.Services[i];
					if (si != null)
					{
						report(string.Format("Vyhledávám závislosti pro službu {0}", si.Name));
						var dep = ServiceDependenciesList.Analyze(si.Name);
						if (dep != null)
						{
							if (dep.ListToStop.Count > 0)
							{
								report(string.Format("Nalezené závislosti: {0}", dep.ToString()));
								dependencies.Add(si, dep);
							}
						}
					}
				}
			}
		}


		private void possibleStopServices(UpdateDefinition definition)
		{
			if (definition.Services.Count > 0)
			{
				report("Zastavení služeb před provedením aktualizace...");
				// Stops services in definition order. The first failure throws
				// ServiceStopException, and services stopped before it stay stopped.
				foreach (var service in definition.Services)
				{
					report(string.Format("  - služba {0}, timeout = {1}", service.Name, service.Timeout));
					try
					{
						ServiceControl.StopService(service.Name, service.Timeout);
					}
					catch (Exception ex)
					{
						Logger.Log.Error("Chyba zastavení služby " + service.Name, ex);
						throw new ExitCodeException(ExitCodes.ServiceStopException, ex);
					}
				}
			}
			else
			{
				report("Služby nejsou definovány, nebudu zastavovat...");
			}
		}

		private void possibleStartServices(UpdateDefinition definition, Dictionary<ServiceInfo, ServiceDependenciesList> dependencies)
		{
			if (definition.Services.Count > 0)
			{
				// A service name that appears in several dependency lists is started only once.
				HashSet<string> hsStarted = new HashSet<string>();
				report("Spuštění služeb po provedením aktualizace...");
				for (int i = definition.Services.Count - 1; i >= 0; i--) //start v opacném poradi nez stop
				{
					var si = definition.Services[i];
					ServiceDependenciesList dep;
					if (!dependencies.TryGetValue(si, out dep))
					{
						continue;
					}
					foreach (string item in dep.ListToStart)
					{

						if (!hsStarted.Contains(item))
						{
							report(string.Format("  - startuji službu \"{0}\"", item));
							try
							{
								// A timeout of 0 makes StartService wait, with no time limit,
								// until the service is Running or falls back to Stopped.
								ZalleTor.Support.Actualizer.Services.ServiceControl.StartService(item, 0);
								report(string.Format("  - služba \"{0}\" byla nastartována", item));
								hsStarted.Add(item);
							}
							catch (Exception ex)
							{
								Logger.Log.Error("Chyba startu služby " + item, ex);
								throw new ExitCodeException(ExitCodes.ServiceStartException, ex);
							}
						}
					}
				}
			}
			else
			{
				report("Služby nejsou definovány, nebudu spouštět...");
			}
		}

	}
}

/*
 * Command-line entry point. With exactly three arguments (definition XML, source folder,
 * destination folder) it runs one Updater upgrade and sets the process exit code from the result.
 * Otherwise it prints usage and waits for Enter. An ExitCodeException maps to its own code, and
 * any other exception is logged and maps to GeneralException.
 */
using ZalleTor.Support.Actualizer.Definition;

[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace ZalleTor.Support.Actualizer
{
	class Program
	{
        static void Main(string[] args)
		{
            // With a wrong argument count the exit code keeps its default of 0.
            if ((args == null) || (args.Length != 3))
            {
                printMenu();
                return;
            }

            var definitionXml = args[0];
            var sourcePath = args[1];
            var destinationPath = args[2];

			try
			{
				if (Logger.Log.IsInfoEnabled)
				{
					Logger.Log.InfoFormat("Upgrade z příkazové řádky ...");
				}
			    var exitCode = new Updater(definitionXml, sourcePath, destinationPath).DoUpgrade();
                System.Environment.ExitCode = (int)exitCode;
			}
			catch (ExitCodeException ex)
			{
				// Not logged here, because every place in this program that throws
				// ExitCodeException logs before throwing.
				System.Environment.ExitCode = (int)ex.Code;
			}
			catch (System.Exception ex)
			{
				Logger.Log.Error("Nezachycená výjimka!", ex);
				System.Environment.ExitCode = (int)ExitCodes.GeneralException;
			}

		}

		private static void printMenu()
		{
			System.Console.WriteLine();
            System.Console.WriteLine("Update aplikací");
			System.Console.WriteLine("  Support.Actualizer.exe <file.xml> <sourcedir> <destdir>");
			System.Console.WriteLine("    file.xml  - definice kopírovaných souborů, spouštěných služeb, ...");
			System.Console.WriteLine("    sourcedir - cesta ke zdrojovým souborům instalace");
			System.Console.WriteLine("    destdir   - cesta kam se mají soubory kopírovat");
			System.Console.WriteLine();
            System.Console.WriteLine("Příklad:  Support.Actualizer.exe USevenUpdate.xml \\\\Server\\USevenInstall C:\\ZalleTor\\USeven");
            // Blocks until Enter is pressed, so an unattended run with bad arguments does not exit
            // by itself.
            System.Console.ReadLine();
		}
	}
}

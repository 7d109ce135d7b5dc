/*
 * Starts and stops processes. ParseCommand splits a command line into an executable and its
 * arguments, and the result goes to the second StartProcess overload, which builds a
 * ProcessStartInfo and calls Process.Start. Both overloads return null instead of throwing for
 * four specific exception types when throwExceptions is false. KillProcessTree finds child
 * processes by asking ntdll for the parent id of every running process, kills each child's subtree
 * before the parent, and swallows errors for individual processes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalleTor.App.Base.Utility
{
    public static class ProcessUtility
    {
        /// <summary>
        /// Filled by NtQueryInformationProcess with information class 0. Only
        /// InheritedFromUniqueProcessId, the parent process id, is read.
        /// </summary>
        private struct PROCESS_BASIC_INFORMATION
        {
            public int ExitStatus;
            public int PebBaseAddress;
            public int AffinityMask;
            public int BasePriority;
            public UInt32 UniqueProcessId;
            public UInt32 InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr hProcess,
            int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processBasicInformation,
            UInt32 processInformationLength,
            out UInt32 returnLength);

        /// <summary>
        /// ParseCommand replaces workingDirectory with the executable's folder when that file
        /// exists, so the value passed in is only a fallback.
        /// </summary>
        public static Process StartProcess(
                string command,
                string workingDirectory,
                bool loadUserProfile,
                bool errorDialog,
                bool hidden,
                bool throwExceptions)
        {
            try
            {
                string fileName, arguments;

                // Rozparsuju si command na fileName a argumenty
                ParseCommand(command, out fileName, out arguments, ref workingDirectory);
                return StartProcess(fileName, arguments, workingDirectory, loadUserProfile, errorDialog, hidden, throwExceptions);
            }
            catch (Exception exc)
            {
                // Only these four types honour throwExceptions. ParseCommand throws
                // ArgumentNullException, which derives from ArgumentException, and
                // ArgumentException, so with throwExceptions false an empty or unparsable command
                // returns null. Any other exception type is always rethrown.
                if ((exc is InvalidOperationException) ||
                    (exc is Win32Exception) ||
                    (exc is ObjectDisposedException) ||
                    (exc is ArgumentException))
                {
                    if (throwExceptions == true)
                    {
                        throw;
                    }
                    return null;
                }
                else
                {
                    throw;
                }
            }    
        }

        public static Process StartProcess(
                string fileName, 
                string arguments, 
                string workingDirectory,
                bool loadUserProfile,
                bool errorDialog,
                bool hidden,
                bool throwExceptions)
        {
            Process result;

            try
            {
                ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
                info.WorkingDirectory = workingDirectory;
                info.LoadUserProfile = loadUserProfile;
                info.ErrorDialog = errorDialog;
                
                // When hidden is false, WindowStyle and CreateNoWindow keep their ProcessStartInfo
                // defaults.
                if (hidden)
                {
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    info.CreateNoWindow = hidden;
                }

                // Process.Start can return null when no new process resource is started, so a null
                // result does not always mean an exception was caught.
                result = Process.Start(info);
            }
            catch (Exception exc)
            {
                if ((exc is InvalidOperationException) ||
                    (exc is Win32Exception) ||
                    (exc is ObjectDisposedException) ||
                    (exc is ArgumentException))
                {
                    if (throwExceptions == true)
                    {
                        throw;
                    }
                    result = null;
                }
                else
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits a command into an executable path and an argument string. It sets
        /// workingDirectory to the executable's folder only when that file exists; otherwise
        /// workingDirectory is left as passed. It throws ArgumentNullException for null or blank
        /// input, and ArgumentException when no path can be extracted or the path contains invalid
        /// characters. arguments is null, never empty, when there are none.
        /// </summary>
        public static void ParseCommand(string command, out string filePath, out string arguments, ref string workingDirectory)
        {
            if (command == null || command.Trim() == string.Empty)
            {
                throw new ArgumentNullException("command", "Příkaz pro spuštění procesu je prázdný.");
            }

            filePath = null;
            arguments = null;

            // Example: for "C:\Program Files\a.exe" /q the closing quote is at index 23, so
            // filePathLength is 22. The path becomes C:\Program Files\a.exe, and the text after
            // index 23, trimmed, gives the arguments /q.
            if (command.StartsWith("\""))
            {
                // Příkaz obsahuje uvozovky => analyzuju vemeno podle konců uvozovek
                int endQuotePos = command.IndexOf("\"", 1);
                int filePathLength = endQuotePos - 1;

                // endQuotePos is -1 when there is no closing quote and 1 for an empty pair "".
                // Both cases leave filePath null and end in the ArgumentException below.
                if (endQuotePos > 1)
                {
                    filePath = command.Substring(1, filePathLength);
                    filePath = PathUtility.FixRawPath(filePath);
                    // When the closing quote is the last character, arguments stays null.
                    if (endQuotePos != command.Length - 1)
                    {
                        arguments = command.Substring(endQuotePos + 1).Trim();
                    }
                }
            }
            else
            {
                // Příkaz NEobsahuje uvozovky => analyzuju podle prvního konce
                int separatorPos = 0;
                // Stops at the first Unicode separator character, such as a space or a
                // non-breaking space. A tab is not a separator for char.IsSeparator, so a tab does
                // not split the command.
                for (separatorPos = 0; separatorPos < command.Length; separatorPos++)
                {
                    if (char.IsSeparator(command, separatorPos))
                    {
                        break;
                    }
                }

                int filePathLength = separatorPos;

                // A one-character path is rejected as well as an empty one: "a /x" gives
                // separatorPos 1 and ends in the ArgumentException below. "setup.exe /q" gives the
                // path setup.exe and the arguments /q.
                if (filePathLength > 1)
                {
                    filePath = command.Substring(0, filePathLength);
                    filePath = PathUtility.FixRawPath(filePath);
                    // In the unquoted form, paths with spaces split at the first space: C:\Program
                    // Files\a.exe becomes the path C:\Program with the arguments Files\a.exe.
                    if (filePathLength != command.Length)
                    {
                        arguments = command.Substring(separatorPos + 1).Trim();
                    }
                }
            }

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(string.Format("Příkaz \"{0}\" není možné rozparsovat.", command));
            }

            if (PathUtility.ContainsInvalidPathChars(filePath))
            {
                throw new ArgumentException(string.Format("Příkaz \"{0}\" obsahuje neplatné znaky.", filePath));
            }

            try
            {
                // A relative path is resolved against this process's current directory, not
                // against workingDirectory. Exceptions from FileInfo are swallowed and leave
                // workingDirectory unchanged.
                FileInfo info = new FileInfo(filePath);
                if (info.Exists)
                {
                    workingDirectory = info.DirectoryName;
                }
            }
            catch
            {
                // Jde o příkaz, který se nedá ztotožnit s nějakými soubory
            }

            // Either branch yields an empty string when only spaces follow the path, for example
            // "a.exe ". That empty string becomes null here.
            if (arguments == string.Empty)
            {
                arguments = null;
            }
        }

        public static void KillProcess(Process process)
        {
            // Any exception from Kill or Close is swallowed, so the call returns quietly for a
            // process that has already exited or cannot be accessed. When Kill throws, Close is
            // not reached.
            if (process != null)
            {
                try
                {
                    process.Kill();
                    process.Close();
                    process = null;
                }
                catch
                { }
            }
        }

        public static void KillProcess(int processId)
        {
            // Process.GetProcessById throws ArgumentException when no process has that id, and
            // this overload does not catch it.
            Process process = Process.GetProcessById(processId);
            KillProcess(process);
        }

        public static void KillProcessTree(Process parentProcess)
        {
            if (parentProcess != null)
            {
                try
                {
                    // The child processes found are limited to this snapshot. Matching is by
                    // parent id alone, and each child's own subtree is killed before that child.
                    Process[] processes = Process.GetProcesses();

                    foreach (Process process in processes)
                    {
                        PROCESS_BASIC_INFORMATION processInfo = new PROCESS_BASIC_INFORMATION();
                        uint returnLength;
                        try
                        {
                            // Reading process.Handle throws for processes that cannot be opened,
                            // and the inner catch then skips only that process. Information class
                            // 0 requests the basic information block that holds the parent id.
                            NtQueryInformationProcess(process.Handle, 0, ref processInfo, (uint)Marshal.SizeOf(processInfo), out returnLength);
                            if ((int)processInfo.InheritedFromUniqueProcessId == parentProcess.Id)
                            {
                                KillProcessTree(process);
                            }
                        }
                        catch
                        {}
                    }

                    // The parent is killed last, after every child found in the snapshot.
                    KillProcess(parentProcess);
                }
                catch
                {}
            }
        }

        public static void KillProcessTree(int processId)
        {
            // Unlike the Process overload, a missing id throws ArgumentException out of
            // GetProcessById before any process is killed.
            Process parent = Process.GetProcessById(processId);
            KillProcessTree(parent);
        }
    }
}

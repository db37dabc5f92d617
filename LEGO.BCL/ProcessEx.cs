/*
 * Provides process helpers for Windows: finding processes by id, name and executable path, and
 * counting instances by path or by main-window title and class. It also lists and kills process
 * trees found through WMI Win32_Process queries, starts programs and reads command lines.
 * GetMainModuleFileName supplies the executable path that GetProcesses, GetRunningProcessCount and
 * Kill match against. Most methods catch exceptions, log them through a static logger set by
 * SetLogger and return an empty, null, zero or false result. KillProcessAndChildren rethrows
 * instead, which lets Kill(int) retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LEGO.BCL
{
    public static class ProcessEx
    {
        static ILogger _logger;

        /// <summary>
        /// Number of tries Kill(int) makes before it gives up.
        /// </summary>
        const int MAX_TRY_COUNT = 3;

        /// <summary>
        /// Writes a process's full executable path into lpExeName. On entry lpdwSize is the buffer
        /// size in characters, and on return it holds the length written.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern bool QueryFullProcessImageName(
            [In] IntPtr hProcess,
            [In] uint dwFlags,
            [Out] StringBuilder lpExeName,
            [In, Out] ref uint lpdwSize);

        /// <summary>
        /// Copies a window's class name, up to nMaxCount characters including the terminator, into
        /// lpClassName.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Flag 0 asks for the Win32 path form, such as "C:\Tools\app.exe". Returns an empty string
        /// for a null process, when the call fails, or when reading Handle throws, for example for
        /// a process that has exited or cannot be opened.
        /// </summary>
        public static string GetMainModuleFileName(this Process process, int buffer = 2048)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetMainModuleFileName);

            try
            {
                if (process == null)
                {
                    _logger?.Error(logPrefix + " : Process is null!!");
                    return string.Empty;
                }

                var fileNameBuilder = new StringBuilder(buffer);
                var bufferSize = (uint)fileNameBuilder.Capacity + 1;
                return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferSize) ? fileNameBuilder.ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null instead of throwing. ArgumentException, meaning no process has that id, and
        /// InvalidOperationException are logged only at debug level; anything else is logged as
        /// fatal.
        /// </summary>
        public static Process GetProcess(int pid)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetProcess);

            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException e)
            {
                _logger?.Debug($"{logPrefix} : PID = {pid}, {e.GetType()}");
                return null;
            }
            catch (InvalidOperationException e)
            {
                _logger?.Debug($"{logPrefix} : PID = {pid}, {e.GetType()}");
                return null;
            }
            catch (Exception ex)
            {
                _logger?.Fatal($"{logPrefix} : PID = {pid}, {ex.GetType()}, {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Matches on the process name without the ".exe" extension. When procPath is given, only
        /// processes whose full path equals it, ignoring case, are kept, and those whose path
        /// cannot be read give an empty path and drop out. Returns null if the lookup throws.
        /// </summary>
        public static Process[] GetProcesses(string procName, string procPath)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetProcesses);

            try
            {
                var arr = Process.GetProcessesByName(procName);
                return string.IsNullOrEmpty(procPath) ? arr : arr.Where(p => GetMainModuleFileName(p, 2048).EqualIgnoreCase(procPath)).ToArray();
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Counts with the same name and path rules as GetProcesses, but returns 0 rather than null
        /// on error.
        /// </summary>
        public static int GetRunningProcessCount(string procName, string procPath)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetRunningProcessCount);

            try
            {
                var arr = Process.GetProcessesByName(procName);
                return string.IsNullOrEmpty(procPath)
                    ? arr.Length
                    : arr.Select(p => GetMainModuleFileName(p, 2048)).Count(path => path.EqualIgnoreCase(procPath));
            }
            catch(Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Counts other processes whose main-window title and window class both equal the targets,
        /// ignoring case. The current process is left out so it never counts itself. Each Process
        /// object is disposed after it is checked.
        /// </summary>
        public static int GetRunningProcessCountUsingWindowInfo(string targetTitle, string targetClassName)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetRunningProcessCountUsingWindowInfo);

            try
            {
                var runningPidCount = 0;
                var currentProcessId = Process.GetCurrentProcess().Id;
                var runningProcesses = Process.GetProcesses();

                for (var index = 0; index < runningProcesses.Length; index++)
                {
                    var p = runningProcesses[index];
                    try
                    {
                        if (p.Id == currentProcessId)
                            continue;

                        var mainWindowTitle = p.MainWindowTitle;
                        var mainWindowClassName = new StringBuilder(100);
                        // Class names longer than 99 characters are cut to fit the 100-character
                        // buffer, and a process without a main window gives an empty class name.
                        GetClassName(p.MainWindowHandle, mainWindowClassName, 100);

                        if (mainWindowTitle.EqualIgnoreCase(targetTitle) && mainWindowClassName.ToString().EqualIgnoreCase(targetClassName))
                            runningPidCount++;
                    }
                    catch (Exception e)
                    {
                        // A process that exits or cannot be read while it is looked at is skipped.
                        _logger?.Debug($"{logPrefix} : PID = {p.Id}, {e.GetType()}");
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
                return runningPidCount;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Starts from process pId and asks WMI for the processes whose ParentProcessID matches
        /// each listed id. Without recursive only direct children come back. With recursive, each
        /// child found is appended and searched in turn, breadth-first, which yields all
        /// descendants. Children that exit before GetProcessById are logged and skipped, and an
        /// unknown pId or other failure gives null.
        /// </summary>
        public static IEnumerable<Process> GetChildProcesses(int pId, bool recursive = false)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetChildProcesses);

            try
            {
                var processes = new List<Process>
                {
                    Process.GetProcessById(pId)
                };

                // The list grows while it is walked, so the loop reads Count on each pass instead
                // of using foreach.
                for (var index = 0; index < processes.Count; index++)
                {
                    var process = processes[index];
                    _logger?.Debug("ChildProcess: " + process.Id);

                    var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}");

                    foreach (var o in searcher.Get())
                    {
                        var mo = (ManagementObject)o;
                        try
                        {
                            processes.Add(Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])));
                        }
                        catch (Exception e)
                        {
                            _logger?.Error("Cannot Get Process, Exception: " + e.Message);
                        }
                    }

                    if (recursive == false)
                        break;
                }

                // Index 0 is the starting process itself, which is removed so only descendants are
                // returned.
                processes.RemoveAt(0);
                return processes;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix, ex);
                return null;
            }
        }

        /// <summary>
        /// Kills only processes with that name whose executable path equals procPath, ignoring
        /// case, together with their children; an empty procPath kills nothing. Returns false only
        /// if something throws, so true does not mean a match was found.
        /// </summary>
        public static bool Kill(string procName, string procPath)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(Kill);

            try
            {
                foreach (var process in Process.GetProcessesByName(procName))
                {
                    var filePath = GetMainModuleFileName(process, 2048);

                    if (!string.IsNullOrEmpty(procPath) && procPath.EqualIgnoreCase(filePath))
                    {
                        _logger?.Debug($"{logPrefix} : Name = {procName}, Path = {procPath.ToReadablePath()}");
                        KillProcessAndChildren(process.Id);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                return false;
            }
        }

        public static bool Kill(int pid)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(Kill);

            // Tries up to 3 times. KillProcessAndChildren throws when a kill fails, for example
            // for lack of rights, so a failed try is retried.
            for (var i = 0; i < MAX_TRY_COUNT; i++)
            {
                try
                {
                    KillProcessAndChildren(pid);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Kills the children first, depth-first, and then the parent. Each child is found by
        /// ParentProcessID from WMI before the parent is gone. A process that has already exited is
        /// logged at debug level and skipped. Any other error is logged and thrown.
        /// </summary>
        static void KillProcessAndChildren(int pid)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(KillProcessAndChildren);

            try
            {
                var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);

                foreach (var o in searcher.Get())
                {
                    var mo = (ManagementObject)o;
                    // WMI returns ProcessID as an unsigned 32-bit value, which Convert.ToInt32
                    // turns into the int id.
                    KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
                }

                try
                {
                    var process = Process.GetProcessById(pid);
                    _logger?.Debug($"{logPrefix} : Kill Process = {process.ProcessName}, PID = {pid}");
                    // Ends only this process; its children were handled by the recursion above.
                    process.Kill();
                }
                catch (ArgumentException e)
                {
                    _logger?.Debug($"{logPrefix} : PID = {pid}, {e.GetType()}");
                }
                catch (InvalidOperationException e)
                {
                    _logger?.Debug($"{logPrefix} : PID = {pid}, {e.GetType()}");
                }
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix, ex);
                throw;
            }
        }

        /// <summary>
        /// Starts fileName with the given arguments and working directory. hidden turns off the
        /// shell and creates no window, while the default goes through the shell. With wait, it
        /// blocks until the process exits and returns true. Without wait, it sleeps 100 ms and
        /// returns true only if the id can still be found, so a program that exits in that time
        /// reports false. processId is set to -1 whenever an exception is caught.
        /// </summary>
        public static bool Start(string fileName, string argument, bool wait, out int processId, bool hidden = false, string workingDir = "")
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(Start);

            try
            {
                _logger?.Debug($"{logPrefix} : FileName = {fileName.ToReadablePath()}, Argument = {argument}, wait = {wait}, workingDir = {workingDir}");

                using (var process = new Process())
                {
                    process.StartInfo.UseShellExecute = !hidden;
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.Arguments = argument;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    process.StartInfo.CreateNoWindow = hidden;
                    // An empty workingDir leaves the default working directory in place.
                    process.StartInfo.WorkingDirectory = workingDir;

                    process.ErrorDataReceived += ErrorDataReceivedEventHandler;
                    process.OutputDataReceived += OutputDataReceivedEventHandler;

                    process.Start();
                    processId = process.Id;

                    if (wait)
                        process.WaitForExit();
                    else
                        Thread.Sleep(100);

                    if (wait)
                        return true;

                    if (GetProcess(process.Id) != null)
                        return true;

                    var failure = new CustomException($"Can't find process. id = {process.Id}, FileName = {fileName.ToReadablePath()}, Argument = {argument}");
                    _logger?.Fatal($"{failure.StackTrace} : Can't find process. id = {process.Id}, FileName = {fileName.ToReadablePath()}, Argument = {argument}", failure);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : FileName = " + fileName.ToReadablePath() + ", Argument = " + argument + ", " + ex.Message, ex);
                processId = -1;
                return false;
            }
        }

        static void ErrorDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
        }

        static void OutputDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the CommandLine property from WMI for the process id, joins any results with
        /// spaces and trims the ends. A missing command line gives an empty string, and so does any
        /// error, including a null process.
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            const string logPrefix = nameof(ProcessEx) + "::" + nameof(GetCommandLine);

            try
            {
                var sb = new StringBuilder();

                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                {
                    foreach (var o in searcher.Get())
                    {
                        var mo = (ManagementObject)o;
                        sb.Append(mo["CommandLine"]);
                        sb.Append(" ");
                    }
                }

                return sb.ToString().Trim();
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix, ex);
                return string.Empty;
            }
        }
    }
}

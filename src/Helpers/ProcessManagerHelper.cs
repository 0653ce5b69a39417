using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using cydetra.Services; // For ILogger

namespace cydetra.Helpers
{
    /// <summary>
    /// Helper class to manage external processes (start, stop, kill).
    /// </summary>
    public class ProcessManagerHelper
    {
        private readonly ILogger _logger;

        public ProcessManagerHelper(ILogger logger)
        {
            // A null logger is rejected at construction, so later methods can log without null
            // checks.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger), "Logger cannot be null.");
        }

        /// <summary>
        /// Kills all processes with the specified name.
        /// </summary>
        /// <param name="processName">The name of the process to kill (without .exe).</param>
        /// <param name="timeoutMilliseconds">Time to wait for process to exit before considering it failed.</param>
        public void KillProcessesByName(string processName, int timeoutMilliseconds = 5000)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                _logger.LogWarning("Process name cannot be null or empty for KillProcessesByName.");
                return;
            }

            try
            {
                // This matches the process name without its extension. Each returned Process is
                // disposed in the finally block below.
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                {
                    _logger.LogInfo($"No existing '{processName}' processes found.");
                    return;
                }

                _logger.LogInfo($"Found {processes.Length} existing '{processName}' process(es). Terminating...");

                foreach (var proc in processes)
                {
                    try
                    {
                        // Ensure process isn't already exited.
                        if (!proc.HasExited)
                        {
                            var procId = -1; // Default if accessing Id fails
                            // The Id is read before Kill so the log can still report it after
                            // exit. It stays -1 if reading it throws.
                            try { procId = proc.Id; } catch (InvalidOperationException) { /* process might have exited then */ }

                            proc.Kill(); // Forcefully terminate
                            // A zero or negative timeout skips the wait, and the method returns as
                            // soon as Kill is issued.
                            if (timeoutMilliseconds > 0)
                            {
                                // Each process can block this call for up to the timeout, so the
                                // total wait grows with the number of matches. The boolean result
                                // is not checked.
                                proc.WaitForExit(timeoutMilliseconds); // Wait for it to actually exit
                            }
                            _logger.LogInfo($"Process '{processName}' (ID: {(procId != -1 ? procId.ToString() : "N/A")}) terminated.");
                        }
                    }
                    catch (InvalidOperationException ioEx) // Process may have already exited
                    {
                        _logger.LogWarning($"Process '{processName}' may have already exited. {ioEx.Message}");
                    }
                    catch (System.ComponentModel.Win32Exception win32Ex) // Lack of permissions, etc.
                    {
                        _logger.LogError($"Error terminating process '{processName}' (ID: {proc.Id}): Access denied or process is critical.", win32Ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Error terminating process '{processName}' (ID: {proc.Id}).", ex);
                    }
                    finally
                    {
                        proc.Dispose(); // Dispose process object
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error finding processes by name '{processName}'.", ex);
            }
        }

        /// <summary>
        /// Starts an external process.
        /// </summary>
        /// <param name="filePath">The path to the executable to start.</param>
        /// <param name="arguments">Arguments to pass to the executable.</param>
        /// <param name="createNoWindow">True to create the process without a window.</param>
        /// <param name="useShellExecute">True to use the operating system shell to start the process.</param>
        /// <returns>The started Process object, or null if it failed to start.</returns>
        public Process? StartProcess(string filePath, string arguments = "", bool createNoWindow = true, bool useShellExecute = false)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _logger.LogWarning("File path for starting process cannot be null or empty.");
                return null;
            }

            _logger.LogDebug($"Attempting to start process: '{filePath}' with arguments: '{arguments}'");
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = createNoWindow
                };

                // Process.Start can return null without throwing, for example when shell execute
                // hands the file to an already running process.
                var process = Process.Start(startInfo);
                if (process != null)
                {
                    _logger.LogInfo($"Process '{filePath}' started successfully (ID: {process.Id}).");
                }
                else
                {
                    _logger.LogError($"Failed to start process '{filePath}'. Process.Start returned null.");
                }
                return process;
            }
            catch (System.ComponentModel.Win32Exception win32Ex) // Specific OS errors (e.g., file not found, access denied)
            {
                _logger.LogError($"Win32 Error starting process '{filePath}': {win32Ex.Message} (Error Code: {win32Ex.NativeErrorCode})", win32Ex);
            }
            catch (ObjectDisposedException objDispEx)
            {
                _logger.LogError($"ObjectDisposedException starting process '{filePath}'.", objDispEx);
            }
            catch (System.IO.FileNotFoundException fnfEx)
            {
                _logger.LogError($"FileNotFoundException starting process '{filePath}'. Make sure the path is correct and the file exists.", fnfEx);
            }
            catch (Exception ex) // Catch-all for other unexpected issues
            {
                _logger.LogError($"Generic error starting process '{filePath}'.", ex);
            }
            // If process start fails, return null to indicate failure
            return null;
        }

        /// <summary>
        /// Kills existing processes by name and then starts a new process.
        /// </summary>
        public Process? KillAndStartProcess(string processName, string filePath, string arguments = "", bool createNoWindow = true, bool useShellExecute = false, int killTimeoutMilliseconds = 5000)
        {
            _logger.LogInfo($"Attempting to kill existing '{processName}' processes before starting '{filePath}'...");
            // This runs synchronously and may wait up to killTimeoutMilliseconds per matching
            // process before the new one starts.
            KillProcessesByName(processName, killTimeoutMilliseconds);

            _logger.LogInfo($"Starting new process '{filePath}'...");
            return StartProcess(filePath, arguments, createNoWindow, useShellExecute);
        }

        /// <summary>
        /// Gets a list of running processes by their executable name.
        /// </summary>
        /// <param name="processName">The name of the process (without .exe).</param>
        /// <returns>A list of matching Process objects. Caller is responsible for disposing them.</returns>
        public IEnumerable<Process> GetRunningProcessesByName(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                _logger.LogWarning("Process name cannot be null or empty for GetRunningProcessesByName.");
                return Enumerable.Empty<Process>();
            }
            try
            {
                // The Process objects go straight to the caller, who must dispose each one.
                return Process.GetProcessesByName(processName);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting processes by name '{processName}': {ex.Message}", ex);
                return Enumerable.Empty<Process>();
            }
        }
    }
}

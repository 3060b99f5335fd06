using Telvonex.LoggerRegistryConfig;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BwSDKHelper.Process
{
    /// <summary>
    /// Detects and kills orphaned processes left behind from a previous service crash.
    /// Instantiate with the one or more processes to check for (the caller is
    /// responsible for determining which processes are available).
    /// </summary>
    public class OrphanProcessCleaner : IOrphanProcessCleaner
    {
        /// <summary>
        /// Upper bound on waiting for a killed process to exit; waiting longer is not retried.
        /// </summary>
        private const int KillTimeoutMs = 5000;

        private readonly string[] expectedExePaths;

        /// <summary>
        /// Creates an instance targeting the specified executable paths.
        /// Only processes whose main module matches one of the supplied paths will
        /// be detected or killed.
        /// </summary>
        /// <param name="expectedExePaths">One or more executable paths to check for orphans.</param>
        public OrphanProcessCleaner(params string[] expectedExePaths)
        {
            // Paths are compared later by full path, ignoring case, so each must be the full path
            // of the executable, not just its name.
            if (expectedExePaths == null || expectedExePaths.Length == 0)
            {
                throw new ArgumentException(
                    "At least one executable path must be provided.",
                    nameof(expectedExePaths));
            }

            this.expectedExePaths = expectedExePaths;
        }

        /// <summary>
        /// Returns <c>true</c> if at least one orphaned process matching any of
        /// the configured executable paths is currently running.
        /// This is a fast check with no side effects.
        /// </summary>
        public bool HasOrphanedProcesses()
        {
            // Stops at the first path that has a matching process.
            return expectedExePaths.Any(HasOrphanedProcess);
        }

        /// <summary>
        /// Detects and kills any orphaned processes matching the configured
        /// executable paths.
        /// </summary>
        public int KillOrphanedProcesses()
        {
            return expectedExePaths.Sum(KillOrphanedProcess);
        }

        /// <summary>
        /// Returns the executable file path for the specified <paramref name="process"/>.
        /// </summary>
        /// <param name="process">The process to inspect. Must not be <c>null</c>.</param>
        /// <returns>
        /// The full path to the process executable, or <c>null</c> if the path cannot
        /// be determined (for example, when the process has exited or access is denied).
        /// </returns>
        private static string GetProcessFilePath(System.Diagnostics.Process process)
        {
            try
            {
                // Reading MainModule of a process with a different bitness or higher privilege can
                // also throw, which lands in the Win32Exception branch.
                return process.MainModule?.FileName;
            }
            catch (InvalidOperationException)
            {
                return null; // Process already exited.
            }
            catch (Win32Exception)
            {
                return null; // Access denied reading module path.
            }
        }

        private bool HasOrphanedProcess(string exePath)
        {
            try
            {
                System.Diagnostics.Process[] candidates =
                    System.Diagnostics.Process.GetProcessesByName(
                        Path.GetFileNameWithoutExtension(exePath));

                if (candidates.Length == 0) return false;

                foreach (System.Diagnostics.Process candidate in candidates)
                {
                    try
                    {
                        string filePath = GetProcessFilePath(candidate);
                        if (filePath != null &&
                            string.Equals(filePath, exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        // Each Process handle is disposed even on early return; handles after the
                        // first match are left for the finalizer.
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"HasOrphanedProcesses check failed for '{exePath}': {ex.Message}");
            }

            return false;
        }

        private int KillOrphanedProcess(string exePath)
        {
            int killed = 0;
            try
            {
                string processName = Path.GetFileNameWithoutExtension(exePath);

                System.Diagnostics.Process[] candidates =
                    System.Diagnostics.Process.GetProcessesByName(processName);

                if (candidates.Length == 0) return 0;

                Log.Debug($"Found {candidates.Length} process(es) named '{processName}' " +
                    $"- checking for orphans from '{exePath}'");

                foreach (System.Diagnostics.Process candidate in candidates)
                {
                    try
                    {
                        string filePath = GetProcessFilePath(candidate);

                        if (filePath == null)
                        {
                            Log.Debug($"PID {candidate.Id}: " +
                                "cannot read executable path - skipping");
                            // Processes whose path cannot be read are never killed.
                            continue;
                        }

                        if (!string.Equals(filePath, exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Debug($"PID {candidate.Id}: path '{filePath}' " +
                                "does not match - skipping");
                            continue;
                        }

                        Log.Debug("Killing orphaned " + Path.GetFileName(exePath) + " " +
                            $"(PID {candidate.Id})");
                        candidate.Kill();
                        // The result of WaitForExit is ignored, so a process still alive after
                        // 5000 ms is not reported.
                        candidate.WaitForExit(KillTimeoutMs);
                        killed++;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one process is logged and the loop goes on with the next
                        // candidate.
                        Log.Debug("Could not kill orphaned process " +
                            $"PID {candidate.Id}: {ex.Message} stack trace {ex.StackTrace}");
                    }
                    finally
                    {
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"KillOrphanedProcesses failed for '{exePath}': {ex.Message} stack trace {ex.StackTrace}");
            }

            return killed;
        }
    }
}

/*
 * Locates the connector executable by searching the running assembly's directory and all its
 * sub-directories, resolving the path lazily the first time it is used.
 */
using System;
using System.IO;
using System.Reflection;

namespace Telvonex.BodyWornLive
{
    internal static class ConnectorLocation
    {
        // ReSharper disable once InconsistentNaming
        private const string executableName = "bws-live-connector";

        public static Lazy<string> DefaultPath = new Lazy<string>(() =>
        {
            string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Any extension matches, and when several files match, the first entry the search
            // returns wins. A null directory falls back to the current directory.
            string[] matches = Directory.GetFiles(baseDirectory ?? ".", executableName + ".*", SearchOption.AllDirectories);
            return matches.Length == 0
                ? throw new FileNotFoundException(
                    $"{executableName} executable not found in directory '{baseDirectory}' or sub-directories.")
                : matches[0];
        });
    }
}

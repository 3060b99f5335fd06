/*
 * Finds exactly one file or directory whose name matches a wildcard pattern, searching the
 * assembly's own folder and all of its subdirectories, and throws when there are no matches or
 * more than one.
 */
using System;
using System.IO;
using System.Reflection;


namespace Telvonex.BodyWornLive.Rtsp
{
    internal static class AssemblyRuntimes
    {
        internal static string GetFilePath(
            Assembly assembly,
            string pattern)
        {
            string runtimePath = Path.GetDirectoryName(assembly.Location);

            // If the assembly's directory name is null, the search uses the current working
            // directory instead.
            string[] matches = Directory.GetFiles(
                runtimePath ?? ".",
                pattern,
                SearchOption.AllDirectories);

            if (matches.Length == 0)
            {
                throw new FileNotFoundException(
                    "File " + pattern + " not found in directory '" +
                    runtimePath + "' or sub-directories.");
            }

            // When there are several matches, the call throws instead of taking the first one,
            // because the order of Directory.GetFiles results is not specified.
            if (matches.Length > 1)
            {
                throw new Exception("More than one match");
            }

            return matches[0];
        }


        internal static string GetDirectoryPath(
            Assembly assembly,
            string pattern)
        {
            string runtimePath = Path.GetDirectoryName(assembly.Location);

            // The pattern is matched against directory names at any depth, so a pattern like "gst"
            // that names both a top-level and a nested folder will throw.
            string[] matches = Directory.GetDirectories(
                runtimePath ?? ".",
                pattern,
                SearchOption.AllDirectories);

            if (matches.Length == 0)
            {
                throw new FileNotFoundException(
                    "Directory " + pattern + " not found in directory '" +
                    runtimePath + "' or sub-directories.");
            }

            if (matches.Length > 1)
            {
                throw new Exception("More than one match");
            }

            return matches[0];
        }
    }
}

// Stand-in for the "JunctionPoint" NTFS helper (not available here): creates, tests and removes
// directory junctions, the first through the system's mklink /J.
using System;
using System.Diagnostics;
using System.IO;

namespace Monitor.Core.Utilities
{
    public static class JunctionPoint
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        public static void Create(string junctionPoint, string targetDir, bool overwrite)
        {
            if (Directory.Exists(junctionPoint))
            {
                if (!overwrite) throw new IOException("Directory already exists: " + junctionPoint);
                Delete(junctionPoint);
            }
            var startInfo = new ProcessStartInfo("cmd.exe", "/c mklink /J \"" + junctionPoint + "\" \"" + targetDir + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("Unable to create junction point: " + junctionPoint);
            }
        }

        /// <summary>
        /// Removes the junction itself, never the folder it points to.
        /// </summary>
        public static void Delete(string junctionPoint)
        {
            if (!Exists(junctionPoint)) return;
            Directory.Delete(junctionPoint, false);
        }
    }
}

using System;
using System.Linq;
using Ionic.Zip;
using MiraVo;
using MiraVo.FileSystem;
using System.Diagnostics;
using System.IO;


namespace GarneBex
{
    public static class Common
    {
        /// <summary>
        /// Replaceable so the updater can run without the Ctx logger.
        /// </summary>
        public static Action<string> Log = 
            (str) => { Ctx.Log.WriteLine(@"[Updater] {0}", str);};

        /// <summary>
        /// Adds a source direrctory to zip
        /// </summary>
        /// <param name="zip">Target zip</param>
        /// <param name="sourceDir">Path of the source directory</param>
        /// <param name="destDir">Destination path inside the zip</param>
        /// <param name="filePredicate">Only adds file of the direcotyr based on predicate</param>
        public static void AddDirectory(ZipFile zip, string sourceDir, string destDir = "", Func<string, bool> filePredicate = null)
        {
            // add all sub directories
            foreach (string dir in Ctx.Fs.GetDirectories(sourceDir))
            {
                // Directory entries are named relative to destDir, with backslash separators
                // matching the recursive call.
                var dirName = Path.GetFileName(dir);
                zip.AddDirectoryByName(destDir + dirName);
                // sourceDir must already end in a backslash, because names are concatenated
                // directly. The recursive call passes no filePredicate, so subdirectories are not
                // filtered.
                AddDirectory(zip, sourceDir + dirName + @"\", destDir + dirName + @"\");
            }

            // add all files
            var files = Ctx.Fs.GetFiles(sourceDir, false);
            if (filePredicate != null)
            {
                files = files.Where(filePredicate).ToArray();
            }
            
            foreach (string file in files)
            {
                var fileName = Path.GetFileName(file);
                // Each file is read fully into memory before being added to the archive.
                zip.AddEntry(destDir + fileName, Ctx.Fs.ReadAllBytes(file));
            }
        }


        public static void ErrorLog(Exception exc)
        {
            // With a debugger attached the exception surfaces immediately. Otherwise it is wrapped
            // and passed to the global handler.
            if (Debugger.IsAttached)
            {
                throw exc;
            }
            else
            {
                Ctx.Exception.Handle(new Exception("Exception in updater", exc));
            }
        }
    }
}

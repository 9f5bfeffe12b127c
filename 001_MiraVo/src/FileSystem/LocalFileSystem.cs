/*
 * Maps IFileSystem onto System.IO for the local disk. It also adds extension helpers that do all
 * whole-file work through IFileSystem.Open, so the same helpers work on any IFileSystem, including
 * a test one. Reads go through OpenRead, and writes go through Create, which truncates an existing
 * file.
 */
using System;
using System.IO;

namespace MiraVo.FileSystem
{
    public class LocalFileSystem : IFileSystem
    {
        public bool FileExists(string filePath) { return File.Exists(filePath); }
        public DateTime GetLastWriteTime(string filePath) { return File.GetLastWriteTime(filePath); }
        public long GetSize(string filePath) { return new FileInfo(filePath).Length; }

        /// <summary>
        /// Create makes or truncates the file and lets others read it meanwhile. Open needs an
        /// existing file. Append writes at the end and makes the file if it is missing. Any other
        /// mode, OpenRead included, is read-only and shares reading.
        /// </summary>
        public Stream Open(string filePath, GalretiaFileMode fileMode)
        {
            switch (fileMode)
            {
                case GalretiaFileMode.Create: return new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                case GalretiaFileMode.Open: return File.Open(filePath, FileMode.Open, FileAccess.ReadWrite);
                case GalretiaFileMode.Append: return File.Open(filePath, FileMode.Append, FileAccess.Write);
                default: return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

        public void Delete(string filePath) { File.Delete(filePath); }
        public void Move(string source, string dest) { File.Move(source, dest); }
        public void Copy(string source, string dest) { File.Copy(source, dest); }
        public string[] GetDirectories(string path) { return Directory.GetDirectories(path); }

        public string[] GetFiles(string path, bool recursive = false)
        {
            return Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public bool DirectoryExists(string path) { return Directory.Exists(path); }
        public void DeleteDirectory(string path, bool recursive) { Directory.Delete(path, recursive); }
        public void CreateDirectory(string path) { Directory.CreateDirectory(path); }
    }

    /// <summary>
    /// Whole-file helpers on top of IFileSystem.Open, so they work on any file system.
    /// </summary>
    public static class FileSystemImplementation
    {
        public static Stream Create(this IFileSystem fs, string path) { return fs.Open(path, GalretiaFileMode.Create); }
        public static Stream OpenRead(this IFileSystem fs, string path) { return fs.Open(path, GalretiaFileMode.OpenRead); }

        public static byte[] ReadAllBytes(this IFileSystem fs, string path)
        {
            // Copying into a MemoryStream works even when the stream's length is unknown. Both
            // streams are disposed before the array is returned.
            using (var stream = fs.OpenRead(path))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static void WriteAllBytes(this IFileSystem fs, string path, byte[] data)
        {
            // Create truncates first, so afterwards the file holds exactly data.
            using (var stream = fs.Create(path))
                stream.Write(data, 0, data.Length);
        }

        public static string ReadAllText(this IFileSystem fs, string path)
        {
            // StreamReader honours a byte order mark and otherwise reads UTF-8. Disposing it also
            // closes the file stream.
            using (var reader = new StreamReader(fs.OpenRead(path)))
                return reader.ReadToEnd();
        }

        public static void WriteAllText(this IFileSystem fs, string path, string text)
        {
            // A StreamWriter built on a stream writes UTF-8 without a byte order mark.
            using (var writer = new StreamWriter(fs.Create(path)))
                writer.Write(text);
        }

        public static void CopyOverwrite(this IFileSystem fs, string source, string dest)
        {
            // Arguments are evaluated left to right, so the destination folder is made before the
            // source is read. The whole source is held in memory, and an existing destination is
            // overwritten.
            fs.WriteAllBytes(fs.ProvidePath(dest), fs.ReadAllBytes(source));
        }

        /// <summary>
        /// Creates the missing parent directories of path and returns the path.
        /// </summary>
        public static string ProvidePath(this IFileSystem fs, string path)
        {
            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name, and in both cases no folder is created.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !fs.DirectoryExists(dir))
                fs.CreateDirectory(dir);
            return path;
        }
    }
}

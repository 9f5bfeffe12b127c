/*
 * Declares file and directory operations as one interface; Open returns a Stream and takes its own
 * GalretiaFileMode rather than a System.IO FileMode.
 */
using System;
using System.IO;

namespace MiraVo.FileSystem
{
    /// <summary>
    /// These four values are the only modes Open accepts, and the implementation decides how each
    /// maps to real file access.
    /// </summary>
    public enum GalretiaFileMode
    {
        Create, Open, OpenRead, Append
    }

    public interface IFileSystem
    {
        bool FileExists(string filePath);
        DateTime GetLastWriteTime(string filePath);
        long GetSize(string filePath);
        Stream Open(string filePath, GalretiaFileMode fileMode);
        void Delete(string filePath);
        void Move(string source, string dest);
        void Copy(string source, string dest);
        string[] GetDirectories(string path);
        /// <summary>
        /// Callers that omit recursive pass false.
        /// </summary>
        string[] GetFiles(string path, bool recursive = false);
        bool DirectoryExists(string path);
        void DeleteDirectory(string path, bool recursive);
        void CreateDirectory(string path);
    }
}

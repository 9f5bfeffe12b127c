using System;
using System.IO;

namespace MiraVo.Log
{
    public interface ILog
    {
        void WriteLine(string format, params object[] args);
    }

    /// <summary>
    /// Appends timestamped lines to one file, creating its folder on first write. A message
    /// without args is written as it is, so braces in it need no escaping.
    /// </summary>
    public class FileLog : ILog
    {
        public string FilePath { get; private set; }

        public FileLog(string filePath)
        {
            FilePath = filePath;
        }

        public void WriteLine(string format, params object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.AppendAllText(FilePath, "[" + DateTime.Now.ToString("yyyy.MM.dd. HH:mm:ss.fff") + "] " + text + System.Environment.NewLine);
            }
        }
    }
}

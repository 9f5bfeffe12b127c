/*
 * General helpers for XML serialization to files, byte arrays and streams, lookup of embedded
 * resources, path normalisation, stream copying, and retry with exponential backoff. The file
 * overload of Deserialize falls back to a default instance when the file is missing or cannot be
 * read. The stream and byte-array overloads let serializer exceptions propagate.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Zenlavo
{
    public static class Utils
    {
        public static void Serialize<T>(string filename, T obj)
        {
            // File.Create replaces any existing file, so its previous contents are lost even if
            // serialization then fails.
            using (FileStream fs = File.Create(filename))
            {
                XmlSerializer xs = new XmlSerializer(typeof (T));
                xs.Serialize(fs, obj);
            }
        }

        public static byte[] Serialize<T>(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer xs = new XmlSerializer(typeof (T));
                xs.Serialize(ms, obj);
                return ms.ToArray();
            }
        }


        public static T Deserialize<T>(string filename) where T : new()
        {
            try
            {
                if (File.Exists(filename))
                {
                    using (FileStream fs = File.OpenRead(filename))
                    {
                        return Deserialize<T>(fs);
                    }
                }
                // For value types default(T) is non-null and is returned. For reference types, a
                // new instance from the parameterless constructor is returned instead of null.
                return default(T) != null ? default(T) : new T();
            }
            catch
            {
                return default(T) != null ? default(T) : new T();
            }
        }

        public static T Deserialize<T>(Stream stream) where T : new()
        {
            XmlSerializer xs = new XmlSerializer(typeof (T));
            return (T) xs.Deserialize(stream);
        }

        public static T Deserialize<T>(byte[] data) where T : new()
        {
            return Deserialize<T>(new MemoryStream(data));
        }

        /// <summary>
        /// Searches the assembly of the method that called GetResource, and the first manifest name
        /// containing filename wins. For example, "key.xml" matches "App.Resources.key.xml", so a
        /// short name can match more than one resource.
        /// </summary>
        public static Stream GetResource(string filename)
        {
            Assembly assembly = Assembly.GetCallingAssembly();

            string[] names = assembly.GetManifestResourceNames();
            string bestMatch = null;
            foreach (string name in names)
            {
                if (name.Contains(filename))
                {
                    bestMatch = name;
                    break;
                }
            }
            if (bestMatch == null)
            {
                throw new Exception("Resource '" + filename + "' was not found!");
            }
            return assembly.GetManifestResourceStream(bestMatch);
        }


        /// <summary>
        /// Resolves filename to a full path and creates its parent directory if it is absent. For
        /// example, "out\a.xml" under C:\work yields C:\work\out\a.xml and creates C:\work\out.
        /// </summary>
        public static string ProvidePath(this string filename)
        {
            filename = Path.GetFullPath(filename);

            DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(filename));
            dirInfo.Create();

            return filename;
        }

        public static void CopyStream(Stream input, Stream output, int bufSize = 32768)
        {
            byte[] buffer = new byte[bufSize];
            int numRead;
            while ((numRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, numRead);
            }
        }

        /// <summary>
        /// Ensures a trailing backslash: null gives "", "C:\data" gives "C:\data\", and "C:\data\"
        /// is returned unchanged.
        /// </summary>
        public static string FixPath(this string path)
        {
            if (path == null)
            {
                return "";
            }
            if (!path.EndsWith("\\"))
            {
                return path + "\\";
            }
            return path;
        }

        public static TResult Backoff<TResult>(Func<TResult> action, int tryCount = 5, int startTimeMs = 50)
        {
            TResult result = default(TResult);
            Backoff(() => { result = action(); }, tryCount, startTimeMs);
            return result;
        }

        /// <summary>
        /// Runs action up to tryCount times, sleeping before every retry and doubling the wait.
        /// With the defaults the sleeps are 50, 100, 200 and 400 ms, 750 ms in total. After the
        /// last failure the most recent exception is rethrown, and earlier ones are dropped.
        /// </summary>
        public static void Backoff(Action action, int tryCount = 5, int startTimeMs = 50)
        {
            if (tryCount < 1)
            {
                throw new ArgumentException("Argument tryCount must be at least 1.", "tryCount");
            }

            int waitTime = startTimeMs;
            Exception ex = null;
            for (int i = 0; i < tryCount; i++)
            {
                if (i != 0)
                {
                    System.Threading.Thread.Sleep(waitTime);
                    waitTime *= 2;
                }

                try
                {
                    action();
                    return;
                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }
            }

            throw ex;
        }
    }
}

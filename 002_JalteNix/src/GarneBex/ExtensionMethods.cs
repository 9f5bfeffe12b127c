/*
 * Adds a ZipEntry helper that extracts the entry's decompressed bytes into memory and returns them
 * as an array.
 */
using Ionic.Zip;
using System.IO;
using System.Linq;

namespace GarneBex
{
    public static class ExtensionMethods
    {

        public static byte[] GetContent(this ZipEntry zipEntry)
        {
            using (var outMs = new MemoryStream())
            {
                zipEntry.Extract(outMs);
                return outMs.ToArray();
            }
        }

    }
}

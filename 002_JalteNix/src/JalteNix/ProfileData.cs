/*
 * Pairs two settable strings, Email and Path, in a plain data holder.
 */
using Ionic.Zip;

namespace JalteNix
{
    public class ProfileData
    {
        public string Email { get; set; }
        public string Path { get; set; }
    }
}

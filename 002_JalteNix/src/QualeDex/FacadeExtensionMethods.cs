using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace QualeDex.SimpleHLFacade
{
    /// <summary>
    /// Copies between managed values and the core's structs. Native to managed only copies;
    /// managed to native allocates with AllocHGlobal (passwords with the zeroing Unicode
    /// allocator), which the struct's Dispose releases. A null value becomes a zero struct, except
    /// a password.
    /// </summary>
    public static class FacadeExtensionMethods
    {
        public static T[] ToStructureArray<T>(this IntPtr items, uint count)
        {
            var result = new T[count];
            var size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < count; i++)
                result[i] = (T)Marshal.PtrToStructure(items + i * size, typeof(T));
            return result;
        }

        public static string Convert(this tres_wstring_t s)
        {
            return s.data == IntPtr.Zero ? null : Marshal.PtrToStringUni(s.data, (int)s.length);
        }

        public static string[] Convert(this tres_wstring_array_t a)
        {
            return a.itemsArray.ToStructureArray<tres_wstring_t>(a.count).Select(x => x.Convert()).ToArray();
        }

        public static byte[] Convert(this tres_bytearray_t a)
        {
            if (a.message == IntPtr.Zero) return null;
            var result = new byte[a.length];
            Marshal.Copy(a.message, result, 0, result.Length);
            return result;
        }

        public static tres_wstring_t Convert(this string s)
        {
            if (s == null) return new tres_wstring_t();
            var data = Marshal.AllocHGlobal((s.Length + 1) * 2);
            Marshal.Copy((s + "\0").ToCharArray(), 0, data, s.Length + 1);
            return new tres_wstring_t { length = (uint)s.Length, data = data };
        }

        /// <summary>
        /// No password goes across as an empty one, since the struct's Dispose always frees.
        /// </summary>
        public static tres_passwordstring_t Convert(this SecureString s)
        {
            s = s ?? new SecureString();
            return new tres_passwordstring_t { length = (uint)s.Length, data = Marshal.SecureStringToGlobalAllocUnicode(s) };
        }

        public static tres_wstring_array_t Convert(this string[] a)
        {
            if (a == null) return new tres_wstring_array_t();
            var size = Marshal.SizeOf(typeof(tres_wstring_t));
            var items = Marshal.AllocHGlobal(Math.Max(1, a.Length) * size);
            for (int i = 0; i < a.Length; i++)
                Marshal.StructureToPtr(a[i].Convert(), items + i * size, false);
            return new tres_wstring_array_t { count = (uint)a.Length, itemsArray = items };
        }

        public static tres_bytearray_t Convert(this byte[] a)
        {
            if (a == null) return new tres_bytearray_t();
            var data = Marshal.AllocHGlobal(Math.Max(1, a.Length));
            Marshal.Copy(a, 0, data, a.Length);
            return new tres_bytearray_t { length = (uint)a.Length, message = data };
        }
    }
}

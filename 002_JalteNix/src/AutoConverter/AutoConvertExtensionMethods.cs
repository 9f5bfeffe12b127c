/*
 * Adds ConvertAndFree to three native result types. Each one copies the native string, string
 * array or byte array into a managed value through FacadeExtensionMethods.Convert. It then hands
 * the native value to its matching free function, so callers get a managed copy and never free the
 * native value themselves.
 */
using System;
using System.Security;
using QualeDex;
using QualeDex.SimpleHLFacade;

namespace AutoConverter
{
    public static class AutoConvertExtensionMethods
    {
        public static string ConvertAndFree(this tres_wstring_t native)
        {
            string res = FacadeExtensionMethods.Convert(native);
            // The copy is taken on the line above before this free call, so nothing reads the
            // native value after it is released.
            Facade.tres_free_wstring(native);
            return res;
        }

        public static string[] ConvertAndFree(this tres_wstring_array_t native)
        {
            string[] res = FacadeExtensionMethods.Convert(native);
            Facade.tres_free_wstring_array(native);
            return res;
        }

        public static byte[] ConvertAndFree(this tres_bytearray_t native)
        {
            byte[] res = FacadeExtensionMethods.Convert(native);
            Facade.tres_free_byte_array(native);
            return res;
        }
    }
}

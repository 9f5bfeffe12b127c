/*
 * Copies length items of data, starting at index, into a new array of exactly that length.
 */
using System;

namespace GuiV3.Utils
{
    public static class ArrayExtensionMethods
    {
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}

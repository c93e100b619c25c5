using System.Collections.Generic;
using System.Reflection;

namespace PeldaTo
{
    static public class NoAllocHelpers
    {
        /// <summary>
        /// The list's own backing array, not a copy: writes into it show in the list. It may be
        /// longer than the list.
        /// </summary>
        static public T[] Extract<T>(List<T> list)
        {
            return (T[])typeof(List<T>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
        }
    }
}

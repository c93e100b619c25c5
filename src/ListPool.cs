/*
 * Recycles lists through one static stack per T: Get pops a released list or makes one, clearing
 * it only when asked, and Release pushes it back.
 */
using System.Collections.Generic;

namespace PeldaTo
{
    static public class ListPool<T>
    {
        static readonly Stack<List<T>> pool = new Stack<List<T>>();

        static public List<T> Get(bool clear)
        {
            var list = pool.Count > 0 ? pool.Pop() : new List<T>();
            if (clear)
                list.Clear();
            return list;
        }

        static public void Release(List<T> list)
        {
            pool.Push(list);
        }
    }
}

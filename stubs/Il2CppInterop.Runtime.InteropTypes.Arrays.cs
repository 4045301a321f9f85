// Stand-in for Il2CppInterop's array wrapper, here over a plain managed array.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Wraps a managed array by reference, unlike Il2CppInterop's wrapper over a native IL2CPP
    /// array.
    /// </summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

// Stand-in for part of the Unity engine (not the engine): NativeArray<T> over a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        /// <summary>A copy of another array's elements.</summary>
        public NativeArray(NativeArray<T> array, Allocator allocator) { items = (T[])array.items.Clone(); }

        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Length => items.Length;
        public bool IsCreated => items != null;
        public void Dispose() { items = null; }
        public T[] ToArray() => (T[])items.Clone();

        internal T[] Items => items;
    }
}

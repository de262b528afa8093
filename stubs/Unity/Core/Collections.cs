// Stand-in for the Unity engine: NativeArray over a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator and options are ignored, so memory is always cleared, even for
        /// UninitializedMemory, which Unity leaves uncleared.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public bool IsCreated => items != null;
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void CopyFrom(T[] array) { if (array.Length != Length) throw new ArgumentException("Array length does not match."); Array.Copy(array, items, Length); }
        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.items);
        public T[] ToArray() => (T[])items.Clone();
        internal Span<T> AsSpan() => items;
        public void Dispose() { items = null; }
    }
}

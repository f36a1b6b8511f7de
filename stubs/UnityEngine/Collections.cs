// Stand-in for the Unity engine (not Unity): Unity.Collections' NativeArray, kept over a plain managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            // allocator and options are ignored, so the array always starts cleared, even when
            // UninitializedMemory is asked for.
            _items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            _items = (T[])array.Clone();
        }

        public int Length
        {
            get { return _items != null ? _items.Length : 0; }
        }

        public bool IsCreated
        {
            get { return _items != null; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        private T[] Items
        {
            get
            {
                if (_items == null)
                {
                    throw new ObjectDisposedException("NativeArray", "The NativeArray has been disposed or was never made.");
                }
                return _items;
            }
        }

        public void Dispose()
        {
            // Only this copy of the struct drops its array and other copies keep working, whereas
            // in Unity every copy shares one buffer that Dispose frees.
            _items = null;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(array, Items, array.Length);
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(Items, array, array.Length);
        }

        public T[] ToArray()
        {
            return (T[])Items.Clone();
        }

        public static void Copy(NativeArray<T> src, T[] dst, int length)
        {
            Array.Copy(src.Items, dst, length);
        }
    }
}

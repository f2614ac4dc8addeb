// Part of a stand-in for the Unity engine (see README): Unity.Collections.NativeArray over managed
// memory, and Unity.Profiling.ProfilerMarker, which measures nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    // The elements live in a byte array, so that a NativeArray can be a view onto a texture's pixels
    // or a readback's bytes, as in Unity, where writes through it reach the memory it views.
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        byte[] buffer;
        int offset, length;
        static int Size => Unsafe.SizeOf<T>();

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            // The allocator and options are not used. The memory always sits on the managed heap
            // and is always zeroed, even for UninitializedMemory, whose contents Unity leaves
            // undefined.
            buffer = new byte[(long)length * Size]; offset = 0; this.length = length;
        }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { CopyFrom(array); }
        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator) { CopyFrom(array); }
        internal NativeArray(byte[] bytes, int elementSize)
        {
            buffer = bytes; offset = 0; length = bytes.Length / Size;
        }

        public int Length => length;
        public bool IsCreated => buffer != null;

        Span<byte> Bytes => new Span<byte>(buffer, offset, length * Size);
        public Span<T> AsSpan() => MemoryMarshal.Cast<byte, T>(Bytes);
        public ReadOnlySpan<T> AsReadOnlySpan() => AsSpan();

        public T this[int index]
        {
            get { Check(index); return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(buffer, offset + index * Size, Size)); }
            set { Check(index); MemoryMarshal.Write(new Span<byte>(buffer, offset + index * Size, Size), in value); }
        }
        void Check(int index)
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
        }

        /// <summary>
        /// Only drops this array's reference. Views made by Reinterpret keep the bytes and stay
        /// usable, while Unity frees the memory and makes such views invalid.
        /// </summary>
        public void Dispose() { buffer = null; length = 0; }
        public T[] ToArray() => buffer == null ? Array.Empty<T>() : AsSpan().ToArray();
        public void CopyFrom(T[] array) => Copy(array, this);
        public void CopyFrom(NativeArray<T> array) => Copy(array, this);
        public void CopyTo(T[] array) => Copy(this, array);
        public void CopyTo(NativeArray<T> array) => Copy(this, array);
        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            int bytes = length * Size;
            // Unity's Reinterpret<U>() throws unless T and U have the same size. Here only the
            // total byte count must divide, so 4 ints (16 bytes) give 16 bytes or 2 longs.
            if (bytes % Unsafe.SizeOf<U>() != 0) throw new InvalidOperationException("Types cannot be reinterpreted: the sizes do not divide");
            return new NativeArray<U>(buffer, offset, true, bytes / Unsafe.SizeOf<U>());
        }
        internal NativeArray(byte[] bytes, int byteOffset, bool view, int count) { buffer = bytes; offset = byteOffset; length = count; }
        public U ReinterpretLoad<U>(int sourceIndex) where U : struct => MemoryMarshal.Read<U>(new ReadOnlySpan<byte>(buffer, offset + sourceIndex * Size, Unsafe.SizeOf<U>()));
        public void ReinterpretStore<U>(int destIndex, U data) where U : struct => MemoryMarshal.Write(new Span<byte>(buffer, offset + destIndex * Size, Unsafe.SizeOf<U>()), in data);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => src.AsSpan().Slice(srcIndex, length).CopyTo(new Span<T>(dst, dstIndex, length));
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => new ReadOnlySpan<T>(src, srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => buffer == other.buffer && offset == other.offset && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(buffer, offset, length);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}

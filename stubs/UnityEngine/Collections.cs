// Stand-in for the Unity engine: Unity.Mathematics, native collections and jobs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator float2(Vector2 v) { return new float2(v.x, v.y); }
        public static implicit operator Vector2(float2 v) { return new Vector2(v.x, v.y); }
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(Vector3 v) { return new float3(v.x, v.y, v.z); }
        public static implicit operator Vector3(float3 v) { return new Vector3(v.x, v.y, v.z); }
        public static float3 operator +(float3 a, float3 b) { return new float3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static float3 operator -(float3 a, float3 b) { return new float3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static float3 operator *(float3 a, float3 b) { return new float3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float3 operator *(float3 a, float b) { return new float3(a.x * b, a.y * b, a.z * b); }
        public static float3 operator /(float a, float3 b) { return new float3(a / b.x, a / b.y, a / b.z); }
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator float4(Vector4 v) { return new float4(v.x, v.y, v.z, v.w); }
        public static implicit operator Vector4(float4 v) { return new Vector4(v.x, v.y, v.z, v.w); }
    }

    public static class math
    {
        public static float max(float a, float b) { return MathF.Max(a, b); }
        public static float min(float a, float b) { return MathF.Min(a, b); }
        public static int max(int a, int b) { return Math.Max(a, b); }
        public static int min(int a, int b) { return Math.Min(a, b); }
        public static float sqrt(float a) { return MathF.Sqrt(a); }
        public static float tan(float a) { return MathF.Tan(a); }
        public static float radians(float a) { return a * MathF.PI / 180f; }
        public static float round(float a) { return MathF.Round(a); }
        public static float ceil(float a) { return MathF.Ceiling(a); }
        public static float saturate(float a) { return MathF.Max(0, MathF.Min(1, a)); }
        public static float lerp(float a, float b, float t) { return a + (b - a) * t; }
        public static float3 lerp(float3 a, float3 b, float t) { return a + (b - a) * t; }
    }

    /// <summary>A xorshift generator; the same seed gives the same sequence.</summary>
    public struct Random
    {
        public uint state;
        /// <summary>
        /// A zero seed is swapped for a fixed nonzero one here, where Unity's Random rejects zero.
        /// </summary>
        public Random(uint seed) { state = seed == 0 ? 0x6E624EB7u : seed; NextState(); }
        uint NextState()
        {
            uint t = state;
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return t;
        }
        public float NextFloat() { return (NextState() >> 8) * (1f / 16777216f); }
        public float3 NextFloat3() { return new float3(NextFloat(), NextFloat(), NextFloat()); }
        public float4 NextFloat4() { return new float4(NextFloat(), NextFloat(), NextFloat(), NextFloat()); }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    /// <summary>
    /// Markers only: nothing in this stub reads them, unlike Unity, whose job safety system
    /// enforces them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class WriteOnlyAttribute : Attribute { }

    /// <summary>Storage that every copy of a native container shares, as the engine's memory is shared.</summary>
    internal class NativeStorage<T>
    {
        public T[] items;
        public int length;
        public bool disposed;
    }

    public struct NativeArray<T> : IEnumerable<T> where T : struct
    {
        internal NativeStorage<T> storage;

        /// <summary>
        /// The allocator and options are ignored and the memory is always cleared, even for
        /// UninitializedMemory, which Unity leaves undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            storage = new NativeStorage<T> { items = new T[length], length = length };
        }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { Array.Copy(array, storage.items, array.Length); }

        internal NativeArray(NativeStorage<T> s) { storage = s; }

        public bool IsCreated { get { return storage != null && !storage.disposed; } }
        public int Length { get { return storage == null ? 0 : storage.length; } }
        public T this[int index]
        {
            get { Check(index); return storage.items[index]; }
            set { Check(index); storage.items[index] = value; }
        }
        void Check(int index)
        {
            if (!IsCreated) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)storage.length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{storage.length}' Length.");
        }

        internal Span<T> AsSpan() { return new Span<T>(storage.items, 0, storage.length); }

        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) { return a.storage == b.storage; }
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) { return a.storage != b.storage; }
        public override bool Equals(object obj) { return obj is NativeArray<T> other && other.storage == storage; }
        public override int GetHashCode() { return storage == null ? 0 : storage.GetHashCode(); }

        /// <summary>
        /// A second Dispose passes silently here; Unity with collection checks throws on it.
        /// </summary>
        public void Dispose() { if (storage != null) storage.disposed = true; }
        public T[] ToArray() { return AsSpan().ToArray(); }
        /// <summary>
        /// Lengths need not match here: a shorter source copies in part and only a shorter target
        /// throws, while Unity throws unless both lengths are equal.
        /// </summary>
        public void CopyFrom(NativeArray<T> other) { other.AsSpan().CopyTo(AsSpan()); }
        public void CopyFrom(T[] other) { other.AsSpan().CopyTo(AsSpan()); }
        public bool Contains(T value)
        {
            for (int i = 0; i < Length; i++) if (EqualityComparer<T>.Default.Equals(storage.items[i], value)) return true;
            return false;
        }

        public static void Copy(NativeArray<T> src, T[] dst) { src.AsSpan().CopyTo(dst); }
        public static void Copy(T[] src, NativeArray<T> dst) { src.AsSpan().CopyTo(dst.AsSpan()); }
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex));
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return storage.items[i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct NativeList<T> : IEnumerable<T> where T : struct
    {
        NativeStorage<T> storage;

        public NativeList(int capacity, Allocator allocator)
        {
            storage = new NativeStorage<T> { items = new T[Math.Max(capacity, 1)] };
        }

        public bool IsCreated { get { return storage != null && !storage.disposed; } }
        public int Length { get { return storage == null ? 0 : storage.length; } }
        public int Capacity { get { return storage.items.Length; } }
        public T this[int index]
        {
            get { return AsArray()[index]; }
            set { var a = AsArray(); a[index] = value; }
        }

        public NativeArray<T> AsArray()
        {
            if (!IsCreated) throw new ObjectDisposedException("NativeList");
            return new NativeArray<T>(storage);
        }

        public void Add(T item)
        {
            if (storage.length == storage.items.Length) Array.Resize(ref storage.items, storage.items.Length * 2);
            storage.items[storage.length++] = item;
        }
        public void AddNoResize(T item)
        {
            if (storage.length >= storage.items.Length) throw new InvalidOperationException("AddNoResize past the list's capacity");
            storage.items[storage.length++] = item;
        }
        public void AddRange(NativeArray<T> items) { foreach (var i in items) Add(i); }
        public void AddRange(NativeList<T> items) { AddRange(items.AsArray()); }
        public void AddRangeNoResize(NativeList<T> items) { foreach (var i in items) AddNoResize(i); }
        public void CopyFrom(ref NativeArray<T> array)
        {
            storage.length = 0;
            if (storage.items.Length < array.Length) storage.items = new T[array.Length];
            AddRange(array);
        }
        public void Clear() { storage.length = 0; }
        public void Dispose() { if (storage != null) storage.disposed = true; }

        public ParallelWriter AsParallelWriter() { return new ParallelWriter { list = this }; }
        public struct ParallelWriter
        {
            internal NativeList<T> list;
            public void AddNoResize(T item) { list.AddNoResize(item); }
        }

        public IEnumerator<T> GetEnumerator() { return AsArray().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }

    /// <summary>Jobs run when scheduled, so Complete has nothing left to wait for.</summary>
    public struct JobHandle
    {
        /// <summary>
        /// Empty here, since Schedule has already run the job; Unity waits for the job to finish on
        /// its worker threads.
        /// </summary>
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob
        {
            job.Execute();
            return default;
        }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// Runs every index in order on the calling thread and ignores the batch count and
        /// dependency, unlike Unity, which spreads batches over worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T job, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) job.Execute(i);
            return default;
        }
    }
}

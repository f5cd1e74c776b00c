// Stand-in for the Unity engine: GPU buffers, readback and compute shaders. Buffers are bytes in
// memory; Dispatch runs this stand-in's C# rendition of the shader's kernel, if it has one.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public class GraphicsBuffer : IDisposable
    {
        public enum Target { Vertex = 1, Index = 2, Append = 16, Counter = 32, IndirectArguments = 256, Structured = 512, Raw = 1024 }

        internal readonly byte[] data;
        internal uint counter;
        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.count = count; this.stride = stride;
            data = new byte[count * stride];
        }

        void Write<T>(ReadOnlySpan<T> source, int bufferStartIndex) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(source);
            bytes.CopyTo(data.AsSpan(bufferStartIndex * Marshal.SizeOf<T>()));
        }

        public void SetData<T>(T[] data) where T : struct { Write<T>(data, 0); }
        public void SetData<T>(List<T> data) where T : struct { Write<T>(data.ToArray(), 0); }
        public void SetData<T>(NativeArray<T> data) where T : struct { Write<T>(data.AsSpan(), 0); }
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            Write<T>(data.AsSpan().Slice(nativeBufferStartIndex, count), graphicsBufferStartIndex);
        }
        public void GetData<T>(T[] data) where T : struct
        {
            var target = MemoryMarshal.AsBytes(data.AsSpan());
            this.data.AsSpan(0, Math.Min(target.Length, this.data.Length)).CopyTo(target);
        }
        public void SetCounterValue(uint value) { counter = value; }
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes)
        {
            BitConverter.TryWriteBytes(dst.data.AsSpan(dstOffsetBytes), src.counter);
        }

        /// <summary>Reads element i as T from the bytes, as a shader reads a structured buffer.</summary>
        internal T Read<T>(int index) where T : struct { return MemoryMarshal.Read<T>(data.AsSpan(index * Marshal.SizeOf<T>())); }

        /// <summary>Appends one element when there is room, as a shader's append buffer does.</summary>
        internal void Append<T>(T value) where T : struct
        {
            if (counter >= count) return;
            MemoryMarshal.Write(data.AsSpan((int)counter * stride), value);
            counter++;
        }

        public void Dispose() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        /// <summary>
        /// Returns at once because RequestIntoNativeArray in this stub copies the bytes on the
        /// spot, while in Unity that copy is asynchronous and this call blocks until it finishes.
        /// </summary>
        public void WaitForCompletion() { }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, GraphicsBuffer src, int size, int offset) where T : struct
        {
            src.data.AsSpan(offset, size).CopyTo(MemoryMarshal.AsBytes(output.AsSpan()));
            return new AsyncGPUReadbackRequest();
        }
    }

    public struct LocalKeyword { public string name; }

    public class ComputeShader : Object
    {
        /// <summary>The C# renditions of kernels, by shader name.</summary>
        internal static readonly Dictionary<string, Action<ComputeShader, int>> kernels = new Dictionary<string, Action<ComputeShader, int>>
        {
            { "FRMDMeshPointFilter", FRMDMeshPointFilter.Dispatch }
        };

        internal readonly Dictionary<int, GraphicsBuffer> buffers = new Dictionary<int, GraphicsBuffer>();
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>
        /// Gives 0 for any name, unlike Unity, which looks the name up among the shader's kernels.
        /// </summary>
        public int FindKernel(string name) { return 0; }
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) { buffers[nameID] = buffer; }
        public void SetMatrix(int nameID, Matrix4x4 value) { values[nameID] = value; }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetInt(int nameID, int value) { values[nameID] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public LocalKeyword[] enabledKeywords
        {
            get { var r = new List<LocalKeyword>(); foreach (var k in keywords) r.Add(new LocalKeyword { name = k }); return r.ToArray(); }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k.name); }
        }

        internal GraphicsBuffer Buffer(string name) { return buffers.TryGetValue(Shader.PropertyToID(name), out var b) ? b : null; }
        internal T Value<T>(string name) { return values.TryGetValue(Shader.PropertyToID(name), out var v) ? (T)v : default; }

        /// <summary>Runs the kernel's rendition over the groups.</summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            // A shader with no C# rendition does nothing here, and only the X group count reaches
            // the rendition, while Unity runs the kernel on the GPU over all three group counts.
            if (!kernels.TryGetValue(name, out var kernel)) return;
            kernel(this, threadGroupsX);
        }
    }
}

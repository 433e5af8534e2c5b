/*
 * Uploads one block of vertex data to the Direct3D 11 device and hands callers a vertex buffer
 * binding to draw with. Callers set VertexCount and VertexSize, fill a DataStream, and pass it to
 * BuildVertexBuffer. That method creates the GPU buffer, queues the instance on a static queue
 * shared by every instance, and marks it cached. GetVertexBufferBinding recreates the buffer from
 * VertexDatastream whenever Cached is false, and stamps each use with the current tick. Dispose
 * releases the GPU buffer once.
 */
using GURU.Core.Threading;
using SlimDX.Direct3D11;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SlimDX;
using System.Windows;
using GURU2.Utilities;
using System.Windows.Media.Media3D;
using System.Runtime.ExceptionServices;

namespace GURU2.Rendering
{
    public class PrecalculatedGeometry : IDisposable
    {
        bool disposed = false;

        public InputElement[] elements;
        public SlimDX.Direct3D11.PrimitiveTopology primitiveTopology;

        /// <summary>
        /// Set both counts before BuildVertexBuffer: the buffer size is their product and
        /// VertexSize is the stride, so 1000 vertices of 32 bytes give a 32000-byte buffer.
        /// </summary>
        public int VertexCount = 0;
        public int VertexSize = 0;
        DataStream VertexDatastream;
        SlimDX.Direct3D11.Buffer VertexBuffer;
        SlimDX.Direct3D11.VertexBufferBinding BoundVertexBuffer;

        public TextureObject1D NextBeamAdjacency, PrevBeamAdjacency;
        public TextureObject2D ContiguousX, ContiguousY;

        public PrecalculatedGeometry(VBOType _type)
        {
            this.Type = _type;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads only the vertex buffer's described size, so BuildVertexBuffer must have run first
        /// or VertexBuffer is still null.
        /// </summary>
        public long GetMemoryUsageBytes()
        {
            long val = 0;

            val += this.VertexBuffer.Description.SizeInBytes;
            return val;
        }

        public void BuildVertexBuffer(DataStream inDataStream)
        {
            // Rewinds the stream so the upload starts at its first byte, wherever the writer left
            // the position.
            inDataStream.Position = 0;
            this.VertexDatastream = inDataStream;
            this.VertexBuffer = new SlimDX.Direct3D11.Buffer(Renderer.device, this.VertexDatastream, this.VertexSize * this.VertexCount, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, this.VertexSize);
            this.BoundVertexBuffer = new SlimDX.Direct3D11.VertexBufferBinding(this.VertexBuffer, this.VertexSize, 0);
            this.VertexDatastream.Dispose();
            // NewGeometries is a ConcurrentQueue shared by every instance, so other threads can
            // drain it while geometry is still being built.
            NewGeometries.Enqueue(this);
            this.Cached = true;
        }

        public static Wrapper<bool> ThreadKill = new Wrapper<bool>();

        static List<PrecalculatedGeometry> RegisteredGeometries = new List<PrecalculatedGeometry>();
        static ConcurrentQueue<PrecalculatedGeometry> NewGeometries = new ConcurrentQueue<PrecalculatedGeometry>();

        private void FreeVertexBuffer()
        {
            lock (this.VertexBuffer)
            {
                this.Cached = false;
                this.VertexBuffer.Dispose();
            }
        }

        private void AllocateVertexBuffer()
        {
            this.VertexDatastream.Position = 0;
            this.VertexBuffer = new SlimDX.Direct3D11.Buffer(Renderer.device, this.VertexDatastream, this.VertexSize * this.VertexCount, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, this.VertexSize);
            this.BoundVertexBuffer = new VertexBufferBinding(this.VertexBuffer, this.VertexSize, 0);
            this.Cached = true;
        }

        public static void MonitorGPUMemory()
        {
        }

        public VertexBufferBinding GetVertexBufferBinding()
        {
            if (this.Cached == false)
            {
                AllocateVertexBuffer();
            }
            // Records the Environment.TickCount milliseconds of the latest use, each time a
            // binding is handed out.
            this.LastTick = System.Environment.TickCount;
            return this.BoundVertexBuffer;
        }

        public VBOType Type = VBOType.Unknown;
        bool Cached = false;
        int LastTick = System.Environment.TickCount;

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated calls into no-ops; the handle is released only on
            // the explicit Dispose path, while the GPU buffer is released on either path if it was
            // ever created.
            if (disposed)
                return;

            if (disposing)
            {
                // Free your managed objects here.
                this.handle.Dispose();
            }

            if (this.VertexBuffer != null)
                this.VertexBuffer.Dispose();

            disposed = true;
        }
        ~PrecalculatedGeometry()
        {
        }

        readonly System.Runtime.InteropServices.SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(System.IntPtr.Zero, true);
    }
}

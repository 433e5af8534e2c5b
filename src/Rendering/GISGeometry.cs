/*
 * Builds Direct3D 11 vertex and index buffers through SlimDX for GIS points, lines and triangles,
 * for label and overlay vertices, and for mesh datasets, and holds them until disposal. Each
 * constructor fixes a per-vertex byte layout and packs the caller's arrays or raw bytes into a
 * DataStream in that layout. It then rewinds the stream, creates a GPU buffer on the shared
 * Renderer.device and disposes the stream. The counts, sizes, topology and formats stored beside
 * each buffer are what a draw call needs to bind the buffers and issue the draw. Each IDisposable
 * class here uses the same pattern: a disposed flag makes repeat calls return at once, and
 * disposal releases the GPU buffers the object holds.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using Buffer = SlimDX.Direct3D11.Buffer;


namespace GURU2.Rendering
{
    /// <summary>
    /// Holds one GIS geometry on the GPU, without the time fields that GISGeometry4D adds. The
    /// coordinate constructor writes 12-byte vertices, and the raw-bytes constructor uses a stride
    /// given by the caller. Lines and triangles also get an index buffer. Fields start at -1 or
    /// R8_UInt, so a topology that no switch handles leaves those values in place.
    /// </summary>
    public class GISGeometry : IDisposable
    {
        /// <summary>
        /// Both constructors leave this at int32, whatever width the caller passes in.
        /// </summary>
        public IndexBitWidth IDBitWidth;
        public PrimitiveTopology PrimitiveTopology;
        public Buffer VertexBuffer;
        public Buffer IndexBuffer;
        public int VertexCount = -1;
        public int VertexSize = -1;
        public int PrimitiveCount = -1;
        /// <summary>
        /// Describes the ID field inside each vertex; both constructors set it to R32_UInt to match
        /// the 32-bit ID they write.
        /// </summary>
        public Format VertexBufferIDFormat = Format.R8_UInt;
        /// <summary>
        /// Stays R8_UInt for point geometry, which has no index buffer; otherwise each constructor
        /// sets R16_UInt or R32_UInt.
        /// </summary>
        public Format IndexBufferFormat = Format.R8_UInt;
        private bool disposed = false;
        /// <summary>
        /// Wraps IntPtr.Zero with ownsHandle set to false, so disposing it releases no
        /// operating-system handle.
        /// </summary>
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);
        /// <summary>
        /// VLatitude, VLongitude and VGISID must be parallel arrays with at least VertexCount
        /// entries, and VertexCount is taken from VLatitude. PIndices may be null only for Points,
        /// because Lines and Triangles read its Length and would throw a NullReferenceException.
        /// </summary>
        public GISGeometry(GISTopology Topology, IndexBitWidth IDWidth, int[] VLatitude, int[] VLongitude, int[] VGISID, int[] PIndices = null)
        {
            VertexCount = VLatitude.Length;
            IDBitWidth = IDWidth;

            // Lines use two indices per primitive and triangles use three, and integer division
            // drops any partial primitive: 7 indices as Lines give 3 primitives. Points count one
            // primitive per vertex and ignore PIndices.
            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveCount = VLatitude.Length;
                    break;
                case GISTopology.Lines:
                    PrimitiveCount = PIndices.Length / 2;
                    break;
                case GISTopology.Triangles:
                    PrimitiveCount = PIndices.Length / 3;
                    break;
            }

            // The IDWidth argument stored above is replaced here, so the vertex loop always takes
            // the int32 branch. Every vertex is then longitude, latitude and ID at 4 bytes each,
            // 12 bytes in total.
            IDBitWidth = IndexBitWidth.int32;
            VertexSize = 12;
            VertexBufferIDFormat = Format.R32_UInt;


            // Maps the GIS topology to the matching Direct3D list topology; a value not listed
            // leaves the field at its default.
            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveTopology = PrimitiveTopology.PointList;
                    break;
                case GISTopology.Lines:
                    PrimitiveTopology = PrimitiveTopology.LineList;
                    break;
                case GISTopology.Triangles:
                    PrimitiveTopology = PrimitiveTopology.TriangleList;
                    break;
            }

            // Example: 5 points need 5 * 12 = 60 bytes. StructureByteStride equals the vertex
            // size, so one buffer element is one vertex.
            int vertexstreamsize = VertexCount * VertexSize;
            DataStream vds = new DataStream(vertexstreamsize, true, true);
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = vertexstreamsize,
                StructureByteStride = VertexSize
            };

            // Longitude is written before latitude, the reverse of the parameter order, so the
            // shader input layout must read them in this order.
            for (int i = 0; i < VertexCount; i++)
            {
                vds.Write(VLongitude[i]);
                vds.Write(VLatitude[i]);
                switch (IDBitWidth)
                {
                    case IndexBitWidth.int8:
                        vds.Write((byte)VGISID[i]);
                        break;
                    case IndexBitWidth.int16:
                        vds.Write((ushort)VGISID[i]);
                        break;
                    case IndexBitWidth.int32:
                        vds.Write((uint)VGISID[i]);
                        break;
                }
            }

            // Writing left the stream positioned at its end; rewinding lets the Buffer constructor
            // read the data from the start. The stream is disposed once the buffer has been
            // created from it.
            vds.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, vds, BD);
            vds.Dispose();

            // Points are drawn without indices, so IndexBuffer stays null and Dispose skips it.
            if (Topology != GISTopology.Points)
            {
                int indexstreamsize;
                // The index width follows the vertex count: with fewer than 65536 vertices every
                // valid index fits in 16 bits, which halves the index buffer. Example: 4 line
                // indices over 3 vertices take 4 * 2 = 8 bytes as R16_UInt; the same 4 indices
                // over 70000 vertices take 16 bytes as R32_UInt.
                if (VertexCount < 65536)
                {
                    IndexBufferFormat = Format.R16_UInt;
                    indexstreamsize = PIndices.Length * 2;
                }
                else
                {
                    IndexBufferFormat = Format.R32_UInt;
                    indexstreamsize = PIndices.Length * 4;
                }

                DataStream ids = new DataStream(indexstreamsize, true, true);
                // Each index is narrowed to the chosen format's width, so the bytes written match
                // indexstreamsize exactly.
                switch (IndexBufferFormat)
                {
                    case Format.R32_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            ids.Write((uint)PIndices[i]);
                        }
                        break;
                    case Format.R16_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            ids.Write((ushort)PIndices[i]);
                        }
                        break;
                }

                // Index buffers get no StructureByteStride; their element size comes from
                // IndexBufferFormat when the buffer is bound.
                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = indexstreamsize
                };
                ids.Position = 0;
                IndexBuffer = new Buffer(Renderer.device, ids, BD);
                ids.Dispose();
            }
        }

        /// <summary>
        /// Takes bytes already in the final vertex layout, so VertexSize is the caller's stride and
        /// IndexBufferBytes must hold 32-bit unsigned indices. IndexBufferBytes may be null only
        /// for Points.
        /// </summary>
        public GISGeometry(GISTopology Topology, int VertexSize, byte[] VertexBufferBytes, byte[] IndexBufferBytes = null)
        {
            this.VertexSize = VertexSize;
            // Integer division drops trailing bytes: 100 bytes at a 12-byte stride give 8
            // vertices, and only the first 96 bytes are copied below.
            VertexCount = VertexBufferBytes.Length / (VertexSize); // auto-calculate

            // Example: 24 index bytes as Triangles are 6 indices, which make 2 triangles.
            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveCount = VertexCount;
                    break;
                case GISTopology.Lines:
                    PrimitiveCount = (IndexBufferBytes.Length / 4) / 2; // divide 4 bytes per uint, divide 2 per line
                    break;
                case GISTopology.Triangles:
                    PrimitiveCount = (IndexBufferBytes.Length / 4) / 3; // divide 4 bytes per uint, divide 3 per triangle
                    break;
            }

            // These describe the ID as 32-bit, but the vertex bytes themselves are copied exactly
            // as given.
            IDBitWidth = IndexBitWidth.int32;
            VertexBufferIDFormat = Format.R32_UInt;


            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveTopology = PrimitiveTopology.PointList;
                    break;
                case GISTopology.Lines:
                    PrimitiveTopology = PrimitiveTopology.LineList;
                    break;
                case GISTopology.Triangles:
                    PrimitiveTopology = PrimitiveTopology.TriangleList;
                    break;
            }

            DataStream VertexDatastream = new DataStream(VertexCount * VertexSize, true, true);
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = this.VertexSize * VertexCount,
                StructureByteStride = this.VertexSize
            };

            // Copies exactly VertexCount * VertexSize bytes, which matches both the stream
            // capacity and SizeInBytes.
            VertexDatastream.Write(VertexBufferBytes, 0, VertexCount * this.VertexSize);
            VertexDatastream.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, VertexDatastream, BD);
            VertexDatastream.Dispose();

            if (Topology != GISTopology.Points)
            {
                // This constructor always uses R32_UInt indices, because the byte array is read as
                // 4-byte indices.
                IndexBufferFormat = Format.R32_UInt;

                // The index stream takes the whole byte array, even a length that is not a
                // multiple of 4, while PrimitiveCount above counts only whole 4-byte indices.
                DataStream IndexDatastream = new DataStream(IndexBufferBytes.Length, true, true);
                IndexDatastream.Write(IndexBufferBytes, 0, IndexBufferBytes.Length);
                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = IndexBufferBytes.Length
                };
                IndexDatastream.Position = 0;
                IndexBuffer = new Buffer(Renderer.device, IndexDatastream, BD);
                IndexDatastream.Dispose();
            }
        }

        /// <summary>
        /// Releases the GPU buffers only when called with disposing true, which Dispose() does. The
        /// flag set at the end makes later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
                // Free any other managed objects here.
                VertexBuffer.Dispose();
                // IndexBuffer is null for Points geometry, so it is checked before disposal; both
                // constructors always assign VertexBuffer.
                if(IndexBuffer != null)
                {
                    IndexBuffer.Dispose();
                }
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the resources were already released explicitly.
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        ~GISGeometry()
        {
        }
    }

    /// <summary>
    /// Uses the same GPU buffer pair as GISGeometry, but each vertex also carries a Unix time and a
    /// duration. The three constructors differ in vertex layout: 20, 24 or 32 bytes, adding
    /// altitude and then two more fields. Index buffers here are always 32-bit.
    /// </summary>
    public class GISGeometry4D : IDisposable
    {
        public IndexBitWidth IDBitWidth;
        public PrimitiveTopology PrimitiveTopology;
        public Buffer VertexBuffer;
        public Buffer IndexBuffer;
        public int VertexCount = -1;
        public int VertexSize = -1;
        public int PrimitiveCount = -1;
        public Format VertexBufferIDFormat = Format.R8_UInt;
        public Format IndexBufferFormat = Format.R8_UInt;
        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);

        /// <summary>
        /// VLatitude, VLongitude, VGISID, VUnixTime and VDuration must each hold at least
        /// VertexCount entries. PIndices may be null only for Points.
        /// </summary>
        public GISGeometry4D(GISTopology Topology, IndexBitWidth IDWidth, int[] VLatitude, int[] VLongitude, int[] VGISID, uint[] VUnixTime, uint[] VDuration, int[] PIndices = null)
        {
            VertexCount = VLatitude.Length;
            IDBitWidth = IDWidth;

            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveCount = VLatitude.Length;
                    break;
                case GISTopology.Lines:
                    PrimitiveCount = PIndices.Length / 2;
                    break;
                case GISTopology.Triangles:
                    PrimitiveCount = PIndices.Length / 3;
                    break;
            }

            // IDWidth is overridden as in GISGeometry. The layout is therefore longitude,
            // latitude, ID, Unix time and duration: five 4-byte fields, 20 bytes per vertex.
            IDBitWidth = IndexBitWidth.int32;
            VertexSize = 20;
            VertexBufferIDFormat = Format.R32_UInt;


            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveTopology = PrimitiveTopology.PointList;
                    break;
                case GISTopology.Lines:
                    PrimitiveTopology = PrimitiveTopology.LineList;
                    break;
                case GISTopology.Triangles:
                    PrimitiveTopology = PrimitiveTopology.TriangleList;
                    break;
            }

            // Example: 10 vertices take 10 * 20 = 200 bytes.
            DataStream VertexDatastream = new DataStream(VertexCount * VertexSize, true, true);
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize
            };

            for (int i = 0; i < VertexCount; i++)
            {
                VertexDatastream.Write(VLongitude[i]);
                VertexDatastream.Write(VLatitude[i]);
                switch (IDBitWidth)
                {
                    case IndexBitWidth.int8:
                        VertexDatastream.Write((byte)VGISID[i]);
                        break;
                    case IndexBitWidth.int16:
                        VertexDatastream.Write((ushort)VGISID[i]);
                        break;
                    case IndexBitWidth.int32:
                        VertexDatastream.Write((uint)VGISID[i]);
                        break;
                }
                // The two time fields follow the ID and are written as 32-bit unsigned values, at
                // byte offsets 12 and 16.
                VertexDatastream.Write(VUnixTime[i]);
                VertexDatastream.Write(VDuration[i]);
            }


            // Rewound so the buffer is filled from the first vertex; the stream is no longer
            // needed after the buffer is created.
            VertexDatastream.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, VertexDatastream, BD);
            VertexDatastream.Dispose();

            // Index width does not depend on vertex count in this class: 4 line indices always
            // take 16 bytes as R32_UInt.
            if (Topology != GISTopology.Points)
            {
                IndexBufferFormat = Format.R32_UInt;

                int istrmsz = PIndices.Length * 4;
                DataStream IndexDatastream = new DataStream(istrmsz, true, true);
                switch (IndexBufferFormat)
                {
                    case Format.R32_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((uint)PIndices[i]);
                        }
                        break;
                    case Format.R16_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((ushort)PIndices[i]);
                        }
                        break;
                }

                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = istrmsz
                };
                IndexDatastream.Position = 0;
                IndexBuffer = new Buffer(Renderer.device, IndexDatastream, BD);
                IndexDatastream.Dispose();
            }
        }
        /// <summary>
        /// Adds a float altitude after latitude. The layout is longitude, latitude, altitude, ID,
        /// Unix time and duration: six 4-byte fields, 24 bytes per vertex. VAltitude must be
        /// parallel to the other vertex arrays.
        /// </summary>
        public GISGeometry4D(GISTopology Topology, IndexBitWidth IDWidth, int[] VLatitude, int[] VLongitude, float[] VAltitude, int[] VGISID, uint[] VUnixTime, uint[] VDuration, int[] PIndices = null)
        {
            VertexCount = VLatitude.Length;
            IDBitWidth = IDWidth;

            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveCount = VLatitude.Length;
                    break;
                case GISTopology.Lines:
                    PrimitiveCount = PIndices.Length / 2;
                    break;
                case GISTopology.Triangles:
                    PrimitiveCount = PIndices.Length / 3;
                    break;
            }

            IDBitWidth = IndexBitWidth.int32;
            VertexSize = 24;
            VertexBufferIDFormat = Format.R32_UInt;


            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveTopology = PrimitiveTopology.PointList;
                    break;
                case GISTopology.Lines:
                    PrimitiveTopology = PrimitiveTopology.LineList;
                    break;
                case GISTopology.Triangles:
                    PrimitiveTopology = PrimitiveTopology.TriangleList;
                    break;
            }

            DataStream VertexDatastream = new DataStream(VertexCount * VertexSize, true, true);
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize
            };

            for (int i = 0; i < VertexCount; i++)
            {
                VertexDatastream.Write(VLongitude[i]);
                VertexDatastream.Write(VLatitude[i]);
                // Altitude is a 32-bit float placed between the integer coordinates and the ID, so
                // the ID moves to offset 12.
                VertexDatastream.Write(VAltitude[i]);
                switch (IDBitWidth)
                {
                    case IndexBitWidth.int8:
                        VertexDatastream.Write((byte)VGISID[i]);
                        break;
                    case IndexBitWidth.int16:
                        VertexDatastream.Write((ushort)VGISID[i]);
                        break;
                    case IndexBitWidth.int32:
                        VertexDatastream.Write((uint)VGISID[i]);
                        break;
                }
                VertexDatastream.Write(VUnixTime[i]);
                VertexDatastream.Write(VDuration[i]);
            }


            VertexDatastream.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, VertexDatastream, BD);
            VertexDatastream.Dispose();

            if (Topology != GISTopology.Points)
            {
                IndexBufferFormat = Format.R32_UInt;

                // Example: 6 triangle indices give 6 * 4 = 24 bytes and a PrimitiveCount of 2.
                int istrmsz = PIndices.Length * 4;
                DataStream IndexDatastream = new DataStream(istrmsz, true, true);
                switch (IndexBufferFormat)
                {
                    case Format.R32_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((uint)PIndices[i]);
                        }
                        break;
                    case Format.R16_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((ushort)PIndices[i]);
                        }
                        break;
                }

                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = istrmsz
                };
                IndexDatastream.Position = 0;
                IndexBuffer = new Buffer(Renderer.device, IndexDatastream, BD);
                IndexDatastream.Dispose();
            }
        }
        /// <summary>
        /// The widest layout: longitude, latitude, altitude, ID, Unix time, duration, VSUBID and
        /// VFLASH. That is eight 4-byte fields, 32 bytes per vertex, and every array must hold at
        /// least VertexCount entries.
        /// </summary>
        public GISGeometry4D(GISTopology Topology, IndexBitWidth IDWidth, int[] VLatitude, int[] VLongitude, float[] VAltitude, int[] VGISID, uint[] VSUBID, float[] VFLASH, uint[] VUnixTime, uint[] VDuration, int[] PIndices = null)
        {
            VertexCount = VLatitude.Length;
            IDBitWidth = IDWidth;

            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveCount = VLatitude.Length;
                    break;
                case GISTopology.Lines:
                    PrimitiveCount = PIndices.Length / 2;
                    break;
                case GISTopology.Triangles:
                    PrimitiveCount = PIndices.Length / 3;
                    break;
            }

            IDBitWidth = IndexBitWidth.int32;
            VertexSize = 32;
            VertexBufferIDFormat = Format.R32_UInt;


            switch (Topology)
            {
                case GISTopology.Points:
                    PrimitiveTopology = PrimitiveTopology.PointList;
                    break;
                case GISTopology.Lines:
                    PrimitiveTopology = PrimitiveTopology.LineList;
                    break;
                case GISTopology.Triangles:
                    PrimitiveTopology = PrimitiveTopology.TriangleList;
                    break;
            }

            DataStream VertexDatastream = new DataStream(VertexCount * VertexSize, true, true);
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize
            };

            for (int i = 0; i < VertexCount; i++)
            {
                VertexDatastream.Write(VLongitude[i]);
                VertexDatastream.Write(VLatitude[i]);
                VertexDatastream.Write(VAltitude[i]);
                switch (IDBitWidth)
                {
                    case IndexBitWidth.int8:
                        VertexDatastream.Write((byte)VGISID[i]);
                        break;
                    case IndexBitWidth.int16:
                        VertexDatastream.Write((ushort)VGISID[i]);
                        break;
                    case IndexBitWidth.int32:
                        VertexDatastream.Write((uint)VGISID[i]);
                        break;
                }
                // Unix time and duration are written before VSUBID and VFLASH, unlike the
                // parameter order. Time sits at offsets 16 and 20, VSUBID at 24 and VFLASH at 28.
                VertexDatastream.Write(VUnixTime[i]);
                VertexDatastream.Write(VDuration[i]);
                VertexDatastream.Write(VSUBID[i]);
                VertexDatastream.Write(VFLASH[i]);
            }


            VertexDatastream.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, VertexDatastream, BD);
            VertexDatastream.Dispose();

            if (Topology != GISTopology.Points)
            {
                IndexBufferFormat = Format.R32_UInt;

                // Index bytes are four per index, so 4 line indices give 16 bytes and 2 lines.
                int istrmsz = PIndices.Length * 4;
                DataStream IndexDatastream = new DataStream(istrmsz, true, true);
                switch (IndexBufferFormat)
                {
                    case Format.R32_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((uint)PIndices[i]);
                        }
                        break;
                    case Format.R16_UInt:
                        for (int i = 0; i < PIndices.Length; i++)
                        {
                            IndexDatastream.Write((ushort)PIndices[i]);
                        }
                        break;
                }

                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = istrmsz
                };
                IndexDatastream.Position = 0;
                IndexBuffer = new Buffer(Renderer.device, IndexDatastream, BD);
                IndexDatastream.Dispose();
            }
        }

        /// <summary>
        /// Follows the same pattern as GISGeometry: buffers are freed only on an explicit
        /// Dispose(), and IndexBuffer only when non-null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
                // Free any other managed objects here.
                VertexBuffer.Dispose();
                if(IndexBuffer != null)
                {
                    IndexBuffer.Dispose();
                }
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        ~GISGeometry4D()
        {
        }
    }
    /// <summary>
    /// Base class for label vertex data. It stores a vertex buffer created elsewhere and disposes
    /// that buffer, so each label geometry takes ownership of the buffer given to its constructor.
    /// The topology defaults to a point list, and the subclasses here do not change it.
    /// </summary>
    public abstract class LabelGeometry : IDisposable
    {
        public Buffer VertexBuffer;
        /// <summary>
        /// NegativeInfinity marks an unset width; StaticLabelGeometry is the only subclass here
        /// that assigns one.
        /// </summary>
        public float PointWidth = float.NegativeInfinity;
        public int VertexCount = -1;
        public int VertexSize = -1;

        public PrimitiveTopology PrimitiveTopology = PrimitiveTopology.PointList;
        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);

        /// <summary>
        /// There is no index buffer, so only the vertex buffer is released, and only on an explicit
        /// Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
                // Free any other managed objects here.
                VertexBuffer.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        ~LabelGeometry()
        {
        }
    }
    /// <summary>
    /// Wraps an existing label buffer with its stride and vertex count; PointWidth keeps its
    /// NegativeInfinity default.
    /// </summary>
    public class PlaceLabelGeometry : LabelGeometry
    {
        public PlaceLabelGeometry(Buffer VertexBuffer, int VertexSize, int VertexCount)
        {
            this.VertexBuffer = VertexBuffer;
            this.VertexSize = VertexSize;
            this.VertexCount = VertexCount;
        }
    }
    /// <summary>
    /// Stores a Unix time and a duration beside the buffer, the same pair GISGeometry4D writes per
    /// vertex; here one pair covers the whole buffer.
    /// </summary>
    public class TemporalPlaceLabelGeometry : LabelGeometry
    {
        public uint UnixTime = 0;
        public uint Duration = 0;
        public TemporalPlaceLabelGeometry(Buffer VertexBuffer, int VertexSize,
            int VertexCount, uint UnixTime, uint Duration)
        {
            this.VertexBuffer = VertexBuffer;
            this.VertexSize = VertexSize;
            this.VertexCount = VertexCount;
            this.UnixTime = UnixTime;
            this.Duration = Duration;
        }
    }
    /// <summary>
    /// Sets PointWidth from Width, which the other label types leave at NegativeInfinity.
    /// </summary>
    public class StaticLabelGeometry : LabelGeometry
    {
        public StaticLabelGeometry(float Width, Buffer VertexBuffer, int VertexSize,
            int VertexCount)
        {
            PointWidth = Width;
            this.VertexBuffer = VertexBuffer;
            this.VertexSize = VertexSize;
            this.VertexCount = VertexCount;
        }
    }
    /// <summary>
    /// Creates its buffers directly from DataStreams the caller supplies instead of packing arrays,
    /// so the caller defines the vertex layout and PrimitiveCount.
    /// </summary>
    public class MeshDatasetGeometry : IDisposable
    {
        public int VertexCount;
        public int VertexSize;
        public int PrimitiveCount;

        public DataStream VertexDatastream;
        public Buffer VertexBuffer;

        public DataStream IndexDatastream;
        public Buffer IndexBuffer;

        public TextureObject1D NextBeamAdjacency;
        public TextureObject1D PrevBeamAdjacency;

        public TextureObject2D ContiguousX;
        public TextureObject2D ContiguousY;

        public Format IndexBufferFormat = Format.R32_UInt;

        private bool disposed = false;
        /// <summary>
        /// Cleared by FreeVertexBuffer when the vertex buffer is released.
        /// </summary>
        private bool Cached = false;

        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);

        /// <summary>
        /// Vertices must supply VertexSize * VertexCount bytes for the buffer. This constructor
        /// does not rewind, store or dispose either stream, so the caller keeps ownership of them.
        /// Indices is optional; its full Length becomes the index buffer size, and
        /// IndexBufferFormat stays R32_UInt.
        /// </summary>
        public MeshDatasetGeometry(int VertexSize, int VertexCount, int PrimitiveCount, DataStream Vertices, DataStream Indices = null)
        {
            this.VertexSize = VertexSize;
            this.VertexCount = VertexCount;
            this.PrimitiveCount = PrimitiveCount;
            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize
            };
            VertexBuffer = new Buffer(Renderer.device, Vertices, BD);
            if (Indices != null)
            {
                BD = new BufferDescription
                {
                    BindFlags = BindFlags.IndexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = (int)Indices.Length
                };
                IndexBuffer = new Buffer(Renderer.device, Indices, BD);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Counts only the vertex buffer's SizeInBytes from its description; the index buffer is
        /// not included.
        /// </summary>
        public long GetMemoryUsageBytes()
        {
            long size = 0;
            size = size + VertexBuffer.Description.SizeInBytes;
            return size;
        }
        /// <summary>
        /// Clears Cached and disposes the vertex buffer while holding a lock on the buffer object,
        /// which serialises it with other code that locks the same object.
        /// </summary>
        private void FreeVertexBuffer()
        {
            lock (VertexBuffer)
            {
                Cached = false;
                VertexBuffer.Dispose();
            }
        }

        /// <summary>
        /// Unlike the other classes here, the buffers are released outside the disposing check, so
        /// they are freed whether or not the call comes from Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
                // Free any other managed objects here.
            }

            VertexBuffer.Dispose();
            if (IndexBuffer != null)
            {
                IndexBuffer.Dispose();
            }
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        ~MeshDatasetGeometry()
        {
        }

    }
    /// <summary>
    /// Holds one 48-byte vertex for a screen-space overlay shape. The vertex is twelve floats taken
    /// from the five arrays in parameter order, drawn as a point list.
    /// </summary>
    public class OverlayPrimitiveGeometry : IDisposable
    {
        public Buffer VertexBuffer;
        public int VertexCount = -1;
        public int VertexSize = -1;

        public PrimitiveTopology PrimitiveTopology = PrimitiveTopology.PointList;

        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);

        public OverlayPrimitiveGeometry(float[] ScreenOrigin, float[] PointOffset, float[] Size, float[] SizeOffsetPoint, float[] Color)
        {
            VertexSize = 48;
            VertexCount = 1;

            // The five arrays together must fill 12 floats: for example, arrays of 2, 2, 2, 2 and
            // 4 floats give exactly 48 bytes.
            DataStream vds = new DataStream(VertexSize * VertexCount, true, true);

            BufferDescription BD = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize
            };
            // ToList is used only to call ForEach. The floats are written back to back in array
            // order, with no padding between arrays.
            ScreenOrigin.ToList().ForEach(x => vds.Write(x));
            PointOffset.ToList().ForEach(x => vds.Write(x));
            Size.ToList().ForEach(x => vds.Write(x));
            SizeOffsetPoint.ToList().ForEach(x => vds.Write(x));
            Color.ToList().ForEach(x => vds.Write(x));
            // Rewound so the Buffer constructor reads the single vertex from offset 0.
            vds.Position = 0;
            VertexBuffer = new Buffer(Renderer.device, vds, BD);
        }

        /// <summary>
        /// Releases the vertex buffer only on an explicit Dispose(); the flag stops a second
        /// release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
                // Free any other managed objects here.
                VertexBuffer.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        ~OverlayPrimitiveGeometry()
        {
        }
    }
    /// <summary>
    /// Groups a PolygonDefinition, a 32-bit ID and PolygonFlags into one value; the constructor
    /// only assigns the three fields.
    /// </summary>
    public struct PolygonInstance4D
    {
        public PolygonDefinition Shape;
        public uint ID;
        public PolygonFlags Flags;

        public PolygonInstance4D(PolygonDefinition Shape, uint ID, PolygonFlags Flags)
        {
            this.Shape = Shape;
            this.ID = ID;
            this.Flags = Flags;
        }
    }
}

/*
 * Turns I/Q bursts into a GPU vertex buffer of line segments. AddBurst only enqueues onto a
 * ConcurrentQueue, so producers never wait on the render lock. UpdateBurstGeometry drains the
 * queue, numbers each burst and writes it into a DataStream used as a ring of GeometryBurstCount
 * bursts, then builds a new vertex buffer from the whole stream. The work is done in locals under
 * BurstRenderLock and copied to the public statics at the end, so readers holding the lock see one
 * consistent set of values.
 */
using GURU2.Rendering;
using SlimDX.Direct3D11;
using SlimDX;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace GURU2.Data
{
    public static class IQProcessor
    {

        /// <summary>
        /// Every dequeued burst takes a number, including bursts later dropped for a length change,
        /// so numbers can skip.
        /// </summary>
        private static int SequenceNumber = 0;
        public static int BurstSamples = -1;
        public static ConcurrentQueue<object[]> BurstQueue = new ConcurrentQueue<object[]>();
        public static int GeometryBurstCount = 1000;

        public static int BufferBurstCapacity = -1;
        public static int BufferSequenceNumber0 = 0;
        public static int BufferSequenceNumber1 = 0;
        public static int BufferFirstBurst = 0;

        /// <summary>
        /// Each vertex is three ints and one float written in turn, 16 bytes in all.
        /// </summary>
        public const int BurstVertexSize = 16;
        public const int BurstIndexSize = 8;
        private static long BufferVertexCursor = 0;
        private static DataStream Burst_VertexDatastream;
        public static Buffer Burst_VertexBuffer;
        public static object BurstRenderLock = new object();
        public static int BufferBurstCount = 0;

        public static void AddBurst(object[] BurstData)
        {
            BurstQueue.Enqueue(BurstData);
        }

        public static void UpdateBurstGeometry()
        {
            // Starting at -1 makes the first burst always take the reset branch, which clears an
            // empty list and records that burst's sample count.
            int ActiveSamples = -1;

            List<object[]> Bursts = new List<object[]>(BurstQueue.Count * 2);

            while (BurstQueue.TryDequeue(out object[] BurstData))
            {
                if ((BurstData[1] as float[]).Length != ActiveSamples * 2)
                {
                    Bursts.Clear();//Do not mix burst length data!
                    ActiveSamples = (BurstData[1] as float[]).Length / 2;
                }
                Bursts.Add(new object[] { SequenceNumber++, BurstData });
            }

            DataStream BurstCache = null;
            DataStream BurstCacheTemp = null;
            Buffer BurstCacheBuffer = null;

            if (Bursts.Count > 0)
            {
                lock (BurstRenderLock)
                {
                    // Working on copies keeps the statics unchanged until all bursts are written,
                    // including when the channel check throws.
                    long VertexCursor = BufferVertexCursor;
                    int _BufferBurstCount = BufferBurstCount;
                    int _BurstSamples = BurstSamples;
                    int _BufferSequenceNumber0 = BufferSequenceNumber0;
                    int _BufferSequenceNumber1 = BufferSequenceNumber1;
                    int _BufferBurstCapacity = GeometryBurstCount;//Always flushes on Geometry count change.
                    int _BufferFirstBurst = BufferFirstBurst;

                    //Flush here
                    if (((Bursts[0][1] as object[])[1] as float[]).Length / 2 != _BurstSamples | _BufferBurstCapacity != BufferBurstCapacity)
                    {
                        BurstCacheTemp = Burst_VertexDatastream;

                        VertexCursor = 0;
                        _BufferBurstCount = 0;
                        _BufferSequenceNumber0 = 0;
                        _BufferSequenceNumber1 = 0;
                        _BufferFirstBurst = (int)Bursts[0][0];
                        _BurstSamples = ((Bursts[0][1] as object[])[1] as float[]).Length / 2;
                        // Each burst takes (samples - 1) segments of two vertices, so 500 samples
                        // and a capacity of 1000 give 499 * 2 * 16 * 1000 = 15968000 bytes.
                        BurstCache = new DataStream((_BurstSamples - 1) * 2 * BurstVertexSize * _BufferBurstCapacity, false, true);
                    }

                    BurstCacheBuffer = Burst_VertexBuffer;

                    DataStream BurstCacheAppend = Burst_VertexDatastream;
                    if (BurstCache != null) { BurstCacheAppend = BurstCache; }

                    for (int b = 0; b < Bursts.Count; b++)
                    {
                        // When the last write ended exactly at the end, the ring is full and
                        // writing starts over at byte 0, overwriting the oldest burst.
                        if (BurstCacheAppend.Position == BurstCacheAppend.Length) { VertexCursor = 0; }
                        BurstCacheAppend.Position = VertexCursor;


                        int SequenceNumber = (int)Bursts[b][0];
                        byte Channel = (byte)(Bursts[b][1] as object[])[0];
                        float[] IQData = (Bursts[b][1] as object[])[1] as float[];

                        // Each pair of neighbouring samples becomes one segment, so the last
                        // sample only appears as an end point.
                        for (int s = 0; s < IQData.Length / 2 - 1; s++)
                        {
                            float I = IQData[s * 2];
                            float Q = IQData[s * 2 + 1];
                            // This is ten times the log of the amplitude; I = 3 and Q = 4 give an
                            // amplitude of 5 and about 6.99, and a zero sample gives negative
                            // infinity.
                            float dBZ = (float)(10 * Math.Log10(Math.Sqrt(I * I + Q * Q)));
                            BurstCacheAppend.Write((int)SequenceNumber);
                            BurstCacheAppend.Write((int)Channel);
                            BurstCacheAppend.Write((int)s);
                            BurstCacheAppend.Write(dBZ);

                            I = IQData[(s + 1) * 2];
                            Q = IQData[(s + 1) * 2 + 1];
                            dBZ = (float)(10 * Math.Log10(Math.Sqrt(I * I + Q * Q)));
                            BurstCacheAppend.Write((int)SequenceNumber);
                            BurstCacheAppend.Write((int)Channel);
                            BurstCacheAppend.Write((int)s + 1);
                            BurstCacheAppend.Write(dBZ);
                        }

                        // Only channels 0 and 1 are recorded; any other value throws inside the
                        // lock before any static is updated.
                        if (Channel == 0) { _BufferSequenceNumber0 = SequenceNumber; }
                        else if (Channel == 1) { _BufferSequenceNumber1 = SequenceNumber; }
                        else { throw new Exception(); }

                        //Expect a single ordered increment
                        if (SequenceNumber >= _BufferFirstBurst + _BufferBurstCapacity) { _BufferFirstBurst = SequenceNumber - (_BufferBurstCapacity - 1); }
                        // Once a number reaches the window end, the oldest kept burst moves up;
                        // with capacity 1000 and first 0, burst 1000 makes the first 1. The count
                        // stops at capacity.
                        if (_BufferBurstCount < _BufferBurstCapacity) { _BufferBurstCount++; }

                        VertexCursor = BurstCacheAppend.Position;
                    }

                    // The whole stream is uploaded again each call, so unwritten space in a new
                    // stream is included.
                    BurstCacheAppend.Position = 0;
                    BufferDescription BDesc = new BufferDescription() { BindFlags = BindFlags.VertexBuffer, Usage = ResourceUsage.Default, CpuAccessFlags = CpuAccessFlags.None, OptionFlags = ResourceOptionFlags.None, SizeInBytes = (int)BurstCacheAppend.Length };
                    Burst_VertexBuffer = new Buffer(Renderer.device, BurstCacheAppend, BDesc);

                    Burst_VertexDatastream = BurstCacheAppend;

                    // Every value is published under the lock together with the new buffer and
                    // stream.
                    BufferSequenceNumber0 = _BufferSequenceNumber0;
                    BufferSequenceNumber1 = _BufferSequenceNumber1;
                    BufferBurstCount = _BufferBurstCount;
                    BurstSamples = _BurstSamples;
                    BufferBurstCapacity = _BufferBurstCapacity;
                    BufferFirstBurst = _BufferFirstBurst;
                    BufferVertexCursor = VertexCursor;

                    // The old stream and buffer are disposed only after their replacements are
                    // assigned.
                    if (BurstCacheTemp != null) { BurstCacheTemp.Dispose(); }
                    if (BurstCacheBuffer != null) { BurstCacheBuffer.Dispose(); }
                }
            }
        }
    }
}

using GURU.Core;
using SlimDX;
using SlimDX.Direct3D11;
using System.IO;
using System.Threading;

namespace GURU2.Rendering
{
    /// <summary>
    /// This associtates three queries - a ID3DQueryDisjoint for the GPU clockspeed, and two ID3DQueryTimestamp interfaces for 
    /// the start and end of the rendering commands.
    /// althought this is kind of an early abstract, this is a potential hotspot for stalls throughout this process if it is
    /// mishandled. 
    /// </summary>
    public class FrameQuerySet
    {
        /// <summary>
        /// The three queries belong to this set and are disposed by Free, which TryFetchResult
        /// calls, so a set can be fetched only once.
        /// </summary>
        public FrameMonitor Master;
        public Query QDisjoint;
        public Query QBegin;
        public Query QEnd;

        //Simple Constructor
        public FrameQuerySet(FrameMonitor P, Query D, Query B, Query E)
        {
            Master = P;
            QDisjoint = D;
            QBegin = B;
            QEnd = E;
        }

        //Potential stall point.
        public bool TryFetchResult()
        {
            //TryFetchResult() looks at the start timestamp and continues to spin sleeps for 1ms until the data it receives is nonzero.
            //Until the GPU finished its work, we don't want to touch this data because it'll ruin our timestamps.
            ulong BeginTime = Renderer.device.ImmediateContext.GetData<ulong>(QBegin);
            // GetData yields 0 until the GPU has written the result. There is no timeout, so this
            // blocks the calling thread until the timestamp arrives.
            while (BeginTime == 0)
            {
                Thread.Sleep(1);
                BeginTime = Renderer.device.ImmediateContext.GetData<ulong>(QBegin);
            }
            //Same deal with the End time.
            //Since these are supposed to end up being within a few ms of each other, the spinning shouldn't result in a delay of more than a few ms itself.
            ulong EndTime = Renderer.device.ImmediateContext.GetData<ulong>(QEnd);
            while (EndTime == 0)
            {
                Thread.Sleep(1);
                EndTime = Renderer.device.ImmediateContext.GetData<ulong>(QEnd);
            }
            //The Disjoint query is used to determine the current GPU clockspeed at the time these queries were performed a few ms ago.
            //On normal hardware it should just be the same value, but the value can sometimes change, so it's important to keep track of it.
            //The DataStream came back with a weird format, but it's 128 bits long, with the data being contained in the first half.
            //Breaking it off in to a seperate byte array seemed like a neat solution.
            DataStream DS = Renderer.device.ImmediateContext.GetData(QDisjoint);
            // The first 8 bytes of the disjoint result are the timestamp frequency in ticks per
            // second.
            byte[] bytes = new byte[DS.Length];
            DS.Read(bytes, 0, (int)DS.Length);
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
            //The first long holds the clock speed, the second half /appears/ to be all zeroes, but I don't know why, it's just metadata.
            ulong clock = reader.ReadUInt64();
            reader.ReadUInt64();
            //As per the usual, loop until we get a figure that isn't zero.
            while (clock == 0)
            {
                DS = Renderer.device.ImmediateContext.GetData(QDisjoint);
                // This reuses the buffer sized by the first read, so a later result must not be
                // longer than the first.
                DS.Read(bytes, 0, (int)DS.Length);
                BinaryReader reader2 = new BinaryReader(new MemoryStream(bytes));
                clock = reader2.ReadUInt64();
                reader2.ReadUInt64();
            }
            // The queries are released before the conversion below, which uses only the values
            // already read.
            Free();
            //These are the start and end times of rendering in seconds, which might prove useful for 
            //more precise timing data in the future.
            double DBegin = (double)BeginTime / clock;
            double DEnd = (double)EndTime / clock;
            // This is reached only after all three results have arrived, so a return is always
            // true.
            return true;
        }

        public void Free()
        {
            // TryFetchResult already calls this, so callers should not call it again after a
            // fetch.
            QDisjoint.Dispose();
            QBegin.Dispose();
            QEnd.Dispose();
        }
    }
}

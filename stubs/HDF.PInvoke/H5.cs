// Stand-in for HDF.PInvoke (not served here; the real one calls the native HDF5 library): file ids
// handed out by H5F.open name PureHDF files kept open in a table until H5F.close.
using System;
using System.Collections.Concurrent;
using System.Threading;
using PureHDF;
using PureHDF.VOL.Native;

namespace HDF.PInvoke
{
    public static class H5E
    {
        [ThreadStatic]
        private static long error;

        /// <summary>Id of this thread's error stack.</summary>
        public static long current_stack { get { return 0; } }

        /// <summary>0 while no call on this thread has failed since the last clear.</summary>
        public static long ERROR { get { return error; } }

        public static int clear(long estack_id)
        {
            error = 0;
            return 0;
        }

        internal static void Fail()
        {
            error = -1;
        }
    }

    public static class H5P
    {
        public static readonly long DEFAULT = 0;
    }

    public static class H5F
    {
        public const uint ACC_RDONLY = 0;

        private static readonly ConcurrentDictionary<long, NativeFile> files = new ConcurrentDictionary<long, NativeFile>();
        private static long lastId;

        /// <summary>Opens the file read-only; returns its id, or -1 (and sets H5E.ERROR) when it cannot be opened.</summary>
        public static long open(string filename, uint flags, long plist = 0)
        {
            try
            {
                long id = Interlocked.Increment(ref lastId);
                files[id] = H5File.OpenRead(filename);
                return id;
            }
            catch (Exception)
            {
                H5E.Fail();
                return -1;
            }
        }

        public static int close(long file_id)
        {
            if (!files.TryRemove(file_id, out NativeFile file))
            {
                H5E.Fail();
                return -1;
            }
            file.Dispose();
            return 0;
        }

        /// <summary>The PureHDF file behind an id from open, for the program's readers.</summary>
        public static NativeFile GetNativeFile(long file_id)
        {
            if (!files.TryGetValue(file_id, out NativeFile file))
                throw new ArgumentException("Not an open HDF5 file id: " + file_id);
            return file;
        }
    }
}

/*
 * Declares plain sequential structures nested in the MainWindow partial class for native interop:
 * points, rectangles, monitor info, copy-data and min/max tracking info, plus monitor lookup
 * options. Also declares delegate types for label, status and loaded-file updates on the window,
 * and a small class that pairs an angle with its DBOffset.
 */
using CIP.DLR.DOW.DOWAutoeditor.RadarChecker;
using CRadarHDF5_FenroMex2.Radar_Processing;
using Cudafy.Host;
using GURU.Core;
using GURU.Core.Cameras;
using GURU.Core.DAC;
using GURU.Core.Interpolation.Singular;
using GURU.Core.Objects;
using GURU.Core.SchedulePlanner;
using GURU.Core.Threading;
using GURU.Core.Transforms;
using GURU2;
using GURU2.Bitmapping;
using GURU2.Data;
using GURU2.Data.DataContainers;
using GURU2.Data.Structures;
using GURU2.Filtering.QualityControl;
using GURU2.IO;
using GURU2.Radar_Processing;
using GURU2.RadarUtilities;
using GURU2.Tools;
using GURU2.Utilities;
using ICSharpCode.SharpZipLib.BZip2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        public struct POINT
        {
            public int X;
            public int Y;
            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order when marshalled. Because
        /// MONITORINFO is a class, it is marshalled by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            /// <summary>
            /// The size is filled in at construction from the marshalled layout, so a native call
            /// that reads cbSize sees the right value without the caller setting it.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor = new RECT();
            public RECT rcWork = new RECT();
            public int dwFlags = 0;
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public RECT(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        /// <summary>
        /// In Win32 copy-data messages, cbData is the byte count of the buffer at lpData, and
        /// dwData is a caller-chosen value.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Same signature as MainWindow.DataFilesLoaded, which FileLoaderDaemon calls from its
        /// worker thread with files grouped by sensor name.
        /// </summary>
        private delegate void DataFilesLoaded_Delegate(Dictionary<string, List<GURU2.Data.DataSources.DataFile>> inFiles);

        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Marked Serializable so that the message it carries can be passed through .NET
        /// serialization.
        /// </summary>
        [Serializable]
        private struct ExitPacket
        {
            public string ExitMessage;
        }

        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// Win32 monitor lookup fallbacks: when a window lies on no monitor, 0 gives no monitor, 1
        /// gives the primary monitor and 2 gives the nearest one.
        /// </summary>
        private enum MonitorOptions : uint
        {
            MONITOR_DEFAULTTONULL = 0,
            MONITOR_DEFAULTTOPRIMARY = 1,
            MONITOR_DEFAULTTONEAREST = 2
        }

        /// <summary>
        /// Takes the target label explicitly, so one delegate instance can update any label.
        /// </summary>
        public delegate void UpdateLabel_Delegate(System.Windows.Controls.Label lbl, string text);

        private delegate void UpdateStatusLabel_Delegate(string text);
    }
    /// <summary>
    /// Pairs an angle with its DBOffset value.
    /// </summary>
    public class AngleEntry
    {
        public double Angle;
        public double DBOffset;
        public AngleEntry(double _A, double _DB) { Angle = _A; DBOffset = _DB; }
    }
}

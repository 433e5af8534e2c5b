/*
 * Declares the delegate signatures, native structures and monitor enum used by the partial
 * MainWindow class. The structures mirror Win32 types (POINT, RECT, MONITORINFO, COPYDATASTRUCT,
 * MINMAXINFO) so their fields can be marshalled to and from native window calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GURU.Core;
using GURU2.Data.DataSources;

namespace GURU2
{
    public partial class MainWindow : Window, GURUApplication
    {
        #region Delegates
        public delegate void UpdateLabel_Delegate(Label lbl, string text);
        private delegate void UpdateStatusLabel_Delegate(string text);

        /// <summary>
        /// Matches the dictionary that FileLoaderDaemon builds, keyed by sensor name with each
        /// sensor's files in name order.
        /// </summary>
        private delegate void DataFilesLoaded_Delegate(Dictionary<String, List<DataFile>> inFiles);
        /// <summary>
        /// Win32 enumeration callback shape: a window handle and an lParam in, and a bool out that
        /// continues enumeration while true.
        /// </summary>
        private delegate bool EnumThreadDelegate(nint hWnd, nint lParam);
        #endregion
        #region Native Structs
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

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            /// <summary>
            /// Win32 GetMonitorInfo reads cbSize to know which structure it is filling, so it must
            /// hold the marshalled size before the call.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        public struct RECT
        {
            public int Left, Top, Right, Bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }
        /// <summary>
        /// Sequential layout keeps the native field order for WM_COPYDATA; cbData is the byte count
        /// at lpData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public nint dwData; // Pointer unmanaged variable type
            public int cbData;
            public nint lpData; // Pointer to the data
        }
        #endregion
        #region Enumeration
        /// <summary>
        /// Values match the Win32 MonitorFromWindow flags: 0 gives a null handle when no monitor
        /// matches, 1 the primary monitor and 2 the nearest one.
        /// </summary>
        private enum MonitorOptions : uint
        {
            MONITOR_DEFAULTTONULL = 0x00000000,
            MONITOR_DEFAULTTOPRIMARY = 0x00000001,
            MONITOR_DEFAULTTONEAREST = 0x00000002,
        }
        #endregion
        [Serializable]
        private struct ExitPacket
        {
            public string ExitMessage;
        }

        /// <summary>
        /// Track Min/Max window size to avoid Windows making the window too large.
        /// </summary>
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }
    }
}

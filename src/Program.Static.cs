using System;
using System.Drawing;
using System.IO;

namespace GURU2
{
    /// <summary>
    /// Process-wide services. The window references live in Program.Windows.cs; nothing in this
    /// file names a WPF type.
    /// </summary>
    public static partial class Program
    {
        public static int PID;

        /// <summary>
        /// Prints a line to the console window, or to standard output while there is none.
        /// </summary>
        public static void Print(Color color, string source, string message)
        {
            bool shown = false;
            ShowInConsoleWindow(color, source, message, ref shown);
            if (!shown) Console.WriteLine(source == "" ? message : "[ " + source + " ] " + message);
        }

        static partial void ShowInConsoleWindow(Color color, string source, string message, ref bool shown);

        /// <summary>
        /// Text of an embedded resource, e.g. "GURU2.Rendering.Shaders.DATShader.fx"; null if it
        /// is not embedded.
        /// </summary>
        public static string GetResourceFileText(string name)
        {
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Bytes of an embedded resource; null if it is not embedded.
        /// </summary>
        public static byte[] GetResourceFileBytes(string name)
        {
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                MemoryStream buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}

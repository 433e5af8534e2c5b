/*
 * Holds one console line: a display color, the name of the source that produced it, and the
 * message text, all set by the constructor.
 */
using GURU2;
using Microsoft.Win32;

namespace GURU2
{
    public class ConsoleEntry
    {
        public System.Drawing.Color Color;
        public string Source;
        public string Message;

        public ConsoleEntry(System.Drawing.Color ColorA, string SourceA, string MessageA)
        {
            Color = ColorA;
            Source = SourceA;
            Message = MessageA;
        }
    }
}

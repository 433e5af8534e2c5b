using System.Drawing;

namespace GURU2
{
    /// <summary>
    /// The window references, apart from Program.Static.cs because they name WPF types.
    /// </summary>
    public static partial class Program
    {
        public static MainWindow winMain;
        public static ConsoleWindow winConsole;

        static partial void ShowInConsoleWindow(Color color, string source, string message, ref bool shown)
        {
            if (winConsole == null) return;
            winConsole.Print(color, source, message);
            shown = true;
        }
    }
}

namespace GURU.Core
{
    /// <summary>
    /// Holds the host program for the core library's services.
    /// </summary>
    public static class Interface
    {
        public static GURUApplication Application { get; private set; }

        public static void Initialize(GURUApplication app)
        {
            Application = app;
        }
    }
}

namespace GURU.Core
{
    /// <summary>
    /// Hooks through which the core library reaches the host program.
    /// </summary>
    public interface GURUApplication
    {
        void Print(string source, string message);
    }
}

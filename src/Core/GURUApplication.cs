namespace GURU.Core
{
    /// <summary>
    /// Hooks through which the core library reaches the host program.
    /// </summary>
    public interface GURUApplication
    {
        void Print(string source, string message);
        void RPG_UpdateStatus(bool Status);
        void RPG_BurstSent(byte Frequency, float[] Burst);
        void RPG_SolarObservation(System.DateTime Time, byte Frequency, float Azimuth, float Value);
    }
}

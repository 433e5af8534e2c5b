using System.Runtime.InteropServices;

namespace GURU2.Data
{
    /// <summary>
    /// One row of an lmatools flash-sorted HDF5 'events/' table. PureHDF copies such rows by
    /// offset: the table's columns are packed in alphabetical order (alt, charge, chi2, flash_id,
    /// lat, lon, mask, power, stations, time), 38 bytes a row.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 38)]
    public struct LMA_Event
    {
        [FieldOffset(0)] public float alt;
        [FieldOffset(9)] public int flash_id;
        [FieldOffset(13)] public float lat;
        [FieldOffset(17)] public float lon;
        /// <summary>Seconds since the start of the day.</summary>
        [FieldOffset(30)] public double time;
    }

    /// <summary>
    /// One row of the 'flashes/' table: area, ctr_alt, ctr_lat, ctr_lon, duration, flash_id,
    /// init_alt, init_lat, init_lon, init_pts (256 chars), n_points, specific_energy, start,
    /// total_energy, volume, packed, 314 bytes a row.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 314)]
    public struct LMA_Flash
    {
        /// <summary>Seconds.</summary>
        [FieldOffset(16)] public float duration;
        [FieldOffset(20)] public int flash_id;
    }
}

/*
 * Holds a named place with its population and picks a label font size from population thresholds.
 */
using System.Windows;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;

namespace GURU2.GIS
{
    public class PlacemarkEntry
    {
        public int ID;
        public string Name;
        public float Latitude;
        public float Longitude;
        public int Population;

        public float FontSize;

        public PlacemarkEntry(string name, float lat, float lon, int pop)
        {
            Name = name;
            Latitude = lat;
            Longitude = lon;
            Population = pop;
        }

        /// <summary>
        /// The first threshold the population exceeds sets the scale to 1 + (count − index) × 0.15.
        /// Example: thresholds {1000000, 100000}, population 500000, base 12 → index 1 → 13.8. No
        /// match returns base_size.
        /// </summary>
        public float GetFontSize(int[] Thresholds, float base_size = 12)
        {
            for (int i = 0; i < Thresholds.Length; i++)
            {
                if (Population > Thresholds[i])
                {
                    return (base_size * (1 + (Thresholds.Length - i) * 0.15f));
                }
            }
            return base_size;
        }
    }
}

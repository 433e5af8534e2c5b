/*
 * Builds tables of temperature, pressure and density at 1 m steps from −611 m to 11000 m the first
 * time any getter is called. Each lookup truncates the altitude to a table index and clamps it to
 * the table ends.
 */
using System;

namespace GURU2.Utilities
{
    public static class StandardAtmosphere
    {
        private static double[] Temperatures = null;
        private static double[] Pressures = null;
        private static double[] Densities = null;
        private static double InitialAltitude = -611;
        private static double Tropopause = 11000d;
        
        private static void Generate()
        {
            double IntervalStart;
            double IntervalEnd;
            double LowerTemp;
            double UpperTemp;
            double LowerPressure;
            double StandardTemp;
            double SpecificGasConstant;
            double GravityAccel;
            double ConstGrad;
            double UpperPressure;

            // 11000 − (−611) + 1 = 11612 entries; index 0 is −611 m.
            double ArraySize = Tropopause - InitialAltitude + 1;

            Temperatures = new double[(int)ArraySize];
            Pressures = new double[(int)ArraySize];
            Densities = new double[(int)ArraySize];


            // Starts at 19 °C and drops 0.0065 °C per metre, so index 611 (0 m) holds about 15.03
            // °C.
            Temperatures[0] = 19;
            for (int i = 1; i < Temperatures.Length; i++) Temperatures[i] = Temperatures[i - 1] - 0.0065;

            // Surface pressure at −611 m, in pascals.
            Pressures[0] = 108900;
            for (int z = 0; z < Temperatures.Length - 1; z++)
            {
                // IntervalEnd − IntervalStart is always 1, so only the 1 m layer thickness affects
                // the exponent.
                IntervalStart = ((double)z) - InitialAltitude;
                IntervalEnd = IntervalStart + 1;
                LowerPressure = Pressures[z];
                StandardTemp = ((Temperatures[z] + Temperatures[z + 1]) / 2) + 273.15;
                SpecificGasConstant = 287.058;
                GravityAccel = 9.80665;
                ConstGrad = GravityAccel / (SpecificGasConstant * StandardTemp);
                // Equal to LowerPressure·exp(−g/(R·Tmean)), one hypsometric step using the layer's
                // mean temperature. At about 292 K this is roughly 1.17e-4 per metre, so pressure
                // drops about 12.7 Pa in the first metre.
                UpperPressure = 1 / (Math.Pow(Math.E, ConstGrad * (IntervalEnd - IntervalStart)) / LowerPressure);
                Pressures[z + 1] = UpperPressure;
            }

            for (int i = 0; i < Densities.Length; i++)
            {
                // Ideal-gas density p/(R·T) in kg/m³; index 0 gives 108900/(287.058·292.15) ≈
                // 1.30.
                Densities[i] = Pressures[i] / (287.058 * (Temperatures[i] + 273.15));
            }
        }
        public static double GetTemperature(double GeometricMetersASL)
        {
            // The null check on Temperatures triggers generation of all three tables.
            if (Temperatures == null) Generate();
            // Example: 100.7 m gives 711.7, which truncates to index 711 (100 m). Values below
            // −611 m use index 0, and values above 11000 m use the last entry.
            int Index = (int)(GeometricMetersASL - InitialAltitude);
            if (Index < 0) Index = 0;
            if (Index >= Temperatures.Length) Index = (int)(Temperatures.Length - 1);
            return Temperatures[Index];
        }

        public static double GetPressure(double GeometricMetersASL)
        {
            if (Temperatures == null) Generate();
            int Index = (int)(GeometricMetersASL - InitialAltitude);
            if (Index < 0) Index = 0;
            if (Index >= Temperatures.Length) Index = (int)(Temperatures.Length - 1);
            return Pressures[Index];
        }

        public static double GetDensity(double GeometricMetersASL)
        {
            if (Temperatures == null) Generate();

            int Index = (int)(GeometricMetersASL - InitialAltitude);
            if (Index < 0) Index = 0;
            if (Index >= Temperatures.Length) Index = (int)(Temperatures.Length - 1);
            return Densities[Index];

        }
    }
}

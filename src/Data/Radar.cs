/*
 * Holds one radar's location and transmit settings, with negative infinity marking values not yet
 * known. The constructor and SetFrequency keep Band in step with Frequency through GetBand.
 */
namespace GURU2.Data
{
    public class Radar
    {
        public string Name = "<none>";
        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public double AltitudeMSL = double.NegativeInfinity;
        public double AntennaHeightAGL = double.NegativeInfinity;
        public double AntennaHeading = double.NegativeInfinity;
        public double AntennaSpeed = double.NegativeInfinity;
        public double BeamWidth = 1.0;
        public double Frequency = double.NegativeInfinity;
        public double Wavelength = double.NegativeInfinity;
        public string WFO = "";
        public string Location = "";
        public string State = "";

        public string Band = null;

        public double[] PRF = null;
        public double[] PRT = null;
        private int PRFCount = -1;

        public double[] Nyquist = null;
        public double CombinedNyquist = double.NegativeInfinity;

        public double[] Range = null;

        public Radar(double _Freq) 
        {
            this.Frequency = _Freq;
            this.Band = GetBand(this.Frequency);
        }

        public void SetFrequency(double _Freq)
        {
            this.Frequency = _Freq;
            this.Band = GetBand(this.Frequency);
        }

        /// <summary>
        /// Maps a frequency to a band letter using half-open ranges in GHz. Values above 1000 are
        /// taken as hertz and divided by 1e9, so 2.8e9 becomes 2.8 and gives S, while 5.6 gives C;
        /// values at or below 1000 outside 1 to 110, negative infinity included, give U.
        /// </summary>
        public static string GetBand(double Frequency)
        {
            //Check if the frequency is in Hz
            if (Frequency > 1000)
            {
                Frequency /= 1e9;
            }

            if (Frequency >= 1 && Frequency < 2) { return "L"; } //L-Band
            else if (Frequency >= 2 && Frequency < 4) { return "S"; } //S-Band
            else if (Frequency >= 4 && Frequency < 8) { return "C"; } //C-Band
            else if (Frequency >= 8 && Frequency < 12) { return "X"; } //X-Band
            else if (Frequency >= 12 && Frequency < 18) { return "Ku"; } //Ku-Band
            else if (Frequency >= 18 && Frequency < 26.5) { return "K"; } //K-Band
            else if (Frequency >= 26.5 && Frequency < 40) { return "Ka"; } //Ka-Band
            else if (Frequency >= 40 && Frequency < 75) { return "V"; } //V-Band
            else if (Frequency >= 75 && Frequency < 110) { return "W"; } //W-Band
            else return "U";
        }
    }
}

/*
 * Pairs an angle with a dB offset, both set once by the constructor.
 */
namespace GURU2
{ 
    public class AngleEntry
    {
        public double Angle;
        public double DBOffset;

        public AngleEntry(double _A, double _DB)
        {
            Angle = _A;
            DBOffset = _DB;
        }
    }
}

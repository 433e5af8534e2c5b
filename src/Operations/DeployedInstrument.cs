/*
 * Abstract base for a deployed instrument's name, position and label offset; Deployment writes
 * each subclass's ToString result as one line.
 */
using GURU2.Operations;
using GURU2.Utilities;

namespace GURU2.Operations
{
	public abstract class DeployedInstrument
	{
		public int SequenceNumber = -1;
		public string Name = "";
		public double Latitude = double.NegativeInfinity;
		public double Longitude = double.NegativeInfinity;
		public double Altitude = double.NegativeInfinity;
		public int FixTime;
		public double LabelOffset;
		public abstract override string ToString();
	}
}

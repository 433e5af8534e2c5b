/*
 * Holds one solar reading as a time, frequency byte, azimuth and power; the only constructor sets
 * all four fields.
 */
using SlimDX;
using System;

namespace GURU2.Tools
{
	public class SolarObservation
	{
		public DateTime Time = DateTime.MinValue;
		public byte Frequency;
		public float Azimuth = float.NegativeInfinity;
		public float Power = float.NegativeInfinity;

		public SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Power)
		{
			this.Time = Time;
			this.Frequency = Frequency;
			this.Azimuth = Azimuth;
			this.Power = Power;
		}
	}
}

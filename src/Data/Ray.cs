/*
 * Holds one radar beam as a list of per-moment float arrays indexed by gate, with negative
 * infinity marking a gate that has no value, alongside timing, position and bound metadata. The
 * constructor takes the gate count from the first moment, flags each gate where any moment holds a
 * value, fills per-moment minima and maxima, and derives Elevation from the raw angle with
 * CorrectElevation. GetGateIndex and GetGateRange convert between range and gate index; GetValue
 * and SetValue read and write through them. SetValue does not refresh extrema or HasData, so call
 * UpdateExtrema after editing moments.
 */
using System;
using System.Collections.Generic;
using GURU2.Utilities;
using System.Linq;
using Gavaghan.Geodesy;

namespace GURU2.Data
{
	/// <summary>
	/// This class contains data for a single Ray from a radar, including metadata about when it was taken, 
	/// where it was taken, what its azimuth was, and other frequently-used metadata.
	/// </summary>
	public class Ray
	{
		public List<float[]> Moments = new List<float[]>();
		/// <summary>
		/// Minima and Maxima run parallel to Moments; a moment with no usable values gets positive
		/// infinity as its minimum and negative infinity as its maximum.
		/// </summary>
		public List<float> Minima = new List<float>();
		public List<float> Maxima = new List<float>();
		/// <summary>
		/// Clone copies NyquistVelocity and UnambiguousRange together using NyquistVelocity's
		/// count, so UnambiguousRange must be at least as long.
		/// </summary>
		public List<float> NyquistVelocity = new List<float>();
		public List<float> UnambiguousRange = new List<float>();
		public GlobalPosition RadarLocation;
		public DateTime Time;
		public bool[] HasData;

		/// <summary>
		/// Fields set to -1 or negative infinity mean the value has not been filled in.
		/// </summary>
		public int Index = -1;
		public double Azimuth = double.NegativeInfinity;
		public double Elevation = double.NegativeInfinity;
		public double RawElevation = double.NegativeInfinity;
		public double RotationAngle = double.NegativeInfinity; // in DORADE-speak, RotationAngle in +/- 180 degrees; in NEXRAD-speak, +360 degrees
		public double ActualTiltAngle = double.NegativeInfinity;
		public double RangeToFirstGate = double.NegativeInfinity;
		public double GateSize = double.NegativeInfinity;
		public double LeftBound = double.NegativeInfinity;
		public double RightBound = double.NegativeInfinity;
		public double TopBound = double.NegativeInfinity;
		public double BottomBound = double.NegativeInfinity;
		public int GateCount = -1;
		public int GatesWithData = -1; // Number of gates in this ray that actually have data.
		/// <summary>
		/// GetValue and GetGateIndex bound by MaxGates, not GateCount; while it stays -1, GetValue
		/// returns negative infinity and a bounded GetGateIndex returns -1.
		/// </summary>
		public int MaxGates = -1;
		public int SourceRay = -1;


		public Ray(double azimuth, double elevation, DateTime time, double firstGate, double gateSize, List<float[]> moments)
		{
			Time = time;
			Azimuth = azimuth;
			RawElevation = elevation;
			Elevation = Ray.CorrectElevation((float)RawElevation);
			RangeToFirstGate = firstGate;
			GateSize = gateSize;
			Moments = moments;
			// The first moment fixes the gate count, so moments must not be empty. The list is stored
			// by reference, not copied.
			GateCount = Moments[0].Length;
			GatesWithData = GateCount;
			HasData = new bool[GateCount];
			float[] noise = moments[0];
			for (int i = 0; i < GateCount; i++)
			{
				for (int j = 0; j < moments.Count; j++)
				{
					// NaN is not negative infinity, so a NaN gate counts as having data here.
					if (!float.IsNegativeInfinity(moments[j][i]))
					{
						HasData[i] = true;
						break;
					}
				}
			}
			UpdateExtrema();

			while (Azimuth > 360) Azimuth -= 360;
		}

		public void UpdateExtrema()
		{
			Minima.Clear();
			Maxima.Clear();
			for (int i = 0; i < Moments.Count; i++)
			{
				float Local_Maximum = float.NegativeInfinity;
				float Local_Minimum = float.PositiveInfinity;
				float[] Data = Moments[i];
				for (int j = 0; j < Data.Length; j++)
				{
					// NaN and negative infinity are skipped, but positive infinity would become
					// the maximum.
					if (!float.IsNaN(Data[j]) && !float.IsNegativeInfinity(Data[j]))
					{
						if (Data[j] > Local_Maximum) Local_Maximum = Data[j];
						if (Data[j] < Local_Minimum) Local_Minimum = Data[j];
					}
				}
				Minima.Add(Local_Minimum);
				Maxima.Add(Local_Maximum);
			}
		}

		public Ray Clone()
		{
			List<float[]> newData = new List<float[]>();
			foreach (var array in Moments) {
				var newArray = new float[array.Length]; // We could optimize this, but it's only in for when we need a clone. Not used in the core loop of anything.
				Array.ConstrainedCopy(array, 0, newArray, 0, array.Length);
				newData.Add(newArray);
			}
			// The constructor rebuilds HasData, the extrema and Elevation from RawElevation, and
			// resets GatesWithData to GateCount; the remaining fields are copied afterward.
			Ray Output = new Ray(this.Azimuth, this.RawElevation, new DateTime(this.Time.Ticks), this.RangeToFirstGate, this.GateSize, newData);
			for (int i = 0; i < NyquistVelocity.Count; i++)
			{
				Output.NyquistVelocity.Add(NyquistVelocity[i]);
				Output.UnambiguousRange.Add(UnambiguousRange[i]);
			}
			Output.RotationAngle = RotationAngle;
			Output.GateCount = GateCount;
			Output.MaxGates = MaxGates;
			Output.SourceRay = SourceRay;
			Output.RadarLocation = RadarLocation;
			Output.ActualTiltAngle = ActualTiltAngle;
			Output.Index = Index;
			Output.LeftBound = LeftBound;
			Output.RightBound = RightBound;
			Output.TopBound = TopBound;
			Output.BottomBound = BottomBound;
			return Output;
		}

		public int GetGateIndex(float BeamRange, bool Bound = true)
		{
			// Gates are centred on RangeToFirstGate plus n gate sizes, so half a gate is
			// subtracted. With first gate 2000 and size 250, range 2100 gives Beam 225 and index
			// 0, while 2130 gives 255 and index 1.
			double Beam = BeamRange - (RangeToFirstGate - GateSize / 2);
			int GateIndex = (int)(Beam / GateSize);
			// The cast truncates toward zero, so a Beam between -250 and 0 would give 0; the Beam
			// < 0 test rejects it. With Bound false, the raw index, possibly negative, is
			// returned.
			if ((Beam < 0 || GateIndex < 0 || GateIndex >= MaxGates) && Bound) return -1;
			return GateIndex;
		}

		public bool GateHasValues(int GateIndex)
		{
			int total = 0;
			// The index is not range-checked, so it must lie inside every moment array.
			for (int i = 0; i < Moments.Count; i++) if (!float.IsNegativeInfinity(Moments[i][GateIndex])) total++;
			return total > 0;
		}

		public float GetValue(int Moment, int GateIndex)
		{
			int MyIndex = GateIndex;
			if (MyIndex > -1 && MyIndex < MaxGates)
			{
				return Moments[Moment][MyIndex];
			}
			else
			{
				return float.NegativeInfinity;
			}
		}

		public float GetValue(int Moment, float BeamRange)
		{
			int MyIndex = GetGateIndex(BeamRange);
			return GetValue(Moment, MyIndex);
		}

		public void SetValue(int Moment, int GateIndex, float Value)
		{
			int MyIndex = GateIndex;
			// A moment outside the list or a negative index is ignored without error; there is no
			// upper gate check.
			if (Moments.Count > Moment && MyIndex > -1)
			{
				Moments[Moment][MyIndex] = Value;
			}
		}

		public double GetGateRange(int gate)
		{
			// Returns the gate centre: gate 4 with first gate 2000 and size 250 gives 3000.
			double range = RangeToFirstGate + GateSize * gate;
			return range;
		}

		public static float CorrectElevation(float Elevation, float BeamWidth = 1.0f)
		{
			double a = 0;
			double b = 0;
			double final = double.NegativeInfinity;
			// Angles below minus the beam width are returned unchanged, and a non-positive beam
			// width returns negative infinity.
			if (Elevation < BeamWidth * -1) return Elevation;
			if (BeamWidth <= 0)
			{
				return float.NegativeInfinity;
			}
			b = AngleMath.Radians(Elevation);
			// a is 2·√ln2 divided by the beam width in radians.
			a = (float)Math.Abs(2 * Math.Sqrt(Math.Log(2)) / AngleMath.Radians(BeamWidth));

			if (b <= 0 || b >= Math.PI)
			{
				//Adjust the input for the error function being called
				if (b >= Math.PI)
					b -= 2 * (float)Math.PI;
				final = AngleMath.Degrees(b + (1 / (Math.Sqrt(Math.PI) * a * Math.Exp(a * a * b * b) * Statistics.Erfc(Math.Abs(a * b)))));
			}
			else
			{
				final = AngleMath.Degrees(b + (1 / (Math.Sqrt(Math.PI) * a * Math.Exp(a * a * b * b) * (2 - Statistics.Erfc(Math.Abs(a * b))))));
			}
			// If the term cannot be computed, the uncorrected elevation is returned.
			if (double.IsNaN(final)) return Elevation;
			return (float)final;
		}

		public void CorrectTypeY(double Pitch, double Roll, double Heading)
		{
			// May the lord have mercy on whoever tries to figure this one out.

			double RadialAngle = AngleMath.Radians(90.0 - RotationAngle);
			double RawTilt = AngleMath.Radians(ActualTiltAngle);
			double Pitch_d = AngleMath.Radians(Pitch);
			double Roll_d = AngleMath.Radians(Roll);

			double hd1 = Math.Sin(RadialAngle);
			double hd2 = Math.Cos(RadialAngle);
			double t1 = Math.Sin(RawTilt);
			double t2 = Math.Cos(RawTilt);
			double rr1 = Math.Cos(Roll_d);
			double rr2 = Math.Sin(Roll_d);
			double ptch1 = Math.Cos(Pitch_d);
			double ptch2 = Math.Sin(Pitch_d);

			double p11 = rr1;
			double p12 = 0;
			double p13 = rr2;
			double p21 = ptch2 * rr2;
			double p22 = ptch1;
			double p23 = -1 * ptch2 * rr1;
			double p31 = -1 * ptch1 * rr2;
			double p32 = ptch2;
			double p33 = ptch1 * rr1;

			// c1 to c3 are the beam direction (hd1·t2, t1, hd2·t2) multiplied by the pitch and
			// roll matrix p.
			double c1 = p11 * hd1 * t2 + p12 * t1 + p13 * hd2 * t2;
			double c2 = p21 * hd1 * t2 + p22 * t1 + p23 * hd2 * t2;
			double c3 = p31 * hd1 * t2 + p32 * t1 + p33 * hd2 * t2;

			// When c2 is zero, Atan2 returns ±90° before Heading
			// is added.
			double NewAzimuth = AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2(c1, c2)) + Heading);
			// Azimuth is bounded after adding Heading; Asin of c3 gives the elevation, which
			// replaces both Elevation and RawElevation.
			double NewElevation = AngleMath.Degrees(Math.Asin(c3));

			Azimuth = NewAzimuth;
			Elevation = NewElevation;
			RawElevation = NewElevation;
		}

		public long GetMemoryUsageBytes()
		{
			long size = 0;
			foreach (var array in Moments)
			{
				// Only the moment arrays are counted; the lists, flags and other fields are left
				// out.
				size += array.Length * 4; // 4 bytes per float
			}
			return size;
		}
	}
}

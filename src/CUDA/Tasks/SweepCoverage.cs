using System;
using System.Linq;
using GURU2.GIS;

namespace GURU2.CUDA.Tasks {

	/// <summary>
	/// The azimuthal coverage of one radar sweep, per azimuth bin.
	/// </summary>
	public sealed class SweepCoverage {

		/// <summary>
		/// 0.1 degrees per bin.
		/// </summary>
		public const int BinsPerDegree = 10;
		public const int Bins = 360 * BinsPerDegree;

		public double Latitude, Longitude;
		public double AntennaMSL;
		/// <summary>Degrees.</summary>
		public double BeamWidth;
		public double EarthRadius;

		/// <summary>Bins reached by a ray.</summary>
		public bool[] Covered = new bool[Bins];
		/// <summary>Degrees, per bin.</summary>
		public float[] Elevation = new float[Bins];
		/// <summary>Range of the nearest and of the farthest gate, per bin.</summary>
		public float[] MinRange = new float[Bins], MaxRange = new float[Bins];

		/// <param name="MaxRayGap">Degrees. Wider gaps between rays are filled only to half the median ray spacing from each side.</param>
		public static SweepCoverage FromRays(double Latitude, double Longitude, double AntennaMSL,   double BeamWidth, double[] Azimuth, double[] Elevation, double[] NearRange, double[] FarRange, double MaxRayGap) {
			SweepCoverage S = new SweepCoverage { Latitude = Latitude, Longitude = Longitude, AntennaMSL = AntennaMSL,
			   BeamWidth = BeamWidth > 0 && !double.IsInfinity(BeamWidth) ? BeamWidth : 1, EarthRadius = Haversine.GetRadiusAtLatitude(Latitude) };
			int N = Azimuth.Length;
			// Fewer than two rays leave every bin uncovered.
			if (N < 2) return S;
			// Rays in azimuth order from north.
			int[] Order = Enumerable.Range(0, N).OrderBy(i => Bound(Azimuth[i])).ToArray();
			double[] A = Order.Select(i => Bound(Azimuth[i])).ToArray();
			// Angular gap from each ray to the next, wrapping round at north.
			double[] Widen = new double[N];
			for (int k = 0; k < N; k++) {
				double Sweep = A[(k + 1) % N] - A[k];
				// The last ray's gap wraps past north to the first ray.
				if (k == N - 1) Sweep += 360;
				Widen[k] = Sweep;
			}
			// Zero gaps from duplicate azimuths are left out of the median.
			double[] Gaps = Widen.Where(g => g > 1e-6).OrderBy(g => g).ToArray();
			double MedianRay = Gaps.Length > 0 ? Gaps[Gaps.Length / 2] : 1;
			// Example: a median spacing of 1 and MaxRayGap 2 give an Edge of 0.5, so rays at 10
			// and 14 fill only 10–10.5 and 13.5–14.
			double Edge = Math.Min(.5 * MedianRay, .5 * MaxRayGap);
			for (int k = 0; k < N; k++) {
				int a = Order[k], b = Order[(k + 1) % N];
				double Theta = A[k], Half = Widen[k];
				// The negated test also treats a NaN gap limit as a wide gap.
				if (!(Half <= MaxRayGap)) {
					S.Fill(Theta, Theta + Edge, Elevation[a], NearRange[a], FarRange[a]);
					S.Fill(Theta + Half - Edge, Theta + Half, Elevation[b], NearRange[b], FarRange[b]);
				} else {
					S.Fill(Theta, Theta + .5 * Half, Elevation[a], NearRange[a], FarRange[a]);
					S.Fill(Theta + .5 * Half, Theta + Half, Elevation[b], NearRange[b], FarRange[b]);
				}
			}
			return S;
		}

		public static int Bin(double Azimuth) {
			// Bound can return 360 for tiny negatives, so bin 3600 wraps to 0.
			int a = (int)Math.Floor(Bound(Azimuth) * BinsPerDegree); return a < Bins ? a : a - Bins;
		}

		void Fill(double From, double To, double El, double Near, double Far) {
			// Covers the bins whose centres lie in [From, To), so adjacent fills neither overlap
			// nor leave holes. Example: 10 to 10.5 gives bins 100–104.
			int First = (int)Math.Ceiling(From * BinsPerDegree - .5), Last = (int)Math.Ceiling(To * BinsPerDegree - .5) - 1;
			for (int ec = First; ec <= Last; ec++) {
				// Wraps indices past 360 degrees or below 0.
				int E = ((ec % Bins) + Bins) % Bins;
				Covered[E] = true; Elevation[E] = (float)El; MinRange[E] = (float)Near; MaxRange[E] = (float)Far;
			}
		}

		/// <summary>
		/// % keeps the sign of the dividend, so negatives are shifted into [0, 360).
		/// </summary>
		static double Bound(double a) { a %= 360; return a < 0 ? a + 360 : a; }
	}
}

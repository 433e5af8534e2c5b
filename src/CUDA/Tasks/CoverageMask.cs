/*
 * Builds the Barnes skip mask, with 1 for a node that no sweep's rays reach and 0 for a node that
 * is kept. Grid rows run in parallel. For each column, the code finds each sweep's ground angle
 * and azimuth bin and skips the whole column when no sweep covers its bin. Otherwise, a layer is
 * kept when a covered sweep has it within its gates and, unless IgnoreZ is set, it lies between
 * beam edges. Nodes are indexed as x + y*Nx + z*Nx*Ny.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GURU2.GIS;

namespace GURU2.CUDA.Tasks {

	/// <summary>
	/// Marks the grid nodes that no ray of any sweep can have reached (1 in the skip
	/// array), from each node's bearing and distance to the radars and the height of
	/// its layer.
	/// </summary>
	public static class CoverageMask {

		/// <summary>
		/// Cancelling Token makes Parallel.For throw OperationCanceledException, and RowDone is
		/// called once per finished row from worker threads.
		/// </summary>
		public static int[] Build(double[] CellLatitude, double[] CellLongitude, int Nx, int Ny, int Nz,	double LowestLayer, double LayerSpacing, bool IgnoreZ, IList<GURU2.CUDA.Tasks.SweepCoverage> Sweeps, CoverageMaskOptions Options, Action<int> RowDone, CancellationToken Token) {
			int Columns = Nx * Ny;
			int[] Skip = new int[Columns * Nz];
			// Null options, a disabled mask or an empty sweep list give an all-zero mask, so no
			// node is skipped.
			if (Options == null || !Options.Enabled || Sweeps.Count == 0) return Skip;
			int S = Sweeps.Count;
			ParallelOptions POptions = new ParallelOptions() { CancellationToken = Token,
			   MaxDegreeOfParallelism = Math.Max(1, App.Parallelize_Analysis > 0 ? Environment.ProcessorCount - 1 : 1) };
			Parallel.For(0, Ny, POptions, () => new double[4 * S],
			// Per sweep: sin and cos of the angle, ray bin, covered.
			(y, LoopState, Scratch) => {
				for (int x = 0; x < Nx; x++) {
					int ij = x + y * Nx;
					// Latitude and longitude in radians.
					double PhiR = CellLatitude[ij] * .017453292519943295, LamR = CellLongitude[ij] * .017453292519943295;
					bool AnySweepReaches = false;
					for (int s = 0; s < S; s++) {
						GURU2.CUDA.Tasks.SweepCoverage C = Sweeps[s];
						double PhiRo = C.Latitude * .017453292519943295, LamRo = C.Longitude * .017453292519943295;
						double dPhi = PhiR - PhiRo, dLam = LamR - LamRo;
						double a = Math.Sin(dPhi / 2) * Math.Sin(dPhi / 2) + Math.Cos(PhiRo) * Math.Cos(PhiR) * Math.Sin(dLam / 2) * Math.Sin(dLam / 2);
						// Haversine central angle in radians; Min(1, …) stops rounding from
						// pushing Asin outside its domain.
						double Theta = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
						double Azimuth = (Math.Atan2(Math.Sin(dLam) * Math.Cos(PhiR), Math.Cos(PhiRo) * Math.Sin(PhiR) - Math.Sin(PhiRo) * Math.Cos(PhiR) * Math.Cos(dLam))) / .017453292519943295;
						// Angle at the centre of the 4/3 effective earth.
						double Alpha = Theta / (4.0 / 3.0);
						int Ray = SweepCoverage.Bin(Azimuth);
						// Each thread reuses its own scratch; for S = 2, sweep 1's sine, cosine,
						// bin and covered flag sit in slots 4 to 7.
						Scratch[4 * s] = Math.Sin(Alpha);
						Scratch[4 * s + 1] = Math.Cos(Alpha);
						Scratch[4 * s + 2] = Ray;
						Scratch[4 * s + 3] = C.Covered[Ray] ? 1 : 0;
						if (C.Covered[Ray]) AnySweepReaches = true;
					}
					// Each layer of the column.
					for (int z = 0; z < Nz; z++) {
						int i = ij + z * Columns;
						if (!AnySweepReaches) { Skip[i] = 1; continue; }
						double Altitude = LowestLayer + z * LayerSpacing;
						bool SweepReaches = false, AboveLowestBeam = false, BelowHighestBeam = false;
						for (int s = 0; s < S; s++) {
							int base_ = 4 * s;
							if (Scratch[base_ + 3] == 0) continue;
							GURU2.CUDA.Tasks.SweepCoverage C = Sweeps[s];
							double Sin = Scratch[base_], Cos = Scratch[base_ + 1];
							int Ray = (int)Scratch[base_ + 2];
							double ElevationDeg = C.Elevation[Ray];
							double KeBar = (4.0 / 3.0) * C.EarthRadius;
							double Slant, X;
							if (IgnoreZ) {
								Slant = ElevationDeg;
								double Denominator = Math.Cos(ElevationDeg * .017453292519943295) * Cos - Math.Sin(ElevationDeg * .017453292519943295) * Sin;
								// X is the slant range, by the law of sines on the 4/3 earth, at
								// which a beam at this elevation reaches angle Alpha; a near-zero
								// denominator means the beam never gets there, so X becomes
								// infinite and fails the gate test.
								X = Denominator > 1e-9 ? KeBar * Sin / Denominator : double.PositiveInfinity;
							} else {// from the layer height
								// With the antenna at (0, KeBar) from the effective earth centre
								// and the node at RadiusMSL along Alpha, the difference gives the
								// line of sight, its elevation Slant and its length X.
								double RadiusMSL = KeBar + (Altitude - C.AntennaMSL);
								double RadiusY = RadiusMSL * Cos - KeBar;
								double RadiusX = RadiusMSL * Sin;
								Slant = Math.Atan2(RadiusY, RadiusX) / .017453292519943295;
								X = Math.Sqrt(RadiusY * RadiusY + RadiusX * RadiusX);
							}
							if (X < C.MinRange[Ray] - Options.BeyondLastGate || X > C.MaxRange[Ray] + Options.BeyondLastGate) continue; // outside the ray's gates
							SweepReaches = true;
							if (IgnoreZ) break;
							// Margins are lengths turned into degrees at range R, and R of at
							// least 1 avoids dividing by zero next to the antenna.
							double R = Math.Max(X, 1);
							double Lower = ElevationDeg - .5 * C.BeamWidth - Options.BelowLowestBeam / R / .017453292519943295;
							double Upper = ElevationDeg + .5 * C.BeamWidth + Options.AboveHighestBeam / R / .017453292519943295;
							// The two flags may be set by different sweeps, so a node lying
							// between two beams is still kept.
							if (Slant >= Lower) AboveLowestBeam = true;
							if (Slant <= Upper) BelowHighestBeam = true;
						}
						if (!SweepReaches || (!IgnoreZ && (!AboveLowestBeam || !BelowHighestBeam))) Skip[i] = 1;
					}
				}
				if (RowDone != null) RowDone(1);
				return Scratch; }, Scratch => { });
			return Skip;
		}
	}
}

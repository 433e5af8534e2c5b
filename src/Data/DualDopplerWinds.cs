using System;
using System.Collections.Generic;
using GURU2.Analysis.DualDoppler;

namespace GURU2.Data
{
	/// <summary>
	/// Gridded dual-Doppler wind retrieval. Two radial-velocity volumes on one cartesian grid (x = east, y = north, z increasing with height) are
	/// resolved into u and v as functions of w, continuity is integrated upwards from the lowest level to get w, and divergence, the vorticity
	/// components, the vorticity along the storm-relative wind and its ratio to total vorticity are derived.
	///
	/// Where the two beams are nearly parallel the solution is singular, so points are rejected when the crossing angle is below
	/// <see cref="DualDopplerParameters.MinBeamCrossingDeg"/> or the elevation exceeds <see cref="DualDopplerParameters.MaxElevationDeg"/>.
	/// </summary>
	public static class DualDopplerWinds
	{
		/// <summary>
		/// NaN marks missing values during the computation; Put turns it into negative infinity.
		/// </summary>
		const double BAD = double.NaN;

		/// <summary>Iteration at a level stops when the largest change of w there falls below this many m/s.</summary>
		public static double Tolerance = .01;

		/// <summary>The most iterations per level.</summary>
		public static int MaxIterations = 50;

		/// <summary>
		/// Column-major (x fastest) grids already resampled onto one cartesian grid: the two interpolated Doppler volumes (radial velocity, azimuth,
		/// elevation) and the vertical coordinate and density the continuity integration needs. Level arrays are indexed bottom-first.
		/// </summary>
		public sealed class Input
		{
			public int Nx, Ny, Nz;
			public double Dx, Dy, Dz;
			public double[] LevelMSL;
			public double[] Rho;
			public double RhoGround;
			public float[][,] Vr1, Az1, El1, Vr2, Az2, El2;
			public double GroundMSL = double.NaN;
		}

		/// <summary>Every output is a grid in <c>float</c>; missing cells hold negative infinity.</summary>
		public sealed class Output
		{
			public float[][,] U, V, W, HSpd;
			public float[][,] Div, XVort, YVort, ZVort, HVort, TVort, SwVort, SwRatio;
			public List<string> Log = new List<string>();
		}

		public static Output Run(Input d, DualDopplerParameters p)
		{
			// Level arrays are flat, indexed i + j * Nx.
			int Nx = d.Nx, Ny = d.Ny, Nz = d.Nz, n = Nx * Ny;
			var r = new Output();

			// Levels below the ground are left empty; the integration starts at the lowest level above it.
			int first = 0;
			double zMin = 0;
			if (!double.IsNaN(d.GroundMSL))
			{
				while (first < Nz && d.LevelMSL[first] < d.GroundMSL - .5) first++;
				// Levels up to half a metre below the ground still count as above it. Example:
				// ground at 312 m with levels at 0, 500 and 1000 m MSL gives first = 1 and zMin =
				// 188 m.
				if (first < Nz) zMin = Math.Max(0, d.LevelMSL[first] - d.GroundMSL);
				if (first > 0) r.Log.Add(first + " level(s) below the ground (" + d.GroundMSL.ToString("F0") + " m MSL) left empty.");
			}

			var u = Jag(Nz, n);
			var v = Jag(Nz, n);
			var un = Jag(Nz, n);
			var vn = Jag(Nz, n);

			// Each pair of radial velocities is resolved into winds linear in w: u = u + un * w and v = v + vn * w.
			int skipped = 0;
			for (int k = 0; k < Nz; k++)
			{
				for (int j = 0; j < Ny; j++)
				{
					for (int i = 0; i < Nx; i++)
					{
						int idx = i + j * Nx;
						// Every cell starts missing, so levels below first and rejected points
						// stay missing through every later step.
						u[k][idx] = v[k][idx] = un[k][idx] = vn[k][idx] = BAD;
						if (k < first) continue;

						double v1 = d.Vr1[k][i, j], t1 = d.Az1[k][i, j], e1 = d.El1[k][i, j];
						double v2 = d.Vr2[k][i, j], t2 = d.Az2[k][i, j], e2 = d.El2[k][i, j];
						if (!Finite(v1) || !Finite(t1) || !Finite(e1) || !Finite(v2) || !Finite(t2) || !Finite(e2)) continue;
						// A radial speed beyond 200 m/s drops the point without counting it in
						// skipped.
						if (Math.Abs(v1) > 200 || Math.Abs(v2) > 200) continue;

						double cross = Math.Abs(t1 - t2);
						// Azimuth differences are not wrapped, so cross lies in 0..360, and a
						// difference near 360 is as parallel as one near 0. With a 30 degree
						// minimum, azimuths 350 and 5 give cross 345 and crossFromParallel 165 >
						// 150, so the point is rejected.
						double crossFromParallel = Math.Abs(cross - 180);
						if (cross < p.MinBeamCrossingDeg || crossFromParallel < p.MinBeamCrossingDeg || crossFromParallel > 180 - p.MinBeamCrossingDeg
							|| Math.Abs(e1) > p.MaxElevationDeg || Math.Abs(e2) > p.MaxElevationDeg)
						{
							skipped++;
							continue;
						}

						double a1 = Math.Sin(t1 * Math.PI / 180), b1c = Math.Cos(t1 * Math.PI / 180), a2 = Math.Sin(t2 * Math.PI / 180), b2 = Math.Cos(t2 * Math.PI / 180);
						double ce1 = Math.Sin(e1 * Math.PI / 180), ca1 = Math.Cos(e1 * Math.PI / 180), ce2 = Math.Sin(e2 * Math.PI / 180), ca2 = Math.Cos(e2 * Math.PI / 180);
						// The pair solves vr = u sin(az) cos(el) + v cos(az) cos(el) + w sin(el)
						// for u and v. s equals cos(e1) cos(e2) sin(t1 - t2), so it shrinks to
						// zero as the beams become parallel.
						double s = ca1 * ca2 * (a1 * b2 - b1c * a2);
						if (s == 0) continue;
						u[k][idx] = (v1 * b2 * ca2 - v2 * b1c * ca1) / s;
						un[k][idx] = (b1c * ca1 * ce2 - b2 * ca2 * ce1) / s;
						v[k][idx] = (v2 * a1 * ca1 - v1 * a2 * ca2) / s;
						vn[k][idx] = (a2 * ca2 * ce1 - a1 * ca1 * ce2) / s;
					}
				}
			}
			if (skipped > 0) r.Log.Add(skipped + " grid points rejected for beam geometry (crossing < " + p.MinBeamCrossingDeg + " deg or elevation > " +
				p.MaxElevationDeg + " deg).");

			// Continuity is integrated upwards level by level. At each level the winds and w are iterated until the largest change of w falls below
			// Tolerance; each level starts from the w of the level below.
			var w = Jag(Nz, n);
			var upU = Jag(Nz, n);
			var upV = Jag(Nz, n);
			var dudx = Jag(Nz, n);
			var dvdy = Jag(Nz, n);
			for (int k = first; k < Nz; k++)
			{
				// Jag arrays are zero-filled, so the first level starts from w = 0 and every
				// higher level starts from the w reached below.
				if (k > first) Array.Copy(w[k - 1], w[k], n);

				double delta = double.PositiveInfinity;
				int iter = 0;
				while (delta > Tolerance && iter < MaxIterations)
				{
					iter++;

					// The edges are refreshed from the interior before every iteration.
					if (p.ExtrapolateEdgeW) CopyEdges(w[k], Nx, Ny);

					Winds(u[k], un[k], v[k], vn[k], w[k], upU[k], upV[k]);
					Centred(upU[k], Nx, Ny, d.Dx, true, dudx[k]);
					Centred(upV[k], Nx, Ny, d.Dy, false, dvdy[k]);
					delta = UpdateW(w, dudx, dvdy, d, k, first, zMin, Nx, Ny);
					// A change above 1000 m/s ends the iteration; the level keeps its current w
					// and is reported below.
					if (delta > 1000) break;
				}
				// This is reached both after MaxIterations and after the 1000 m/s break.
				if (delta > Tolerance) r.Log.Add($"w did not converge at {d.LevelMSL[k]:F0} m MSL (largest change {delta:G3} m/s after {iter} iterations).");
			}

			// Final winds; the outer rows and columns, points without a solution and levels below the first are left missing.
			for (int k = 0; k < Nz; k++)
			{
				if (p.ExtrapolateEdgeW && k >= first) CopyEdges(w[k], Nx, Ny);
				Winds(u[k], un[k], v[k], vn[k], w[k], upU[k], upV[k]);
				for (int j = 0; j < Ny; j++)
					for (int i = 0; i < Nx; i++)
					{
						int idx = i + j * Nx;
						if (i == 0 || j == 0 || i == Nx - 1 || j == Ny - 1 || double.IsNaN(u[k][idx]) || k < first)
							upU[k][idx] = upV[k][idx] = w[k][idx] = BAD;
					}
			}

			var div = Jag(Nz, n);
			var dvdx = Jag(Nz, n);
			var dudy = Jag(Nz, n);
			var dwdx = Jag(Nz, n);
			var dwdy = Jag(Nz, n);
			for (int k = 0; k < Nz; k++)
			{
				// Derivatives are recomputed from the masked final winds. Centred gives missing at
				// the edges and beside any missing neighbour, so divergence has no one-sided
				// fall-back.
				Centred(upU[k], Nx, Ny, d.Dx, true, dudx[k]);
				Centred(upV[k], Nx, Ny, d.Dy, false, dvdy[k]);
				for (int q = 0; q < n; q++) div[k][q] = dudx[k][q] + dvdy[k][q];
				// These terms fall back to one-sided differences, so vorticity reaches one cell
				// further than divergence.
				Horizontal(upV[k], Nx, Ny, d.Dx, true, dvdx[k]);
				Horizontal(upU[k], Nx, Ny, d.Dy, false, dudy[k]);
				Horizontal(w[k], Nx, Ny, d.Dx, true, dwdx[k]);
				Horizontal(w[k], Nx, Ny, d.Dy, false, dwdy[k]);
			}
			// Vertical differences assume the same spacing Dz between all levels.
			var dudzV = Vertical(upU, n, Nz, d.Dz);
			var dvdzV = Vertical(upV, n, Nz, d.Dz);

			r.U = Grid(Nz, Nx, Ny);
			r.V = Grid(Nz, Nx, Ny);
			r.W = Grid(Nz, Nx, Ny);
			r.HSpd = Grid(Nz, Nx, Ny);
			r.Div = Grid(Nz, Nx, Ny);
			r.XVort = Grid(Nz, Nx, Ny);
			r.YVort = Grid(Nz, Nx, Ny);
			r.ZVort = Grid(Nz, Nx, Ny);
			r.HVort = Grid(Nz, Nx, Ny);
			r.TVort = Grid(Nz, Nx, Ny);
			r.SwVort = Grid(Nz, Nx, Ny);
			r.SwRatio = Grid(Nz, Nx, Ny);
			for (int k = 0; k < Nz; k++)
			{
				for (int j = 0; j < Ny; j++)
				{
					for (int i = 0; i < Nx; i++)
					{
						int idx = i + j * Nx;
						double uk = upU[k][idx];
						double vk = upV[k][idx];
						double wk = w[k][idx];
						double xVort = dwdy[k][idx] - dvdzV[k][idx];
						double yVort = dudzV[k][idx] - dwdx[k][idx];
						double zVort = dvdx[k][idx] - dudy[k][idx];
						Put(r.U, k, i, j, uk);
						Put(r.V, k, i, j, vk);
						Put(r.W, k, i, j, wk);
						Put(r.HSpd, k, i, j, Math.Sqrt(uk * uk + vk * vk));
						Put(r.Div, k, i, j, div[k][idx]);
						Put(r.XVort, k, i, j, xVort);
						Put(r.YVort, k, i, j, yVort);
						Put(r.ZVort, k, i, j, zVort);
						Put(r.HVort, k, i, j, Math.Sqrt(xVort * xVort + yVort * yVort));
						double tVort = Math.Sqrt(xVort * xVort + yVort * yVort + zVort * zVort);
						Put(r.TVort, k, i, j, tVort);

						// The vorticity vector projected onto the unit vector of the storm-relative wind (u - StormU, v - StormV, w), and the ratio of
						// that to total vorticity.
						double su = uk - p.StormU, sv = vk - p.StormV;
						double sw = Math.Sqrt(su * su + sv * sv + wk * wk);
						// A zero storm-relative speed gives no projection. A missing one fails the
						// comparison and also gives missing.
						double sh = sw > 0 ? (xVort * su + yVort * sv + zVort * wk) / sw : BAD;
						Put(r.SwVort, k, i, j, sh);
						// The ratio is the cosine of the angle between vorticity and the
						// storm-relative wind, so it lies in -1..1.
						Put(r.SwRatio, k, i, j, tVort > 0 ? sh / tVort : BAD);
					}
				}
			}
			return r;
		}

		// u = A + B * w and v = C + D * w; missing where A is missing.
		static void Winds(double[] A, double[] B, double[] C, double[] D, double[] w, double[] u, double[] v)
		{
			for (int q = 0; q < A.Length; q++)
				if (double.IsNaN(A[q])) u[q] = v[q] = BAD;
				else { u[q] = A[q] + B[q] * w[q]; v[q] = C[q] + D[q] * w[q]; }
		}

		// Updates w at level k from the divergence and returns the largest change.
		static double UpdateW(double[][] w, double[][] dudx, double[][] dvdy, Input d, int k, int first, double zMin, int nx, int ny)
		{
			double delta = 0;
			// Only interior cells are updated; the outer rows and columns keep whatever w they
			// hold.
			for (int j = 1; j < ny - 1; j++)
				for (int i = 1; i < nx - 1; i++)
				{
					int idx = i + j * nx;
					double old = w[k][idx], dx = dudx[k][idx], dy = dvdy[k][idx];
					bool horiz = !double.IsNaN(dx) && !double.IsNaN(dy);
					// This takes w = 0 at the ground. With zMin = 200 m, a divergence of -0.001
					// per s and equal densities, w is 0.2 m/s.
					if (k == first)
					{
						// At the lowest computed level w is integrated linearly from the ground, zMin below it; with zMin = 0 it is zero.
						if (zMin > 0 & horiz) w[k][idx] = -.5 * zMin * (dx + dy) * (d.RhoGround + d.Rho[k]) / d.Rho[k];
						else if (zMin == 0) w[k][idx] = 0;
					}
					else
					{
						// This is the trapezoid rule for d(rho w)/dz = -rho (du/dx + dv/dy)
						// between levels k-1 and k. With equal densities, Dz = 500 m and a
						// divergence of -0.001 per s at both levels, w rises 0.5 m/s over the
						// level below. Where this level's divergence is missing, w keeps its
						// previous value.
						double lowerU = dudx[k - 1][idx], lowerV = dvdy[k - 1][idx], lower = w[k - 1][idx];
						bool lowerHoriz = !double.IsNaN(lowerU) && !double.IsNaN(lowerV);
						if (horiz & lowerHoriz)
							w[k][idx] = lower * d.Rho[k - 1] / d.Rho[k] - .25 * d.Dz * (dx + lowerU + dy + lowerV) * (d.Rho[k] + d.Rho[k - 1]) / d.Rho[k];
						else if (horiz)
							w[k][idx] = lower * d.Rho[k - 1] / d.Rho[k] - d.Dz * (dx + dy);
					}
					// Cells left missing do not count towards convergence.
					if (!double.IsNaN(w[k][idx])) delta = Math.Max(delta, Math.Abs(w[k][idx] - old));
				}
			return delta;
		}

		// Copies the nearest interior values of w into the outer rows and columns.
		static void CopyEdges(double[] w, int nx, int ny)
		{
			// Grids under three cells wide have no interior and are left unchanged.
			if (nx < 3 || ny < 3) return;
			for (int i = 1; i < nx - 1; i++)
			{
				w[i] = w[i + nx];
				w[i + (ny - 1) * nx] = w[i + (ny - 2) * nx];
			}
			for (int j = 0; j < ny; j++)
			{
				// Clamping j puts the diagonal interior cell into each corner: (0,0) takes (1,1).
				int jj = Math.Min(Math.Max(j, 1), ny - 2);
				w[j * nx] = w[1 + jj * nx];
				w[nx - 1 + j * nx] = w[nx - 2 + jj * nx];
			}
		}

		// f(n+1) - f(n-1) over 2h, with end-points left missing.
		static void Centred(double[] f, int nx, int ny, double h, bool AlongX, double[] o)
		{
			for (int j = 0; j < ny; j++)
				for (int i = 0; i < nx; i++)
				{
					int idx = i + j * nx;
					int n = AlongX ? i : j;
					int len = AlongX ? nx : ny;
					int stride = AlongX ? 1 : nx;
					// A missing neighbour makes the result missing.
					o[idx] = n == 0 || n == len - 1 ? BAD : (f[idx + stride] - f[idx - stride]) / (2 * h);
				}
		}

		// x or y derivative: centred where both neighbours exist, one-sided where only one does.
		static void Horizontal(double[] f, int nx, int ny, double h, bool AlongX, double[] o)
		{
			for (int j = 0; j < ny; j++)
				for (int i = 0; i < nx; i++)
				{
					int idx = i + j * nx;
					int n = AlongX ? i : j;
					int len = AlongX ? nx : ny;
					int stride = AlongX ? 1 : nx;
					double lower = n > 0 ? f[idx - stride] : BAD, c = f[idx], upper = n < len - 1 ? f[idx + stride] : BAD;
					o[idx] = Derivative(lower, c, upper, h);
				}
		}

		// Vertical derivatives with the same fall-back, along k.
		static double[][] Vertical(double[][] f, int n, int nz, double h)
		{
			var o = Jag(nz, n);
			for (int k = 0; k < nz; k++)
				for (int i = 0; i < n; i++)
				{
					double lower = k > 0 ? f[k - 1][i] : BAD, c = f[k][i], upper = k < nz - 1 ? f[k + 1][i] : BAD;
					o[k][i] = Derivative(lower, c, upper, h);
				}
			return o;
		}

		/// <summary>
		/// The central form ignores c. The one-sided forms use c, so a missing centre gives missing
		/// there.
		/// </summary>
		static double Derivative(double lo, double c, double up, double h)
		{
			bool a = !double.IsNaN(lo), b = !double.IsNaN(up);
			if (a & b) return (up - lo) / (2 * h);
			if (b) return (up - c) / h;
			return a ? (c - lo) / h : double.NaN;
		}

		static bool Finite(double x)
		{
			return !double.IsNaN(x) && !double.IsInfinity(x);
		}

		static double[][] Jag(int a, int b)
		{
			var o = new double[a][];
			for (int i = 0; i < a; i++) o[i] = new double[b];
			return o;
		}

		static float[][,] Grid(int nz, int nx, int ny)
		{
			var o = new float[nz][,];
			for (int k = 0; k < nz; k++) o[k] = new float[nx, ny];
			return o;
		}

		static void Put(float[][,] a, int k, int i, int j, double v)
		{
			a[k][i, j] = double.IsNaN(v) || double.IsInfinity(v) ? float.NegativeInfinity : (float) v;
		}
	}
}

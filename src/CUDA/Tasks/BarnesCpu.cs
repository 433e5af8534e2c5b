using GURU2.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GURU2.CUDA.Tasks {

	/// <summary>
	/// Multicore CPU path of the Barnes gridding. A uniform bucket index finds the
	/// observations near each grid node, and the nodes are interpolated in parallel.
	/// Nodes flagged in the skip array are not interpolated.
	/// </summary>
	public static class BarnesCpu {

		public const float MissingThreshold = -1.22e+37f;

		/// <summary>
		/// Bucket edge = max(cut-off * 1.00001 + 0.001, extent / 65000). The candidates of a
		/// grid node are the observations in the 27 buckets around its own, sorted.
		/// </summary>
		public static NeighbourIndex BuildIndex(float[,] ObservationPositions, float[,] GridPositions, double CutoffRadius) {
			int NObs = ObservationPositions.GetLength(0);
			int NCells = GridPositions.GetLength(0);
			NeighbourIndex Index = new NeighbourIndex { ObservationCount = NObs, CellCount = NCells };
			Index.CellBucket = new int[NCells];
			Index.CellOrder  = new int[NCells];
			// CellOrder starts as the identity. In the degenerate case it stays so, and CellBucket
			// stays all zero, which points every cell at the single list.
			for (int i = 0; i < NCells; i++) Index.CellOrder[i] = i;

			// The box spans both observations and grid nodes, so every bucket coordinate below is
			// zero or more and fits the packed key.
			Extend(ObservationPositions, out double MinX, out double MinY, out double MinZ, out double MaxX, out double MaxY, out double MaxZ);
			Extend(GridPositions, out double GMinX, out double GMinY, out double GMinZ, out double GMaxX, out double GMaxY, out double GMaxZ);
			MinX = Math.Min(MinX, GMinX); MinY = Math.Min(MinY, GMinY); MinZ = Math.Min(MinZ, GMinZ);
			MaxX = Math.Max(MaxX, GMaxX); MaxY = Math.Max(MaxY, GMaxY); MaxZ = Math.Max(MaxZ, GMaxZ);
			double Extent = Math.Max(MaxX - MinX, Math.Max(MaxY - MinY, MaxZ - MinZ));

			bool Degenerate = NObs == 0 || NCells == 0 ||
				double.IsNaN(CutoffRadius) || double.IsInfinity(CutoffRadius) || CutoffRadius <= 0 ||
				double.IsNaN(Extent) || double.IsInfinity(Extent);
			if (!Degenerate) {
				// The edge is a little over the cut-off, so any observation within the cut-off of
				// a node lies in the node's bucket or one of its 26 neighbours. The extent / 65000
				// floor keeps bucket coordinates at or below 65000 per axis. Example: cut-off 10
				// and extent 5000 give an edge of 10.0011.
				Index.BucketSize = Math.Max(CutoffRadius * 1.00001 + .001, Extent / 65000);
				if (Extent / Index.BucketSize < 2) Degenerate = true;   // fewer than two buckets across
			}
			if (Degenerate) {
				// One shared candidate list (all observations).
				int[] All = new int[NObs];
				for (int i = 0; i < NObs; i++) All[i] = i;
				Index.Candidates = new int[][] { All };
				Index.BucketSize = double.PositiveInfinity;
				// Cast before multiplying, so large grids do not overflow int.
				Index.CandidatePairs = (long)NObs * NCells;
				return Index;
			}
			double Size = Index.BucketSize;

			// Bucket the observations.
			Dictionary<long, List<int>> Cells = new Dictionary<long, List<int>>();
			for (int o = 0; o < NObs; o++) {
				// Observations are appended to each bucket in ascending index order.
				long Key = PackKey(BucketCoordinate(ObservationPositions[o, 0], MinX, Size), BucketCoordinate(ObservationPositions[o, 1], MinY, Size), BucketCoordinate(ObservationPositions[o, 2], MinZ, Size));
				if (!Cells.TryGetValue(Key, out List<int> L)) { L = new List<int>(); Cells.Add(Key, L); }
				L.Add(o);
			}

			// The candidate list of a bucket = the observations in its 27 neighbourhood,
			// built once per bucket and shared by all cells in it.
			Dictionary<long, int> BucketIDs = new Dictionary<long, int>();
			List<int[]> Candidates = new List<int[]>();
			List<int> Insert = new List<int>();
			long Pairs = 0;

			for (int t = 0; t < NCells; t++) {
				int Bx = BucketCoordinate(GridPositions[t, 0], MinX, Size), By = BucketCoordinate(GridPositions[t, 1], MinY, Size), Bz = BucketCoordinate(GridPositions[t, 2], MinZ, Size);
				long Key = PackKey(Bx, By, Bz);
				if (!BucketIDs.TryGetValue(Key, out int Bucket)) {
					Insert.Clear();
					for (int dz = -1; dz <= 1; dz++)
						for (int dy = -1; dy <= 1; dy++)
							for (int dx = -1; dx <= 1; dx++)
								if (Cells.TryGetValue(PackKey(Bx + dx, By + dy, Bz + dz), out List<int> L)) Insert.AddRange(L);
					int[] C = Insert.ToArray();
					// Sorting fixes each node's summation order to ascending observation index,
					// whatever order the 27 buckets were visited in.
					Array.Sort(C);
					Bucket = Candidates.Count;
					Candidates.Add(C);
					BucketIDs.Add(Key, Bucket);
				}
				Index.CellBucket[t] = Bucket;
				// A long, since the total can exceed the int range even when each list fits.
				Pairs += Candidates[Bucket].Length;
			}
			Index.Candidates = Candidates.ToArray();
			Index.CandidatePairs = Pairs;

			// Sorts a copy as the keys, so CellBucket stays indexed by cell while CellOrder is
			// grouped by bucket.
			Array.Sort((int[])Index.CellBucket.Clone(), Index.CellOrder);
			// Restores ascending cell order within each bucket, so the order is the same on every
			// run.
			StableFix(Index.CellOrder, Index.CellBucket);
			return Index;
		}

		/// <summary>
		/// First pass: each node gets the Gaussian-weighted mean of the observations near it.
		/// Skipped nodes are set to NaN.
		/// </summary>
		public static void FirstPass(NeighbourIndex Index, float[,] GridPositions, float[,] GridValues, float[,] GridWeights, float[,] ObservationPositions, float[,] ObservationValues, float[] FloatParameters, int[] IntParameters, int[] Skip, ParallelTask Status) {
			int NProducts = IntParameters[3];
			// Scratch buffers belong to one worker and are reused across its cells.
			RunCells(Index, Status, NProducts, (ID, Candidates, Scratch) =>
				FirstPassCell(ID, Candidates, Scratch.Sums, Scratch.Weights, GridPositions, GridValues, GridWeights, ObservationPositions, ObservationValues, FloatParameters, IntParameters, Skip));
		}

		/// <summary>
		/// Later passes: each node gets its previous value plus the weighted mean of the
		/// observations' differences from the background. Skipped nodes are set to NaN.
		/// </summary>
		public static void SuccessiveCorrection(NeighbourIndex Index, float[,] GridPositions, float[,] PreviousGridValues, float[,] GridValues, float[,] GridWeights, float[,] ObservationPositions, float[,] ObservationValues, float[,] Background, float[] FloatParameters, int[] IntParameters, int[] Skip, ParallelTask Status) {
			int NProducts = IntParameters[3];
			RunCells(Index, Status, NProducts, (ID, Candidates, Scratch) =>
				SuccessiveCorrectionCell(ID, Candidates, Scratch.DSums, Scratch.DWeights, GridPositions, PreviousGridValues, GridValues, GridWeights, ObservationPositions, ObservationValues, Background, FloatParameters, IntParameters, Skip));
		}

		/// <summary>
		/// The analysed field at each observation: the Gaussian-weighted mean of the grid
		/// nodes near it for the pass just done, NaN where there are none. The reverse index
		/// holds the grid nodes near each observation. Skipped nodes are not used.
		/// </summary>
		public static float[,] BackInterpolate(NeighbourIndex ReverseIndex, float[,] GridPositions, float[,] GridValues, float[,] ObservationPositions, float[] FloatParameters, int FirstProduct, int ProductCount, int PassJustDone, int[] Skip, ParallelTask Status) {
			int NObs = ObservationPositions.GetLength(0);
			float[,] Background = new float[NObs, ProductCount];
			// The Gaussian scale of the pass just done, the one that produced GridValues.
			double Kappa = PassKappa(FloatParameters, PassJustDone);
			double CutoffTerm = FloatParameters[3] * (double)FloatParameters[3];
			// Runs on one thread unless App.Parallelize_Analysis is positive.
			ParallelOptions Options = new ParallelOptions() { MaxDegreeOfParallelism = Math.Max(1, App.Parallelize_Analysis > 0 ? GURU2.CUDA.Tasks.BarnesCpu.MaxThreads : 1) };
			if (Status != null) Options.CancellationToken = Status.Token;
			Parallel.For(0, NObs, Options,
			   () => new double[2 * ProductCount],
			   (Observation, LoopState, Acc) => {
				   // The accumulator is reused by the same worker across observations, so it is
				   // cleared each time.
				   Array.Clear(Acc, 0, Acc.Length);
				   // In the reverse index, CellBucket is indexed by observation and the candidates
				   // are grid nodes.
				   int[] Candidates = ReverseIndex.Candidates[ReverseIndex.CellBucket[Observation]];
				   double ox = ObservationPositions[Observation, 0], oy = ObservationPositions[Observation, 1], oz = ObservationPositions[Observation, 2];
				   for (int k = 0; k < Candidates.Length; k++) {
					   int Cell = Candidates[k];
					   if (Skip != null && Skip[Cell] == 1) continue;
					   double rx = GridPositions[Cell, 0] - ox, ry = GridPositions[Cell, 1] - oy, rz = GridPositions[Cell, 2] - oz;
					   double RSquared = rx * rx + ry * ry + rz * rz;
					   // The same cut-off as the forward passes, compared squared to avoid the
					   // square root.
					   if (RSquared > CutoffTerm) continue;
					   double Weight = Math.Exp(-RSquared / Kappa);
					   // Drops weights that underflow to zero, and NaN.
					   if (!(Weight > 0)) continue;
					   for (int p = 0; p < ProductCount; p++) {
						   float Value = GridValues[Cell, FirstProduct + p];
						   // NaN grid values from skipped or empty nodes do not contribute.
						   if (float.IsNaN(Value) || float.IsInfinity(Value)) continue;
						   Acc[p] += Weight * Value;
						   Acc[ProductCount + p] += Weight;
					   }
				   }
				   // Result columns are relative: column p holds product FirstProduct + p.
				   for (int p = 0; p < ProductCount; p++)
					   Background[Observation, p] = Acc[ProductCount + p] > 0 ? (float)(Acc[p] / Acc[ProductCount + p]) : float.NaN;
				   // Cancellation is polled every 4096 observations, when the low 12 bits of the
				   // index are zero.
				   if (Status != null && (Observation & 0xFFF) == 0 && Status.IsCancellationRequested) LoopState.Stop();
				   return Acc;
			   },
			   Acc => { });
			// Turns a stop into an OperationCanceledException for the caller.
			if (Status != null) Status.ThrowIfCancellationRequested();
			return Background;
		}

		/// <summary>
		/// Gaussian scale of a pass: (FloatParameters[1] * FloatParameters[2])², times
		/// FloatParameters[0] for every pass after the first.
		/// </summary>
		public static double PassKappa(float[] FloatParameters, int Pass) {
			// Example: parameters 0.3, 2 and 3 at pass 3 give (2·3)² · 0.3² = 36 · 0.09 = 3.24.
			// Pass 1 gives 36, the same scale FirstPassCell builds from Ax and Ranx.
			double Radius = (double)FloatParameters[1] * FloatParameters[2];
			return Radius * Radius * Math.Pow(FloatParameters[0], Pass - 1);
		}

		/// <summary>
		/// Runs the body over blocks of cells in bucket order, so the candidate lists a
		/// block reads are shared; each block writes nothing but its own cells.
		/// </summary>
		static void RunCells(NeighbourIndex Index, ParallelTask Status, int ProductCount, CellBody Body) {
			int NCells = Index.CellCount;
			// Blocks round up: 1000 cells with a chunk of 512 make two blocks, the second holding
			// 488.
			int Chunk = Math.Max(1, CellsPerWorkItem), Blocks = (NCells + Chunk - 1) / Chunk;
			ParallelOptions Options = new ParallelOptions() { MaxDegreeOfParallelism = Math.Max(1, App.Parallelize_Analysis > 0 ? MaxThreads : 1) };
			if (Status != null) Options.CancellationToken = Status.Token;
			Parallel.For(0, Blocks, Options,
			   () => new CellScratch { Sums = new float[ProductCount], Weights = new float[ProductCount], DSums = new double[ProductCount], DWeights = new double[ProductCount] },
			   (Block, LoopState, Buffers) => {
				   int Start = Block * Chunk, End = Math.Min(NCells, Start + Chunk);
				   for (int s = Start; s < End; s++) {
					   int Cell = Index.CellOrder[s];
					   // Neighbouring entries of CellOrder mostly share a bucket, so one candidate
					   // list serves most of a block.
					   Body(Cell, Index.Candidates[Index.CellBucket[Cell]], Buffers);
				   }
				   if (Status != null) {
					   // Progress and cancellation are checked once per block, not per cell.
					   Status.AddUnits(End - Start);
					   if (Status.IsCancellationRequested) LoopState.Stop();
				   }
				   return Buffers;
			   },
			   Buffers => { });
			if (Status != null) Status.ThrowIfCancellationRequested();
		}

		delegate void CellBody(int ID, int[] Candidates, CellScratch Scratch);

		/// <summary>
		/// One set per worker. The float arrays serve the first pass and the double arrays the
		/// later ones.
		/// </summary>
		sealed class CellScratch { public float[] Sums; public float[] Weights; public double[] DSums; public double[] DWeights; }

		public static void FirstPassCell(int ID, int[] Candidates, float[] Sums, float[] Weights, float[,] GridPositions, float[,] GridValues, float[,] GridWeights, float[,] ObservationPositions, float[,] ObservationValues, float[] FloatParameters, int[] IntParameters, int[] Skip) {
			float Ax = FloatParameters[1], Ranx = FloatParameters[2], CutoffRadius = FloatParameters[3];
			int FirstProduct = IntParameters[2], NProducts = IntParameters[3];
			// A skipped node gets NaN and keeps its weights unchanged.
			if (Skip[ID] == 1) {
				int Column = ReproduceSkipColumnBug ? 0 : FirstProduct;
				for (int j = 0; j < NProducts; j++) GridValues[ID, Column + j] = float.NaN;
				return;
			}
			float Distance = 0, Weight = 0, TRHalf = Ax * Ranx; TRHalf *= TRHalf;
			float CR2 = CutoffRadius * CutoffRadius, xt = GridPositions[ID, 0], yt = GridPositions[ID, 1], zt = GridPositions[ID, 2];
			for (int n = 0; n < NProducts; n++) { Sums[n] = GridValues[ID, FirstProduct + n]; Weights[n] = GridWeights[ID, FirstProduct + n]; }
			for (int i = 0; i < Candidates.Length; i++) {
				int r = Candidates[i];
				float x = ObservationPositions[r, 0] - xt, y = ObservationPositions[r, 1] - yt, z = ObservationPositions[r, 2] - zt;
				Distance = x * x + y * y + z * z;
				// Compared squared, so rejected observations cost no square root.
				if (Distance > CR2) continue;
				Distance = (float)Math.Sqrt(Distance);
				Weight = (float)Math.Exp(-1 * Distance * Distance / TRHalf);
				for (int j = 0; j < NProducts; j++) {
					float vy = ObservationValues[r, j];
					// The negated test also rejects NaN.
					if (!(vy > MissingThreshold)) continue;
					Sums[j] += Weight * vy; Weights[j] += Weight;
				}
			}
			for (int j = 0; j < NProducts; j++) {
				GridWeights[ID, FirstProduct + j] = Weights[j];
				// A node with no usable observation within the cut-off gets NaN.
				GridValues[ID, FirstProduct + j] = Weights[j] > 0 ? Sums[j] / Weights[j] : float.NaN;
			}
		}

		public static void SuccessiveCorrectionCell(int ID, int[] Candidates, double[] Sums, double[] Weights, float[,] GridPositions, float[,] PreviousGridValues, float[,] GridValues, float[,] GridWeights, float[,] ObservationPositions, float[,] ObservationValues, float[,] Background, float[] FloatParameters, int[] IntParameters, int[] Skip) {
			float CutoffRadius = FloatParameters[3];
			int Pass = IntParameters[0], FirstProduct = IntParameters[2], NProducts = IntParameters[3];
			if (Skip[ID] == 1) {
				int Column = ReproduceSkipColumnBug ? 0 : FirstProduct;
				for (int j = 0; j < NProducts; j++) GridValues[ID, Column + j] = float.NaN;
				return;
			}
			float CR2 = CutoffRadius * CutoffRadius, xt = GridPositions[ID, 0], yt = GridPositions[ID, 1], zt = GridPositions[ID, 2];
			double Kappa = PassKappa(FloatParameters, Pass);
			// The buffers are shared by the cells of one worker, so they are zeroed for each node.
			for (int j = 0; j < NProducts; j++) { Sums[j] = 0; Weights[j] = 0; }
			for (int i = 0; i < Candidates.Length; i++) {
				int r = Candidates[i];
				float x = ObservationPositions[r, 0] - xt, y = ObservationPositions[r, 1] - yt, z = ObservationPositions[r, 2] - zt;
				float RSquared = x * x + y * y + z * z;
				if (RSquared > CR2) continue;
				double Weight = Math.Exp(-RSquared / Kappa);
				for (int j = 0; j < NProducts; j++) {
					// ObservationValues and Background columns start at 0, while grid columns
					// start at FirstProduct.
					float vy = ObservationValues[r, j], Expect = Background[r, j];
					// Observations with no background, meaning no usable grid node near them, are
					// left out.
					if (!(vy > MissingThreshold) || float.IsNaN(Expect)) continue;
					Sums[j] += Weight * (vy - Expect); Weights[j] += Weight;
				}
			}
			for (int j = 0; j < NProducts; j++) {
				float PreviousValue = PreviousGridValues[ID, FirstProduct + j];
				GridWeights[ID, FirstProduct + j] = (float)Weights[j];
				// A NaN node stays NaN, and a node with no usable observation keeps its previous
				// value.
				GridValues[ID, FirstProduct + j] = float.IsNaN(PreviousValue) || !(Weights[j] > 0) ? PreviousValue : (float)(PreviousValue + Sums[j] / Weights[j]);
			}
		}

		// Spatial index.
		public sealed class NeighbourIndex {
			/// <summary>
			/// Sorted observation indices near each bucket; a single list of all observations when no buckets are used.
			/// </summary>
			public int[][] Candidates;
			/// <summary>
			/// Cell's own bucket.
			/// </summary>
			public int[] CellBucket;
			/// <summary>
			/// Cells in bucket order.
			/// </summary>
			public int[] CellOrder;
			/// <summary>
			/// Bucket edge.
			/// </summary>
			public double BucketSize;
			/// <summary>
			/// Total candidate count over all cells.
			/// </summary>
			public long CandidatePairs;
			public int ObservationCount;
			public int CellCount;
		}

		/// <summary>
		/// Empty input leaves the minima at +∞ and the maxima at −∞.
		/// </summary>
		static void Extend(float[,] Positions, out double MinX, out double MinY, out double MinZ, out double MaxX, out double MaxY, out double MaxZ) {
			MinX = double.PositiveInfinity; MinY = double.PositiveInfinity; MinZ = double.PositiveInfinity;
			MaxX = double.NegativeInfinity; MaxY = double.NegativeInfinity; MaxZ = double.NegativeInfinity;
			int N = Positions.GetLength(0);
			for (int i = 0; i < N; i++) {
				double x = Positions[i, 0], y = Positions[i, 1], z = Positions[i, 2];
				// NaN coordinates fail both comparisons and are ignored here.
				if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
				if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
				if (z < MinZ) MinZ = z; if (z > MaxZ) MaxZ = z;
			}
		}

		/// <summary>
		/// Floor rather than truncation, so a value just below Min maps to -1, not 0.
		/// </summary>
		static int BucketCoordinate(float Value, double Min, double Size) { return (int)Math.Floor((Value - Min) / Size); }
		/// <summary>
		/// Each axis gets 21 bits, offset by 524288 so the -1 neighbours of bucket 0 stay
		/// non-negative. Coordinates from -524288 to 1572863 pack without overlap.
		/// </summary>
		static long PackKey(int bx, int by, int bz) { return ((long)(bx + 524288) << 42) | ((long)(by + 524288) << 21) | (long)(bz + 524288); }

		/// <summary>
		/// Array.Sort is not stable: ties of the sorted bucket array would otherwise come out
		/// in an arbitrary order.
		/// </summary>
		static void StableFix(int[] CellOrder, int[] CellBucket) {
			// Expects CellOrder already grouped by bucket. Each run of equal buckets is sorted by
			// cell index.
			for (int i = 0; i < CellOrder.Length; ) {
				int j = i + 1;
				while (j < CellOrder.Length && CellBucket[CellOrder[j]] == CellBucket[CellOrder[i]]) j++;
				Array.Sort(CellOrder, i, j - i);
				i = j;
			}
		}

		// Parallelism.
		public static int MaxThreads = Math.Max(1, Environment.ProcessorCount - 1);
		/// <summary>
		/// Cells per parallel work item; values below 1 are treated as 1.
		/// </summary>
		public static int CellsPerWorkItem = 512;

		/// <summary>
		/// When set, skipped nodes are written as NaN from column 0 instead of from the
		/// first product column.
		/// </summary>
		public static bool ReproduceSkipColumnBug = false;
	}
}

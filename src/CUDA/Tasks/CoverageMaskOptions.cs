/*
 * Settings read by CoverageMask.Build: beam and gate margins and the Enabled switch; Clone copies
 * all five value fields.
 */
namespace GURU2.CUDA.Tasks {

	/// <summary>
	/// Margins of the coverage mask.
	/// </summary>
	public sealed class CoverageMaskOptions {

		public double BelowLowestBeam;
		public double AboveHighestBeam;
		public double BeyondLastGate;

		public CoverageMaskOptions Clone() {
			return (CoverageMaskOptions)MemberwiseClone();
		}

		public bool Enabled = true;
		public double MaxRayGap = 2;
	}
}

/*
 * Holds one airborne radar sweep whose beams fan around the aircraft and turns it into a GPU mesh
 * plus one float texture per product, which Render draws through a palette effect. Each
 * constructor, and the FromCFRadial factory, shifts every ray's RotationAngle by roll and, for
 * some sources, a 90° offset. It then calls GenerateGeometry, which sorts rays by rotation angle,
 * derives each beam's angular bounds and adjacency, and builds vertex and index streams before
 * restoring Index order. Textures are generated while Rays is again sorted by rotation angle, so
 * texture row i matches beam coordinate i in the mesh. Rays is then put back in Index order, the
 * order in which the lookup methods step between neighbouring list positions.
 */
using Gavaghan.Geodesy;
using GURU2.Data.DataSources;
using GURU2.Events;
using GURU2.GIS;
using GURU2.Rendering;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using GURU2.Utilities;
using Device = SlimDX.Direct3D11.Device;
namespace GURU2.Data { 
	/// <summary>
	/// Sweep subtype for airborne scans; its rotation angles are corrected when it is built, and it
	/// renders as a planar fan of beams rather than a ground projection.
	/// </summary>
	public class AirborneVerticalSweep : Sweep {
        /// <summary>
        /// One float texture per product, added in Products order; Render indexes it with the
        /// result of GetProductCode.
        /// </summary>
        public List<TextureObject2D> TextureData = new List<TextureObject2D>();
		/// <summary>
		/// Mesh built by GenerateGeometry; each vertex holds a planar position plus fractional gate
		/// and beam coordinates into the product textures, and the mesh carries the beam adjacency
		/// textures.
		/// </summary>
		public MeshDatasetGeometry vbo;
		/// <summary>
		/// Stays negative infinity until a heading is read; FromCFRadial leaves it there when the
		/// volume has no heading array.
		/// </summary>
		public double AircraftHeading = double.NegativeInfinity;
		/// <summary>
		/// Only FromCFRadial fills entries 0 and 1, with the azimuths of the rays nearest rotation
		/// angles 0 and 180; the other entries stay zero.
		/// </summary>
		public double[] SampleAzimuths = new double[4];
		/// <summary>
		/// First-gate range plus gate count times gate size, for example 300 + 500 × 150 = 75300 in
		/// the rays' range units.
		/// </summary>
		public double SweepRange = double.NegativeInfinity;
		/// <summary>
		/// CreateSynchronizationOverlay fills all four from the rays nearest rotation 0, 90, 180
		/// and 270; FromCFRadial fills only 0 and 1, at rotation 0 and 180.
		/// </summary>
		public GlobalCoordinates[] EndPoints = new GlobalCoordinates[4];
		#region Sweep Properties
		/// <summary>
		/// Repeats the radar name around the start time and ends with the fixed tilt to two
		/// decimals; GetStartTime throws when there are no rays.
		/// </summary>
		public override string GetDescription() {
			return RadarInfo.Name + " " + GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " " +
				RadarInfo.Name + " " + FixedTiltAngle.ToString("0.00") + "° AIR";
		}
		/// <summary>
		/// Product names, in the same order as the entries of TextureData.
		/// </summary>
		public override List<string> GetProducts() {
			return Products;
		}
		/// <summary>
		/// Start and end times come from the first and last entries of Rays in its current order,
		/// which is Index order once construction has finished.
		/// </summary>
		public override DateTime GetStartTime() {
			return Rays.First().Time;
		}
		public override DateTime GetEndTime() {
			return Rays.Last().Time;
		}
		#endregion
		#region Geometries
        /// <summary>
        /// Finds the ray whose rotation angle lies within RayTolerance of Angle, or returns -1. The
        /// lookup bucket is round(Angle / AngleDivisor): with AngleDivisor 2, Angle 37.4 gives 37.4
        /// / 2 + 0.5 = 19.2, so bucket 19. An empty bucket falls back to the next bucket and then
        /// the previous one, each wrapping around the table, and only then gives up.
        /// </summary>
        public override int GetRay(double Angle) {
            int RayIndex = -1;
            try {
                int AngleIndex = (int)(Angle / AngleDivisor + 0.5);
                RayIndex = RayLookupTable[AngleIndex];
                if (RayIndex == -1) {
                    int NextLookupAngle = AngleIndex + 1;
                    if (NextLookupAngle == RayLookupTable.Length) {
                        NextLookupAngle = 0;
                    }
                    RayIndex = RayLookupTable[NextLookupAngle];
                    if (RayIndex == -1) {
                        NextLookupAngle = AngleIndex - 1;
                        if (NextLookupAngle < 0) {
                            NextLookupAngle = RayLookupTable.Length - 1;
                        }
                        RayIndex = RayLookupTable[NextLookupAngle];
                        if (RayIndex == -1) {
                            return -1;
                        }
                    }
                }
                // The bucket only yields a nearby ray, so the code walks along list positions
                // toward whichever neighbour is angularly closer and stops when a further step
                // would not reduce the separation; this relies on neighbouring list positions
                // being neighbours in rotation angle.
                int Direction = -1;
                int BeforeIndex = RayIndex - 1;
                int AfterIndex = RayIndex + 1;
                // Positions wrap at both ends, so the first and last rays count as neighbours
                // across the end of the list.
                if (BeforeIndex < 0) { BeforeIndex = Rays.Count - 1; }
                if (AfterIndex == Rays.Count) { AfterIndex = 0; }
                double LeftDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[BeforeIndex].RotationAngle);
                double RightDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[AfterIndex].RotationAngle);
                if (LeftDifference < RightDifference) {
                    Direction = -1;
                } else {
                    Direction = 1;
                }
                int TestIndex = RayIndex + Direction;
                if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                if (TestIndex == Rays.Count) { TestIndex = 0; }
                double PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                double TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                // The separation strictly decreases on every step, so the walk always ends, at a
                // local minimum of separation.
                while (TestDifference < PreviousDifference) {
                    RayIndex = TestIndex;
                    TestIndex += Direction;
                    if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                    if (TestIndex == Rays.Count) { TestIndex = 0; }
                    PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                    TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                }
                // Reaching the nearest ray is not enough; it must also fall inside RayTolerance,
                // otherwise the angle lies in a gap between beams.
                if (AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle) < RayTolerance) {
                    return RayIndex;
                } else {
                    return -1;
                }
            } catch { }
            return -1;
        }
        /// <summary>
        /// Same search as GetRay, but the final acceptance test uses the caller's Tolerance instead
        /// of RayTolerance.
        /// </summary>
        public override int GetCloseRay(double Angle, double Tolerance) {
            int RayIndex = -1;
            try {
                int AngleIndex = (int)(Angle / AngleDivisor + 0.5);
                RayIndex = RayLookupTable[AngleIndex];
                if (RayIndex == -1) {
                    int NextLookupAngle = AngleIndex + 1;
                    if (NextLookupAngle == RayLookupTable.Length) {
                        NextLookupAngle = 0;
                    }
                    RayIndex = RayLookupTable[NextLookupAngle];
                    if (RayIndex == -1) {
                        NextLookupAngle = AngleIndex - 1;
                        if (NextLookupAngle < 0) {
                            NextLookupAngle = RayLookupTable.Length - 1;
                        }
                        RayIndex = RayLookupTable[NextLookupAngle];
                        if (RayIndex == -1) {
                            return -1;
                        }
                    }
                }
                int Direction = -1;
                int BeforeIndex = RayIndex - 1;
                int AfterIndex = RayIndex + 1;
                if (BeforeIndex < 0) { BeforeIndex = Rays.Count - 1; }
                if (AfterIndex == Rays.Count) { AfterIndex = 0; }
                double LeftDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[BeforeIndex].RotationAngle);
                double RightDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[AfterIndex].RotationAngle);
                if (LeftDifference < RightDifference) {
                    Direction = -1;
                } else {
                    Direction = 1;
                }
                int TestIndex = RayIndex + Direction;
                if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                if (TestIndex == Rays.Count) { TestIndex = 0; }
                double PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                double TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                while (TestDifference < PreviousDifference) {
                    RayIndex = TestIndex;
                    TestIndex += Direction;
                    if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                    if (TestIndex == Rays.Count) { TestIndex = 0; }
                    PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                    TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                }
                if (AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle) < Tolerance) {
                    return RayIndex;
                } else {
                    return -1;
                }
            } catch { }
            return -1;
        }
        /// <summary>
        /// Returns the nearest ray with no tolerance check, so only an exception gives -1. Empty
        /// buckets are handled by widening the search one bucket at a time on both sides,
        /// preferring the higher bucket when both are filled at the same offset.
        /// </summary>
        public override int GetClosestRay(double Angle) {
            int RayIndex = -1;
            try {
                int AngleIndex = (int)(Angle / AngleDivisor + 0.5);
                RayIndex = RayLookupTable[AngleIndex];
                if (RayIndex == -1) {
                    int LookupOffset = 1;
                    while (RayIndex == -1) {
                        int NextLookupAngle = AngleIndex + LookupOffset;
                        int PreviousLookupAngle = AngleIndex - LookupOffset;
                        if (NextLookupAngle >= RayLookupTable.Length) { NextLookupAngle -= RayLookupTable.Length; }
                        if (PreviousLookupAngle < 0) { PreviousLookupAngle += RayLookupTable.Length; }
                        if (RayLookupTable[NextLookupAngle] > -1) {
                            RayIndex = RayLookupTable[NextLookupAngle];
                        } else if (RayLookupTable[PreviousLookupAngle] > -1) {
                            RayIndex = RayLookupTable[PreviousLookupAngle];
                        }
                        LookupOffset++;
                    }
                }
                int Direction = -1;
                int BeforeIndex = RayIndex - 1;
                int AfterIndex = RayIndex + 1;
                if (BeforeIndex < 0) { BeforeIndex = Rays.Count - 1; }
                if (AfterIndex == Rays.Count) { AfterIndex = 0; }
                double LeftDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[BeforeIndex].RotationAngle);
                double RightDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[AfterIndex].RotationAngle);
                if (LeftDifference < RightDifference) {
                    Direction = -1;
                } else {
                    Direction = 1;
                }
                int TestIndex = RayIndex + Direction;
                if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                if (TestIndex == Rays.Count) { TestIndex = 0; }
                double PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                double TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                while (TestDifference < PreviousDifference) {
                    RayIndex = TestIndex;
                    TestIndex += Direction;
                    if (TestIndex < 0) { TestIndex = Rays.Count - 1; }
                    if (TestIndex == Rays.Count) { TestIndex = 0; }
                    PreviousDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RotationAngle);
                    TestDifference = AngleMath.GetAzimuthalSeparation(Angle, Rays[TestIndex].RotationAngle);
                }
                return RayIndex;
            } catch { }
            return -1;
        }
        /// <summary>
        /// Takes the median of the signed separations between consecutive rays in the current list
        /// order, so a few out-of-order rays do not flip the result; a positive median stores 0 in
        /// RotatesClockwise and anything else stores 1.
        /// </summary>
        public override int GetRotationDirection() {
			int TurnDirection = 0;
			List<double> RaySeparations = new List<double>();
			for (int i = 0; i < Rays.Count - 1; i++) {
				RaySeparations.Add(AngleMath.GetSignedAzimuthalSeparation(Rays[i].RotationAngle, Rays[i + 1].RotationAngle));
			}
			double MedianSeparation = Statistics.Median(RaySeparations);
			if (MedianSeparation > 0) {
				TurnDirection = 0;
			} else {
				TurnDirection = 1;
			}
			RotatesClockwise = TurnDirection;
			return TurnDirection;
		}
		/// <summary>
		/// Builds one flag per ray position for each side: 1 when half the angular gap to the next
		/// (or previous) ray, wrapping at the list ends, is below RayTolerance, so the two beams
		/// share an edge, and 0 to mark a gap. For rays 1.0° apart and RayTolerance 1.0, half the
		/// gap is 0.5, giving 1. The flags follow the current order of Rays, so GenerateGeometry
		/// calls this after sorting by rotation angle.
		/// </summary>
		public override void GetBeamAdjacency(out List<byte> NextAdjacency, out List<byte> PrevAdjacency) {
			NextAdjacency = new List<byte>();
			PrevAdjacency = new List<byte>();
			for (int i = 0; i < Rays.Count; i++) {
				int ThisID = i;
				int NextID = i + 1;
				if (NextID == Rays.Count) {
					NextID = 0;
				}
				byte ThisBoundAdjacency = 0;
				double BoundSeparation = AngleMath.GetAzimuthalSeparation(Rays[ThisID].RotationAngle, Rays[NextID].RotationAngle) / 2;
				if (BoundSeparation < RayTolerance) {
					ThisBoundAdjacency = 1;
				}
				NextAdjacency.Add(ThisBoundAdjacency);
			}
			for (int i = 0; i < Rays.Count; i++) {
				int ThisID = i;
				int PrevID = i - 1;
				if (PrevID == -1) {
					PrevID = Rays.Count - 1;
				}
				byte ThisBoundAdjacency = 0;
				double BoundSeparation = AngleMath.GetAzimuthalSeparation(Rays[ThisID].RotationAngle, Rays[PrevID].RotationAngle) / 2;
				if (BoundSeparation < RayTolerance) {
					ThisBoundAdjacency = 1;
				}
				PrevAdjacency.Add(ThisBoundAdjacency);
			}
		}
		/// <summary>
		/// Places a point from the fixed radar site raised by the antenna height above ground, not
		/// from a ray's own platform position.
		/// </summary>
		protected override GlobalCoordinates GeometryToRender(double Azimuth, double Elevation, double Range) {
			return BeamGeometry.GetFinalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
		}
		/// <summary>
		/// Traces a beam from the same fixed origin and height that GeometryToRender uses.
		/// </summary>
		public override BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range) {
			return BeamGeometry.ToTarget(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
		}
		/// <summary>
		/// Maps planar mesh coordinates back to a beam: the pointing angle picks a ray through
		/// GetRay, and the result is null when no ray lies within RayTolerance.
		/// </summary>
		public override BeamGeometry GeometryFromTarget(double X, double Y) {
			GeodeticCalculator gc = new GeodeticCalculator();
			double Azim = GetPointingAngle(X, Y);
			int RayIndex = GetRay(Azim);
			if (RayIndex == -1) {
				return null;
			}
			Ray Beam = Rays[RayIndex];
			// Uses the chosen ray's own platform position, altitude, azimuth and raw elevation, so
			// the beam is traced from where that ray was recorded rather than from the fixed radar
			// site.
			GlobalCoordinates ThisOrigin = Beam.RadarLocation.Coordinates;
			double Tilt = Beam.RawElevation;
			double Altitude = Beam.RadarLocation.Elevation;
			double Azimuth = Beam.Azimuth;
			// GenerateGeometry scales planar distance by cos(|FixedTiltAngle|), so dividing by
			// that cosine recovers slant range; at a 60° tilt a planar distance of 5000 becomes
			// 10000.
			double Distance = Math.Sqrt(X * X + Y * Y) / Math.Abs(Math.Cos(AngleMath.Radians(FixedTiltAngle)));
            return BeamGeometry.ToTarget(ThisOrigin, Altitude, Azimuth, Tilt, Distance);
		}
        /// <summary>
        /// Vertices store the cosine term first and the sine term second, so atan2 of the second
        /// over the first gives back the rotation angle a vertex was built from: for a 30° bound,
        /// atan2(sin 30°·d, cos 30°·d) = 30°.
        /// </summary>
        public double GetPointingAngle(double X, double Y) {
            return AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2(Y, X)));
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Used only by FromCFRadial, which sets every field itself instead of going through a base
        /// constructor.
        /// </summary>
        protected AirborneVerticalSweep() { }
        /// <summary>
        /// Adds 90° plus the sweep's average roll to every ray's rotation angle before any geometry
        /// is built, so the mesh, textures and lookups all see the corrected angles.
        /// </summary>
        public AirborneVerticalSweep(DORADESweep swp, DataFile df) : base(swp, df) {
			Type = DatasetLayerType.AirborneVertical;
			double SweepRoll = AngleMath.AverageAngles(swp.PublicRays.Select(x => x.ASIB.Roll));
			foreach (var ray in Rays) {
				ray.RotationAngle = AngleMath.BoundAngle(ray.RotationAngle + 90 + SweepRoll);
			}
			// GenerateGeometry sorts Rays internally but returns them in Index order, so they are
			// sorted by rotation angle again here, making texture row i match beam coordinate i in
			// the mesh.
			vbo = GenerateGeometry();
			Rays = Rays.OrderBy(x => x.RotationAngle).ToList();
			for (int i = 0; i < Products.Count; i++) {
				TextureData.Add(GenerateProductTexture(i));
			}
			// Back to Index order, which the lookups and the start and end times use.
			Rays = Rays.OrderBy(x => x.Index).ToList();
			UpdateExtrema();
			Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;
			// The heading is taken from the first ray only.
			AircraftHeading = swp.PublicRays[0].ASIB.Heading;
			SweepRange = Rays[0].RangeToFirstGate + GateCount * Rays[0].GateSize;
			// Needs a filled lookup table and at least one ray, because it indexes Rays with
			// GetClosestRay results.
			CreateSynchronizationOverlay();
		}
        /// <summary>
        /// Same steps as the DORADE constructor, except that the average of the HRD rolls is added
        /// without the 90° offset.
        /// </summary>
        public AirborneVerticalSweep(SigmetRAWFile swp, DataFile df, int SweepIndex) :
            base(swp, df, SweepIndex) {
            Type = DatasetLayerType.AirborneVertical;
            double SweepRoll = AngleMath.AverageAngles(swp.HRDRolls);
            foreach (Ray ray in Rays) {
                ray.RotationAngle = AngleMath.BoundAngle(ray.RotationAngle + SweepRoll);
            }
            vbo = GenerateGeometry();
            Rays = Rays.OrderBy(x => x.RotationAngle).ToList();
            for (int i = 0; i < Products.Count; i++) {
                TextureData.Add(GenerateProductTexture(i));
            }
            Rays = Rays.OrderBy(x => x.Index).ToList();
            UpdateExtrema();
            Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;
            AircraftHeading = swp.HRDHeadings[0];
            SweepRange = Rays[0].RangeToFirstGate + GateCount * Rays[0].GateSize;
            CreateSynchronizationOverlay();
        }
        /// <summary>
        /// Builds EndPoints at SweepRange from the rays nearest rotation 0, 90, 180 and 270, then a
        /// two-line overlay from the radar site to EndPoints[0] and to EndPoints[2]. Entries 0 and
        /// 2 are traced at zero elevation, while entries 1 and 3 use the ray's raw elevation.
        /// </summary>
        private void CreateSynchronizationOverlay() {
            Ray r1 = Rays[GetClosestRay(0)];
            Ray r2 = Rays[GetClosestRay(90)];
            Ray r3 = Rays[GetClosestRay(180)];
            Ray r4 = Rays[GetClosestRay(270)];
            EndPoints[0] = BeamGeometry.ToTarget(r1.RadarLocation.Coordinates, r1.RadarLocation.Elevation, r1.Azimuth, 0, SweepRange).FinalPosition;
            EndPoints[1] = BeamGeometry.ToTarget(r2.RadarLocation.Coordinates, r2.RadarLocation.Elevation, r2.Azimuth, r2.RawElevation, SweepRange).FinalPosition;
            EndPoints[2] = BeamGeometry.ToTarget(r3.RadarLocation.Coordinates, r3.RadarLocation.Elevation, r3.Azimuth, 0, SweepRange).FinalPosition;
            EndPoints[3] = BeamGeometry.ToTarget(r4.RadarLocation.Coordinates, r4.RadarLocation.Elevation, r4.Azimuth, r4.RawElevation, SweepRange).FinalPosition;
            // SweepRange is recomputed from the first ray's own gate count only after the end
            // points exist, so the end points use the sweep-wide value and later readers see this
            // one.
            SweepRange = Rays[0].RangeToFirstGate + Rays[0].GateCount * Rays[0].GateSize;
            // Coordinates are scaled by fixed factors and truncated to int for GISGeometry; the
            // four points are radar, end 0, radar, end 2.
            int[] rawLatitudes = new int[] { (int)(RadarInfo.Latitude * 23860929.422222223), (int)(EndPoints[0].Latitude.Degrees * 23860929.422222223), (int)(RadarInfo.Latitude * 23860929.422222223), (int)(EndPoints[2].Latitude.Degrees * 23860929.422222223) };
            int[] rawLongitudes = new int[] { (int)(RadarInfo.Longitude * 11930464.711111112), (int)(EndPoints[0].Longitude.Degrees * 11930464.711111112), (int)(RadarInfo.Longitude * 11930464.711111112), (int)(EndPoints[2].Longitude.Degrees * 11930464.711111112) };
            // Points 0 and 1 share line value 0 and points 2 and 3 share value 1, giving the lines
            // radar to EndPoints[0] and radar to EndPoints[2].
            int[] indexValue = new int[] { 0, 0, 1, 1 };
            int[] indexIndex = new int[] { 0, 1, 2, 3 };
            int[] _rawLatitudes = new int[8];
            int[] _rawLongitudes = new int[8];
            int[] _indexValue = new int[8];
            int[] _indexIndex = new int[8];
            // The four entries are written twice (i % 4) to fill the eight-entry arrays.
            for (int i = 0; i < _rawLatitudes.Length; i++) {
                _rawLatitudes[i] = rawLatitudes[i % 4];
                _rawLongitudes[i] = rawLongitudes[i % 4];
                _indexValue[i] = indexValue[i % 4];
                _indexIndex[i] = indexIndex[i % 4];
            }
            SyncOverlay = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, _rawLatitudes, _rawLongitudes, _indexValue, _indexIndex);
        }
        /// <summary>
        /// When azimuth and elevation come from platform angles, each ray gets 90° plus its own
        /// roll, looked up by SourceRay. A missing roll array, an out-of-range SourceRay or a roll
        /// of 90° or more in magnitude leaves that ray's roll at 0. Otherwise the average roll is
        /// added with no 90° offset.
        /// </summary>
        public AirborneVerticalSweep(CFRadialVolume swp, DataFile df, int SweepIndex) : base(swp, df, SweepIndex) {
			Type = DatasetLayerType.AirborneVertical;
			if (swp.AzElFromPlatformAngles) {
				foreach (Ray ray in Rays) {
                    float SweepRoll = 0;
                    if(swp.Roll != null && ray.SourceRay >= 0 && ray.SourceRay < swp.Roll.Length && Math.Abs(swp.Roll[ray.SourceRay]) < 90) {
                        SweepRoll = swp.Roll[ray.SourceRay];
                    }
					ray.RotationAngle = AngleMath.BoundAngle(ray.RotationAngle + 90 + SweepRoll);
				}
			} else {
				double SweepRoll = AngleMath.AverageAngles(swp.Roll);
				foreach (Ray ray in Rays) {
					ray.RotationAngle = AngleMath.BoundAngle(ray.RotationAngle + SweepRoll);
				}
			}
			DateTime d0 = new DateTime(1995, 05, 01);
			DateTime d1 = new DateTime(1995, 06, 10);
			// For radars whose name has the given suffix and whose start time falls strictly
			// inside the fixed window, every rotation angle gets a further 90° before geometry is
			// built.
			if (RadarInfo.Name.EndsWith("-ELDR") && GetStartTime() > d0 && GetStartTime() < d1) {
				foreach (Ray ray in Rays) {
					ray.RotationAngle = AngleMath.BoundAngle(ray.RotationAngle + 90);
				}
			}
			vbo = GenerateGeometry();
			Rays = Rays.OrderBy(x => x.RotationAngle).ToList();
			for (int i = 0; i < Products.Count; i++) {
				TextureData.Add(GenerateProductTexture(i));
			}
			Rays = Rays.OrderBy(x => x.Index).ToList();
			UpdateExtrema();
			Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;
			// Start index of this sweep in the volume's per-ray arrays, or 0 when the indices are
			// missing or SweepIndex is past them; it selects the heading below.
			int StartIndex = swp.SweepStartIndices != null && SweepIndex < swp.SweepStartIndices.Length ? swp.SweepStartIndices[SweepIndex] : 0;
            Ray r1 = Rays[GetClosestRay(0)];
            Ray r2 = Rays[GetClosestRay(90)];
            Ray r3 = Rays[GetClosestRay(180)];
            Ray r4 = Rays[GetClosestRay(270)];
            // Heading at the sweep's first ray, bounded, or 0 when no usable heading exists.
            AircraftHeading = swp.Heading != null && StartIndex >= 0 && StartIndex < swp.Heading.Length ? AngleMath.BoundAngle(swp.Heading[StartIndex]) : 0.0;
			SweepRange = Rays[0].RangeToFirstGate + GateCount * Rays[0].GateSize;
            CreateSynchronizationOverlay();
        }
        /// <summary>
        /// Builds a sweep directly from a CFRadial volume without a base constructor. It fills
        /// radar info from the first platform position and then builds rays, extrema, the lookup
        /// table, the mesh and the textures before raising SweepLoadedEvent. Unlike the
        /// constructors, it builds no sync overlay and fills only EndPoints[0] and [1].
        /// </summary>
        public static AirborneVerticalSweep FromCFRadial(DataSeries ds, DataFile df, CFRadialVolume cf, int SweepIndex) {
            Stopwatch st = new Stopwatch();
            AirborneVerticalSweep b = new AirborneVerticalSweep();
            b.Type = DatasetLayerType.AirborneVertical;
            b.FileInfo = df;
            b.RadarInfo = new Radar(9e9);
            b.RadarInfo.AltitudeMSL = cf.Altitude[0];
            b.RadarInfo.AntennaHeightAGL = 0;
            b.RadarInfo.AntennaHeading = 0;
            b.RadarInfo.AntennaSpeed = 0;
            b.RadarInfo.BeamWidth = 1.0;
            b.RadarInfo.Latitude = cf.Latitude[0];
            b.RadarInfo.Longitude = cf.Longitude[0];
            b.RadarInfo.Name = cf.RadarName;
            // Altitudes below -1000 are replaced by 0.
            if (b.RadarInfo.AltitudeMSL < -1000) { b.RadarInfo.AltitudeMSL = 0; }
            b.SwpNum = 0;
            b.CutNum = 0;
            b.VolNum = 0;
            b.FixedTiltAngle = cf.FixedAngles[SweepIndex];
            List<double> RotAngle = new List<double>();
            double RadarGateToSeparationRatio;
            List<GlobalPosition> PlatPos = new List<GlobalPosition>();
            double DataRoll = 0;
            // Without a roll array the roll term is 0.
            if (cf.Roll != null) {
                DataRoll = AngleMath.AverageAngles(cf.Roll);
            }
            for (int i = 0; i < cf.RotationAngles.Length; i++) {
                // Shifted by 90° plus the average roll, the same correction the DORADE constructor
                // applies.
                RotAngle.Add(AngleMath.BoundAngle(cf.RotationAngles[i] + 90 + DataRoll));
                PlatPos.Add(new GlobalPosition(new GlobalCoordinates(cf.Latitude[i], cf.Longitude[i]), cf.Altitude[i]));
            }
            List<double> RaySeparations = new List<double>();
            for (int i = 0; i < RotAngle.Count() - 1; i++) {
                RaySeparations.Add(AngleMath.GetAzimuthalSeparation(RotAngle[i], RotAngle[i + 1]));
            }
            // Median angular gap in degrees between consecutive rays in file order; it sets both
            // RayTolerance and AngleDivisor below.
            RadarGateToSeparationRatio = Statistics.Median(RaySeparations);
            int GateCount = -1;
            Dictionary<string, float> DataMinima = new Dictionary<string, float>();
            Dictionary<string, float> DataMaxima = new Dictionary<string, float>();
            GateCount = -1;
            b.Units = new Dictionary<string, string>();
            for (int i = 0; i < cf.Moments.Length; i++) {
                b.Units.Add(cf.Moments[i], cf.Units[i]);
            }
            st.Restart();
            for (int i = 0; i < cf.Moments.Length; i++) {
                DataMaxima.Add(cf.Moments[i], float.NegativeInfinity);
                DataMinima.Add(cf.Moments[i], float.PositiveInfinity);
            }
            // For each ray, copies every moment's gate values, records the longest ray as
            // GateCount, and folds the ray's minimum and maximum into the per-moment extrema.
            // Negative infinity and NaN are skipped, so a moment whose values are all skipped
            // keeps its starting infinities.
            for (int av = 0; av < cf.Azimuths.Length; av++) {
                List<float[]> Data = new List<float[]>();
                for (int mi = 0; mi < cf.Moments.Length; mi++) {
                    float Minimum = float.PositiveInfinity;
                    float Maximum = float.NegativeInfinity;
                    float[] AzimData = new float[cf.Data[mi][av].Length];
                    Array.ConstrainedCopy(cf.Data[mi][av], 0, AzimData, 0, AzimData.Length);
                    Data.Add(AzimData);
                    if (AzimData.Length > GateCount) {
                        GateCount = AzimData.Length;
                    }
                    for (int g = 0; g < AzimData.Length; g++) {
                        float dpt = AzimData[g];
                        if (float.IsNegativeInfinity(dpt) || float.IsNaN(dpt)) {
                            continue;
                        }
                        if (dpt < Minimum) {
                            Minimum = dpt;
                        }
                        if (dpt > Maximum) {
                            Maximum = dpt;
                        }
                    }
                    if (Minimum < DataMinima[cf.Moments[mi]]) {
                        DataMinima[cf.Moments[mi]] = Minimum;
                    }
                    if (Maximum > DataMaxima[cf.Moments[mi]]) {
                        DataMaxima[cf.Moments[mi]] = Maximum;
                    }
                }
                // Half of median gap plus beam width: a 1.0° gap and the 1.0° beam width give 1.0.
                // The value does not depend on the ray, so each pass of the loop sets the same
                // number.
                b.RayTolerance = (float)(RadarGateToSeparationRatio + b.RadarInfo.BeamWidth) / 2;
                DateTime RayStartTime = cf.StartTime.AddSeconds(cf.Times[av]);
                // Ray time is the volume start time plus that ray's offset in seconds.
                Ray r = new Ray(cf.Azimuths[av], cf.Elevations[av], RayStartTime, cf.RangeToFirstGate[av], cf.GateSize[av], Data);
                r.SourceRay = av;
                r.RotationAngle = RotAngle[av];
                r.RadarLocation = PlatPos[av];
                // Every moment gets the volume's first Nyquist velocity and unambiguous range.
                for (int i = 0; i < cf.Moments.Length; i++) {
                    r.NyquistVelocity.Add(cf.NyquistVelocity[0]);
                    r.UnambiguousRange.Add(cf.UnambiguousRange[0]);
                }
                // Each ray records the longest gate count seen so far, including its own.
                r.GateCount = GateCount;
                r.MaxGates = GateCount;
                b.AddRay(r);
            }
            st.Stop();
            // If timestamps run backward on average, rays are sorted by time and then rotation
            // angle and renumbered so that Index matches the new order.
            List<int> InterpretedTimestampDeltas = new List<int>();
            for (int i = 0; i < b.Rays.Count - 1; i++) {
                InterpretedTimestampDeltas.Add((int)(b.Rays[i + 1].Time.Ticks - b.Rays[i].Time.Ticks));
            }
            if (InterpretedTimestampDeltas.Average() < 0) {
                b.Rays = b.Rays.OrderBy(x => x.Time).ThenBy(x => x.RotationAngle).ToList();
                for (int i = 0; i < b.Rays.Count; i++) {
                    b.Rays[i].Index = i;
                }
            }
            b.GateCount = GateCount;
            int FinalRayCount = b.Rays.Count();
            b.Products = DataMaxima.Keys.ToList();
            b.Minima = DataMinima;
            b.Maxima = DataMaxima;
            // Each lookup bucket spans twice the median gap. With a 1.0° gap the divisor is 2 and
            // the table has (int)(360 / 2 + 0.5) + 1 = 181 buckets, so bucket 180 covers angles
            // near 360.
            b.AngleDivisor = (float)(RadarGateToSeparationRatio * 2);
            b.RayLookupTable = new int[(int)((360d / b.AngleDivisor) + 0.5) + 1];
            for (int i = 0; i < b.RayLookupTable.Length; i++) {
                b.RayLookupTable[i] = -1;
            }
            // Each ray goes into the bucket nearest its rotation angle; when two rays share a
            // bucket the later one wins. Stored values are list positions in the current order.
            for (int i = 0; i < b.Rays.Count(); i++) {
                b.RayLookupTable[(int)(((double)b.Rays[i].RotationAngle / b.AngleDivisor) + 0.5)] = i;
            }
            // Same order of steps as the constructors: geometry first, then textures with rays
            // sorted by rotation angle, then back to Index order.
            st.Restart();
            b.vbo = b.GenerateGeometry();
            b.Rays = b.Rays.OrderBy(x => x.RotationAngle).ToList();
            for (int i = 0; i < b.Products.Count; i++) {
                b.TextureData.Add(b.GenerateProductTexture(i));
            }
            b.Rays = b.Rays.OrderBy(x => x.Index).ToList();
            st.Stop();
            b.Name = b.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + b.FixedTiltAngle.ToString("0.0") + "_" + b.RadarInfo.Name;
            if (cf.Heading != null) {
                b.AircraftHeading = cf.Heading[0];
            }
            // Azimuths of the rays whose rotation angle is nearest 0 and 180. EndPoints 0 and 1
            // are then placed from the radar site along these azimuths at SweepRange on the WGS84
            // ellipsoid.
            b.SampleAzimuths[0] = b.Rays[Statistics.GetClosestIndex(b.Rays.Select(x => x.RotationAngle).ToList(), 0)].Azimuth;
            b.SampleAzimuths[1] = b.Rays[Statistics.GetClosestIndex(b.Rays.Select(x => x.RotationAngle).ToList(), 180)].Azimuth;
            b.SweepRange = b.Rays[0].RangeToFirstGate + GateCount * b.Rays[0].GateSize;
            GeodeticCalculator __gc = new GeodeticCalculator();
            b.EndPoints[0] = __gc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(b.RadarInfo.Latitude, b.RadarInfo.Longitude), b.SampleAzimuths[0], b.SweepRange);
            b.EndPoints[1] = __gc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(b.RadarInfo.Latitude, b.RadarInfo.Longitude), b.SampleAzimuths[1], b.SweepRange);
            // Listeners hear about the sweep only after its mesh and textures exist.
            Dispatcher.SendEvent(new SweepLoadedEvent(ds, b));
            return b;
        }
        #endregion
        #region Geometry Generation
        /// <summary>
        /// Computes angular bounds for each ray and a grid of vertex columns at those bounds, with
        /// gates sampled every GTBRatio raw gates, then emits two triangles per ray per gate
        /// segment. Rays are sorted by rotation angle for the build and put back in Index order
        /// before returning, so callers that need rotation order for textures must sort again.
        /// </summary>
        protected MeshDatasetGeometry GenerateGeometry() {
			// Runs before the sort, so the rotation direction comes from consecutive rays in the
			// order Rays has on entry.
			GetRotationDirection();
			Stopwatch sw = new Stopwatch();
			sw.Start();
			Rays = Rays.OrderBy(x => x.RotationAngle).ToList();
			// Gap threshold in beam widths: RayTolerance 1.0 with beam width 1.0 gives 2.0.
			double RaySpan = (RayTolerance * 2) / RadarInfo.BeamWidth;
			for (int i = 0; i < Rays.Count(); i++) {
				int beforeIndex = (i - 1) >= 0 ? i - 1 : Rays.Count - 1;
				int afterIndex = (i + 1) < Rays.Count ? i + 1 : 0;
				double leftDiff = AngleMath.BoundAngle(Rays[i].RotationAngle - Rays[beforeIndex].RotationAngle) / 2;
				double rightDiff = AngleMath.BoundAngle(Rays[afterIndex].RotationAngle - Rays[i].RotationAngle) / 2;
				// When the previous ray is close enough and its TopBound is already set (negative
				// infinity counts as unset), the bottom bound reuses that TopBound so the two
				// beams share one edge; otherwise the beam gets a default half width of BeamWidth
				// × RaySpan / 2 below its angle.
				if (leftDiff < RaySpan && !double.IsNegativeInfinity(Rays[beforeIndex].TopBound)) {
					Rays[i].BottomBound = Rays[beforeIndex].TopBound;
				} else {
					Rays[i].BottomBound = Rays[i].RotationAngle - RadarInfo.BeamWidth * RaySpan / 2;
				}
				// The top bound is the midpoint to the next ray when that ray is close enough:
				// rays at 10° and 11° give a half gap of 0.5 and a top bound of 10.5°, which the
				// next ray then reuses as its bottom bound.
				if (rightDiff < RaySpan) {
					Rays[i].TopBound = Rays[i].RotationAngle + rightDiff;
				} else {
					Rays[i].TopBound = Rays[i].RotationAngle + RadarInfo.BeamWidth * RaySpan / 2;
				}
			}
			sw.Stop();
			List<byte> ForwardBoundsAdjacency, BackwardBoundsAdjacency;
			GetBeamAdjacency(out ForwardBoundsAdjacency, out BackwardBoundsAdjacency);
			double SweepRadarMin = Rays[0].RangeToFirstGate;
			double SweepGateSize = Rays[0].GateSize;
			// Range to the first gate, counted in gates; it is subtracted from each sampled gate
			// index so that texture column 0 lines up with the first gate. A first gate at 300
			// with 150 spacing makes the gate coordinate at raw gate 0 equal to -2.
			float PlanarRadarGateX = (float)(SweepRadarMin / SweepGateSize);
            double GeometryGateSegmentDistance;
            // Mesh rows are spaced about this distance apart in range. With 150 spacing, GTBRatio
            // = (int)(25000 / 150) + 1 = 167, and 500 gates give ceil(500 / 167) + 1 = 4 rows, at
            // raw gates 0, 167, 334 and 501.
            GeometryGateSegmentDistance = 25000;
			int GTBRatio = Math.Max(1, (int)(GeometryGateSegmentDistance / SweepGateSize) + 1);
			int GapCount = ForwardBoundsAdjacency.Where(x => x == 0).Count();
			// One vertex column per ray, one extra per gap for the top edge of the beam before it,
			// and one more to close the circle.
			int PlanarBeamCount = Rays.Count() + GapCount + 1;
			int PlanarGateCount = (int)Math.Ceiling((double)GateCount / (double)GTBRatio) + 1;
			float[,] PlanarX = new float[PlanarBeamCount, PlanarGateCount];
			float[,] PlanarY = new float[PlanarBeamCount, PlanarGateCount];
			float[,] PlanarRadarGateIndices = new float[PlanarBeamCount, PlanarGateCount];
			float[,] PlanarRadarBeamIndices = new float[PlanarBeamCount, PlanarGateCount];
			int[,] PlanarIndices = new int[PlanarBeamCount, PlanarGateCount];
			// Each vertex is four floats: the cosine position, the sine position, the gate
			// coordinate and the beam coordinate.
			int PointSize = (sizeof(float) * 4);
			int PointCount = PlanarBeamCount * PlanarGateCount;
			int PlanarPointCounter = 0;
			int PlanarBeamCounter = 0;
			// Each ray writes a column at its bottom bound with beam coordinate i − 0.5. A gap
			// after the ray adds a column at its top bound with coordinate i + 0.5, so the beam
			// ends there. If the last ray is adjacent to the first, the closing column reuses
			// column 0's positions with coordinate i + 0.5, so the beam coordinate keeps rising
			// instead of jumping back to -0.5.
			for (int i = 0; i < Rays.Count(); i++) {
				for (int j = 0; j < PlanarGateCount; j++) {
					int RawGateIndex = j * GTBRatio;
					double DistancePerGate = RawGateIndex * SweepGateSize;
					float PlanarRadarRange = RawGateIndex - PlanarRadarGateX;
					float RadarRayIndex = i - 0.5f;
					// Planar distance is gate distance times cos(|FixedTiltAngle|), measured from
					// gate index 0 rather than from the first gate.
					PlanarX[PlanarBeamCounter, j] = (float)(Math.Sin(AngleMath.Radians(Rays[i].BottomBound)) * DistancePerGate * Math.Cos(AngleMath.Radians(Math.Abs(FixedTiltAngle))));
					PlanarY[PlanarBeamCounter, j] = (float)(Math.Cos(AngleMath.Radians(Rays[i].BottomBound)) * DistancePerGate * Math.Cos(AngleMath.Radians(Math.Abs(FixedTiltAngle))));
					PlanarRadarGateIndices[PlanarBeamCounter, j] = PlanarRadarRange;
					PlanarRadarBeamIndices[PlanarBeamCounter, j] = RadarRayIndex;
					PlanarIndices[PlanarBeamCounter, j] = PlanarPointCounter;
					PlanarPointCounter++;
				}
				PlanarBeamCounter++;
				if (ForwardBoundsAdjacency[i] == 0) {
					for (int j = 0; j < PlanarGateCount; j++) {
						int RawGateIndex = j * GTBRatio;
						double DistancePerGate = RawGateIndex * SweepGateSize;
						float PlanarRadarRange = RawGateIndex - PlanarRadarGateX;
						float RadarRayIndex = i + 0.5f;
						PlanarX[PlanarBeamCounter, j] = (float)(Math.Sin(AngleMath.Radians(Rays[i].TopBound)) * DistancePerGate * Math.Cos(AngleMath.Radians(Math.Abs(FixedTiltAngle))));
						PlanarY[PlanarBeamCounter, j] = (float)(Math.Cos(AngleMath.Radians(Rays[i].TopBound)) * DistancePerGate * Math.Cos(AngleMath.Radians(Math.Abs(FixedTiltAngle))));
						PlanarRadarGateIndices[PlanarBeamCounter, j] = PlanarRadarRange;
						PlanarRadarBeamIndices[PlanarBeamCounter, j] = RadarRayIndex;
						PlanarIndices[PlanarBeamCounter, j] = PlanarPointCounter;
						PlanarPointCounter++;
					}
					PlanarBeamCounter++;
				} else if (i == Rays.Count - 1 && ForwardBoundsAdjacency[i] == 1) {
					for (int j = 0; j < PlanarGateCount; j++) {
						float PlanarRadarRange = (j * GTBRatio) - PlanarRadarGateX;
						float RadarRayIndex = i + 0.5f;
						PlanarX[PlanarBeamCounter, j] = PlanarX[0, j];
						PlanarY[PlanarBeamCounter, j] = PlanarY[0, j];
						PlanarRadarGateIndices[PlanarBeamCounter, j] = PlanarRadarRange;
						PlanarRadarBeamIndices[PlanarBeamCounter, j] = RadarRayIndex;
						PlanarIndices[PlanarBeamCounter, j] = PlanarPointCounter;
						PlanarPointCounter++;
					}
					PlanarBeamCounter++;
				}
			}
			DataStream VertexData = new DataStream(PointCount * PointSize, false, true);
			DataStream IndexData = new DataStream((Rays.Count() * (PlanarGateCount - 1)) * sizeof(int) * 6, false, true);
			for (int i = 0; i < PlanarBeamCount; i++) {
				for (int j = 0; j < PlanarGateCount; j++) {
					VertexData.Write(PlanarY[i, j]);
					VertexData.Write(PlanarX[i, j]);
					VertexData.Write(PlanarRadarGateIndices[i, j]);
					VertexData.Write(PlanarRadarBeamIndices[i, j]);
				}
			}
			int Primitives = 0;
			PlanarBeamCounter = 0;
			// Each ray fills the strip between its column and the next one, wrapping to column 0,
			// with two triangles per gate segment. After a gapped ray the top-bound column is
			// skipped, so no triangles fill the gap.
			for (int r = 0; r < Rays.Count(); r++) {
				int this0 = PlanarBeamCounter;
				int this1 = PlanarBeamCounter + 1;
				if (this1 == PlanarBeamCount) { this1 = 0; }
				for (int g = 0; g < PlanarGateCount - 1; g++) {
					IndexData.Write((int)PlanarIndices[this0, g]);
					IndexData.Write((int)PlanarIndices[this1, g + 1]);
					IndexData.Write((int)PlanarIndices[this0, g + 1]);
					IndexData.Write((int)PlanarIndices[this0, g]);
					IndexData.Write((int)PlanarIndices[this1, g]);
					IndexData.Write((int)PlanarIndices[this1, g + 1]);
					Primitives += 2;
				}
				PlanarBeamCounter++;
				if (ForwardBoundsAdjacency[r] == 0) {
					PlanarBeamCounter++;
				}
			}
			VertexData.Position = 0;
			IndexData.Position = 0;
			// Restores Index order; the bounds set above stay on the Ray objects.
			Rays = Rays.OrderBy(x => x.Index).ToList();
			// Adjacency flags are stored as 1D textures, which Render binds alongside the product
			// texture.
			return new MeshDatasetGeometry(PointSize, PointCount, Primitives, VertexData, IndexData) {
				NextBeamAdjacency = TextureObject1D.FromArray(ForwardBoundsAdjacency.ToArray()),
				PrevBeamAdjacency = TextureObject1D.FromArray(BackwardBoundsAdjacency.ToArray()),
			};
		}
		/// <summary>
		/// Packs product prod into an R32_Float texture GateCount wide with one row per ray in the
		/// current ray order, using a row pitch of GateCount × 4 bytes. Negative infinity becomes
		/// -2.0e38 and NaN becomes -3.0e38, the values Render passes as DAT_NoData and DAT_RF.
		/// </summary>
		public TextureObject2D GenerateProductTexture(int prod) {
			float[] prodData = new float[Rays.Count() * GateCount];
			for (int i = 0; i < Rays.Count(); i++) {
				for (int j = 0; j < GateCount; j++) {
					float Dp = Rays[i].GetValue(prod, j);
					if (float.IsNegativeInfinity(Dp)) {
						Dp = -2.0e38f;
					}
					if (float.IsNaN(Dp)) {
						Dp = -3.0e38f;
					}
					prodData[i * GateCount + j] = Dp;
				}
			}
			Texture2DDescription td = new Texture2DDescription() {
				ArraySize = 1,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.None,
				Format = Format.R32_Float,
				MipLevels = 1,
				OptionFlags = ResourceOptionFlags.None,
				Usage = ResourceUsage.Default,
				Width = GateCount,
				Height = Rays.Count(),
				SampleDescription = new SampleDescription(1, 0)
			};
			Texture2D Handle;
			using (DataStream berrs = new DataStream(prodData, true, true)) {
				Handle = new Texture2D(Renderer.device, td, new DataRectangle(GateCount * sizeof(float), berrs));
			}
			ShaderResourceViewDescription viewDescription = new ShaderResourceViewDescription() {
				Format = td.Format,
				Dimension = ShaderResourceViewDimension.Texture2D,
				MipLevels = td.MipLevels,
				MostDetailedMip = 0,
			};
			ShaderResourceView handleSV = new ShaderResourceView(Renderer.device, Handle, viewDescription);
			return new TextureObject2D() {
				Device = Renderer.device,
				Texture = Handle,
				TextureSRV = handleSV,
				RayLength = GateCount
			};
		}
		#endregion
		#region Dataset Renderer
		/// <summary>
		/// Binds the mesh, switches to a temporary rasterizer state with no culling, sets the
		/// shared constants and the optional filter texture, and draws only when prod maps to a
		/// product code. The previous rasterizer state is restored and the temporary one disposed
		/// whether or not anything was drawn.
		/// </summary>
		public override void Render(string prod, string filter) {
			Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_InputLayout;
			Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
			Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vbo.VertexBuffer, vbo.VertexSize, 0));
			Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(vbo.IndexBuffer, vbo.IndexBufferFormat, 0);

			var prevRasterizerState = Renderer.device.ImmediateContext.Rasterizer.State;
			var rasterizerStateDescription = new RasterizerStateDescription() {
				CullMode = CullMode.None,
				FillMode = FillMode.Solid,
			};
			var activeRasterizerState = RasterizerState.FromDescription(Renderer.device, rasterizerStateDescription);
			Renderer.device.ImmediateContext.Rasterizer.State = activeRasterizerState;
			Renderer.DAT_TextureGates.Set(GateCount);
			Renderer.DAT_TextureRays.Set(Rays.Count);
			Renderer.DAT_RF.Set(-3.0e38f);
			Renderer.DAT_NoData.Set(-2.0e38f);
			Renderer.DAT_RotatesClockwise.Set(1);
			// A filter name without a product code leaves the filter resource as it was.
			int filterID = GetProductCode(filter);
			if (filterID != -1) {
				Renderer.DAT_filterData.SetResource(TextureData[filterID].TextureSRV);
			}
			int prodID = GetProductCode(prod);
			if (prodID != -1) {
				ColorPaletteInstance palette = ColorPaletteManager.Get(prod);
				Renderer.DAT_valueData.SetResource(TextureData[prodID].TextureSRV);
				Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
				Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);
				Renderer.DAT_EnableRGB.Set(0);
				Renderer.DAT_nSteps.Set(palette.ColorPalette.Values.Count);
				Renderer.DAT_ColorSteps.SetResource(palette.ColorPalette.PaletteTexture.TextureSRV);
				Renderer.DAT_UserScaler.Set((float)palette.UserScaler);
				Renderer.DAT_UserOffset.Set((float)palette.UserOffset);
				Renderer.DAT_Scaler.Set((float)palette.Scaler);
				Renderer.DAT_Offset.Set((float)palette.Offset);
				// Every effect pass draws the whole mesh, three indices per triangle.
				for (int p = 0; p < Renderer.DAT_RenderCartesianMeshPalette.Description.PassCount; p++) {
					Renderer.DAT_RenderCartesianMeshPalette.GetPassByIndex(p).Apply(Renderer.device.ImmediateContext);
					Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
				}
			}
			Renderer.device.ImmediateContext.Rasterizer.State = prevRasterizerState;
			activeRasterizerState.Dispose();
		}
		#endregion
		#region Memory Handling
		/// <summary>
		/// Sum of ray data, mesh and texture sizes, the same parts reported separately by the three
		/// methods below.
		/// </summary>
		public override long GetTotalMemoryUsageBytes() {
			long FinalReading = 0;
			foreach (var ray in Rays) {
				FinalReading += ray.GetMemoryUsageBytes();
			}
			FinalReading += vbo.GetMemoryUsageBytes();
			foreach (var prod in TextureData) {
				FinalReading += prod.GetMemoryUsageBytes();
			}
			return FinalReading;
		}
		public override long GetGeometryMemoryUsageBytes() {
			long FinalReading = 0;
			FinalReading += vbo.GetMemoryUsageBytes();
			return FinalReading;
		}
		public override long GetTextureMemoryUsageBytes() {
			long FinalReading = 0;
			foreach (var prod in TextureData) {
				FinalReading += prod.GetMemoryUsageBytes();
			}
			return FinalReading;
		}
		public override long GetDataMemoryUsageBytes() {
			long FinalReading = 0;
			foreach (var ray in Rays) {
				FinalReading += ray.GetMemoryUsageBytes();
			}
			return FinalReading;
		}
		/// <summary>
		/// The disposed flag makes repeat calls do nothing; handle is disposed only on an explicit
		/// Dispose, not from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					handle.Dispose();
				}
				disposed = true;
			}
		}
		/// <summary>
		/// Suppresses the finalizer once resources have been released.
		/// </summary>
		public override void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~AirborneVerticalSweep() {
			Dispose(false);
		}
		#endregion
	}
}

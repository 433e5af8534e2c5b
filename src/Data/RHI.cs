/*
 * Holds a scan whose rays step through elevation along one bearing, stored in FixedTiltAngle. It
 * is built either by one of three constructors from a loaded sweep or by FromExtractedRays from
 * rays that were already extracted. Each path builds a triangle mesh with BuildGeometry and makes
 * one float texture per product with GenerateProductTexture while Rays is sorted by RawElevation,
 * then puts Rays back in Index order. It then computes the ground end point and a two-point
 * overlay line. GetRay, GetCloseRay and GetClosestRay map an elevation angle to a ray index
 * through RayLookupTable and a walk over neighbouring rays, and GeometryFromTarget uses them to
 * turn section X/Y metres into a target. Render binds the mesh, the adjacency textures and the
 * product textures to shader variables and draws, while GetTerrain builds a separate line list of
 * ground heights along the bearing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using GURU2.Events;
using Gavaghan.Geodesy;
using GURU2.GIS;
using GURU2.Utilities;
using GURU2.Rendering;
using GURU2.GIS.Terrain;
using GURU2.GIS.Projections;
using GURU2.Data.DataSources;
using SlimDX.DXGI;

namespace GURU2.Data
{
  /// <summary>
  /// Rays, RayLookupTable, AngleDivisor, RayTolerance, GateCount, Products, RadarInfo and
  /// RotatesClockwise are not declared in this class; they are inherited from Sweep and are read or
  /// replaced here.
  /// </summary>
  public class RHI : Sweep
  {
    public GeographicalRegion Region;
    /// <summary>
    /// Mesh drawn by Render. Each construction path creates it with BuildGeometry, and
    /// RegenerateGeometry replaces it, disposing the old mesh only after the new one exists.
    /// </summary>
    public MeshDatasetGeometry vbo;
    /// <summary>
    /// Line-list geometry of ground height against range, built by GetTerrain; any previous
    /// instance is disposed before a new one is made.
    /// </summary>
    public PrecalculatedGeometry TerrainVBO;
    /// <summary>
    /// Ground point reached by travelling SweepRange metres from the radar on the bearing
    /// FixedTiltAngle; it supplies the second vertex of SyncOverlay.
    /// </summary>
    public GlobalCoordinates EndPoint;
    /// <summary>
    /// Set to true only in FromExtractedRays. When true, GetRay and GetCloseRay accept any angle
    /// inside a window of half a beam width around the first and last rays' elevations and pass it
    /// to GetClosestRay, and GetBeamAdjacency returns a fixed pattern instead of measuring gaps.
    /// </summary>
    private bool Extracted = false;
    /// <summary>
    /// Lambert projection built from the radar latitude and longitude, with the latitude passed
    /// again as the third argument.
    /// </summary>
    public Lambert projection;
    /// <summary>
    /// Joins the radar name, the start time, the radar name again and FixedTiltAngle to two
    /// decimals; a FixedTiltAngle of 45.678 ends the text with "45.68° RHI".
    /// </summary>
    public override string GetDescription()
    {
      return RadarInfo.Name + " " + GetStartTime().ToString("yyyy/MM/dd' 'HH:mm:ss") + " " + RadarInfo.Name + " " + FixedTiltAngle.ToString("0.00") + "° RHI";
    }

    /// <summary>
    /// Returns the inherited Products list itself, not a copy, so a caller that edits it changes
    /// this sweep's product list.
    /// </summary>
    public override List<string> GetProducts()
    {
      return Products;
    }

    /// <summary>
    /// Outside construction and BuildGeometry, Rays is left in Index order, so this is the time of
    /// the first ray by Index; Enumerable.First throws on an empty list.
    /// </summary>
    public override DateTime GetStartTime()
    {
      return Rays.First().Time;
    }

    /// <summary>
    /// Time of the last ray in list order, which is the highest Index once construction has
    /// restored that order.
    /// </summary>
    public override DateTime GetEndTime()
    {
      return Rays.Last().Time;
    }

    /// <summary>
    /// Finds the ray matching Angle within RayTolerance. It looks up a starting ray in
    /// RayLookupTable, probing one tolerance above and below if that slot is empty, then walks to
    /// the nearest neighbour and accepts it only if it lies within RayTolerance; -1 means no match.
    /// </summary>
    public override int GetRay(double Angle)
    {
      int RayIndex = -1;

      try
      {
        // exact method for RHI extractions
        if (Extracted == true)
        {
          // With a beam width of 1 and rays from 0.5 to 30, the window is the open interval (0.0,
          // 30.5). It uses the first and last rays in list order as the lower and upper ends.
          if(Angle < Rays.Last().RawElevation + RadarInfo.BeamWidth/2.0 && Angle > Rays.First().RawElevation - RadarInfo.BeamWidth/2.0)
          {
            return GetClosestRay(Angle);
          } else
          {
            return -1;
          }
        }
        // Modulates the angle for 2d array usage
        int AngleInteger = (int)(Angle / AngleDivisor + 0.5);
        // The slot index above rounds Angle / AngleDivisor to the nearest integer; Angle 10.3 with
        // AngleDivisor 1.0 gives 10.8, truncated to 10. A slot outside the table leaves RayIndex
        // at -1 and leads to the probes below.
        RayIndex = -1;

        // bounds check the angle integer value
        if (AngleInteger >= 0 && AngleInteger < RayLookupTable.Length)
        {
          // sets the initial ray indexv value
          RayIndex = RayLookupTable[AngleInteger];
        }

        // An empty slot is retried at Angle + RayTolerance and then at Angle - RayTolerance. With
        // AngleDivisor 1.0 and RayTolerance 0.75, Angle 10.3 probes slot 11 and then slot 10.
        if (RayIndex == -1)
        {
          int AngleIntegerUpper = (int)((Angle + RayTolerance) / AngleDivisor + 0.5);

          // Only an index exactly equal to the table length wraps to slot 0; a larger index
          // throws, and the catch at the end turns that into -1.
          if (AngleIntegerUpper == RayLookupTable.Length)
          {
            AngleIntegerUpper = 0;
          }

          RayIndex = RayLookupTable[AngleIntegerUpper];

          if (RayIndex == -1)
          {
            int AngleIntegerLower = (int)((Angle - RayTolerance) / AngleDivisor + 0.5);

            // A negative lower slot wraps to the last slot of the table.
            if (AngleIntegerLower < 0)
            {
              AngleIntegerLower = RayLookupTable.Length - 1;
            }

            RayIndex = RayLookupTable[AngleIntegerLower];
            if (RayIndex == -1)
            {
              return -1;
            }
          }
        }
        // finds the closest ray to the angle

        int Direction = -1;

        // The neighbours on both sides of the starting ray wrap around the ends of Rays, so the
        // first and last rays count as neighbours.
        int LeftIndex = RayIndex - 1;
        int RightIndex = RayIndex + 1;

        // wrap around condition handling for sweeps sweeping CW Direction==1
        // wrap around condition handling for sweeps sweeping CCW Direction==-1
        if (LeftIndex < 0)
        {
          LeftIndex = Rays.Count - 1;
        }
        if (RightIndex == Rays.Count)
        {
          RightIndex = 0;
        }

        // populates the initial Direction if Left side closer
        double LeftAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[LeftIndex].RawElevation);
        double RightAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[RightIndex].RawElevation);
        // Walks toward whichever neighbour is closer to Angle; on a tie the walk goes toward the
        // higher index.
        if (LeftAngleError < RightAngleError)
        {
          Direction = -1;
        }
        else
        {
          Direction = 1;
        }

        int nextIndex = RayIndex + Direction;
        // wrap around condition handling for CW and CCW sweeps
        if (nextIndex < 0)
        {
          nextIndex = Rays.Count - 1;
        }
        if (nextIndex == Rays.Count)
        {
          nextIndex = 0;
        }

        double currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
        double nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);

        // Moves along Rays while the next ray is closer, stopping at the first ray whose next
        // neighbour is no closer. Example, taking separations as plain differences: elevations 1,
        // 2, 3, 4, Angle 3.2, starting ray 0. The left neighbour wraps to index 3 (error 0.8) and
        // the right is index 1 (error 1.2), so the walk goes left. It moves to index 3, then to
        // index 2 (error 0.2), and stops there because index 1 is farther away.
        while (nextDistance < currentDistance)
        {
          RayIndex = nextIndex;

          nextIndex += Direction;
          // wrap around condition handling for CW and CCW sweeps
          if (nextIndex < 0)
          {
            nextIndex = Rays.Count - 1;
          }
          if (nextIndex == Rays.Count)
          {
            nextIndex = 0;
          }

          currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
          nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);
        }

        // The walk always ends on some ray; this check rejects it when even the nearest ray is
        // RayTolerance or more away.
        if (AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation) < RayTolerance)
        {
          return RayIndex;
        }
      }
      catch { }
      // Any exception in the lookup, such as an index past the table or an empty Rays list, is
      // swallowed by the catch above and reported as -1, the same result as no match.
      return -1;
    }



    /// <summary>
    /// Same search as GetRay, but the final acceptance uses the caller's Tolerance; the fallback
    /// probes still step by RayTolerance.
    /// </summary>
    public override int GetCloseRay(double Angle, double Tolerance)
    {
      int RayIndex = -1;

      try
      {
        // exact method for RHI extractions
        if(Extracted == true)
        {
          if (Angle < Rays.Last().RawElevation + RadarInfo.BeamWidth / 2.0 && Angle > Rays.First().RawElevation - RadarInfo.BeamWidth / 2.0)
          {
            return GetClosestRay(Angle);
          }
          else
          {
            return -1;
          }
        }
        // Modulates the angle for 2d array usage
        int AngleInteger = (int)(Angle / AngleDivisor + 0.5);
        // Unlike GetRay, this lookup has no range check; a slot outside the table throws, and the
        // method returns -1 through the catch.
        RayIndex = RayLookupTable[AngleInteger];

        if (RayIndex == -1)
        {
          int AngleIntegerUpper = (int)((Angle + RayTolerance) / AngleDivisor + 0.5);
          if (AngleIntegerUpper == RayLookupTable.Length)
          {
            AngleIntegerUpper = 0;
          }
          RayIndex = RayLookupTable[AngleIntegerUpper];

          if (RayIndex == -1)
          {
            int AngleIntegerLower = (int)((Angle - RayTolerance) / AngleDivisor + 0.5);
            if (AngleIntegerLower < 0)
            {
              AngleIntegerLower = RayLookupTable.Length - 1;
            }
            RayIndex = RayLookupTable[AngleIntegerLower];
            if (RayIndex == -1)
            {
              return -1;
            }
          }
        }
        // finds the closest ray to the angle

        int Direction = -1;

        int LeftIndex = RayIndex - 1;
        int RightIndex = RayIndex + 1;

        // wrap around condition handling for sweeps sweeping CW Direction==1
        // wrap around condition handling for sweeps sweeping CCW Direction==-1
        if (LeftIndex < 0)
        {
          LeftIndex = Rays.Count - 1;
        }
        if (RightIndex == Rays.Count)
        {
          RightIndex = 0;
        }

        // populates the initial Direction if Left side closer
        double LeftAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[LeftIndex].RawElevation);
        double RightAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[RightIndex].RawElevation);
        if (LeftAngleError < RightAngleError)
        {
          Direction = -1;
        }
        else
        {
          Direction = 1;
        }

        int nextIndex = RayIndex + Direction;
        // wrap around condition handling for CW and CCW sweeps
        if (nextIndex < 0)
        {
          nextIndex = Rays.Count - 1;
        }
        if (nextIndex == Rays.Count)
        {
          nextIndex = 0;
        }

        double currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
        double nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);

        while (nextDistance < currentDistance)
        {
          RayIndex = nextIndex;

          nextIndex += Direction;
          // wrap around condition handling for CW and CCW sweeps
          if (nextIndex < 0)
          {
            nextIndex = Rays.Count - 1;
          }
          if (nextIndex == Rays.Count)
          {
            nextIndex = 0;
          }

          currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
          nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);
        }

        // Here the acceptance test uses the Tolerance passed in, so a larger value accepts rays
        // that GetRay would reject.
        if (AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation) < Tolerance)
        {
          return RayIndex;
        }
      }
      catch { }
      return -1;
    }

    /// <summary>
    /// Returns the nearest ray with no distance limit. It widens the table search until it finds a
    /// filled slot, then uses the same neighbour walk as GetRay; -1 comes only from an exception.
    /// </summary>
    public override int GetClosestRay(double Angle)
    {
      int RayIndex = -1;

      try
      {
        // Modulates the angle for 2d array usage
        int AngleInteger = (int)(Angle / AngleDivisor + 0.5);

        // No range check is made on this slot; an index outside the table throws and yields -1.
        RayIndex = RayLookupTable[AngleInteger];

        if (RayIndex == -1)
        {
          // Checks slots i places above and below the start, wrapping each once around the table.
          // Starting at slot 10, it tries 11 and 9, then 12 and 8, and so on. If no slot is
          // filled, the widening index eventually runs past the table and the exception caught
          // below gives -1.
          int i = 1;
          while (RayIndex == -1)
          {
            int AngleIntegerUpper = AngleInteger + i;
            int AngleIntegerLower = AngleInteger - i;
            if (AngleIntegerUpper >= RayLookupTable.Length)
            {
              AngleIntegerUpper -= RayLookupTable.Length;
            }
            if (AngleIntegerLower < 0)
            {
              AngleIntegerLower += RayLookupTable.Length;
            }

            // The upper slot is tested first, so when two filled slots are equally far away the
            // higher one is taken.
            if (RayLookupTable[AngleIntegerUpper] > -1)
            {
              RayIndex = RayLookupTable[AngleIntegerUpper];
            }
            else if (RayLookupTable[AngleIntegerLower] > -1)
            {
              RayIndex = RayLookupTable[AngleIntegerLower];
            }
            i++;
          }
        }
        // finds the closest ray to the angle

        int Direction = -1;

        int LeftIndex = RayIndex - 1;
        int RightIndex = RayIndex + 1;

        // wrap around condition handling for sweeps sweeping CW Direction==1
        // wrap around condition handling for sweeps sweeping CCW Direction==-1
        if (LeftIndex < 0)
        {
          LeftIndex = Rays.Count - 1;
        }
        if (RightIndex == Rays.Count)
        {
          RightIndex = 0;
        }

        // populates the initial Direction if Left side closer
        double LeftAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[LeftIndex].RawElevation);
        double RightAngleError = AngleMath.GetAzimuthalSeparation(Angle, Rays[RightIndex].RawElevation);
        if (LeftAngleError < RightAngleError)
        {
          Direction = -1;
        }
        else
        {
          Direction = 1;
        }

        int nextIndex = RayIndex + Direction;
        // wrap around condition handling for CW and CCW sweeps
        if (nextIndex < 0)
        {
          nextIndex = Rays.Count - 1;
        }
        if (nextIndex == Rays.Count)
        {
          nextIndex = 0;
        }

        double currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
        double nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);

        while (nextDistance < currentDistance)
        {
          RayIndex = nextIndex;

          nextIndex += Direction;
          // wrap around condition handling for CW and CCW sweeps
          if (nextIndex < 0)
          {
            nextIndex = Rays.Count - 1;
          }
          if (nextIndex == Rays.Count)
          {
            nextIndex = 0;
          }

          currentDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[RayIndex].RawElevation);
          nextDistance = AngleMath.GetAzimuthalSeparation(Angle, Rays[nextIndex].RawElevation);
        }

        // The ray is returned however far it is from Angle; callers that need a limit must check
        // the separation themselves.
        return RayIndex;
      }
      catch { }
      return -1;
    }

    /// <summary>
    /// Takes the median of the signed separations between consecutive rays in the current list
    /// order and maps a positive median to 0 and anything else to 1. The result is stored in
    /// RotatesClockwise and returned.
    /// </summary>
    public override int GetRotationDirection()
    {
      int Direction = 0;
      List<double> AzimuthalSeparation = new List<double>();
      // calculate azimuth differences between ray n and n+1
      for (int i = 0; i < Rays.Count - 1; i++)
      {
        // Uses the list order at the time of the call; BuildGeometry calls this before it sorts
        // Rays by elevation.
        AzimuthalSeparation.Add(AngleMath.GetSignedAzimuthalSeparation(Rays[i].RawElevation, Rays[i + 1].RawElevation));
      }
      // Median of those angles are taken
      double med = Statistics.Median(AzimuthalSeparation);

      // if that median is greater than 0 the direction is 0, otherwise it is 1
      if (med > 0)
      {
        Direction = 0;
      }
      else
      {
        Direction = 1;
      }
      // The value is kept in the inherited RotatesClockwise field as well as returned.
      RotatesClockwise = Direction;
      return Direction;
    }

    /// <summary>
    /// true if the azimuth of ray n and n+1 are within the raytolerance
    /// </summary>
    public override void GetBeamAdjacency(out List<byte> NextAdjacency, out List<byte> PrevAdjacency)
    {
      NextAdjacency = new List<byte>();
      PrevAdjacency = new List<byte>();

      if (Extracted == true)
      {
        // For extracted rays, only the outer edges are open. With 4 rays, PrevAdjacency is 0,1,1,1
        // and NextAdjacency is 1,1,1,0.
        PrevAdjacency.Add((byte)0);
        NextAdjacency.Add((byte)1);
        for (int i = 1; i < Rays.Count - 1; i++)
        {
          PrevAdjacency.Add((byte)1);
          NextAdjacency.Add((byte)1);
        }
        PrevAdjacency.Add((byte)1);
        NextAdjacency.Add((byte)0);
      }
      else
      {
        // Each ray is compared with the following ray, and the last ray with the first, so a sweep
        // with no gap is closed all the way round.
        for (int i = 0; i < Rays.Count; i++)
        {
          int RayN;
          int RayN1;

          RayN = i;
          RayN1 = i + 1;

          if (RayN1 == Rays.Count)
          {
            RayN1 = 0;
          }

          byte Adjacency = 0;
          // Half the separation must be below RayTolerance. With RayTolerance 0.75, a 1.0° step
          // gives 0.5 and marks the pair adjacent, while a 2.0° step gives 1.0 and marks a gap.
          if (AngleMath.GetAzimuthalSeparation(Rays[RayN].RawElevation, Rays[RayN1].RawElevation) / 2.0 < RayTolerance)
          {
            Adjacency = 1;
          }
          NextAdjacency.Add(Adjacency);
        }

        // calculate prev adjacency
        for (int i = 0; i < Rays.Count; i++)
        {
          int RayN;
          int RayN1;

          RayN = i;
          RayN1 = i - 1;

          // Each ray is compared with the one before it, and the first ray with the last,
          // mirroring the loop above.
          if (RayN1 == -1)
          {
            RayN1 = Rays.Count - 1;
          }

          byte Adjacency = 0;
          if (AngleMath.GetAzimuthalSeparation(Rays[RayN].RawElevation, Rays[RayN1].RawElevation) / 2.0 < RayTolerance)
          {
            Adjacency = 1;
          }
          PrevAdjacency.Add(Adjacency);
        }
      }
    }

    /// <summary>
    /// Places a point from the radar latitude and longitude, at a starting height of AltitudeMSL
    /// plus AntennaHeightAGL, using the given azimuth, elevation and range.
    /// </summary>
    protected override GlobalCoordinates GeometryToRender(double Azimuth, double Elevation, double Range)
    {
      return BeamGeometry.GetFinalPosition(new GlobalCoordinates(RadarInfo.Latitude, RadarInfo.Longitude), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
    }

    /// <summary>
    /// Uses the same origin and height as GeometryToRender but returns a BeamGeometry built by
    /// BeamGeometry.ToTarget.
    /// </summary>
    public override BeamGeometry GeometryToTarget(double Azimuth, double Elevation, double Range)
    {
      return BeamGeometry.ToTarget(new GlobalCoordinates(new Angle(RadarInfo.Latitude), new Angle(RadarInfo.Longitude)), RadarInfo.AltitudeMSL + RadarInfo.AntennaHeightAGL, Azimuth, Elevation, Range);
    }

    /// <summary>
    /// Provides the data and geolocation information for the target in a RHI section 
    /// </summary>
    /// <param name="X">Horizontal distance in meters along the RHI section from the radar</param>
    /// <param name="Y">Vertical distance in meters along the RHI section from the radar</param>
    /// <returns>BeamGeometry</returns>
    public override BeamGeometry GeometryFromTarget(double X, double Y)
    {
      var geoCalc = new GeodeticCalculator();
      // Converts the section position into an elevation angle and looks up the matching ray with
      // GetRay, so a point outside every ray's tolerance returns null.
      double PointingAngle = GetPointingAngle(X, Y);

      int RayIndex = GetRay(PointingAngle);
      if (RayIndex == -1)
      {
        return null;
      }
      Ray SelectedRay = Rays[RayIndex];

      GlobalCoordinates RadarLoc = SelectedRay.RadarLocation.Coordinates;
      // The range is the straight-line distance from the radar in the section plane; X 3000 and Y
      // 4000 give 5000 m at about 53.13°.
      double Range = Math.Sqrt(X * X + Y * Y);
      // The target uses the selected ray's own radar location, azimuth and elevation rather than
      // the exact pointing angle, so the result lies on that ray's centre line at the computed
      // range.
      return BeamGeometry.ToTarget(RadarLoc, SelectedRay.RadarLocation.Elevation, SelectedRay.Azimuth, SelectedRay.RawElevation, Range);
    }


    /// <summary>
    /// Angle in degrees of the target measured from the horizontal axis of the RHI section, bounded by AngleMath.BoundAngle
    /// </summary>
    /// <param name="X">Horizontal distance in meters along the RHI section from the radar</param>
    /// <param name="Y">Vertical distance in meters along the RHI section from the radar</param>
    /// <returns></returns>
    public double GetPointingAngle(double X, double Y)
    {
      // Atan2 takes Y before X. X 0 and Y 1000 give 90°, and X 1000 and Y 0 give 0°, before
      // AngleMath.BoundAngle is applied.
      return AngleMath.BoundAngle(AngleMath.Degrees(Math.Atan2(Y, X)));
    }

    /// <summary>
    /// One texture per product, in the order of Products, so an index from GetProductCode selects
    /// the matching texture in Render.
    /// </summary>
    public List<TextureObject2D> TextureData = new List<TextureObject2D>();
    /// <summary>
    /// Distance from the radar to the end of the first ray's last gate, set by each construction
    /// path; it stays NegativeInfinity until then.
    /// </summary>
    double SweepRange = double.NegativeInfinity;
    /// <summary>
    /// Used by FromExtractedRays, which fills in every field itself.
    /// </summary>
    public RHI() : base()
    {
    }

    /// <summary>
    /// Builds from a DORADE sweep. BuildGeometry runs first; it sorts Rays by elevation internally
    /// and restores Index order before returning.
    /// </summary>
    public RHI(DataSources.DORADESweep swp, DataFile df) : base(swp, df)
    {
      Type = DatasetLayerType.GeoRHI;
      vbo = BuildGeometry();

      // Textures are made while Rays is sorted by RawElevation, because BuildGeometry gives each
      // mesh row a texture coordinate of i ± 0.5, where i is the ray's position in that same
      // order. Texture row i must therefore hold the data of that ray.
      Rays = Rays.OrderBy(x => x.RawElevation).ToList();

      for (int iProduct = 0; iProduct < Products.Count; iProduct++)
      {
        TextureData.Add(GenerateProductTexture(iProduct));
      }

      // Index order is restored so that GetStartTime, GetEndTime and other list-order code see the
      // rays as loaded.
      Rays = Rays.OrderBy(x => x.Index).ToList();

      UpdateExtrema();
      // The name has the form yyyyMMdd_HHmmss, then the tilt to one decimal, then the radar name;
      // FixedTiltAngle 45.68 gives "_45.7_".
      Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;

      GenerateDescriptionLabel();
      UpdateProductLabels();

      // Based on the first ray only: RangeToFirstGate 2000 m with 1000 gates of 75 m gives 77000
      // m.
      SweepRange = Rays[0].RangeToFirstGate + Rays[0].GateCount * Rays[0].GateSize;

      GeodeticCalculator geoCalc = new GeodeticCalculator();

      // FixedTiltAngle serves as the bearing of a WGS84 geodesic from the radar, so EndPoint marks
      // where the section ends on the ground.
      EndPoint = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(new Angle(RadarInfo.Latitude), new Angle(RadarInfo.Longitude)), new Angle(FixedTiltAngle), SweepRange);

      projection = new Lambert(RadarInfo.Latitude, RadarInfo.Longitude, (double)RadarInfo.Latitude);
      // A one-segment line from the radar to EndPoint. Latitudes and longitudes are multiplied by
      // fixed factors and truncated to int, the third coordinate array is all zero, and the
      // indices 0, 1 join the two points.
      SyncOverlay = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, new int[] { (int)(RadarInfo.Latitude * 23860929.422222223), (int)(EndPoint.Latitude.Degrees * 23860929.422222223) }, new int[] { (int)(RadarInfo.Longitude * 11930464.711111112), (int)(EndPoint.Longitude.Degrees * 11930464.711111112) }, new int[2], new int[] { 0, 1 });
    }

    /// <summary>
    /// Same construction sequence as the DORADE constructor, starting from polar sweep data.
    /// </summary>
    public RHI(PolarSweepData psd, DataFile df) : base(psd, df)
    {
      Type = DatasetLayerType.GeoRHI;
      vbo = BuildGeometry();

      Rays = Rays.OrderBy(x => x.RawElevation).ToList();

      for (int iProduct = 0; iProduct < Products.Count; iProduct++)
      {
        TextureData.Add(GenerateProductTexture(iProduct));
      }

      Rays = Rays.OrderBy(x => x.Index).ToList();

      UpdateExtrema();
      Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;

      GenerateDescriptionLabel();
      UpdateProductLabels();

      SweepRange = Rays[0].RangeToFirstGate + Rays[0].GateCount * Rays[0].GateSize;

      GeodeticCalculator geoCalc = new GeodeticCalculator();

      EndPoint = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(new Angle(RadarInfo.Latitude), new Angle(RadarInfo.Longitude)), new Angle(FixedTiltAngle), SweepRange);

      projection = new Lambert(RadarInfo.Latitude, RadarInfo.Longitude, (double)RadarInfo.Latitude);
      SyncOverlay = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, new int[] { (int)(RadarInfo.Latitude * 23860929.422222223), (int)(EndPoint.Latitude.Degrees * 23860929.422222223) }, new int[] { (int)(RadarInfo.Longitude * 11930464.711111112), (int)(EndPoint.Longitude.Degrees * 11930464.711111112) }, new int[2], new int[] { 0, 1 });
    }

    /// <summary>
    /// Same construction sequence again, taking the sweep at SweepIndex from a CFRadial volume.
    /// </summary>
    public RHI(CFRadialVolume swp, DataFile df, int SweepIndex) : base(swp, df, SweepIndex)
    {
      Type = DatasetLayerType.GeoRHI;
      vbo = BuildGeometry();

      Rays = Rays.OrderBy(x => x.RawElevation).ToList();

      for (int iProduct = 0; iProduct < Products.Count; iProduct++)
      {
        TextureData.Add(GenerateProductTexture(iProduct));
      }

      Rays = Rays.OrderBy(x => x.Index).ToList();

      UpdateExtrema();
      Name = GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + FixedTiltAngle.ToString("0.0") + "_" + RadarInfo.Name;

      GenerateDescriptionLabel();
      UpdateProductLabels();

      SweepRange = Rays[0].RangeToFirstGate + Rays[0].GateCount * Rays[0].GateSize;

      GeodeticCalculator geoCalc = new GeodeticCalculator();

      EndPoint = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(new Angle(RadarInfo.Latitude), new Angle(RadarInfo.Longitude)), new Angle(FixedTiltAngle), SweepRange);

      projection = new Lambert(RadarInfo.Latitude, RadarInfo.Longitude, (double)RadarInfo.Latitude);
      SyncOverlay = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, new int[] { (int)(RadarInfo.Latitude * 23860929.422222223), (int)(EndPoint.Latitude.Degrees * 23860929.422222223) }, new int[] { (int)(RadarInfo.Longitude * 11930464.711111112), (int)(EndPoint.Longitude.Degrees * 11930464.711111112) }, new int[2], new int[] { 0, 1 });
    }

    /// <summary>
    /// Builds an RHI from rays supplied by the caller. It copies the radar and unit metadata,
    /// derives the spacing, tolerance and lookup table from the ray elevations, and builds the mesh
    /// and textures as the constructors do. It then sends a SweepLoadedEvent for ds before
    /// returning.
    /// </summary>
    public static RHI FromExtractedRays(DataSeries ds, Sweep SourceSweep, List<string> Products, List<Ray> Rays, float Azimuth)
    {
      Stopwatch timer = new Stopwatch();
      RHI SynRHI = new RHI();
      SynRHI.Type = DatasetLayerType.GeoRHI;
      // sets the extracted boolean to true, this is used for building RHI extraction VBO
      SynRHI.Extracted = true;

      SynRHI.FileInfo = SourceSweep.FileInfo;
      // The copied radar has AntennaHeightAGL forced to 0, so GeometryToRender and
      // GeometryToTarget start from AltitudeMSL alone.
      SynRHI.RadarInfo = new Radar(SourceSweep.RadarInfo.Frequency) { AltitudeMSL = SourceSweep.RadarInfo.AltitudeMSL, AntennaHeightAGL = 0, AntennaHeading = SourceSweep.RadarInfo.AntennaHeading, AntennaSpeed = SourceSweep.RadarInfo.AntennaSpeed, BeamWidth = SourceSweep.RadarInfo.BeamWidth, Frequency = SourceSweep.RadarInfo.Frequency, Latitude = SourceSweep.RadarInfo.Latitude, Longitude = SourceSweep.RadarInfo.Longitude, Name = SourceSweep.RadarInfo.Name};
      // An altitude below -1000 m is replaced by 0 m.
      if (SynRHI.RadarInfo.AltitudeMSL < -1000)
      {
        SynRHI.RadarInfo.AltitudeMSL = 0;
      }
      SynRHI.SwpNum = 0;
      SynRHI.CutNum = 0;
      SynRHI.VolNum = 0;
      // use the azimuth of the extraction
      SynRHI.FixedTiltAngle = Azimuth;
      // A beam width below 0.1 is replaced by 1, which keeps the RayTolerance and BuildGeometry
      // thresholds away from zero.
      if (SynRHI.RadarInfo.BeamWidth < .1)
      {
        SynRHI.RadarInfo.BeamWidth = 1;
      }

      // median angle spacing between beams
      List<double> Angles = new List<double>();
      // Median spacing between consecutive RawElevation values in the order the rays were passed;
      // elevations 1.0, 1.5, 2.0, 3.0 give steps 0.5, 0.5, 1.0 and a median of 0.5.
      foreach (Ray r in Rays)
      {
        Angles.Add(r.RawElevation);
      }
      List<double> AzimuthDiff = new List<double>();
      for (int i = 0; i < Angles.Count() - 1; i++)
      {
        AzimuthDiff.Add(AngleMath.GetAzimuthalSeparation(Angles[i], Angles[i + 1]));
      }
      double MedianAngleSpacing = Statistics.Median(AzimuthDiff);


      // figure out extraction paramters
      int TotalGates = 0;
      // MaxGateCount becomes GateCount, which sizes the mesh columns and the texture width, and it
      // also feeds SweepRange.
      int MaxGateCount = -1;
      foreach (Ray r in Rays)
      {
        TotalGates += r.GateCount;
        if (r.GateCount > MaxGateCount)
        {
          MaxGateCount = r.GateCount;
        }
      }

      // The units are copied into a new dictionary, so later edits to either sweep's Units do not
      // affect the other.
      SynRHI.Units = new Dictionary<string, string>();
      foreach (string key in SourceSweep.Units.Keys)
      {
        SynRHI.Units.Add(key, SourceSweep.Units[key]);
      }

      timer.Restart();

      for (int iRay = 0; iRay < Rays.Count; iRay++)
      {
        // RayTolerance is half of the median spacing plus the beam width: (0.5 + 1.0) / 2 = 0.75.
        // The same value is assigned on every pass of the loop.
        SynRHI.RayTolerance = (float)(MedianAngleSpacing + SynRHI.RadarInfo.BeamWidth) / 2f;
        Ray r = Rays[iRay];
        SynRHI.AddRay(r);
      }

      timer.Stop();

      // FixedTiltAngle, first set from the Azimuth argument, is replaced by the median azimuth of
      // the added rays, and that median is what EndPoint and Name use.
      SynRHI.FixedTiltAngle = Statistics.Median(SynRHI.Rays.Select(x => x.Azimuth));
      SynRHI.GateCount = MaxGateCount;
      SynRHI.Products = Products;

      // AngleDivisor is twice the median spacing. A spacing of 0.5 gives a divisor of 1.0 and a
      // table of (int)(200 / 1.0 + 0.5) + 1 = 201 slots, all starting at -1.
      SynRHI.AngleDivisor = (float)(MedianAngleSpacing * 2);
      SynRHI.RayLookupTable = new int[(int)(200 / SynRHI.AngleDivisor + .5) + 1];
      for (int iRay = 0; iRay < SynRHI.RayLookupTable.Length; iRay++)
      {
        SynRHI.RayLookupTable[iRay] = -1;
      }
      for (int iRay = 0; iRay < SynRHI.Rays.Count(); iRay++)
      {
        // Elevations are shifted by 100 before division, so -100 to +100 degrees land in slots 0
        // to 200 with divisor 1.0; elevation 10.3 goes to slot (int)(110.8) = 110. A later ray in
        // the same slot overwrites an earlier one.
        SynRHI.RayLookupTable[(int)((SynRHI.Rays[iRay].RawElevation + 100) / SynRHI.AngleDivisor + .5)] = iRay;
      }

      timer.Restart();
      // Passing true makes BuildGeometry use an infinite gap threshold, so every pair of
      // neighbouring rays shares a boundary.
      SynRHI.vbo = SynRHI.BuildGeometry(true);
      timer.Stop();

      // we need these for the data textures to work

      SynRHI.Rays = SynRHI.Rays.OrderBy(x => x.RawElevation).ToList();

      // The elevation sort just above repeats the order BuildGeometry used for texture
      // coordinates, so each texture row belongs to the ray whose mesh rows point at it.
      for (int iProduct = 0; iProduct < SynRHI.Products.Count; iProduct++)
      {
        SynRHI.TextureData.Add(SynRHI.GenerateProductTexture(iProduct));
      }

      // Index order is restored before Name is built from GetStartTime.
      SynRHI.Rays = SynRHI.Rays.OrderBy(x => x.Index).ToList();

      SynRHI.Name = SynRHI.GetStartTime().ToString("yyyyMMdd'_'HHmmss") + "_" + SynRHI.FixedTiltAngle.ToString("0.0") + "_" + SynRHI.RadarInfo.Name;
      SynRHI.UpdateExtrema();

      // Uses MaxGateCount instead of the first ray's own gate count, so the range reaches the
      // longest ray, assuming the first ray's gate size applies to all.
      SynRHI.SweepRange = SynRHI.Rays[0].RangeToFirstGate + MaxGateCount * SynRHI.Rays[0].GateSize;

      GeodeticCalculator geoCalc = new GeodeticCalculator();

      SynRHI.EndPoint = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, new GlobalCoordinates(new Angle(SynRHI.RadarInfo.Latitude), new Angle(SynRHI.RadarInfo.Longitude)), new Angle(SynRHI.FixedTiltAngle), SynRHI.SweepRange);

      SynRHI.projection = new Lambert(SynRHI.RadarInfo.Latitude, SynRHI.RadarInfo.Longitude, (double)SynRHI.RadarInfo.Latitude);
      SynRHI.SyncOverlay = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, new int[] { (int)(SynRHI.RadarInfo.Latitude * 23860929.422222223), (int)(SynRHI.EndPoint.Latitude.Degrees * 23860929.422222223) }, new int[] { (int)(SynRHI.RadarInfo.Longitude * 11930464.711111112), (int)(SynRHI.EndPoint.Longitude.Degrees * 11930464.711111112) }, new int[2], new int[] { 0, 1 });

      // Listeners receive the new RHI through the dispatcher before this method returns it.
      SweepLoadedEvent e = new SweepLoadedEvent(ds, SynRHI);
      Dispatcher.SendEvent(e);
      return SynRHI;
    }


    /// <summary>
    /// Builds the geometry that is rendered in the 3D pane
    /// </summary>
    /// <returns>MeshDatasetGeometry</returns>
    protected MeshDatasetGeometry BuildGeometry(bool Extracted = false)
    {
      // checks to see if we are rotating clockwise or counter clockwise
      GetRotationDirection();
      // GetRotationDirection above runs on the list order as passed in, before the elevation sort.
      // The Extracted parameter only sets TB; GetBeamAdjacency reads the field of the same name.
      Stopwatch timer = new Stopwatch();
      timer.Start();
      // need this for definition of the top and bottom bounds
      Rays = Rays.OrderBy(x => x.RawElevation).ToList();

      // TB is the largest half-gap between neighbouring elevations that still counts as
      // contiguous. RayTolerance 0.75 with a beam width of 1 gives 1.5.
      double TB; // threshold value for checking the azimuth difference before applying the elevation to the top bound

      // tolerance = 1/2 the ray with
      TB = this.RayTolerance * 2 / RadarInfo.BeamWidth;

      // if extracted above threshold values are returned
      TB = Extracted ? double.PositiveInfinity : TB;

      // Gives each ray a bottom and top bound. Inside contiguous runs the bottom reuses the
      // previous ray's top, so neighbouring cells share an edge with no gap or overlap. For
      // elevations 2.0, 2.5, 3.0, the middle ray's top is 2.75, and that becomes the third ray's
      // bottom.
      for (int i = 0; i < Rays.Count(); i++)
      {
        // grab the ray indices of the previous and next rays accounting for the wrap around condition
        int PrevInd = i - 1 >= 0 ? i - 1 : Rays.Count - 1;
        // For i = 0, PrevInd is the last ray, whose TopBound has not been set in this pass and
        // still holds its earlier value; if that value is NegativeInfinity, the bottom falls back
        // to Elevation minus RayTolerance.
        int NextInd = i + 1 < Rays.Count ? i + 1 : 0;

        // if the half way point between the current and previous ray are within tolerance AND the top bound of the previous ray is a number then
        if (((Rays[i].Elevation - Rays[PrevInd].Elevation) / 2) < TB && !Double.IsNegativeInfinity(Rays[PrevInd].TopBound))
        {
          // then use the last rows top bound as the current bottom bound
          Rays[i].BottomBound = Rays[PrevInd].TopBound;
        }
        // otherwise we find the bottom of the current volume by subtracting the beamwidth/2 from the elevation
        else
        {
          // A ray after a gap gets a bottom one RayTolerance below its elevation: 5.0 with
          // tolerance 0.75 gives 4.25.
          Rays[i].BottomBound = (Rays[i].Elevation - RayTolerance);
        }

        // find the difference between the next azimuth and the current azimuth we are checking for a gap
        double Diff = ((Rays[NextInd].Elevation - Rays[i].Elevation) / 2);
        // if the difference between the current azimuth and the next azimuth are within tolerances
        // basically this is the same as checking for a gap in the sweep which would indicate we are at the end of a sweep
        if (Diff < TB)
        {
          // then we calculate the top bound using teh same method as for the bottom bound
          Rays[i].TopBound = (Rays[i].Elevation + Diff);
        }
        else
        {
          // A ray before a gap extends one RayTolerance above its elevation instead of halfway to
          // the next ray.
          Rays[i].TopBound = (Rays[i].Elevation + RayTolerance);
        }
      }
      timer.Stop();

      // build 1d textures to denote adjacency
      List<byte> NextAdjacency, PrevAdjacency;
      // The adjacency bytes follow the elevation-sorted order set above, the same order as the
      // mesh rows and textures.
      GetBeamAdjacency(out NextAdjacency, out PrevAdjacency);

      // here we are generating the azimuth/elevation grid to be rendered using a 2D function.  The reason for this is so that
      // we can make the most of our dynamic range in the z axis and not have to worry about floating point resolution errors in
      // our triangle alignment.  The 2D texture is accessed in the vertex shader using inputaddress + spacing for next angle and
      // inputaddress+1+spacing for next ray
      // building the initial x/y/z vertex array
      double gatecount = (double)Rays[0].RangeToFirstGate;
      // The variable gatecount holds RangeToFirstGate, so DataOffset is that distance in gates:
      // 2000 m with 75 m gates gives about 26.67, which shifts every z value down by that amount.
      double gatesize = (double)Rays[0].GateSize;
      // generating a zoom translation in the z axis so that we can view the data, for some reason vertex shader does not like initial
      // z positions to be > 512 m
      float DataOffset = (float)(gatecount / gatesize);
                               // setting the z spacing, a datapoint every n meters
      double GridSize = 25000;
      // Each mesh column spans Spacing gates, about 25 km. With 75 m gates that is (int)(333.3) +
      // 1 = 334, and the Math.Max keeps it at least 1 for gates longer than 25 km.
      int Spacing = Math.Max(1, (int)(GridSize / gatesize) + 1);
      // calculate the number of extra adjacency vertices that must be added on at the end of the vertex sheet
      int AdjRAYCount = NextAdjacency.Where(x => x == 0).Count();
      // the number of rows in the vertex/ray grid is the number of rays/2 * 1 extra and then we add a bottom cap and a top cap
      int NumRows = (Rays.Count + AdjRAYCount) + 1;
      // how many gates/max gates to render +1 at the bottom and top this is the number of elements in a ray in the grid
      int NumCol = (int)Math.Ceiling((double)GateCount / Spacing) + 1;

      // Rows are one bottom row per ray, one extra top row per ray followed by a gap, and one
      // closing row. Columns cover GateCount in Spacing steps plus one: GateCount 1000 with
      // Spacing 334 gives ceil(2.99) + 1 = 4 columns, at gates 0, 334, 668 and 1002.
      float[,] posi = new float[NumRows, NumCol];
      float[,] posj = new float[NumRows, NumCol];
      float[,] posZ = new float[NumRows, NumCol];
      float[,] texture = new float[NumRows, NumCol];
      int[,] indices = new int[NumRows, NumCol];

      // Each vertex is four 4-byte floats: two position components, z and the texture row
      // coordinate.
      int LineSize = 16;
      int NumVertices = NumRows * NumCol;


      // row iterator for adding extra rows back into the mesh
      int RowInd = 0;
      // IndexCount numbers the vertices in the same row-major order in which they are written to
      // the vertex stream below, so indices[r, c] is a valid offset into that stream.
      int IndexCount = 0;

      // fix the adjacency here by checking for the next adjacency == 1 then make currow++ and skip the bottom cap
      // but decrement if next ray == 0 and add 1 row section
      for (int i = 0; i < Rays.Count; i++)
      {
        // bottom section of beam
        // fills in the ray bottom
        for (int j = 0; j < NumCol; j++)
        {
          // generates linear function to occur over 2000 meters
          // zeroes out at that point this way we get consistent Z scaling from -512 to 2000 m range
          int temp = j * Spacing;
          // GridRange is the column's distance in metres, and the z value is its gate number minus
          // DataOffset; column 1 with Spacing 334 and 75 m gates is 25050 m with z ≈ 307.3.
          double GridRange = temp * gatesize; // Z
          float tempF = temp - DataOffset; // for consistent scaling, z position

          // ever row gets a conical section according to next/prev adjacency
          // converts polar coorinates into cartesian coordinates, the texture will contain the actual values
          posi[RowInd, j] = (float)(Math.Sin(AngleMath.Radians(Rays[i].BottomBound)) * GridRange);
          // posi takes the sine and posj the cosine of the bound, so the cosine part is the
          // horizontal distance and the sine part the height. A 30° bound at 25050 m gives posj ≈
          // 21694 and posi = 12525.
          posj[RowInd, j] = (float)(Math.Cos(AngleMath.Radians(Rays[i].BottomBound)) * GridRange);
          posZ[RowInd, j] = tempF;
          // The bottom row of ray i sits at texture row coordinate i - 0.5, half a row below that
          // ray's data row.
          texture[RowInd, j] = i - 0.5f;
          indices[RowInd, j] = IndexCount++;
        }
        RowInd++;
        // A ray followed by a gap gets its own top row at its TopBound; otherwise the next ray's
        // bottom row serves as its top edge.
        if (NextAdjacency[i] == 0)
        {
          // fills in the ray top of the beam, look ahead by one
          for (int j = 0; j < NumCol; j++)
          {
            // generates linear function to occur over 2000 meters
            // zeroes out at that point this way we get consistent Z scaling from -512 to 2000 m range
            int temp = j * Spacing;
            double GridRange = temp * gatesize; // Z
            float tempF = temp - DataOffset; // for consistent scaling, z position

            // converts polar coorinates into cartesian coordinates, the texture will contain the actual values
            posi[RowInd, j] = (float)(Math.Sin(AngleMath.Radians(Rays[i].TopBound)) * GridRange);
            posj[RowInd, j] = (float)(Math.Cos(AngleMath.Radians(Rays[i].TopBound)) * GridRange);
            posZ[RowInd, j] = tempF;
            // The top row sits at i + 0.5, so the strip between the two rows spans exactly texture
            // row i.
            texture[RowInd, j] = i + 0.5f;
            indices[RowInd, j] = IndexCount++;
          }
          RowInd++;
        }
        //  finish the ray with an extra row of vertices if adjacency is 0
        // i.e we need to stop at the edge of the sweep
        else if (i == Rays.Count - 1 && NextAdjacency[i] == 1)
        {
          // When the last ray is adjacent to the first, a closing row reuses row 0's horizontal
          // and vertical positions so the strip joins back to the start.
          for (int j = 0; j < NumCol; j++)
          {
            // generates linear function to occur over 2000 meters
            // zeroes out at that point this way we get consistent Z scaling from -512 to 2000 m range
            int temp = j * Spacing;
            float tempF = temp - DataOffset; // for consistent scaling, z position

            // same index, duplicate x and y, reposition z
            posi[RowInd, j] = posi[0, j];
            posj[RowInd, j] = posj[0, j];
            posZ[RowInd, j] = tempF;
            texture[RowInd, j] = i + 0.5f;
            indices[RowInd, j] = IndexCount++;
          }
          RowInd++;
        }
      }

      // emplace the data into our initialized arrays
      SlimDX.DataStream vertices = new SlimDX.DataStream((long)(NumVertices * LineSize), false, true);
      // Room for one quad per ray per column gap, with each quad taking six 4-byte indices.
      SlimDX.DataStream Indices = new SlimDX.DataStream((long)(Rays.Count * (NumCol - 1) * 4 * 6), false, true);

      for (int i = 0; i < NumRows; i++)
      {
        for (int j = 0; j < NumCol; j++)
        {
          // posj is written before posi, giving the vertex layout horizontal, vertical, z, texture
          // row.
          vertices.Write(posj[i, j]);
          vertices.Write(posi[i, j]);
          vertices.Write(posZ[i, j]);
          vertices.Write(texture[i, j]);
        }
      }

      int PrimCount = 0;


      // RayInt is the mesh row of the current ray's bottom edge; each quad joins it to the row
      // after it, which is either the next ray's bottom or this ray's own top.
      int RayInt = 0;
      for (int i = 0; i < Rays.Count; i++)
      {
        int Adjacency = RayInt + 1;
        // The row after the last one wraps to row 0.
        if (Adjacency == NumRows)
        {
          // wrap around
          Adjacency = 0;
        }
        for (int j = 0; j < NumCol - 1; j++)
        {
          // Two triangles per quad, (r, c)-(r+1, c+1)-(r, c+1) and (r, c)-(r+1, c)-(r+1, c+1),
          // which is why PrimCount grows by 2.
          Indices.Write(indices[RayInt, j]);
          Indices.Write(indices[Adjacency, j + 1]);
          Indices.Write(indices[RayInt, j + 1]);
          Indices.Write(indices[RayInt, j]);
          Indices.Write(indices[Adjacency, j]);
          Indices.Write(indices[Adjacency, j + 1]);
          PrimCount += 2;
        }
        RayInt++;
        // skip the odd numbered vertex skip since adjacency = 0
        if (NextAdjacency[i] == 0)
        {
          // After a gap, the extra skip passes over the ray's top row so no triangles bridge the
          // gap to the next ray.
          RayInt++;
        }
      }

      vertices.Position = 0;
      Indices.Position = 0;
      // Index order is restored for the caller; the mesh rows stay in elevation order.
      Rays = Rays.OrderBy(x => x.Index).ToList();
      // The adjacency lists become 1D textures on the geometry, which Render binds as
      // DAT_NextAdjacency and DAT_PrevAdjacency.
      return new MeshDatasetGeometry(LineSize, NumVertices, PrimCount, vertices, Indices)
      {
        NextBeamAdjacency = TextureObject1D.FromArray(NextAdjacency.ToArray()),
        PrevBeamAdjacency = TextureObject1D.FromArray(PrevAdjacency.ToArray())
      };
    }

    /// <summary>
    /// Builds a Rays.Count by GateCount float texture of one product, with one row per ray in the
    /// current list order; the construction paths call it while Rays is sorted by elevation.
    /// </summary>
    public TextureObject2D GenerateProductTexture(int prod)
    {
      float[] TextureBuffer = new float[Rays.Count() * GateCount];
      for (int i = 0; i < Rays.Count(); i++)
      {
        for (int j = 0; j < GateCount; j++)
        {
          float val = Rays[i].GetValue(prod, j);
          if (float.IsNegativeInfinity(val))
          {
            // Negative infinity becomes -2E38 and NaN becomes -3E38; Render passes these same two
            // values as DAT_NoData and DAT_RF so the shader can recognise them.
            val = -2E38f;
          }
          if (float.IsNaN(val))
          {
            val = -3E38f;
          }
          // Row-major layout: ray i, gate j is at i * GateCount + j; with 1000 gates, ray 2 gate 5
          // is element 2005.
          TextureBuffer[i * GateCount + j] = val;
        }
      }
      // create texture
      SlimDX.Direct3D11.Texture2DDescription textureDesc = new SlimDX.Direct3D11.Texture2DDescription()
      {
        ArraySize = 1,
        BindFlags = SlimDX.Direct3D11.BindFlags.ShaderResource,
        CpuAccessFlags = SlimDX.Direct3D11.CpuAccessFlags.None,
        Format = SlimDX.DXGI.Format.R32_Float,
        MipLevels = 1,
        OptionFlags = SlimDX.Direct3D11.ResourceOptionFlags.None,
        Usage = SlimDX.Direct3D11.ResourceUsage.Default,
        Width = GateCount,
        Height = Rays.Count(),
        SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0)
      };

      SlimDX.Direct3D11.Texture2D texture;
      using (var texData = new SlimDX.DataStream(TextureBuffer, true, true))
      {
        // The row pitch is GateCount * 4 bytes, one R32_Float per gate; the source stream is
        // disposed once the texture has been created from it.
        texture = new SlimDX.Direct3D11.Texture2D(Renderer.device, textureDesc, new SlimDX.DataRectangle(GateCount * 4, texData));
      }
      // Create Shader Resource View
      SlimDX.Direct3D11.ShaderResourceViewDescription srvDesc = new SlimDX.Direct3D11.ShaderResourceViewDescription()
      {
        Format = textureDesc.Format,
        Dimension = SlimDX.Direct3D11.ShaderResourceViewDimension.Texture2D,
        MipLevels = textureDesc.MipLevels,
        MostDetailedMip = 0
      };

      SlimDX.Direct3D11.ShaderResourceView textureRV = new SlimDX.Direct3D11.ShaderResourceView(Renderer.device, texture, srvDesc);

      // RayLength records the texture width in gates.
      return new TextureObject2D()
      {
        Device = Renderer.device,
        Texture = texture,
        TextureSRV = textureRV,
        RayLength = GateCount
      };
    }

    /// <summary>
    /// Samples terrain height every 10 m along the bearing FixedTiltAngle between Start and Stop
    /// metres from the radar and stores the samples as a line list in TerrainVBO.
    /// </summary>
    public void GetTerrain(double Start, double Stop)
    {
      // takes in the start and stop distance of the 3d terrain render, calculates lat/lon's and casts to the GetHeight() for the height above MSL

      if (TerrainVBO != null)
      {
        // The field is cleared before Dispose, so TerrainVBO never refers to a disposed object.
        PrecalculatedGeometry vboToDestroy = TerrainVBO;
        TerrainVBO = null;
        vboToDestroy.Dispose();
      }

      // This local hides the SweepRange field and leaves out RangeToFirstGate: 1000 gates of 75 m
      // give 75000 m.
      double SweepRange = GateCount * Rays[0].GateSize;
      double ElevationAngle = FixedTiltAngle;

      // An infinite Start selects a default window from 10% before the radar to 10% past the
      // range: -7500 m to 82500 m for a range of 75000 m.
      if (double.IsInfinity(Start))
      {
        Start = 0 - 0.1 * SweepRange;
        Stop = SweepRange * 1.1;
      }

      List<double> RelativeHeight = new List<double>();
      List<double> HeightAboveMSL = new List<double>();

      GlobalCoordinates RadarLocation = new GlobalCoordinates(new Angle(RadarInfo.Latitude), new Angle(RadarInfo.Longitude));

      GeodeticCalculator geoCalc = new GeodeticCalculator();

      // Starting 10 m before Start means the first 10 m step in the loop lands exactly at Start.
      GlobalCoordinates TMP = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, RadarLocation, new Angle(ElevationAngle), Start - 10);

      for (double range = Start; range < Stop; range += 10)
      {
        // Each point is stepped 10 m on from the previous one rather than computed from the radar,
        // so positions accumulate along the geodesic.
        TMP = geoCalc.CalculateEndingGlobalCoordinates(Ellipsoid.WGS84, TMP, new Angle(FixedTiltAngle), 10);

        // The height comes from HeightRetriever for the sample's latitude and longitude; the
        // distance along the section becomes x and the height becomes y.
        float Altitude = HeightRetriever.GetValue(TMP.Latitude.Degrees, TMP.Longitude.Degrees);
        RelativeHeight.Add(range);
        HeightAboveMSL.Add(Altitude);
      }

      // build VBO here
      List<float[]> _Ps = new List<float[]>();
      // Neighbouring samples are paired into LineList segments, so n samples give 2(n - 1)
      // vertices and a single sample gives none.
      for (int i = 0; i < RelativeHeight.Count - 1; i++)
      {

        _Ps.Add(new float[] { (float)RelativeHeight[i], (float)HeightAboveMSL[i] });
        _Ps.Add(new float[] { (float)RelativeHeight[i + 1], (float)HeightAboveMSL[i + 1] });

      }



      TerrainVBO = new PrecalculatedGeometry(VBOType.FloatingPoint);

      TerrainVBO.elements = new SlimDX.Direct3D11.InputElement[]
      {
            new SlimDX.Direct3D11.InputElement("POSITION", 0,Format.R32G32_Float , 0,0)
      };
      TerrainVBO.primitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;

      // Each vertex is two 4-byte floats, matching the R32G32_Float POSITION element.
      TerrainVBO.VertexSize = 8;
      TerrainVBO.VertexCount = _Ps.Count;

      SlimDX.DataStream Vertices = new SlimDX.DataStream(TerrainVBO.VertexSize * TerrainVBO.VertexCount, true, true);

      Vertices.Position = 0;

      foreach (float[] P in _Ps)
      {
        Vertices.Write<float>(P[0]);
        Vertices.Write<float>(P[1]);
      }
      // Once the buffer is built, the staging list is released and a full garbage collection is
      // forced.
      TerrainVBO.BuildVertexBuffer(Vertices);
      _Ps.Clear();
      _Ps = null;
      GC.Collect();

    }

    /// <summary>
    /// Mirrors the elevations across the rays: ray k receives the RawElevation and Elevation of ray
    /// Count-1-k, and all other ray data stays in place. It then rebuilds the lookup table and the
    /// mesh.
    /// </summary>
    public void Invert()
    {
      // Elevations 1, 2, 3 in list order become 3, 2, 1, so the first ray now carries the highest
      // elevation.
      List<double> InvertedValRaw = Rays.Select(x => x.RawElevation).Reverse().ToList();
      List<double> InvertedValElev = Rays.Select(x => x.Elevation).Reverse().ToList();

      for (int iVal = 0; iVal < Rays.Count; iVal++)
      {
        Rays[iVal].RawElevation = InvertedValRaw[iVal];
        Rays[iVal].Elevation = InvertedValElev[iVal];
      }

      // Same table size and slot formula as FromExtractedRays, using the current AngleDivisor and
      // the +100 shift.
      RayLookupTable = new int[(int)(200 / AngleDivisor + .5) + 1];
      for (int iRay = 0; iRay < RayLookupTable.Length; iRay++)
      {
        RayLookupTable[iRay] = -1;
      }
      for (int iRay = 0; iRay < Rays.Count(); iRay++)
      {
        RayLookupTable[(int)((Rays[iRay].RawElevation + 100) / AngleDivisor + .5)] = iRay;
      }
      // The mesh bounds depend on the elevations, so the geometry is rebuilt after the swap.
      RegenerateGeometry();
    }

    /// <summary>
    /// The new mesh is built before the old one is disposed, so vbo never refers to disposed
    /// geometry; if BuildGeometry throws, the old mesh stays in place.
    /// </summary>
    protected void RegenerateGeometry()
    {
      MeshDatasetGeometry OldGeometry = vbo;
      vbo = BuildGeometry();
      OldGeometry.Dispose();
    }

    /// <summary>
    /// Binds the mesh and draws it once per effect pass. Known composite names take three product
    /// textures and use the RGB effect; any other name is looked up as a single product and drawn
    /// with its colour palette.
    /// </summary>
    public override void Render(string prod, string filter)
    {
      Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.DAT_InputLayout;
      Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
      Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(vbo.VertexBuffer, vbo.VertexSize, 0));
      Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(vbo.IndexBuffer, vbo.IndexBufferFormat, 0);

      // store and set the rasterizer
      var oldRs = Renderer.device.ImmediateContext.Rasterizer.State;
      // Culling is turned off so the section's triangles are drawn from both sides, whatever their
      // winding.
      var rsd = new SlimDX.Direct3D11.RasterizerStateDescription();
      rsd.CullMode = SlimDX.Direct3D11.CullMode.None;
      rsd.FillMode = SlimDX.Direct3D11.FillMode.Solid;
      var newRs = SlimDX.Direct3D11.RasterizerState.FromDescription(Renderer.device, rsd);
      Renderer.device.ImmediateContext.Rasterizer.State = newRs;

      Renderer.DAT_TextureGates.Set(GateCount);
      Renderer.DAT_TextureRays.Set(Rays.Count());
      // These are the same sentinels that GenerateProductTexture writes for NaN and negative
      // infinity.
      Renderer.DAT_RF.Set((-3E38f));
      Renderer.DAT_NoData.Set((-2E38f));
      // The shader receives a constant 1 here, whatever GetRotationDirection stored.
      Renderer.DAT_RotatesClockwise.Set(1);

      // The filter texture is bound only when the filter name matches a product.
      int ProdIndex = GetProductCode(filter);

      if (ProdIndex != -1)
      {
        Renderer.DAT_filterData.SetResource(TextureData[ProdIndex].TextureSRV);
      }


      // Each composite branch looks up three product codes, binds the first as the value texture
      // and all three as R, G and B, sets a mode number on DAT_EnableRGB, and draws with
      // DAT_RenderCartesianMeshRGB.
      if (prod == "CPSD-88D")
      {
        int RHOInd = GetProductCode("RHO");
        int RHOInd2 = GetProductCode("REF");
        int RHOInd3 = GetProductCode("ZDR");

        // The codes index TextureData directly, so each composite expects all three named products
        // to be present.
        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(1);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // This check and the one above are separate if statements, not part of the else-if chain
      // below.
      if (prod == "RLSD-88D")
      {
        int RHOInd = GetProductCode("RHO");
        int RHOInd2 = GetProductCode("REF");
        int RHOInd3 = GetProductCode("ZDR");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(7);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // RHO, REF, ZDR
      if (prod == "CPSD-RaXP")
      {
        // This if starts the else-if chain. For CPSD-88D and RLSD-88D, which match none of its
        // names, the chain's final else also runs and draws only if GetProductCode finds a product
        // by that exact name.
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZ");
        int RHOInd3 = GetProductCode("ZDR");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);


        // The integer passed to DAT_EnableRGB differs between composites and is read by the
        // shader; the palette path below sets it to 0.
        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // LDR, DBZ, ZDR
      else if (prod == "RGB-XPDR")
      {
        int RHOInd = GetProductCode("LDRHM");
        int RHOInd2 = GetProductCode("DBZHCC");
        int RHOInd3 = GetProductCode("ZDRM");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);


        Renderer.DAT_EnableRGB.Set(3);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // RHO, DBZ, ZDR
      else if (prod == "RGB-CPSD")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHCC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // DOW Specific GPXs
      else if (prod == "CPSD-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHC");
        int RHOInd3 = GetProductCode("ZDR");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DOW Specific GPXs
      else if (prod == "RLSD-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHC");
        int RHOInd3 = GetProductCode("ZDR");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(8);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      else if (prod == "CPSDC-W-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHCC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(4);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DOW Specific GPXs
      else if (prod == "CPSDC-W2-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("KDPC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(5);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DBZ, KDP, ZDR
      else if (prod == "CPSDC-W3-DOW")
      {
        int RHOInd = GetProductCode("DBZHCC");
        int RHOInd2 = GetProductCode("KDPC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);


        Renderer.DAT_EnableRGB.Set(6);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DOW Specific GPXs
      else if (prod == "CPSDM-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHC");
        int RHOInd3 = GetProductCode("ZDRM");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DOW Specific GPXs
      else if (prod == "RLSDM-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHC");
        int RHOInd3 = GetProductCode("ZDRM");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(8);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }


      else if (prod == "CPSDC-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHCC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      // DOW Specific GPXs
      else if (prod == "RLSDC-DOW")
      {
        int RHOInd = GetProductCode("RHOHV");
        int RHOInd2 = GetProductCode("DBZHCC");
        int RHOInd3 = GetProductCode("ZDRC");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(8);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // DOW Specific Dual Pol
      // RHO, DBZ, ZDR
      else if (prod == "CPSD-DOW-F")
      {
        int RHOInd = GetProductCode("RHOHV_F");
        int RHOInd2 = GetProductCode("DBZHC_F");
        int RHOInd3 = GetProductCode("ZDR_F");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(2);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }

      // DOW Specific Texture GPXs
      else if (prod == "CPSD-X")
      {
        int RHOInd = GetProductCode("DB_RHOHV");
        int RHOInd2 = GetProductCode("DZ");
        int RHOInd3 = GetProductCode("DB_ZDR");

        Renderer.DAT_valueData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
        Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

        Renderer.DAT_EnableRGB.Set(1);
        Renderer.DAT_RData.SetResource(TextureData[RHOInd].TextureSRV);
        Renderer.DAT_GData.SetResource(TextureData[RHOInd2].TextureSRV);
        Renderer.DAT_BData.SetResource(TextureData[RHOInd3].TextureSRV);
        ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);

        for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshRGB.Description.PassCount; iPass++)
        {
          Renderer.DAT_RenderCartesianMeshRGB.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
          Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
        }
      }
      else
      {
        // Single-product path: if the product exists, its texture is drawn through the palette
        // returned by ColorPaletteManager for that name; if not, nothing is drawn.
        int PaletteDataIndex = GetProductCode(prod);
        if (PaletteDataIndex != -1)
        {
          ColorPaletteInstance cpi = ColorPaletteManager.Get(prod);
          Renderer.DAT_valueData.SetResource(TextureData[PaletteDataIndex].TextureSRV);
          Renderer.DAT_NextAdjacency.SetResource(vbo.NextBeamAdjacency.TextureSRV);
          Renderer.DAT_PrevAdjacency.SetResource(vbo.PrevBeamAdjacency.TextureSRV);

          Renderer.DAT_EnableRGB.Set(0);
          // The user scale and offset, the step count, the palette texture and the palette's own
          // scale and offset all come from the same palette instance.
          Renderer.DAT_UserScaler.Set((float)cpi.UserScaler);
          Renderer.DAT_UserOffset.Set((float)cpi.UserOffset);
          Renderer.DAT_nSteps.Set(cpi.ColorPalette.Values.Count);
          Renderer.DAT_ColorSteps.SetResource(cpi.ColorPalette.PaletteTexture.TextureSRV);

          Renderer.DAT_Scaler.Set((float)cpi.Scaler);
          Renderer.DAT_Offset.Set((float)cpi.Offset);

          for (int iPass = 0; iPass < Renderer.DAT_RenderCartesianMeshPalette.Description.PassCount; iPass++)
          {
            Renderer.DAT_RenderCartesianMeshPalette.GetPassByIndex(iPass).Apply(Renderer.device.ImmediateContext);
            // Each triangle has three indices, so PrimitiveCount * 3 covers the whole index
            // buffer.
            Renderer.device.ImmediateContext.DrawIndexed(vbo.PrimitiveCount * 3, 0, 0);
          }
        }
      }
      // restore original rasterizer state
      Renderer.device.ImmediateContext.Rasterizer.State = oldRs;
      // The state saved at the start is restored before the temporary state is disposed, so the
      // context is never left holding a disposed state.
      newRs.Dispose();
    }

    /// <summary>
    /// Adds up ray data, mesh and product textures; it equals the sum of GetDataMemoryUsageBytes,
    /// GetGeometryMemoryUsageBytes and GetTextureMemoryUsageBytes.
    /// </summary>
    public override long GetTotalMemoryUsageBytes()
    {
      long sum = 0;
      foreach (Ray r in Rays)
      {
        sum += r.GetMemoryUsageBytes();
      }
      sum += vbo.GetMemoryUsageBytes();
      foreach (TextureObject2D td in TextureData)
      {
        sum += td.GetMemoryUsageBytes();
      }
      return sum;
    }

    /// <summary>
    /// Counts only the main mesh in vbo.
    /// </summary>
    public override long GetGeometryMemoryUsageBytes()
    {
      long sum = 0;
      sum += vbo.GetMemoryUsageBytes();
      return sum;
    }

    /// <summary>
    /// Counts only the per-product textures.
    /// </summary>
    public override long GetTextureMemoryUsageBytes()
    {
      long sum = 0;
      foreach (TextureObject2D td in TextureData)
      {
        sum += td.GetMemoryUsageBytes();
      }
      return sum;
    }

    /// <summary>
    /// Counts only the ray data held in Rays.
    /// </summary>
    public override long GetDataMemoryUsageBytes()
    {
      long sum = 0;
      foreach (Ray r in Rays)
      {
        sum += r.GetMemoryUsageBytes();
      }
      return sum;
    }

    #region IDisposable Support
    /// <summary>
    /// The disposed flag makes repeated calls do nothing; handle is disposed only when called from
    /// Dispose(), not from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          handle.Dispose();
        }
        disposed = true;
      }
    }

    /// <summary>
    /// Suppressing finalization after an explicit dispose keeps the finalizer from running
    /// Dispose(false) later.
    /// </summary>
    public override void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Runs only if Dispose() was never called, and passes false so that handle is not touched.
    /// </summary>
    ~RHI()
    {
      Dispose(false);
    }
    #endregion
  }
}

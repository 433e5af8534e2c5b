/*
 * Holds a polyline record that reports the PolylineZ shape type and adds Z and M range fields.
 * Parts and vertices come from the Polyline base. GetAllBounds cuts the flat Points list into
 * parts at the start indices in PartIndices and returns one XY box per part, in the same [MinX,
 * MinY, MaxX, MaxY] order that GetBounds uses.
 */
using GURU.Core;
using GURU2.GIS.Projections;
using System.Collections.Generic;
using System.Linq;


namespace GURU2.GIS
{
    public class PolylineZ : Polyline
    {
        #region Members
        /// <summary>
        /// The Z and M ranges are only stored; none of the bounds methods here read them.
        /// </summary>
        public double MinZ;
        public double MaxZ;
        public double MinM;
        public double MaxM;
        #endregion

        #region Functions
        public PolylineZ()
        {

        }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.PolylineZ;
        }
        public override double[] GetBounds()
        {
            return new double[] { MinX, MinY, MaxX, MaxY };
        }
        public override List<double[]> GetAllBounds()
        {
            GetBounds();
            List<double[]> Bounds = new List<double[]>();
            // With a single part, the stored whole-shape box is that part's box, so the points are
            // not scanned.
            if (PartIndices.Count == 1)
            {
                Bounds.Add(GetBounds());
            }
            else
            {
                List<List<SPointZ>> AllParts = new List<List<SPointZ>>();
                foreach (int I in PartIndices)
                {
                    AllParts.Add(new List<SPointZ>());
                }
                int P = 0;
                int Idx = PartIndices[P];
                for (int I = 0; I < Points.Count; I++)
                {
                    if (PartIndices.Count > P + 1 && PartIndices[P + 1] == I)
                    {
                        P++;
                        Idx = PartIndices[P];
                    }
                    AllParts[P].Add(Points[I] as SPointZ);
                }

                foreach (List<SPointZ> Part in AllParts)
                {
                    Bounds.Add(new double[] { Part.Select(x => x.X).Min(), Part.Select(x => x.Y).Min(), Part.Select(x => x.X).Max(), Part.Select(x => x.Y).Max() });
                }
            }
            return Bounds;
        }

        public override int GetPartCount()
        {
            return NumParts;
        }
        public override int GetVertexCount()
        {
            return Points.Count;
        }
        #endregion
    }
}

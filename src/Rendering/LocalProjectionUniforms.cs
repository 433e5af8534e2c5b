using GURU2.GIS.Projections;
using SlimDX;
using SlimDX.Direct3D11;

namespace GURU2.Rendering
{
    /// <summary>
    /// The shift-free Lambert uniforms for ProjectionLocal.fxh: the shaders work in East/North offsets from the
    /// reference latitude, inside a <see cref="LocalRadiusMeters">valid radius</see>; beyond it the regular
    /// shader arithmetic is used.
    /// </summary>
    public struct LocalProjectionUniforms
    {
        public int RLat;
        public int LimLat, LimLon;
        public float U0, B5;
        public Vector4 A, B;

        /// <summary>Radius [m] around the reference latitude inside which the local expansion is used; it shrinks toward the poles.</summary>
        public static double LocalRadiusMeters(double latDeg)
        {
            double a = System.Math.Abs(latDeg);
            // Bands by absolute latitude: 30° gives 200 km, 50° gives 120 km, 70° gives 50 km.
            // Exactly 45° already falls in the 120 km band.
            return a < 45.0 ? 200000.0 : a < 65.0 ? 120000.0 : 50000.0;
        }

        /// <summary>Expands a chart's projection constants around <paramref name="lp"/>.ReferenceLatitude.</summary>
        public static LocalProjectionUniforms From(Lambert lp)
        {
            double SinLat = System.Math.Sin(lp.RLat);
            double CosLat = System.Math.Cos(lp.RLat);
            double n = lp.n;
            double p0 = lp.p0;
            var u = new LocalProjectionUniforms();
            // Same latitude packing as the vertex buffers, 2^32/180 units per degree.
            u.RLat = (int)(lp.ReferenceLatitude * 23860929.422222223);
            // Truncation residual of the packed latitude, in radians. One unit is about 4.2e-8°,
            // so this stays below about 7.3e-10 rad.
            u.U0 = (float)((u.RLat / 23860929.422222223 - lp.ReferenceLatitude) * System.Math.PI / 180.0);
            u.A = new Vector4((float)(n * p0), (float)(-n * n * p0 / CosLat), (float)(n * n * p0 * (n - SinLat) / (2.0 * CosLat * CosLat)),
                (float)(-n * n * n * p0 / 6.0));
            u.B = new Vector4((float)(n * p0 / CosLat), (float)(n * p0 * (SinLat - n) / (2.0 * CosLat * CosLat)),
                (float)(n * p0 * (n * n - 3.0 * n * SinLat + SinLat * SinLat + 1.0) / (6.0 * CosLat * CosLat * CosLat)),
                (float)(-n * n * n * p0 / (2.0 * CosLat)));
            u.B5 = (float)(n * n * p0 / 2.0);

            double r = LocalRadiusMeters(lp.ReferenceLatitude);
            // The radius as an arc on a 6371 km sphere, in packed latitude units: 200 km is about
            // 1.80°, roughly 42.9 million units.
            u.LimLat = (int)(r / 6371000.0 * 180.0 / System.Math.PI * 23860929.422222223);
            // East meters become pack units via the local parallel radius
            u.LimLon = (int)System.Math.Min(r / (6371000.0 * System.Math.Max(CosLat, 0.05))
                * 180.0 / System.Math.PI * 11930464.711111112, 2147483647.0);
            return u;
        }
    }

    /// <summary>
    /// Caches the ProjectionLocal.fxh variables of an effect and mirrors
    /// <see cref="LocalProjectionUniforms"/> into it at draw time; effects without the variables
    /// are left untouched.
    /// </summary>
    public class LocalProjectionVars
    {
        /// <summary>False when the effect carries none of the local-projection variables.</summary>
        public readonly bool Available;

        private readonly EffectScalarVariable RLat;
        private readonly EffectScalarVariable LimLat, LimLon;
        private readonly EffectScalarVariable U0, B5;
        private readonly EffectVectorVariable A, B;

        public LocalProjectionVars(Effect e, string effectName)
        {
            RLat = e.GetVariableByName("RLat").AsScalar();
            LimLat = e.GetVariableByName("LocalLimLat").AsScalar();
            LimLon = e.GetVariableByName("LocalLimLon").AsScalar();
            U0 = e.GetVariableByName("LocalU0").AsScalar();
            B5 = e.GetVariableByName("LocalB5").AsScalar();
            A = e.GetVariableByName("LocalA").AsVector();
            B = e.GetVariableByName("LocalB").AsVector();
            // A partial set counts as none, so Set never writes only some of the constants.
            Available = RLat.IsValid && LimLat.IsValid && LimLon.IsValid && U0.IsValid && B5.IsValid && A.IsValid && B.IsValid;
            if (!Available)
                Program.Print(System.Drawing.Color.Orange, "D3D", effectName + " has no local-projection variables (stale blob?); using the old Lambert precision.");
        }

        /// <summary>Push the projection constants; a no-op without the variables.</summary>
        public void Set(LocalProjectionUniforms u)
        {
            if (!Available) return;
            RLat.Set(u.RLat);
            LimLat.Set(u.LimLat);
            LimLon.Set(u.LimLon);
            U0.Set(u.U0);
            B5.Set(u.B5);
            A.Set(u.A);
            B.Set(u.B);
        }
    }

    /// <summary>
    /// Resolves the #include "ProjectionLocal.fxh" directive of shader sources before compilation by
    /// inlining the embedded header.
    /// </summary>
    public static class ShaderIncludes
    {
        /// <summary>
        /// Inlines ProjectionLocal.fxh into <paramref name="source"/>.
        /// </summary>
        /// <exception cref="Exception">The header is not embedded.</exception>
        public static string Resolve(string source)
        {
            if (source == null) return null;
            // Sources without this exact directive text are returned unchanged and the header is
            // not loaded. Other spellings of the include are not resolved.
            if (!source.Contains("#include \"ProjectionLocal.fxh\"")) return source;
            string header = Program.GetResourceFileText("GURU2.Rendering.Shaders.ProjectionLocal.fxh");
            if (header == null) throw new System.Exception("ProjectionLocal.fxh is not embedded (set Build Action = Embedded Resource).");
            // Every occurrence is replaced in one pass; an include inside the header itself stays
            // as it is.
            return source.Replace("#include \"ProjectionLocal.fxh\"", header);
        }
    }
}

/*
 * Holds one map layer's precalculated geometry together with its map type, colour, draw depth,
 * thickness and border.
 */
using System.Drawing;
using GURU2.DirectX;
using GURU2.GIS;

namespace GURU2.Rendering
{
    public class GeographyVBO
    {
        public MapType type;
        public PrecalculatedGeometry vbo;
        public Color c;
        public float DrawDepth;
        public float Thickness;
        public float Border;
    }
}

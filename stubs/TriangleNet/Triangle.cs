// Stand-in for Triangle.NET (not served here): a polygon given as vertices plus ring segments is
// triangulated with NetTopologySuite's constrained Delaunay triangulation. As with Triangle.NET when no
// hole points are given, the whole area inside the outermost rings is covered and every ring edge is kept
// as a triangle edge (inner rings are filled, not cut out).
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate.Polygon;

namespace TriangleNet.Geometry
{
    public class Point
    {
        internal Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>In a mesh, the index of the vertex in Mesh.Vertices.</summary>
        public int ID { get; internal set; }

        public double X { get; }

        public double Y { get; }
    }

    public class Vertex : Point
    {
        public Vertex(double x, double y) : base(x, y) { }
    }

    public class Segment
    {
        public Segment(Vertex v0, Vertex v1)
        {
            V0 = v0;
            V1 = v1;
        }

        internal Vertex V0 { get; }

        internal Vertex V1 { get; }
    }

    public class Polygon
    {
        public List<Vertex> Points { get; } = new List<Vertex>();

        public List<Segment> Segments { get; } = new List<Segment>();

        public void Add(Vertex vertex)
        {
            Points.Add(vertex);
        }
    }

    public static class ExtensionMethods
    {
        public static Mesh Triangulate(this Polygon polygon)
        {
            GeometryFactory factory = new GeometryFactory();
            // Consecutive segments that share an end vertex form one ring.
            List<List<Coordinate>> chains = new List<List<Coordinate>>();
            Vertex last = null;
            foreach (Segment segment in polygon.Segments)
            {
                if (segment.V0 != last)
                    chains.Add(new List<Coordinate> { new Coordinate(segment.V0.X, segment.V0.Y) });
                chains[chains.Count - 1].Add(new Coordinate(segment.V1.X, segment.V1.Y));
                last = segment.V1;
            }
            List<NetTopologySuite.Geometries.Polygon> rings = chains
                .Where(c => c.Count >= 4 && c[0].Equals2D(c[c.Count - 1]))
                .Select(c => factory.CreatePolygon(c.ToArray()))
                .Where(p => p.Area > 0)
                .OrderByDescending(p => p.Area)
                .ToList();

            // Each ring is triangulated with the rings directly inside it as holes, which are then
            // triangulated in their turn.
            Mesh mesh = new Mesh();
            Dictionary<(double, double), Vertex> vertices = new Dictionary<(double, double), Vertex>();
            for (int i = 0; i < rings.Count; i++)
            {
                List<NetTopologySuite.Geometries.Polygon> inside = rings.Skip(i + 1).Where(r => rings[i].Covers(r)).ToList();
                LinearRing[] holes = inside.Where(r => !inside.Any(o => o != r && o.Area > r.Area && o.Covers(r)))
                    .Select(r => (LinearRing)r.ExteriorRing).ToArray();
                NetTopologySuite.Geometries.Geometry triangles = ConstrainedDelaunayTriangulator.Triangulate(factory.CreatePolygon((LinearRing)rings[i].ExteriorRing, holes));
                for (int t = 0; t < triangles.NumGeometries; t++)
                {
                    Coordinate[] corners = triangles.GetGeometryN(t).Coordinates;
                    // Counter-clockwise, as Triangle.NET returns them.
                    if (Orientation.IsCCW(corners) == false)
                        corners = new[] { corners[0], corners[2], corners[1] };
                    Topology.Triangle triangle = new Topology.Triangle();
                    for (int k = 0; k < 3; k++)
                    {
                        if (!vertices.TryGetValue((corners[k].X, corners[k].Y), out Vertex vertex))
                        {
                            vertex = new Vertex(corners[k].X, corners[k].Y) { ID = mesh.Vertices.Count };
                            vertices.Add((corners[k].X, corners[k].Y), vertex);
                            mesh.Vertices.Add(vertex);
                        }
                        triangle.Corners[k] = vertex;
                    }
                    mesh.Triangles.Add(triangle);
                }
            }
            return mesh;
        }
    }
}

namespace TriangleNet.Topology
{
    using TriangleNet.Geometry;

    public class Triangle
    {
        internal readonly Vertex[] Corners = new Vertex[3];

        public Vertex GetVertex(int index)
        {
            return Corners[index];
        }
    }
}

namespace TriangleNet.Meshing
{
    /// <summary>Quality constraints; the program builds them but never hands them to the triangulation.</summary>
    public class QualityOptions
    {
        public double MinimumAngle { get; set; }

        public double MaximumArea { get; set; }
    }
}

namespace TriangleNet
{
    using TriangleNet.Geometry;
    using TriangleNet.Topology;

    public class Mesh
    {
        public List<Vertex> Vertices { get; } = new List<Vertex>();

        public List<Triangle> Triangles { get; } = new List<Triangle>();
    }
}

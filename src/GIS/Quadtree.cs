/*
 * Builds, saves, loads, queries and draws a spatial index made of eight fixed base quadrants: four
 * 90-degree longitude bands in each hemisphere. Build fills each base node by bounding-box
 * overlap, then works breadth-first, splitting crowded leaves and filling each child from its
 * parent's features. ToStream writes a 72-byte header followed by each base tree flattened
 * breadth-first; the stream constructor and FromStream read that layout back and relink children
 * by ID. GetFeatureIndices splits a query at the equator, the antimeridian and 90-degree
 * boundaries. It then descends while the box stays inside one child quadrant and returns that
 * node's record numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;

namespace GURU2.GIS
{
    /// <summary>
    /// One node of a quadtree. Its children, when present, are always four, in the order made by
    /// Branch: north-west, south-west, north-east, south-east.
    /// </summary>
    public class QuadtreeBranch
    {
        //internal info
        public int ID = -1;
        public QuadtreeBranch Parent;
        /// <summary>
        /// Null marks a leaf. Build, PurgeDuplicates and FromStream set it to null to drop or omit
        /// children.
        /// </summary>
        public QuadtreeBranch[] Children;
        /// <summary>
        /// Holds child IDs, not list positions in general. It is set by Flatten and Branch, and
        /// FromStream clears it once the children are linked.
        /// </summary>
        public int[] ChildIndices;
        public int Layer = -1;

        //quadtree bounds
        public double WLon = double.NegativeInfinity;
        /// <summary>
        /// Every bound starts at negative infinity until a constructor or FromStream sets it.
        /// </summary>
        public double ELon = double.NegativeInfinity;
        public double NLat = double.NegativeInfinity;
        public double SLat = double.NegativeInfinity;

        //quadtree contents
        public List<int> ContainedFeatures = new List<int>();
        /// <summary>
        /// The Feature objects that overlap this node, kept so that Build can fill each child from
        /// its parent's subset rather than from every feature.
        /// </summary>
        public List<Feature> ImportFeatures;

        /// <summary>
        /// Used by FromStream, which sets every field from the stream.
        /// </summary>
        protected QuadtreeBranch() { }

        public QuadtreeBranch(double WLon, double ELon, double NLat, double SLat)
        {
            this.WLon = WLon;
            this.ELon = ELon;
            this.NLat = NLat;
            this.SLat = SLat;
        }

        /// <summary>
        /// Each record is an int ID; doubles N, S, W and E; an int count followed by that many
        /// record numbers; and four child IDs, with -1 marking a leaf. A child ID is used directly
        /// as a list position, so records must be stored with position equal to ID, as Flatten
        /// numbers them. The first record is the root, so the stream must hold at least one record.
        /// </summary>
        public static QuadtreeBranch FromStream(Stream s)
        {
            BinaryReader reader = new BinaryReader(s);
            List<QuadtreeBranch> Branches = new List<QuadtreeBranch>(10000);
            // Reads until the stream ends. A partial record at the end makes BinaryReader throw
            // EndOfStreamException.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                QuadtreeBranch qtb = new QuadtreeBranch();
                qtb.ID = reader.ReadInt32();
                qtb.NLat = reader.ReadDouble();
                qtb.SLat = reader.ReadDouble();
                qtb.WLon = reader.ReadDouble();
                qtb.ELon = reader.ReadDouble();

                int NumFeatures = reader.ReadInt32();
                qtb.ContainedFeatures = new List<int>(NumFeatures);
                for (int ctr = 0; ctr < NumFeatures; ctr++)
                {
                    int cFeature = reader.ReadInt32();
                    qtb.ContainedFeatures.Add(cFeature);
                }

                qtb.ChildIndices = new int[4];
                for (int ctr = 0; ctr < 4; ctr++)
                {
                    qtb.ChildIndices[ctr] = reader.ReadInt32();
                }

                Branches.Add(qtb);
            }

            //stitch tree together
            for (int ctr = 0; ctr < Branches.Count; ctr++)
            {
                QuadtreeBranch qtb = Branches[ctr];
                // Only the first child ID is tested, because ToStream writes either four real IDs
                // or four -1 values.
                if (qtb.ChildIndices[0] != -1)
                {
                    qtb.Children = new QuadtreeBranch[4];
                    for (int ctr2 = 0; ctr2 < 4; ctr2++)
                    {
                        qtb.Children[ctr2] = Branches[qtb.ChildIndices[ctr2]];
                    }
                }
                else
                {
                    qtb.Children = null;
                }
                qtb.ChildIndices = null;
            }

            return Branches[0];
        }

        /// <summary>
        /// Keeps every feature whose bounding box overlaps this node. The comparisons are
        /// inclusive, so a feature on a shared edge lands in both nodes, and one feature can appear
        /// in many nodes. GetBounds is read as [west, south, east, north].
        /// </summary>
        public void FindContainedFeatures(List<Feature> Features)
        {
            // Both lists are replaced on every call, so calling again discards earlier results
            // instead of adding to them.
            ContainedFeatures = new List<int>();
            ImportFeatures = new List<Feature>();
            foreach (Feature f in Features)
            {
                // This list only ever holds the single box returned by GetBounds.
                List<double[]> bounds = new List<double[]>();
                double[] fbound = f.GetBounds();
                bounds.Add(fbound);

                foreach (double[] bound in bounds)
                {
                    //coordinates needed to construct polygon
                    double w = bound[0];
                    double s = bound[1];
                    double e = bound[2];
                    double n = bound[3];

                    if (w <= ELon && e >= WLon && s <= NLat && n >= SLat)
                    {
                        ImportFeatures.Add(f);
                        // The record number is what gets serialized. The Feature object is kept
                        // alongside it only for filling the children.
                        ContainedFeatures.Add(f.GetRecordNumber());
                    }


                }
            }

        }

        /// <summary>
        /// Splits the node into four equal quadrants and replaces any existing children. For
        /// example, W -180 E -90 N 90 S 0 gives dx = dy = 45, and the first child becomes W -180 E
        /// -135 N 90 S 45. New children keep their default ID of -1, so ChildIndices holds four -1
        /// values until Flatten renumbers the tree.
        /// </summary>
        public QuadtreeBranch[] Branch()
        {
            double dx = (ELon - WLon) / 2;
            double dy = (NLat - SLat) / 2;

            QuadtreeBranch qtb1 = new QuadtreeBranch(WLon, WLon + dx, NLat, NLat - dy);
            qtb1.Parent = this;
            qtb1.Layer = Layer + 1;

            QuadtreeBranch qtb2 = new QuadtreeBranch(WLon, WLon + dx, SLat + dy, SLat);
            qtb2.Parent = this;
            qtb2.Layer = Layer + 1;

            QuadtreeBranch qtb3 = new QuadtreeBranch(ELon - dx, ELon, NLat, NLat - dy);
            qtb3.Parent = this;
            qtb3.Layer = Layer + 1;

            QuadtreeBranch qtb4 = new QuadtreeBranch(ELon - dx, ELon, SLat + dy, SLat);
            qtb4.Parent = this;
            qtb4.Layer = Layer + 1;

            Children = new QuadtreeBranch[] { qtb1, qtb2, qtb3, qtb4 };
            // These IDs are placeholders at this point; ToStream calls Flatten, which rewrites
            // both the IDs and ChildIndices.
            ChildIndices = new int[] { qtb1.ID, qtb2.ID, qtb3.ID, qtb4.ID };
            return Children;
        }

        /// <summary>
        /// Renumbers the whole subtree through Flatten and then writes one record per node in the
        /// layout FromStream reads. The capacity is only an initial size, since MemoryStream grows
        /// as needed. The stream is returned positioned at its end, so callers must rewind it
        /// before reading.
        /// </summary>
        public Stream ToStream()
        {
            QuadtreeBranch[] tree = Flatten();
            MemoryStream ms = new MemoryStream(tree.Length * 24 + tree.Select(x => x.ContainedFeatures.Count * 4).Sum());
            BinaryWriter writer = new BinaryWriter(ms);

            foreach (QuadtreeBranch qtb in tree)
            {
                writer.Write(qtb.ID);
                writer.Write(qtb.NLat);
                writer.Write(qtb.SLat);
                writer.Write(qtb.WLon);
                writer.Write(qtb.ELon);

                writer.Write(qtb.ContainedFeatures.Count);
                foreach (int f in qtb.ContainedFeatures)
                {
                    writer.Write(f);
                }
                if (qtb.Children != null)
                {
                    foreach (QuadtreeBranch child in qtb.Children)
                    {
                        // Child IDs are valid here because Flatten assigned them just above.
                        writer.Write(child.ID);
                    }
                }
                else
                {
                    writer.Write(-1);
                    writer.Write(-1);
                    writer.Write(-1);
                    writer.Write(-1);
                }
            }

            return ms;
        }

        public void Index()
        {

        }

        /// <summary>
        /// Walks the subtree breadth-first and overwrites every ID with its visit order, so the
        /// root gets 0 and siblings get consecutive IDs. For a root with four leaf children the IDs
        /// are 0 to 4 and the root's ChildIndices becomes {1, 2, 3, 4}. Position in the returned
        /// array equals ID, which is the order FromStream depends on.
        /// </summary>
        public QuadtreeBranch[] Flatten()
        {
            int ct = 0;
            Queue<QuadtreeBranch> fringe = new Queue<QuadtreeBranch>();
            List<QuadtreeBranch> tree = new List<QuadtreeBranch>(10000);

            fringe.Enqueue(this);
            while (fringe.Count > 0)
            {
                QuadtreeBranch qtb = fringe.Dequeue();
                qtb.ID = ct++;
                tree.Add(qtb);

                if (qtb.Children != null)
                {
                    foreach (QuadtreeBranch child in qtb.Children)
                    {
                        fringe.Enqueue(child);
                    }
                }

            }

            for (int ctr = 0; ctr < tree.Count; ctr++)
            {
                if (tree[ctr].Children != null)
                {
                    tree[ctr].ChildIndices = new int[4];
                    for (int ctr2 = 0; ctr2 < 4; ctr2++)
                    {
                        tree[ctr].ChildIndices[ctr2] = tree[ctr].Children[ctr2].ID;
                    }
                }
            }

            return tree.ToArray();
        }

    }

    /// <summary>
    /// Holds the eight base quadtrees, indexed 0 to 3 for the north from west to east and 4 to 7
    /// for the south.
    /// </summary>
    public class QuadtreeIndex
    {
        /// <summary>
        /// Build stops splitting at this depth.
        /// </summary>
        static int MaxLayer = 10;
        /// <summary>
        /// Build only splits a node holding more than this many features.
        /// </summary>
        static int MinFeatures = 3;
        /// <summary>
        /// Once the node count passes this value, no further splits happen from the next layer
        /// onward.
        /// </summary>
        static int MaxBranches = 10000;

        Color[] Colors;

        /// <summary>
        /// The deepest layer created by Build, used as the divisor for shading in DrawBranch. It
        /// stays -1 when the index is loaded from a stream.
        /// </summary>
        int LongestBranch = -1;
        Random r = new Random();

        List<QuadtreeBranch> Tree = new List<QuadtreeBranch> { };

        public QuadtreeIndex()
        {
            //construct two hemispheres with four quadtrees each
            for (int ctr = 0; ctr < 4; ctr++)
            {
                // At ctr = 1 this gives W -90 E 0 N 90 S 0. Bands step 90 degrees from -180, and
                // only bounds are set here.
                QuadtreeBranch qtb = new QuadtreeBranch(-180 + ctr * 90, -90 + ctr * 90, 90, 0);
                this.Tree.Add(qtb);
            }
            for (int ctr = 0; ctr < 4; ctr++)
            {
                QuadtreeBranch qtb = new QuadtreeBranch(-180 + ctr * 90, -90 + ctr * 90, 0, -90);
                this.Tree.Add(qtb);
            }

        }



        public QuadtreeIndex(Stream s)
        {
            BinaryReader reader = new BinaryReader(s);
            // The header is a 4-byte magic value and an int file length, both skipped, then eight
            // offset and length pairs: 72 bytes in total, matching tbase in ToStream.
            reader.ReadBytes(4); //Magic
            reader.ReadInt32(); // filelength
            int[] branchoffsets = new int[8];
            int[] branchlengths = new int[8];
            for (int ctr = 0; ctr < 8; ctr++)
            {
                branchoffsets[ctr] = reader.ReadInt32();
                branchlengths[ctr] = reader.ReadInt32();
            }

            Stream[] Branches = new Stream[8];

            for (int ctr = 0; ctr < 8; ctr++)
            {
                reader.BaseStream.Position = branchoffsets[ctr];
                // Each section is copied into its own MemoryStream, so FromStream's read-to-end
                // loop stops at the end of its own tree.
                Branches[ctr] = new MemoryStream(reader.ReadBytes(branchlengths[ctr]));
            }

            Tree = new List<QuadtreeBranch>(8);
            for (int ctr = 0; ctr < Branches.Length; ctr++)
            {
                Tree.Add(QuadtreeBranch.FromStream(Branches[ctr]));
            }

            // Closing the BinaryReader also closes the stream that was passed in.
            reader.Close();
        }

        /// <summary>
        /// Returns the indices which correspond to rendertable features in the given selection
        /// </summary>
        /// <param name="x1">The western boundary of the selection in geographic coordinates (WGS 1984 WKID 4326) </param>
        /// <param name="y1">The southern boundary of the selection in geographic coordinates (WGS 1984 WKID 4326) </param>
        /// <param name="x2">The eastern boundary of the selection in geographic coordinates (WGS 1984 WKID 4326) </param>
        /// <param name="y2">The northern boundary of the selection in geographic coordinates (WGS 1984 WKID 4326) </param>
        public int[] GetFeatureIndices(double x1, double y1, double x2, double y2)
        {
            // The two halves stop just short of 0 so that neither half spans the equator again.
            // For example, y1 = -10 and y2 = 20 become 0.000001 to 20 and -10 to -0.000001. Concat
            // keeps duplicates, so a feature found in both halves appears twice.
            if (y1 < 0 && y2 > 0) //crosses the equator
            {
                int[] facets1 = GetFeatureIndices(x1, 0.000001, x2, y2);
                int[] facets2 = GetFeatureIndices(x1, y1, x2, -0.000001);
                return facets1.Concat(facets2).ToArray();
            }

            // For example, x1 = 170 and x2 = -170 become -179.99999 to -170 and 170 to 179.99999.
            if (x2 < x1) //crosses the antimeridian
            {
                int[] facets1 = GetFeatureIndices(-179.99999, y1, x2, y2);
                int[] facets2 = GetFeatureIndices(x1, y1, 179.99999, y2);
                return facets1.Concat(facets2).ToArray();
            }
            // The int cast truncates toward zero, so x1 = -10 and x2 = 10 both give 0; the sign
            // test catches that case. For x1 = -100 and x2 = 10 the loop queries about -100 to -90
            // and -90 to 0, and the final query covers 0 to 10, each edge nudged inward by
            // 0.000001.
            if ((int)(x1 / 90) != (int)(x2 / 90) || (x1 < 0 && x2 > 0)) //overlaps multiple base nodes
            {

                List<int[]> results = new List<int[]>(16);
                //split and query
                double last = x1;
                for (double segment = Math.Floor(x1 / 90) * 90 + 90; segment < x2; segment += 90)
                {
                    int[] sres = GetFeatureIndices(last + 0.000001, y1, segment - 0.000001, y2);
                    results.Add(sres);
                    last = segment;
                }
                //don't forget to append the final segment
                int[] fres = GetFeatureIndices(last + 0.000001, y1, x2, y2);
                results.Add(fres);

                //combine the arrays
                IEnumerable<int> output = new List<int>(1000);
                foreach (int[] i in results)
                {
                    if (i != null)
                    {
                        output = output.Concat(i);
                    }
                }
                return output.ToArray();
            }

            // The centre of the box picks the base tree, and mSLon is a latitude. For example, a
            // centre at longitude 45 gives (45 + 180) / 90 = 2.5, truncated to 2; a positive
            // latitude then selects Tree[2]. A centre latitude of exactly 0 selects the southern
            // tree.
            double mWLon = (x2 + x1) / 2;
            double mSLon = (y2 + y1) / 2;
            //get base tree

            int bwh = (int)((mWLon + 180) / 90);
            // The clamp keeps a centre at exactly 180 longitude, which gives 4, inside the four
            // bands.
            bwh = (bwh < 0) ? 0 : bwh;
            bwh = (bwh > 3) ? 3 : bwh;
            int hof = (mSLon > 0) ? 0 : 4;


            QuadtreeBranch tree = Tree[bwh + hof];//the 0th and 4th indices are the western-most quadtrees of the Northern and Southern hemispheres

            while (true)//for tracing through the tree
            {
                //find location in high-level quadtree for each of corners
                //two bits
                int x1Q = (int)((x1 - tree.WLon) / (tree.ELon - tree.WLon) * 2); //west-left quadtree
                x1Q = (x1Q > 1) ? 1 : x1Q;
                x1Q = (x1Q < 0) ? 0 : x1Q;
                int x2Q = (int)((x2 - tree.WLon) / (tree.ELon - tree.WLon) * 2); //west-right quadtree
                x2Q = (x2Q > 1) ? 1 : x2Q;
                x2Q = (x2Q < 0) ? 0 : x2Q;
                int y1Q = (int)((y1 - tree.SLat) / (tree.NLat - tree.SLat) * 2); //west-bottom quadtree
                y1Q = (y1Q > 1) ? 1 : y1Q;
                y1Q = (y1Q < 0) ? 0 : y1Q;
                int y2Q = (int)((y2 - tree.SLat) / (tree.NLat - tree.SLat) * 2); //west-top quadtree
                y2Q = (y2Q > 1) ? 1 : y2Q;
                y2Q = (y2Q < 0) ? 0 : y2Q;//I know this is disgusting but it keeps the select in-bounds

                // The descent stops at a leaf or where the box straddles a split line. The whole
                // feature list of that node is returned, so it can include features outside the
                // box.
                if (x1Q != x2Q || y1Q != y2Q || tree.Children == null)//corners resolve to different parents, break
                {
                    break;
                }

                //trace into given quadtrant
                if (x1Q == 0 && y1Q == 1)
                {
                    tree = tree.Children[0];
                }
                else if (x1Q == 0 && y1Q == 0)
                {
                    tree = tree.Children[1];
                }
                else if (x1Q == 1 && y1Q == 1)
                {
                    tree = tree.Children[2];
                }
                else if (x1Q == 1)
                {
                    if (y1Q == 0)
                    {
                        tree = tree.Children[3];
                    }
                }
            }
            return tree.ContainedFeatures.ToArray();

        }

        /// <summary>
        /// The size must exceed the largest record number returned. A record number of 0, or one
        /// above size, throws IndexOutOfRangeException.
        /// </summary>
        public bool[] GetRenderArray(int size, double x1, double y1, double x2, double y2)
        {
            bool[] ret = new bool[size];

            int[] indexes = GetFeatureIndices(x1, y1, x2, y2);
            foreach (int i in indexes)
            {
                ret[i - 1] = true;
            }

            return ret;
        }

        public void Build(Shapefile shp)
        {
            Build(shp.Features.ToArray());
        }

        /// <summary>
        /// Each base node first tests every feature. After that, the queue processes nodes layer by
        /// layer, and each child is filled from its parent's ImportFeatures when it is dequeued.
        /// </summary>
        public void Build(Feature[] Features)
        {

            Queue<QuadtreeBranch> fringe = new Queue<QuadtreeBranch>();
            foreach (QuadtreeBranch qtb in Tree)
            {
                qtb.Layer = 0;
                qtb.FindContainedFeatures(Features.ToList());
                fringe.Enqueue(qtb);
            }

            // Counts the nodes created so far, starting with the eight base nodes; each split adds
            // four.
            int treesize = 8;

            int LayerTracker = -1;
            bool safetostop = true;
            while (fringe.Count > 0)
            {
                QuadtreeBranch qtb = fringe.Dequeue();
                // The MaxBranches check runs only when a new layer starts, so the current layer
                // finishes splitting. Once the limit is passed, safetostop stays false for the
                // rest of the build.
                if (qtb.Layer != LayerTracker)
                {
                    if (treesize > MaxBranches)
                    {
                        safetostop = false;
                    }
                    LayerTracker = qtb.Layer;
                }


                if (qtb.Children == null && qtb.ContainedFeatures != null && qtb.ContainedFeatures.Count > MinFeatures && qtb.Layer < MaxLayer && safetostop)
                {
                    QuadtreeBranch[] children = qtb.Branch();
                    treesize = treesize + 4;
                    if (children[0].Layer > LongestBranch)
                    {
                        LongestBranch = children[0].Layer;
                    }
                    foreach (QuadtreeBranch child in children)
                    {
                        // Null marks the child as not yet filled. New nodes otherwise start with
                        // an empty list, which the split test would read as a filled leaf with no
                        // features.
                        child.ContainedFeatures = null;
                        fringe.Enqueue(child);
                    }
                }

                if (qtb.Children == null && qtb.ContainedFeatures == null)
                {
                    // Base nodes never reach this branch, because their lists were filled above.
                    // Only children, which have a Parent, get here.
                    qtb.FindContainedFeatures(qtb.Parent.ImportFeatures);
                    QuadtreeBranch[] children = qtb.Parent.Children;
                    // This check succeeds only once all four siblings are filled. If each sibling
                    // holds as many features as the parent, the split is undone. For example, a
                    // parent with 5 features that all span the whole node gives four children with
                    // 5 each. Only the counts are compared; the sorted arrays are not checked
                    // element by element.
                    if (children[0].ContainedFeatures != null && children[1].ContainedFeatures != null && children[2].ContainedFeatures != null && children[3].ContainedFeatures != null)
                    {
                        int[] partlist = children[0].ContainedFeatures.OrderBy(x => x).ToArray();
                        int[] parklist = children[1].ContainedFeatures.OrderBy(x => x).ToArray();
                        int[] partlist2 = children[2].ContainedFeatures.OrderBy(x => x).ToArray();
                        int[] parklist2 = children[3].ContainedFeatures.OrderBy(x => x).ToArray();
                        if (partlist.Count() == parklist.Count() && parklist.Count() == partlist2.Count() && partlist2.Count() == parklist2.Count() && partlist.Count() == qtb.Parent.ContainedFeatures.Count)
                        {
                            qtb.Parent.Children = null;
                        }
                    }

                    // The filled child is queued again so the split test can consider it on its
                    // next turn.
                    fringe.Enqueue(qtb);
                }
            }
        }

        /// <summary>
        /// Writes 3 magic characters and a zero byte (4 bytes), the total length, and eight offset
        /// and length pairs (64 bytes), which makes 72 bytes before the first tree. Each offset is
        /// the previous offset plus the previous section's length, and the int casts limit the file
        /// to int range. The capacity is only an initial size.
        /// </summary>
        public Stream ToStream()
        {
            int tbase = 72;
            MemoryStream ms = new MemoryStream(80000000);
            BinaryWriter bw = new BinaryWriter(ms);
            //magic header
            bw.Write(new char[] { 'Q', 'T', 'X' });
            bw.Write((byte)0x00);

            Stream[] s = new Stream[8];
            for (int ctr = 0; ctr < 8; ctr++)
            {
                s[ctr] = Tree[ctr].ToStream();
            }

            int[] offsets = new int[8];
            offsets[0] = tbase;
            for (int ctr = 1; ctr < 8; ctr++)
            {
                offsets[ctr] = (int)(offsets[ctr - 1] + (s[ctr - 1]).Length);
            }

            int flength = (int)(s.Select(x => x.Length).Sum() + tbase);
            bw.Write(flength);
            //header offsets/lengths
            for (int ctr = 0; ctr < 8; ctr++)
            {
                bw.Write(offsets[ctr]);
                bw.Write((int)s[ctr].Length);
            }

            for (int ctr = 0; ctr < 8; ctr++)
            {
                BinaryReader br = new BinaryReader(s[ctr]);
                // Rewinding is required because QuadtreeBranch.ToStream returns its stream
                // positioned at the end.
                br.BaseStream.Position = 0;
                byte[] bytes = br.ReadBytes((int)br.BaseStream.Length);
                bw.Write(bytes);
            }

            for (int ctr = 0; ctr < 8; ctr++)
            {
                s[ctr].Dispose();
            }

            // The stream is rewound so a caller can read or save it from the start, for example
            // through the stream constructor.
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Walks breadth-first from the given node. A node loses its children if any child is
        /// unfilled, or if all four children hold identical sorted record lists. Otherwise the walk
        /// descends into the children. Unlike the check in Build, this compares full contents.
        /// </summary>
        private void PurgeDuplicates(QuadtreeBranch Branch)
        {
            if (Branch.Children == null)
            {
                return;
            }
            Queue<QuadtreeBranch> fringe = new Queue<QuadtreeBranch>();
            fringe.Enqueue(Branch);
            while (fringe.Count > 0)
            {
                QuadtreeBranch qtb = fringe.Dequeue();
                if (qtb.Children == null || qtb.Children[0].ContainedFeatures == null || qtb.Children[1].ContainedFeatures == null || qtb.Children[2].ContainedFeatures == null || qtb.Children[3].ContainedFeatures == null)
                {
                    qtb.Children = null;
                }
                else
                {
                    int[] partlist = qtb.Children[0].ContainedFeatures.OrderBy(x => x).ToArray();
                    int[] parklist = qtb.Children[1].ContainedFeatures.OrderBy(x => x).ToArray();
                    int[] partlist2 = qtb.Children[2].ContainedFeatures.OrderBy(x => x).ToArray();
                    int[] parklist2 = qtb.Children[3].ContainedFeatures.OrderBy(x => x).ToArray();
                    if (partlist.SequenceEqual(parklist) && partlist.SequenceEqual(partlist2) && partlist.SequenceEqual(parklist2))
                    {
                        //these are equal, delete children 
                        qtb.Children = null;
                    }
                    else
                    {
                        fringe.Enqueue(qtb.Children[0]);
                        fringe.Enqueue(qtb.Children[1]);
                        fringe.Enqueue(qtb.Children[2]);
                        fringe.Enqueue(qtb.Children[3]);
                    }
                }



            }

        }

        public void ToImage(string path)
        {
            int MAX_SIZE = 1024;

            Colors = new Color[11];
            Colors[0] = Color.DarkGray;
            Colors[1] = Color.DarkSlateBlue;
            Colors[2] = Color.DarkRed;
            Colors[3] = Color.DarkGreen;
            Colors[4] = Color.Purple;
            Colors[5] = Color.SeaGreen;
            Colors[6] = Color.DarkOrange;
            Colors[7] = Color.DarkBlue;
            Colors[8] = Color.IndianRed;
            Colors[9] = Color.ForestGreen;
            Colors[10] = Color.DarkMagenta;
            Colors[10] = Color.MediumTurquoise;

            // The image is 4096 by 2048 pixels. Each base tree gets a 1024-pixel square: the
            // northern trees fill the top row and the southern trees the bottom row, west to east.
            Bitmap bmp = new Bitmap(MAX_SIZE * 4, MAX_SIZE * 2);
            Graphics g = Graphics.FromImage(bmp);

            DrawBranch(Tree[0], g, 0, 0, 1024);
            DrawBranch(Tree[1], g, 1024, 0, 1024);
            DrawBranch(Tree[2], g, 2048, 0, 1024);
            DrawBranch(Tree[3], g, 3072, 0, 1024);

            DrawBranch(Tree[4], g, 0, 1024, 1024);
            DrawBranch(Tree[5], g, 1024, 1024, 1024);
            DrawBranch(Tree[6], g, 2048, 1024, 1024);
            DrawBranch(Tree[7], g, 3072, 1024, 1024);

            bmp.Save(path);
        }

        /// <summary>
        /// Recurses until it reaches leaves, halving the square each time. For example, 1024 pixels
        /// shrinks to 1 pixel at layer 10. Children are placed in Branch order: north-west at top
        /// left, south-west at bottom left, north-east at top right, south-east at bottom right.
        /// </summary>
        private void DrawBranch(QuadtreeBranch qtb, Graphics g, int x, int y, int size)
        {
            if (qtb.Children == null)
            {
                //draw square
                Color c = Color.Black;
                int min = 200;
                int max = 0;
                int denominator = LongestBranch;
                // Integer division gives darker greys for deeper layers. With LongestBranch at 10
                // the step is -20, so layer 3 gives 200 - 60 = 140.
                int step = (max - min) / denominator;
                int col = min + step * qtb.Layer;
                c = Color.FromArgb(col, col, col);

                //roughen up the lines by getting some random noise
                double perturb = r.NextDouble() * 0.25;
                int red = (int)((255 * perturb) + (c.R * (1 - perturb)));
                int grn = (int)((255 * perturb) + (c.G * (1 - perturb)));
                int blu = (int)((255 * perturb) + (c.B * (1 - perturb)));

                //Color.FromArgb won't take colors above 255 or below 0
                if (red > 255)
                {
                    red = 255;
                }
                if (grn > 255)
                {
                    grn = 255;
                }
                if (blu > 255)
                {
                    blu = 255;
                }
                if (red < 0)
                {
                    red = 0;
                }
                if (grn < 0)
                {
                    grn = 0;
                }
                if (blu < 0)
                {
                    blu = 0;
                }
                g.FillRectangle(new SolidBrush(Color.FromArgb(red, grn, blu)), new Rectangle(x, y, size, size));
                return;
            }
            else
            {
                DrawBranch(qtb.Children[0], g, x, y, size / 2);
                DrawBranch(qtb.Children[1], g, x, y + size / 2, size / 2);
                DrawBranch(qtb.Children[2], g, x + size / 2, y, size / 2);
                DrawBranch(qtb.Children[3], g, x + size / 2, y + size / 2, size / 2);
            }
        }

        //Quick Color Function for debug
        private Color GetRandomColor()
        {
            // Random.Next excludes its upper bound, so each channel falls between 0 and 254.
            return Color.FromArgb(r.Next(0, 255), r.Next(0, 255), r.Next(0, 255));
        }
    }
}

/*
 * Indexes boxes, each with an attached item, for overlap queries. Rectangle puts corners in order
 * and supplies the overlap, union and area tests. RTree keeps a balanced tree of Nodes in which
 * each entry's box covers everything beneath it. It grows by inserting at a leaf and splitting
 * overfull nodes back up to the root, and it answers a query by descending only into boxes that
 * overlap it. Add and Intersects hold the same lock, so calls from different threads run one at a
 * time.
 */
using System;
using System.Collections.Generic;

namespace GURU2.GIS.RTree
{
    /// <summary>
    /// Axis-aligned box; corners may be given in either order.
    /// </summary>
    public class Rectangle
    {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        /// <summary>
        /// The box is flat in Z at 0, so it overlaps another 2-D box whenever their X and Y ranges
        /// overlap.
        /// </summary>
        public Rectangle(float x1, float y1, float x2, float y2) : this(x1, y1, x2, y2, 0f, 0f)
        {
        }

        public Rectangle(float x1, float y1, float x2, float y2, float z1, float z2)
        {
            // Corners in either order give the same box: (5,2) and (1,4) give X from 1 to 5 and Y
            // from 2 to 4.
            MinX = Math.Min(x1, x2); MaxX = Math.Max(x1, x2);
            MinY = Math.Min(y1, y2); MaxY = Math.Max(y1, y2);
            MinZ = Math.Min(z1, z2); MaxZ = Math.Max(z1, z2);
        }

        internal bool Intersects(Rectangle r)
        {
            // Intervals are closed, so boxes that only touch at an edge or corner count as
            // intersecting.
            return MinX <= r.MaxX && r.MinX <= MaxX && MinY <= r.MaxY && r.MinY <= MaxY && MinZ <= r.MaxZ && r.MinZ <= MaxZ;
        }

        internal Rectangle Union(Rectangle r)
        {
            return new Rectangle(Math.Min(MinX, r.MinX), Math.Min(MinY, r.MinY), Math.Max(MaxX, r.MaxX), Math.Max(MaxY, r.MaxY), Math.Min(MinZ, r.MinZ), Math.Max(MaxZ, r.MaxZ));
        }

        internal double Area()
        {
            // Only X and Y count, so the insertion and split choices ignore Z: the box above has
            // area 4 × 2 = 8.
            return (double)(MaxX - MinX) * (MaxY - MinY);
        }
    }

    /// <summary>
    /// R-tree (Guttman, quadratic split) mapping boxes to items.
    /// </summary>
    public class RTree<T>
    {
        /// <summary>
        /// A node splits when it reaches 17 entries, and each half keeps at least MinEntries.
        /// </summary>
        private const int MaxEntries = 16;
        private const int MinEntries = 6;

        private class Node
        {
            /// <summary>
            /// In a leaf, Boxes pairs index for index with Items; in an inner node, with Children.
            /// Bounds covers every box in Boxes.
            /// </summary>
            public bool Leaf = true;
            public Rectangle Bounds;
            public List<Rectangle> Boxes = new List<Rectangle>();
            public List<Node> Children = new List<Node>();
            public List<T> Items = new List<T>();
        }

        private Node root = new Node();
        private readonly object sync = new object();

        public void Add(Rectangle r, T item)
        {
            lock (sync)
            {
                // A non-null result means the root itself split. Putting both halves under a new
                // root grows the tree from the top, so every leaf stays at the same depth.
                Node split = Insert(root, r, item);
                if (split != null)
                {
                    Node newRoot = new Node() { Leaf = false };
                    AddChild(newRoot, root);
                    AddChild(newRoot, split);
                    root = newRoot;
                }
            }
        }

        /// <returns>The items whose boxes intersect r.</returns>
        public List<T> Intersects(Rectangle r)
        {
            List<T> found = new List<T>();
            lock (sync)
                Search(root, r, found);
            return found;
        }

        private void Search(Node n, Rectangle r, List<T> found)
        {
            for (int i = 0; i < n.Boxes.Count; i++)
            {
                if (!n.Boxes[i].Intersects(r))
                    continue;
                if (n.Leaf)
                    found.Add(n.Items[i]);
                else
                    Search(n.Children[i], r, found);
            }
        }

        /// <returns>The new sibling when n had to be split, otherwise null.</returns>
        private Node Insert(Node n, Rectangle r, T item)
        {
            // Bounds is widened on the way down, before the entry lands in a child.
            n.Bounds = n.Bounds == null ? r : n.Bounds.Union(r);
            if (n.Leaf)
            {
                n.Boxes.Add(r);
                n.Items.Add(item);
            }
            else
            {
                // The child needing the least enlargement takes the box; ties go to the smaller.
                int best = 0;
                double bestGrowth = double.MaxValue, bestArea = double.MaxValue;
                for (int i = 0; i < n.Children.Count; i++)
                {
                    double area = n.Boxes[i].Area();
                    double growth = n.Boxes[i].Union(r).Area() - area;
                    // Example: a child of area 10 that needs 4 more beats a child of area 20 that
                    // needs the same 4.
                    if (growth < bestGrowth || (growth == bestGrowth && area < bestArea))
                    {
                        best = i; bestGrowth = growth; bestArea = area;
                    }
                }
                Node split = Insert(n.Children[best], r, item);
                // Refreshes the parent's copy of the child's box, which grew on insert or shrank
                // to the first group after a split.
                n.Boxes[best] = n.Children[best].Bounds;
                if (split != null)
                    AddChild(n, split);
            }
            // An overfull node splits here and hands the sibling to the caller, which adds it next
            // to n.
            return n.Boxes.Count > MaxEntries ? Split(n) : null;
        }

        private static void AddChild(Node parent, Node child)
        {
            parent.Boxes.Add(child.Bounds);
            parent.Children.Add(child);
            parent.Bounds = parent.Bounds == null ? child.Bounds : parent.Bounds.Union(child.Bounds);
        }

        /// <summary>
        /// Quadratic split: the two entries wasting most area seed two groups, and each remaining
        /// entry joins the group it enlarges least. n keeps the first group.
        /// </summary>
        private Node Split(Node n)
        {
            int count = n.Boxes.Count;
            int s1 = 0, s2 = 1;
            // Starting below any area makes the first pair the seeds even when every waste is
            // negative.
            double worst = double.MinValue;
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                {
                    // The waste of pairing two boxes: unit squares at (0,0) and (9,9) give 100 - 1
                    // - 1 = 98.
                    double waste = n.Boxes[i].Union(n.Boxes[j]).Area() - n.Boxes[i].Area() - n.Boxes[j].Area();
                    if (waste > worst) { worst = waste; s1 = i; s2 = j; }
                }

            List<int> g1 = new List<int> { s1 }, g2 = new List<int> { s2 };
            Rectangle b1 = n.Boxes[s1], b2 = n.Boxes[s2];
            for (int i = 0; i < count; i++)
            {
                if (i == s1 || i == s2)
                    continue;
                int left = count - g1.Count - g2.Count;
                bool toFirst;
                // left counts this entry. When one group needs every remaining entry to reach
                // MinEntries, it takes them all, so a 17-entry split never leaves a group under 6.
                if (g1.Count + left <= MinEntries) toFirst = true;
                else if (g2.Count + left <= MinEntries) toFirst = false;
                else
                {
                    double d1 = b1.Union(n.Boxes[i]).Area() - b1.Area();
                    double d2 = b2.Union(n.Boxes[i]).Area() - b2.Area();
                    // A tie in growth goes to the group with fewer entries, and to the first group
                    // when the sizes are equal too.
                    toFirst = d1 < d2 || (d1 == d2 && g1.Count <= g2.Count);
                }
                if (toFirst) { g1.Add(i); b1 = b1.Union(n.Boxes[i]); }
                else { g2.Add(i); b2 = b2.Union(n.Boxes[i]); }
            }

            Node sibling = new Node() { Leaf = n.Leaf, Bounds = b2 };
            List<Rectangle> boxes = n.Boxes;
            List<Node> children = n.Children;
            List<T> items = n.Items;
            // The old lists are set aside and refilled by index, so g1 and g2 still refer to
            // positions in them.
            n.Boxes = new List<Rectangle>(); n.Children = new List<Node>(); n.Items = new List<T>();
            n.Bounds = b1;
            foreach (int i in g1) Move(boxes, children, items, i, n);
            foreach (int i in g2) Move(boxes, children, items, i, sibling);
            return sibling;
        }

        private static void Move(List<Rectangle> boxes, List<Node> children, List<T> items, int i, Node to)
        {
            to.Boxes.Add(boxes[i]);
            // A leaf moves the item and an inner node moves the child. The sibling has the same
            // Leaf flag, so both halves sit on one level.
            if (to.Leaf) to.Items.Add(items[i]);
            else to.Children.Add(children[i]);
        }
    }
}

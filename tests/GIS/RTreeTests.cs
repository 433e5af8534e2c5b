/*
 * Checks the R-tree's intersection query against a brute-force scan of the same boxes, and on
 * queries that are empty or disjoint. The grid of boxes is large enough that the tree has to split
 * nodes. Results are compared after sorting.
 */
using System.Collections.Generic;
using System.Linq;
using GURU2.GIS.RTree;
using Xunit;

namespace GURU2.Tests.GIS
{
    public class RTreeTests
    {
        [Fact]
        public void IntersectsReturnsExactlyTheBoxesOverlappingTheQuery()
        {
            // 40 x 25 one-degree cells force several node splits.
            RTree<int> index = new RTree<int>();
            List<float[]> boxes = new List<float[]>();
            for (int i = 0; i < 40; i++)
                for (int j = 0; j < 25; j++)
                {
                    float[] b = { -120f + i, 25f + j, -119.5f + i, 25.5f + j };
                    boxes.Add(b);
                    index.Add(new Rectangle(b[0], b[1], b[2], b[3], 0f, 0f), boxes.Count - 1);
                }

            // Corners given NE first, as a view crossing is split into boxes by the caller.
            List<int> found = index.Intersects(new Rectangle(-100.2f, 40.2f, -110.7f, 30.7f));
            List<int> expected = Enumerable.Range(0, boxes.Count)
                .Where(k => boxes[k][0] <= -100.2f && boxes[k][2] >= -110.7f && boxes[k][1] <= 40.2f && boxes[k][3] >= 30.7f).ToList();

            // A box overlaps when its west edge is at most -100.2 and its east edge at least
            // -110.7, so i runs 9 to 19 (11 columns). Latitude gives j from 6 to 15 (10 rows), so
            // 11 x 10 = 110 boxes.
            Assert.Equal(110, expected.Count);
            Assert.Equal(expected, found.OrderBy(x => x).ToList());
        }

        [Fact]
        public void QueriesOutsideTheIndexFindNothing()
        {
            RTree<string> index = new RTree<string>();
            Assert.Empty(index.Intersects(new Rectangle(-180, -90, 180, 90)));

            // A zero-size box at a single point must still be found by a query that contains it,
            // and missed by one that does not.
            index.Add(new Rectangle(-97.5f, 35.2f, -97.5f, 35.2f, 0, 0), "Norman");
            Assert.Empty(index.Intersects(new Rectangle(-96f, 30f, -90f, 34f)));
            Assert.Equal(new[] { "Norman" }, index.Intersects(new Rectangle(-98f, 35f, -97f, 36f)));
        }
    }
}

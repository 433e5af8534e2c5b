/*
 * Holds a named set of placed surface rectangles and writes or reads them in the binary layout
 * stream that LayoutManager saves and loads. Each record is the name, an Int32 surface count, then
 * four Int32 values per surface in column, row, column span, row span order.
 */
using System;
using System.Windows.Controls;
using SlimDX;
using System.Windows.Media;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Windows.Shapes;

namespace GURU2.Rendering
{
    public class RenderSurfaceLayout
    {
        public String Name;
        public List<PlacedRenderSurface> Surfaces;
        public RenderSurfaceLayout(String Name, List<PlacedRenderSurface> Surfaces)
        {
            this.Name = Name;
            this.Surfaces = Surfaces;
        }
        /// <summary>
        /// Reads fields in exactly the order ToStream writes them; a truncated stream makes the
        /// reader throw.
        /// </summary>
        public RenderSurfaceLayout(BinaryReader br)
        {
            Name = LayoutManager.ReadString(br);
            Surfaces = new List<PlacedRenderSurface>();
            int above = br.ReadInt32();
            for (int i = 0; i < above; i++)
            {
                Surfaces.Add(new PlacedRenderSurface(br));
            }
        }
        public void ToStream(BinaryWriter bw)
        {
            LayoutManager.WriteString(bw, Name);
            bw.Write(Surfaces.Count);
            foreach (var s in Surfaces)
            {
                s.ToStream(bw);
            }
        }
    }

    public class PlacedRenderSurface
    {
        public int col;
        public int row;
        public int colspan;
        public int rowspan;
        public Rectangle Indicator;

        /// <summary>
        /// Needs LayoutManager.Initialize to have run, since it adds a blue indicator rectangle
        /// covering the given span to the shared LayoutGrid.
        /// </summary>
        public PlacedRenderSurface(int col, int row, int colspan, int rowspan)
        {
            this.col = col;
            this.row = row;
            this.colspan = colspan;
            this.rowspan = rowspan;
            Rectangle rect = new Rectangle();
            LayoutManager.LayoutGrid.Children.Add(rect);
            rect.Margin = new Thickness(1, 1, 1, 1);
            rect.Fill = Brushes.DeepSkyBlue;
            rect.StrokeThickness = 1;
            rect.Stroke = Brushes.Black;
            Grid.SetColumn(rect, col);
            Grid.SetRow(rect, row);
            Grid.SetColumnSpan(rect, colspan);
            Grid.SetRowSpan(rect, rowspan);
            rect.Visibility = Visibility.Visible;
            Indicator = rect;
        }

        /// <summary>
        /// Surfaces read from a stream get only their coordinates; no Indicator is created and
        /// nothing is added to the grid.
        /// </summary>
        public PlacedRenderSurface(BinaryReader br)
        {
            col = br.ReadInt32();
            row = br.ReadInt32();
            colspan = br.ReadInt32();
            rowspan = br.ReadInt32();
        }

        public void ToStream(BinaryWriter bw)
        {
            bw.Write(col);
            bw.Write(row);
            bw.Write(colspan);
            bw.Write(rowspan);
        }
    }
}

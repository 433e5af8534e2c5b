/*
 * Lets the user draw rectangular render-surface regions on a 12 by 12 WPF grid and keeps named
 * sets of them in a gzip-compressed Layouts.cfg file. Initialize must run first, because it sets
 * up the shared grid, highlight rectangle, occupancy array and lists, and loads the saved layouts.
 * On each pointer move UpdateMousedCell runs, on press BeginPlacement and on release EndPlacement;
 * the three share InitialCell, MousedCell and the Placing flag. Collides checks the span between
 * those two cells against AssignmentGrid. CreateLayout copies the current placements into a named
 * layout, clears the grid and rewrites the file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using SlimDX;
using GURU2.Utilities;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Rendering
{
    static class LayoutManager
    {
        public static Grid LayoutGrid;
        /// <summary>
        /// Highlight drawn over the hovered cell, or over the dragged span while placing; it stays
        /// a child of LayoutGrid for the whole session.
        /// </summary>
        static Rectangle ActiveRect;
        /// <summary>
        /// Cell where the current drag started, as (column, row); (-1, -1) means no drag is active.
        /// </summary>
        static System.Tuple<int, int> InitialCell;
        /// <summary>
        /// Last cell reported by UpdateMousedCell; a column of -1 means the pointer is outside the
        /// grid.
        /// </summary>
        static System.Tuple<int, int> MousedCell;
        /// <summary>
        /// Occupancy indexed [column, row]: 0 is free, otherwise the 1-based position in
        /// PlacedSurfaces that the covering surface had when it was placed.
        /// </summary>
        static int[,] AssignmentGrid;
        public static List<PlacedRenderSurface> PlacedSurfaces;
        public static List<RenderSurfaceLayout> SavedLayouts;
        public static void Initialize(Grid layoutGrid)
        {
            LayoutGrid = layoutGrid;

            ActiveRect = new Rectangle();
            ActiveRect.Visibility = Visibility.Hidden;
            ActiveRect.StrokeThickness = 1;
            ActiveRect.Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30));
            // Not hit-testable, so the rectangle never takes mouse input away from the grid cells
            // beneath it.
            ActiveRect.IsHitTestVisible = false;
            ActiveRect.Margin = new Thickness(1, 1, 1, 1);
            LayoutGrid.Children.Add(ActiveRect);

            // Column and row indices reaching the placement methods must lie in 0..11, or indexing
            // this array throws.
            AssignmentGrid = new int[12, 12];
            PlacedSurfaces = new List<PlacedRenderSurface>();
            SavedLayouts = new List<RenderSurfaceLayout>();

            String cfgFile = ApplicationData.Folders["Configuration"] + "Layouts.cfg";
            if (File.Exists(cfgFile))
            {

                // The file is a gzip stream of layout records written back to back with no count
                // in front, so records are read until the decompressed data runs out.
                byte[] inbuf = File.ReadAllBytes(cfgFile);
                MemoryStream ecfgms = new MemoryStream(inbuf);
                GZipStream gzo = new GZipStream(ecfgms, CompressionMode.Decompress);
                MemoryStream cfgms = new MemoryStream();
                gzo.CopyTo(cfgms);
                gzo.Close();
                cfgms.Position = 0;
                BinaryReader br = new BinaryReader(cfgms);
                while (cfgms.Position < cfgms.Length)
                {
                    RenderSurfaceLayout rsl = new RenderSurfaceLayout(br);
                    SavedLayouts.Add(rsl);
                }
            }
        }

        public static Boolean CreateLayout(String Name)
        {
            if (Name != null && Name.Length > 0)
            {
                // Names must be non-empty and unique by exact match; an empty or duplicate name
                // changes nothing and returns false.
                if (!SavedLayouts.Select(x => x.Name).Contains(Name))
                {
                    // ToList gives the layout its own list, so the RemoveAll below empties
                    // PlacedSurfaces without emptying the saved layout.
                    RenderSurfaceLayout rsl = new RenderSurfaceLayout(Name, PlacedSurfaces.ToList());
                    SavedLayouts.Add(rsl);
                    RemoveAll();
                    SaveLayouts();
                    return true;
                }
            }
            return false;
        }

        public static void SaveLayouts()
        {
            // Rewrites the whole file from SavedLayouts; FileMode.Create truncates earlier
            // content, and closing the gzip stream also closes the file stream.
            GZipStream gzcfg = new GZipStream(new FileStream(ApplicationData.Folders["Configuration"] + "Layouts.cfg", FileMode.Create), CompressionLevel.Optimal);
            BinaryWriter bwcfg = new BinaryWriter(gzcfg);
            foreach (var rsl in SavedLayouts)
            {
                rsl.ToStream(bwcfg);
            }
            gzcfg.Close();
        }

        public static void UpdateMousedCell(int x, int y)
        {
            MousedCell = new System.Tuple<int, int>(x, y);
            // Over an occupied cell the hover highlight is hidden, except while a drag is in
            // progress.
            if(MousedCell.Item1 > -1)
            {
                if(AssignmentGrid[x, y] > 0 && !Placing)
                    ActiveRect.Visibility = Visibility.Hidden;
                else
                    ActiveRect.Visibility = Visibility.Visible;
            }
            else
            {
                ActiveRect.Visibility = Visibility.Hidden;
            }
            if (Placing)
            {
                if (MousedCell.Item1 > -1)
                {
                    // Normalizes the drag to a top-left cell and size whatever direction it went:
                    // from (5, 2) to (3, 4) gives column 3, row 2 and a 3 by 3 span.
                    int ncol = Math.Min(InitialCell.Item1, MousedCell.Item1);
                    int nrow = Math.Min(InitialCell.Item2, MousedCell.Item2);
                    int ncolspan = Math.Max(InitialCell.Item1, MousedCell.Item1) - ncol + 1;
                    int nrowspan = Math.Max(InitialCell.Item2, MousedCell.Item2) - nrow + 1;

                    Grid.SetColumn(ActiveRect, ncol);
                    Grid.SetRow(ActiveRect, nrow);
                    Grid.SetColumnSpan(ActiveRect, ncolspan);
                    Grid.SetRowSpan(ActiveRect, nrowspan);

                    // Red marks a span that overlaps a placed surface; green means releasing here
                    // would place it.
                    if (Collides())
                    {
                        ActiveRect.Fill = System.Windows.Media.Brushes.Red;
                    }
                    else
                    {
                        ActiveRect.Fill = System.Windows.Media.Brushes.ForestGreen;
                    }
                }
            }
            else
            {
                if (MousedCell.Item1 > -1)
                {
                    Grid.SetColumn(ActiveRect, x);
                    Grid.SetRow(ActiveRect, y);
                    Grid.SetColumnSpan(ActiveRect, 1);
                    Grid.SetRowSpan(ActiveRect, 1);

                    ActiveRect.Fill = System.Windows.Media.Brushes.Transparent;
                }
            }
        }
        
        public static void BeginPlacement()
        {
            // A press outside the grid does nothing; a press on an occupied cell resets the start
            // to (-1, -1), so no drag begins.
            if(MousedCell.Item1 > -1)
            {
                InitialCell = new System.Tuple<int, int>(MousedCell.Item1, MousedCell.Item2);
                if (!Collides())
                {
                    Placing = true;
                }
                else
                    InitialCell = new System.Tuple<int, int>(-1, -1);
            }
        }


        public static void EndPlacement()
        {
            Placing = false;
            // If no drag began, InitialCell is (-1, -1) and Collides returns true, so nothing is
            // placed and only the reset below runs.
            if (!Collides())
            {
                int col = Math.Min(InitialCell.Item1, MousedCell.Item1);
                int row = Math.Min(InitialCell.Item2, MousedCell.Item2);
                int colspan = Math.Max(InitialCell.Item1, MousedCell.Item1) - col + 1;
                int rowspan = Math.Max(InitialCell.Item2, MousedCell.Item2) - row + 1;

                // After the Add, the count is the new surface's id in every covered cell; the
                // first placed surface writes 1.
                PlacedSurfaces.Add(new PlacedRenderSurface(col, row, colspan, rowspan));
                for (int i = col; i < (col + colspan); i++)
                    for (int j = row; j < (row + rowspan); j++)
                        AssignmentGrid[i, j] = PlacedSurfaces.Count;
                // Removing and re-adding the highlight makes it the last child, so it draws above
                // the indicator just added.
                LayoutGrid.Children.Remove(ActiveRect);
                LayoutGrid.Children.Add(ActiveRect);
            }
            ActiveRect.Visibility = Visibility.Hidden;
            InitialCell = new System.Tuple<int, int>(-1, -1);
        }

        /// <summary>
        /// True when there is no valid start or pointer cell, or when any cell in the spanned
        /// rectangle is occupied; ids are positive, so one nonzero cell makes the sum positive.
        /// </summary>
        public static Boolean Collides()
        {
            if (InitialCell == null || InitialCell.Item1 < 0 || MousedCell.Item1 < 0)
                return true;
            int sum = 0;
            for(int i = Math.Min(InitialCell.Item1, MousedCell.Item1); i <= Math.Max(InitialCell.Item1, MousedCell.Item1); i++)
                for (int j = Math.Min(InitialCell.Item2, MousedCell.Item2); j <= Math.Max(InitialCell.Item2, MousedCell.Item2); j++)
                    sum += AssignmentGrid[i, j];
            return (sum > 0);
        }

        /// <summary>
        /// Frees the cells of the most recently placed surface and takes its indicator off the
        /// grid; earlier surfaces keep their ids.
        /// </summary>
        public static void RemoveLast()
        {
            if(PlacedSurfaces.Count > 0)
            {
                PlacedRenderSurface pl = PlacedSurfaces.Last();
                for (int i = pl.col; i < pl.colspan + pl.col; i++)
                    for (int j = pl.row; j < pl.rowspan + pl.row; j++)
                        AssignmentGrid[i, j] = 0;
                LayoutGrid.Children.Remove(pl.Indicator);
                PlacedSurfaces.RemoveAt(PlacedSurfaces.Count - 1);
            }
        }

        /// <summary>
        /// Frees the cells and removes the indicator of every placed surface, leaving the grid
        /// empty.
        /// </summary>
        public static void RemoveAll()
        {
            if (PlacedSurfaces.Count > 0)
            {
                while(PlacedSurfaces.Count > 0)
                {
                    PlacedRenderSurface pl = PlacedSurfaces[0];
                    for (int i = pl.col; i < pl.colspan + pl.col; i++)
                        for (int j = pl.row; j < pl.rowspan + pl.row; j++)
                            AssignmentGrid[i, j] = 0;
                    LayoutGrid.Children.Remove(pl.Indicator);
                    PlacedSurfaces.Remove(pl);
                }
            }
        }

        /// <summary>
        /// Writes an Int32 character count, then the characters in the writer's encoding;
        /// ReadString expects exactly this shape. s must not be null.
        /// </summary>
        public static void WriteString(BinaryWriter bw, String s)
        {
            bw.Write(s.Length);
            if (s.Length > 0)
                bw.Write(s.ToCharArray());
        }

        public static String ReadString(BinaryReader br)
        {
            // A zero count yields an empty string without reading further.
            int len = br.ReadInt32();
            if (len != 0)
                return new String(br.ReadChars(len));
            return "";
        }
        static Boolean Creating = false, Placing = false;
    }
}

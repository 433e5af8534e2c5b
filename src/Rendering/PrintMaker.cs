/*
 * Draws one radar sweep into a PNG in the Exports folder on a background thread, either colouring
 * one product through a palette or mapping three products to the red, green and blue channels.
 * Launch or LaunchRGB copies its arguments into static fields under PrintLock and starts MakePrint
 * or MakePrintRGB. Those methods read the fields, draw each gate as a four-cornered polygon, save
 * the image and then reset the fields. A non-null swp marks a print in progress, so a second
 * launch of either kind is refused until the running print clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;

namespace GURU2.Rendering
{
    public class PrintMaker
    {
        /// <summary>
        /// Guards both the check-and-set of swp in the launch methods and the reset of all settings
        /// when a print ends.
        /// </summary>
        private static object PrintLock = new object();
        /// <summary>
        /// The sweep being printed; null means no print is running, so both launch methods use it
        /// as their busy flag.
        /// </summary>
        private static GeoreferencedPPI swp = null;
        private static String product = null;
        private static System.Drawing.Color background = System.Drawing.Color.White;
        private static ColorPalette palette = null;
        /// <summary>
        /// NegativeInfinity and -1 mark these settings as unset between prints.
        /// </summary>
        private static Double OriginAzimuth = Double.NegativeInfinity;
        private static Double OriginRange = Double.NegativeInfinity;
        private static int WidthPixels = -1;
        private static int HeightPixels = -1;
        private static Double MetersPerPixel = -1;

        /// <summary>
        /// Product names and clamp ranges for the three colour channels, read only by MakePrintRGB.
        /// </summary>
        private static String R_product = null;
        private static String G_product = null;
        private static String B_product = null;
        private static Double R_min = Double.NegativeInfinity;
        private static Double G_min = Double.NegativeInfinity;
        private static Double B_min = Double.NegativeInfinity;
        private static Double R_max = Double.NegativeInfinity;
        private static Double G_max = Double.NegativeInfinity;
        private static Double B_max = Double.NegativeInfinity;

        private static Wrapper<bool> MakePrintExit = new Wrapper<bool>();

        /// <summary>
        /// Logs and returns if a print is already running; otherwise it stores the settings and
        /// starts MakePrint. The scaler and offset are written onto the passed palette object
        /// itself, and MakePrint sets them back to 1 and 0 when it ends.
        /// </summary>
        public static void Launch(GeoreferencedPPI in_swp, String in_prod, System.Drawing.Color in_bg, ColorPalette in_pal, Double in_scaler, Double in_offset, Double in_origin_az, Double in_origin_range, int in_width_pixels, int in_height_pixels, Double in_meters_per_pixel)
        {
            lock (PrintLock)
            {
                if (swp != null)
                {
                    Program.Print(System.Drawing.Color.Gold, "PrintMaker", "Print already in progress!");
                    return;
                }
                swp = in_swp;
                product = in_prod;
                background = in_bg;
                palette = in_pal;
                palette.UserScaler = in_scaler;
                palette.UserOffset = in_offset;
                OriginAzimuth = in_origin_az;
                OriginRange = in_origin_range;
                WidthPixels = in_width_pixels;
                HeightPixels = in_height_pixels;
                MetersPerPixel = in_meters_per_pixel;
                // The thread starts inside the lock, after every field is set, so MakePrint sees
                // the complete settings.
                GURU.Core.Threading.ThreadManager.LaunchThread(MakePrint, ref MakePrintExit, "PrintMaker", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Same as Launch, but it records three product names with a min and max for each, and it
        /// forces a transparent background so that undrawn gates stay transparent in the PNG.
        /// </summary>
        public static void LaunchRGB(GeoreferencedPPI in_swp, String r_prod, String g_prod, String b_prod, Double r_min, Double g_min, Double b_min, Double r_max, Double g_max, Double b_max, Double in_origin_az, Double in_origin_range, int in_width_pixels, int in_height_pixels, Double in_meters_per_pixel)
        {
            lock (PrintLock)
            {
                if (swp != null)
                {
                    Program.Print(System.Drawing.Color.Gold, "PrintMaker", "Print already in progress!");
                    return;
                }
                swp = in_swp;
                R_product = r_prod;
                G_product = g_prod;
                B_product = b_prod;
                R_min = r_min;
                G_min = g_min;
                B_min = b_min;
                R_max = r_max;
                G_max = g_max;
                B_max = b_max;
                background = System.Drawing.Color.Transparent;
                OriginAzimuth = in_origin_az;
                OriginRange = in_origin_range;
                WidthPixels = in_width_pixels;
                HeightPixels = in_height_pixels;
                MetersPerPixel = in_meters_per_pixel;
                GURU.Core.Threading.ThreadManager.LaunchThread(MakePrintRGB, ref MakePrintExit, "PrintMakerRGB", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Converts an azimuth in degrees, clockwise from north, and a ground range in meters into
        /// a bitmap point. Using 90 - az turns the azimuth into a math angle: az 90 with range 1000
        /// and MetersPerPixel 10 gives x 100, y 0. The origin is then subtracted and y is flipped
        /// against HeightPixels, because bitmap rows grow downward.
        /// </summary>
        private static System.Drawing.Point GetImagePoint(Double az, Double range, int origin_x, int origin_y)
        {
            Double x = Math.Cos(Utilities.AngleMath.Radians(90 - az)) * range / MetersPerPixel;
            Double y = Math.Sin(Utilities.AngleMath.Radians(90 - az)) * range / MetersPerPixel;
            return new System.Drawing.Point((int)x - origin_x, HeightPixels - ((int)y - origin_y));
        }

        public static void MakePrint()
        {
            Program.Print(System.Drawing.Color.Gold, "PrintMaker", "Commencing print!");
            try
            {

            // The origin point, given as an azimuth and range, is converted to pixels the same way
            // as each gate and becomes the image's lower-left corner.
            Double origin_x = Math.Cos(Utilities.AngleMath.Radians(90 - OriginAzimuth)) * OriginRange / MetersPerPixel;
            Double origin_y = Math.Sin(Utilities.AngleMath.Radians(90 - OriginAzimuth)) * OriginRange / MetersPerPixel;

            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(WidthPixels, HeightPixels);
            System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bmp);

            gfx.FillRectangle(new SolidBrush(background), 0, 0, WidthPixels, HeightPixels);

            // Projects slant range onto the ground: at a tilt of 60 degrees the factor is 0.5, so
            // a gate 10000 m out is drawn 5000 m from the radar.
            Double vert_scaler = Math.Cos(AngleMath.Radians(swp.FixedTiltAngle));

            // Rays is replaced by an azimuth-sorted list for drawing, so later rays paint over
            // earlier ones in azimuth order; the finally block restores Index order.
            swp.Rays = swp.Rays.OrderBy(x => x.Azimuth).ToList<Ray>();
            int prod_index = swp.GetProductCode(product);

            for (int i = 0; i < swp.Rays.Count; i++)
            {
                for (int j = 0; j < swp.Rays[i].GateCount; j++)
                {
                    // The gate centre decides whether the gate is drawn, and its near and far
                    // edges lie half a GateSize on either side of it.
                    Double range = (swp.Rays[i].GetGateRange(j)) * vert_scaler;
                    Double x = Math.Cos(Utilities.AngleMath.Radians(90 - swp.Rays[i].Azimuth)) * range / MetersPerPixel;
                    Double y = Math.Sin(Utilities.AngleMath.Radians(90 - swp.Rays[i].Azimuth)) * range / MetersPerPixel;
                    Double pixel_x = x - origin_x;
                    Double pixel_y = y - origin_y;

                    Double myRangeMin = (swp.Rays[i].GetGateRange(j) - swp.Rays[i].GateSize / 2) * vert_scaler;
                    Double myRangeMax = (swp.Rays[i].GetGateRange(j) + swp.Rays[i].GateSize / 2) * vert_scaler;

                    // A gate whose centre lies outside the image is skipped whole, even when part
                    // of its polygon would reach into the image.
                    if (pixel_x < 0 || pixel_y < 0 || pixel_x >= WidthPixels || pixel_y >= HeightPixels)
                    {
                        continue;
                    }

                    List<System.Drawing.Point> points = new List<System.Drawing.Point>();

                    // The corners run near-left, far-left, far-right, near-right, so the polygon
                    // is the gate's sector between LeftBound and RightBound, with straight edges
                    // in place of arcs.
                    points.Add(GetImagePoint(swp.Rays[i].LeftBound, myRangeMin, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].LeftBound, myRangeMax, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].RightBound, myRangeMax, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].RightBound, myRangeMin, (int)origin_x, (int)origin_y));

                    // The palette turns the gate's value for the chosen product into the fill
                    // colour.
                    System.Drawing.Brush brush = new SolidBrush(palette.GetColor(swp.Rays[i].GetValue(prod_index, j)));
                    gfx.FillPolygon(brush, points.ToArray());
                }
            }

            // The path joins the Exports folder entry, the sweep's file name and the local time by
            // plain concatenation, so the folder entry must already end with a path separator.
            bmp.Save(ApplicationData.Folders["Exports"] + "Print_" + swp.FileInfo.FileName + "_" + DateTime.Now.ToString("yyyyMMdd'_'HHmmss") + ".png", System.Drawing.Imaging.ImageFormat.Png);
            }
            finally
            {

            // This block runs even when drawing or saving throws, so the rays return to Index
            // order and the busy flag is cleared, letting the next launch proceed.
            swp.Rays = swp.Rays.OrderBy(x => x.Index).ToList<Ray>();

            lock (PrintLock)
            {
                swp = null;
                product = null;
                background = System.Drawing.Color.White;
                // The scaler and offset go back to 1 and 0 before the reference is dropped,
                // because Launch wrote them onto the palette object itself.
                palette.UserScaler = 1;
                palette.UserOffset = 0;
                palette = null;
                OriginAzimuth = Double.NegativeInfinity;
                OriginRange = Double.NegativeInfinity;
                WidthPixels = -1;
                HeightPixels = -1;
                MetersPerPixel = -1;
            }
            }

            Program.Print(System.Drawing.Color.Gold, "PrintMaker", "Print complete.");
        }

        /// <summary>
        /// Works like MakePrint, but builds each gate's colour from three products instead of a
        /// palette.
        /// </summary>
        public static void MakePrintRGB()
        {
            Program.Print(System.Drawing.Color.Gold, "PrintMakerRGB", "Commencing print!");
            try
            {

            Double origin_x = Math.Cos(Utilities.AngleMath.Radians(90 - OriginAzimuth)) * OriginRange / MetersPerPixel;
            Double origin_y = Math.Sin(Utilities.AngleMath.Radians(90 - OriginAzimuth)) * OriginRange / MetersPerPixel;

            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(WidthPixels, HeightPixels);
            System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bmp);

            gfx.FillRectangle(new SolidBrush(background), 0, 0, WidthPixels, HeightPixels);

            Double vert_scaler = Math.Cos(AngleMath.Radians(swp.FixedTiltAngle));

            swp.Rays = swp.Rays.OrderBy(x => x.Azimuth).ToList<Ray>();
            int r_prod_index = swp.GetProductCode(R_product);
            int g_prod_index = swp.GetProductCode(G_product);
            int b_prod_index = swp.GetProductCode(B_product);

            for (int i = 0; i < swp.Rays.Count; i++)
            {
                for (int j = 0; j < swp.Rays[i].GateCount; j++)
                {
                    Double range = (swp.Rays[i].GetGateRange(j)) * vert_scaler;
                    Double x = Math.Cos(Utilities.AngleMath.Radians(90 - swp.Rays[i].Azimuth)) * range / MetersPerPixel;
                    Double y = Math.Sin(Utilities.AngleMath.Radians(90 - swp.Rays[i].Azimuth)) * range / MetersPerPixel;
                    Double pixel_x = x - origin_x;
                    Double pixel_y = y - origin_y;

                    Double myRangeMin = (swp.Rays[i].GetGateRange(j) - swp.Rays[i].GateSize / 2) * vert_scaler;
                    Double myRangeMax = (swp.Rays[i].GetGateRange(j) + swp.Rays[i].GateSize / 2) * vert_scaler;

                    if (pixel_x < 0 || pixel_y < 0 || pixel_x >= WidthPixels || pixel_y >= HeightPixels)
                    {
                        continue;
                    }

                    List<System.Drawing.Point> points = new List<System.Drawing.Point>();

                    points.Add(GetImagePoint(swp.Rays[i].LeftBound, myRangeMin, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].LeftBound, myRangeMax, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].RightBound, myRangeMax, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[i].RightBound, myRangeMin, (int)origin_x, (int)origin_y));

                    // A missing value, stored as NaN or negative infinity, in any one channel
                    // leaves the whole gate undrawn, so the transparent background shows through
                    // there.
                    Double r_val = swp.Rays[i].GetValue(r_prod_index, j);
                    if (Double.IsNegativeInfinity(r_val) || Double.IsNaN(r_val))
                    {
                        continue;
                    }
                    // Clamps to the range, then scales to 0..1. With min -10 and max 60, a value of
                    // 25 gives 0.5 and red 127. A channel whose min equals its max gives 0.
                    r_val = r_val < R_min ? R_min : r_val;
                    r_val = r_val > R_max ? R_max : r_val;
                    r_val = R_max != R_min ? (r_val - R_min) / (R_max - R_min) : 0;

                    Double g_val = swp.Rays[i].GetValue(g_prod_index, j);
                    if (Double.IsNegativeInfinity(g_val) || Double.IsNaN(g_val))
                    {
                        continue;
                    }
                    g_val = g_val < G_min ? G_min : g_val;
                    g_val = g_val > G_max ? G_max : g_val;
                    g_val = G_max != G_min ? (g_val - G_min) / (G_max - G_min) : 0;

                    Double b_val = swp.Rays[i].GetValue(b_prod_index, j);
                    if (Double.IsNegativeInfinity(b_val) || Double.IsNaN(b_val))
                    {
                        continue;
                    }
                    b_val = b_val < B_min ? B_min : b_val;
                    b_val = b_val > B_max ? B_max : b_val;
                    b_val = B_max != B_min ? (b_val - B_min) / (B_max - B_min) : 0;

                    // Each channel fraction from 0 to 1 becomes 0 to 255, and the three-argument
                    // FromArgb gives a fully opaque colour.
                    System.Drawing.Brush brush = new SolidBrush(System.Drawing.Color.FromArgb((int)(r_val * 255), (int)(g_val * 255), (int)(b_val * 255)));
                    gfx.FillPolygon(brush, points.ToArray());
                }
            }

            // The _RGB suffix keeps this file's name apart from a palette print saved in the same
            // second.
            bmp.Save(ApplicationData.Folders["Exports"] + "Print_" + swp.FileInfo.FileName + "_" + DateTime.Now.ToString("yyyyMMdd'_'HHmmss") + "_RGB.png", System.Drawing.Imaging.ImageFormat.Png);
            }
            finally
            {

            // Only the shared fields are reset here; the channel products and ranges remain until
            // the next LaunchRGB overwrites them.
            swp.Rays = swp.Rays.OrderBy(x => x.Index).ToList<Ray>();

            lock (PrintLock)
            {
                swp = null;
                product = null;
                background = System.Drawing.Color.White;
                OriginAzimuth = Double.NegativeInfinity;
                OriginRange = Double.NegativeInfinity;
                WidthPixels = -1;
                HeightPixels = -1;
                MetersPerPixel = -1;
            }
            }

            Program.Print(System.Drawing.Color.Gold, "PrintMakerRGB", "Print complete.");
        }
    }
}

/*
 * Draws the gates of a georeferenced PPI into a PNG file on a background thread, either coloring
 * each gate through a palette for one product or mapping three products onto the red, green and
 * blue channels. A Launch method copies its arguments into shared static fields under PrintLock
 * and starts the matching worker thread. While swp is non-null a print is in progress, so a second
 * launch before the worker finishes only logs a message and returns. Each worker turns every
 * gate's azimuth and range into a four-cornered polygon in pixels, measured from an origin point,
 * and fills it. Its finally block puts the rays back in index order and resets the shared fields,
 * which lets the next launch proceed.
 */
using GURU2.Data;
using GURU2.Utilities;
using GURU.Core.Threading;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;

using Graphics = System.Drawing.Graphics;

namespace GURU2.Rendering
{
    /// <summary>
    /// All state is static, so only one print, plain or RGB, can be set up at a time, and the same
    /// fields are written by the launching thread and read by the worker thread.
    /// </summary>
    public class PrintMaker
    {
        /// <summary>
        /// Guards both the check-and-set of swp in the Launch methods and the reset in the workers'
        /// finally blocks.
        /// </summary>
        private static object PrintLock = new object(); //a thread lock for a seriously busy boy - prevents prints simultaneous prints
        private static GeoreferencedPPI swp = null; //the PPI in question
        private static string product = null;
        private static Color background = Color.White;
        private static ColorPalette palette = null;
        /// <summary>
        /// Negative infinity and -1 mark unset values; the workers read these fields without
        /// checking them, so a worker must only run after a Launch has filled them in.
        /// </summary>
        private static double OriginAzimuth = double.NegativeInfinity;
        private static double OriginRange = double.NegativeInfinity;
        private static int WidthPixels = -1;
        private static int HeightPixels = -1;
        private static double MetersPerPixel = -1;

        /// <summary>
        /// Product names and value limits for the three channels; only LaunchRGB sets them and only
        /// MakePrintRGB reads them.
        /// </summary>
        private static string R_product = null;
        private static string G_product = null;
        private static string B_product = null;
        private static double R_min = double.NegativeInfinity;
        private static double G_min = double.NegativeInfinity;
        private static double B_min = double.NegativeInfinity;
        private static double R_max = double.NegativeInfinity;
        private static double G_max = double.NegativeInfinity;
        private static double B_max = double.NegativeInfinity;

        /// <summary>
        /// The same instance is handed by reference to ThreadManager for both kinds of print.
        /// </summary>
        private static Wrapper<bool> MakePrintExit = new Wrapper<bool>();

        /// <summary>
        /// Applies the scaler and offset to the palette before the worker starts; MakePrint sets
        /// them back to 1.0 and 0.0 when it ends.
        /// </summary>
        public static void Launch(GeoreferencedPPI in_swp, string in_prod, Color in_bg, ColorPalette in_pal, double in_scaler, double in_offset, double in_origin_az, double in_origin_range, int in_width_pixels, int in_height_pixels, double in_meters_per_pixel)
        {
            lock (PrintLock)
            {
                // The check and all the assignments sit in one lock, so two launches racing each
                // other cannot both see an idle state.
                if (swp != null)
                {
                    Program.Print(Color.Gold, "PrintMaker", "Print already in progress!");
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
                // The worker reads the fields without locking, relying on them having been set
                // before this call.
                ThreadManager.LaunchThread(MakePrint, ref MakePrintExit, "PrintMaker", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Each channel gets its own product and min/max range; values are later clamped to that
        /// range and stretched to 0 to 255.
        /// </summary>
        public static void LaunchRGB(GeoreferencedPPI in_swp, string r_prod, string g_prod, string b_prod, double r_min, double g_min, double b_min, double r_max, double g_max, double b_max, double in_origin_az, double in_origin_range, int in_width_pixels, int in_height_pixels, double in_meters_per_pixel)
        {
            lock (PrintLock)
            {
                if (swp != null)
                {
                    Program.Print(Color.Gold, "PrintMaker", "Print already in progress!");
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
                // Gates that are skipped or fall outside the image leave these pixels transparent
                // in the PNG.
                background = Color.Transparent;
                OriginAzimuth = in_origin_az;
                OriginRange = in_origin_range;
                WidthPixels = in_width_pixels;
                HeightPixels = in_height_pixels;
                MetersPerPixel = in_meters_per_pixel;
                ThreadManager.LaunchThread(MakePrintRGB, ref MakePrintExit, "PrintMakerRGB", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Azimuth 0 points up and 90 points right, since 90 - az turns it into a math angle from
        /// the x axis, and range divided by MetersPerPixel gives pixels. Example: az 90, range 1000
        /// at 10 m per pixel gives x 100, y 0. After the origin is subtracted, y is taken from
        /// HeightPixels because image rows grow downward.
        /// </summary>
        private static Point GetImagePoint(double az, double range, int origin_x, int origin_y)
        {
            double x = Math.Cos(AngleMath.Radians(90.0 - az)) * range / MetersPerPixel;
            double y = Math.Sin(AngleMath.Radians(90.0 - az)) * range / MetersPerPixel;
            // Both coordinates are truncated to int before the subtraction, so sub-pixel offsets
            // are dropped.
            return new Point((int)x - origin_x, HeightPixels - ((int)y - origin_y));
        }

        /// <summary>
        /// The try/finally means that even if drawing or saving throws, the ray order is restored
        /// and the busy state is cleared.
        /// </summary>
        public static void MakePrint()
        {
            Program.Print(Color.Gold, "PrintMaker", "Commencing print!");
            try
            {
            // The origin is converted with the same polar-to-pixel formula as the gates, so a gate
            // at that point lands at the image's lower-left corner. Example: origin az 180, range
            // 5000 at 10 m per pixel gives origin_x about 0 and origin_y -500.
            double origin_x = Math.Cos(AngleMath.Radians(90.0 - OriginAzimuth)) * OriginRange / MetersPerPixel;
            double origin_y = Math.Sin(AngleMath.Radians(90.0 - OriginAzimuth)) * OriginRange / MetersPerPixel;

            Bitmap PrintImage = new Bitmap(WidthPixels, HeightPixels); //allocate image
            Graphics GFX = Graphics.FromImage(PrintImage); //tie in a graphics object
            GFX.FillRectangle(new SolidBrush(background), 0, 0, WidthPixels, HeightPixels); //background

            // Gate ranges run along the tilted beam; multiplying by the cosine of the tilt
            // projects them onto the ground. Example: 10000 m at 30 degrees becomes about 8660 m.
            double tilt_cos = Math.Cos(AngleMath.Radians(swp.FixedTiltAngle));

            // The list on swp itself is replaced, not copied, so swp holds azimuth order until the
            // finally block sorts it back by Index.
            swp.Rays = swp.Rays.OrderBy(x => x.Azimuth).ToList(); //make sure rays are in order
            // Looked up once; GetValue uses this code to pick the product's value for each gate.
            int code = swp.GetProductCode(product);
            for (int r = 0; r < swp.Rays.Count; r++) //iterate over rays
            {
                for (int g = 0; g < swp.Rays[r].GateCount; g++) //iterate over gates
                {
                    // The gate's center in pixels is used only for the in-image test below, not
                    // for drawing.
                    double range = swp.Rays[r].GetGateRange(g) * tilt_cos;
                    double x = Math.Cos(AngleMath.Radians(90.0 - swp.Rays[r].Azimuth)) * range / MetersPerPixel;
                    double y = Math.Sin(AngleMath.Radians(90.0 - swp.Rays[r].Azimuth)) * range / MetersPerPixel;
                    double pixel_x = x - origin_x;
                    double pixel_y = y - origin_y;

                    // The inner and outer edges of a gate lie half a gate size either side of its
                    // center. Example: center 1000, size 250 gives 875 and 1125, each then scaled
                    // by tilt_cos.
                    double range_min = (swp.Rays[r].GetGateRange(g) - (swp.Rays[r].GateSize / 2.0)) * tilt_cos;
                    double range_max = (swp.Rays[r].GetGateRange(g) + (swp.Rays[r].GateSize / 2.0)) * tilt_cos;

                    // A gate is skipped when its center falls outside the image, even if part of
                    // its polygon would overlap it. pixel_y here is still measured upward from the
                    // origin, before the flip in GetImagePoint.
                    if (pixel_x < 0.0 || pixel_y < 0.0 || pixel_x >= WidthPixels || pixel_y >= HeightPixels)
                    {
                        continue; //not in imager range
                    }

                    List<Point> points = new List<Point>(); //pixel bound points for the current gate
                    // The corners go left inner, left outer, right outer, right inner, so the
                    // polygon is traced around its edge rather than across it.
                    points.Add(GetImagePoint(swp.Rays[r].LeftBound, range_min, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].LeftBound, range_max, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].RightBound, range_max, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].RightBound, range_min, (int)origin_x, (int)origin_y));

                    //render the gate
                    Color color = palette.GetColor(swp.Rays[r].GetValue(code, g));
                    Brush br = new SolidBrush(color);
                    // FillPolygon joins the four corners with straight lines, so the curved inner
                    // and outer edges of a gate become chords.
                    GFX.FillPolygon(br, points.ToArray());
                }
            }

            // The name joins the Exports folder, the sweep's file name and the local time as
            // year-month-day, underscore, hour-minute-second.
            PrintImage.Save(ApplicationData.Folders["Exports"] + "Print_" + swp.FileInfo.FileName + "_" + DateTime.Now.ToString("yyyyMMdd'_'HHmmss") + ".png", ImageFormat.Png);
            }
            finally
            {
            // Undoes the azimuth sort above, and runs even when drawing or saving throws.
            swp.Rays = swp.Rays.OrderBy(x => x.Index).ToList();
            lock (PrintLock)
            {
                swp = null; //free up object
                product = null;
                background = Color.White;
                // Scaler and offset go back to 1 and 0 before the palette reference is dropped,
                // undoing what Launch applied.
                palette.UserScaler = 1.0;
                palette.UserOffset = 0.0;
                palette = null;
                OriginAzimuth = double.NegativeInfinity;
                OriginRange = double.NegativeInfinity;
                WidthPixels = -1;
                HeightPixels = -1;
                MetersPerPixel = -1;
            }
            }
            // Reached only when no exception escaped the try, because an exception keeps
            // propagating after the finally block runs.
            Program.Print(Color.Gold, "PrintMaker", "Print complete.");
        }

        /// <summary>
        /// Uses the same geometry as MakePrint, but each gate's color comes from three products,
        /// one per channel, each clamped to its own range.
        /// </summary>
        public static void MakePrintRGB()
        {
            Program.Print(Color.Gold, "PrintMakerRGB", "Commencing print!");
            try
            {
            double origin_x = Math.Cos(AngleMath.Radians(90.0 - OriginAzimuth)) * OriginRange / MetersPerPixel;
            double origin_y = Math.Sin(AngleMath.Radians(90.0 - OriginAzimuth)) * OriginRange / MetersPerPixel;

            Bitmap PrintImage = new Bitmap(WidthPixels, HeightPixels); //allocate image
            Graphics GFX = Graphics.FromImage(PrintImage); //tie in a graphics object
            GFX.FillRectangle(new SolidBrush(background), 0, 0, WidthPixels, HeightPixels); //background

            double tilt_cos = Math.Cos(AngleMath.Radians(swp.FixedTiltAngle));

            swp.Rays = swp.Rays.OrderBy(x => x.Azimuth).ToList(); //make sure rays are in order
            // The three codes are looked up once, in red, green, blue order.
            int r_code = swp.GetProductCode(R_product);
            int g_code = swp.GetProductCode(G_product);
            int b_code = swp.GetProductCode(B_product);
            for (int r = 0; r < swp.Rays.Count; r++) //iterate over rays
            {
                for (int g = 0; g < swp.Rays[r].GateCount; g++) //iterate over gates
                {
                    double range = swp.Rays[r].GetGateRange(g) * tilt_cos;
                    double x = Math.Cos(AngleMath.Radians(90.0 - swp.Rays[r].Azimuth)) * range / MetersPerPixel;
                    double y = Math.Sin(AngleMath.Radians(90.0 - swp.Rays[r].Azimuth)) * range / MetersPerPixel;
                    double pixel_x = x - origin_x;
                    double pixel_y = y - origin_y;

                    double range_min = (swp.Rays[r].GetGateRange(g) - (swp.Rays[r].GateSize / 2.0)) * tilt_cos;
                    double range_max = (swp.Rays[r].GetGateRange(g) + (swp.Rays[r].GateSize / 2.0)) * tilt_cos;

                    if (pixel_x < 0.0 || pixel_y < 0.0 || pixel_x >= WidthPixels || pixel_y >= HeightPixels)
                    {
                        continue; //not in imager range
                    }

                    List<Point> points = new List<Point>(); //pixel bound points for the current gate
                    points.Add(GetImagePoint(swp.Rays[r].LeftBound, range_min, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].LeftBound, range_max, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].RightBound, range_max, (int)origin_x, (int)origin_y));
                    points.Add(GetImagePoint(swp.Rays[r].RightBound, range_min, (int)origin_x, (int)origin_y));

                    //render the gate                    
                    double r_val = swp.Rays[r].GetValue(r_code, g);
                    // If any one of the three values is negative infinity or NaN, the gate is not
                    // drawn and keeps the transparent background. Positive infinity passes this
                    // test and is clamped to the maximum.
                    if (double.IsNegativeInfinity(r_val) || double.IsNaN(r_val))
                        continue; //bad value, don't render
                    r_val = (r_val < R_min) ? R_min : r_val; //floor
                    r_val = (r_val > R_max) ? R_max : r_val; //ceiling
                    // Values are clamped and then scaled to the range 0 to 1. Example: min -10,
                    // max 70 and value 30 give 0.5, which becomes 127. If min equals max the
                    // channel is 0.
                    r_val = R_max != R_min ? (r_val - R_min) / (R_max - R_min) : 0; //value on [0,1]

                    double g_val = swp.Rays[r].GetValue(g_code, g);
                    if (double.IsNegativeInfinity(g_val) || double.IsNaN(g_val))
                        continue; //bad value, don't render
                    g_val = (g_val < G_min) ? G_min : g_val; //floor
                    g_val = (g_val > G_max) ? G_max : g_val; //ceiling
                    g_val = G_max != G_min ? (g_val - G_min) / (G_max - G_min) : 0; //value on [0,1]

                    double b_val = swp.Rays[r].GetValue(b_code, g);
                    if (double.IsNegativeInfinity(b_val) || double.IsNaN(b_val))
                        continue; //bad value, don't render
                    b_val = (b_val < B_min) ? B_min : b_val; //floor
                    b_val = (b_val > B_max) ? B_max : b_val; //ceiling
                    b_val = B_max != B_min ? (b_val - B_min) / (B_max - B_min) : 0; //value on [0,1]

                    // Multiplying by 255 and truncating maps 1.0 to 255 and anything under 1/255
                    // to 0. FromArgb with three arguments gives a fully opaque color.
                    Color color = Color.FromArgb((int)(r_val * 255.0), (int)(g_val * 255.0), (int)(b_val * 255.0));
                    Brush br = new SolidBrush(color);
                    GFX.FillPolygon(br, points.ToArray());
                }
            }

            // Uses the same naming as MakePrint, with an _RGB suffix so the two kinds of print are
            // told apart.
            PrintImage.Save(ApplicationData.Folders["Exports"] + "Print_" + swp.FileInfo.FileName + "_" + DateTime.Now.ToString("yyyyMMdd'_'HHmmss") + "_RGB.png", ImageFormat.Png);
            }
            finally
            {
            // The palette is not touched here because LaunchRGB never sets it.
            swp.Rays = swp.Rays.OrderBy(x => x.Index).ToList();
            lock (PrintLock)
            {
                swp = null; //free up object
                product = null;
                background = Color.White;
                OriginAzimuth = double.NegativeInfinity;
                OriginRange = double.NegativeInfinity;
                WidthPixels = -1;
                HeightPixels = -1;
                MetersPerPixel = -1;
            }
            }
            Program.Print(Color.Gold, "PrintMakerRGB", "Print complete.");
        }
    }
}

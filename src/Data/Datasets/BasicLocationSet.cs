/*
 * Loads timed latitude/longitude tracks from text, keeps each track sorted by time with a
 * per-minute lookup table, and draws registered tracks as points. The string and list constructors
 * build a GISGeometry and add the set to the static All list, which Draw walks; the Stream
 * constructor builds its minute table inline and does neither. GetLocation and SetSelected share
 * one search: jump to the minute slot in Index, then step to the nearest sample. SetSelected
 * stores its result in SelectedIndex, which Draw passes to the shader and GetSelectedLocation
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU2.Rendering; // for shaders
using SlimDX.Direct3D11;
using System.Drawing; //for colors
using System.Globalization;

namespace GURU2.Data.Datasets
{
    /// <summary>
    /// One timed position sample, with Latitude and Longitude in degrees as the constructors
    /// compute them.
    /// </summary>
    public class BasicLocation
    {
        public DateTime Time;
        public double Latitude;
        public double Longitude;

        public BasicLocation(DateTime inTime, double inLat, double inLon)
        {
            this.Time = inTime;
            this.Latitude = inLat;
            this.Longitude = inLon;
        }
    }

    public class BasicLocationSet
    {
        /// <summary>
        /// Samples in ascending time after construction; Index entries and SelectedIndex are
        /// positions in this array.
        /// </summary>
        public BasicLocation[] Locations;
        /// <summary>
        /// One slot per whole minute since the first sample; each slot holds the position of the
        /// last sample falling in that minute, or -1 when none does.
        /// </summary>
        private int[] Index;
        /// <summary>
        /// Point buffer built from the samples in Locations order, so vertex i is Locations[i];
        /// Draw reads it for every set in All.
        /// </summary>
        private GISGeometry geometry;
        public string Name = "";
        public System.Drawing.Color Fill = System.Drawing.Color.White;
        public System.Drawing.Color Border = System.Drawing.Color.Black;
        public System.Drawing.Color Selected = System.Drawing.Color.Red;

        public static bool Render = true;
        /// <summary>
        /// Every set made by the string or list constructor, drawn by Draw in insertion order.
        /// </summary>
        public static List<BasicLocationSet> All = new List<BasicLocationSet>();


        /// <summary>
        /// Parses a comma-separated file whose first row selects the column layout; rows 1 and 2
        /// are not read as data.
        /// </summary>
        public BasicLocationSet(Stream s)
        {
            var reader = new StreamReader(s);
            // Carriage returns are stripped so CRLF and LF files split the same way on '\n'.
            string Lines = reader.ReadToEnd().Replace("\r", "");
            reader.Close();
            string[] Rows = Lines.Split('\n');

            // Column where the four coordinate fields start: latitude degrees, latitude minutes,
            // longitude degrees, longitude minutes. If the first row matches no marker it stays
            // -1, Parts[-1] throws on each row and every row is dropped.
            int column = -1;
            // Markers are matched case-insensitively anywhere in the first row and tested in this
            // order, so a row holding two of them takes the earlier branch.
            if (Rows[0].ToUpper().Contains("DOW"))
            {
                this.Fill = System.Drawing.Color.Blue;
                this.Name = Rows[0].Substring(0, Rows[0].LastIndexOf('_'));//get name SITE_TYPE_YYYYMMDD
                column = 9;
            }
            else if (Rows[0].ToUpper().Contains("SCOUT"))
            {
                this.Fill = System.Drawing.Color.ForestGreen;
                this.Name = Rows[0].Substring(0, Rows[0].LastIndexOf('_'));//get name SITE_TYPE_YYYYMMDD
                column = 9;
            }
            else if (Rows[0].ToUpper().Contains("POD"))
            {
                this.Name = "";
                this.Fill = Color.Yellow;
                column = 12;
            }

            List<BasicLocation> Temp = new List<BasicLocation>();
            for (int i = 3; i < Rows.Length; i++)
            {
                // A row that fails to split, parse or reach the coordinate columns is skipped
                // silently; this also drops blank trailing lines.
                try
                {
                    string[] Parts = Rows[i].Split(',');
                    DateTime time = DateTime.Parse(Parts[0].Replace("\"", ""));
                    // Degrees plus minutes over 60: fields 35 and 30.0 give 35.5.
                    double Latitude = Convert.ToDouble(Parts[column], CultureInfo.InvariantCulture) + Convert.ToDouble(Parts[column + 1], CultureInfo.InvariantCulture) / 60.0;
                    double Longitude = Convert.ToDouble(Parts[column + 2], CultureInfo.InvariantCulture) + Convert.ToDouble(Parts[column + 3], CultureInfo.InvariantCulture) / 60.0;
                    Temp.Add(new BasicLocation(time, Latitude, Longitude));
                }
                catch { }
            }


            // Sorting by ticks makes Locations ascending in time, which the minute table and the
            // nearest-sample search rely on; rows with NaN latitude are removed after sorting.
            this.Locations = Temp.OrderBy(x => x.Time.Ticks).Where(x => !double.IsNaN(x.Latitude)).ToArray();
            // Table length is the span from first to last sample rounded up to whole minutes:
            // samples at 00:00:00 and 00:02:10 span 2.17 minutes, giving 3 slots.
            double Minutes = Math.Ceiling((this.Locations[this.Locations.Length - 1].Time - this.Locations[0].Time).TotalMinutes);
            this.Index = new int[(int)Minutes];
            for (int i = 0; i < this.Index.Length; i++)
            {
                this.Index[i] = -1;
            }

            // Later samples in the same minute overwrite earlier ones: samples at 00:00:00,
            // 00:00:30 and 00:02:10 leave the table as [1, -1, 2].
            for (int i = 0; i < this.Locations.Length; i++)
            {
                int idx = (int)(this.Locations[i].Time - this.Locations[0].Time).TotalMinutes;
                // A sample exactly a whole number of minutes after the first, such as the last
                // sample when the span is exactly 2 minutes, lands one past the end and is clamped
                // into the last slot.
                if (idx >= this.Index.Length)
                {
                    idx = this.Index.Length - 1;
                }

                this.Index[idx] = i;
            }
        }

		/// <summary>
		/// Parses whitespace-separated text where column 0 is seconds after base_dt, column 21 is
		/// longitude and column 22 latitude in degrees; row 0 is skipped as a header.
		/// </summary>
		public BasicLocationSet(string s, DateTime base_dt)
		{
			string[] Rows = s.Replace("\r", "").Split('\n');

			int column = 21;
			this.Name = "";
			this.Fill = Color.White;

			List<BasicLocation> Temp = new List<BasicLocation>();
			for (int i = 1; i < Rows.Length; i++)
			{
				try
				{
					// Tabs are removed and runs of spaces collapsed so Split(' ') gives one entry
					// per column; a leading space still yields an empty first entry, so the time
					// parse fails and the row is dropped.
					Rows[i] = Rows[i].Replace("\t", "");
					while (Rows[i].Contains("  ")) { Rows[i] = Rows[i].Replace("  ", " "); }
					string[] Parts = Rows[i].Split(' ');
					DateTime time = base_dt.AddSeconds(Convert.ToDouble(Parts[0], CultureInfo.InvariantCulture));
					double Latitude = Convert.ToDouble(Parts[column + 1], CultureInfo.InvariantCulture);
					double Longitude = Convert.ToDouble(Parts[column], CultureInfo.InvariantCulture);
					Temp.Add(new BasicLocation(time, Latitude, Longitude));
				}
				catch { }
			}


			this.Locations = Temp.OrderBy(x => x.Time.Ticks).Where(x => !double.IsNaN(x.Latitude)).ToArray();
			BuildIndex();
			// Degrees become fixed-point ints, latitude scaled by 2^31/90 and longitude by
			// 2^31/180, so 45° latitude and 90° longitude both become 2^30 = 1073741824; indices
			// 0..n-1 draw each point once in Locations order.
			this.geometry = new GISGeometry(
				GISTopology.Points,
				IndexBitWidth.int32,
				this.Locations.Select(x => (int)(x.Latitude * (Math.Pow(2, 31) / 90.0))).ToArray(),
				this.Locations.Select(x => (int)(x.Longitude * (Math.Pow(2, 31) / 180.0))).ToArray(),
				Enumerable.Range(0, this.Locations.Length).ToArray()
			);

            BasicLocationSet.All.Add(this);
		}
        /// <summary>
        /// Rebuilds Index from the current Locations by the same rules as the Stream constructor's
        /// inline loop; it reads the first and last samples, so it needs at least one sample in
        /// ascending time order.
        /// </summary>
        private void BuildIndex() {
            double Minutes = Math.Ceiling((this.Locations[this.Locations.Length - 1].Time - this.Locations[0].Time).TotalMinutes);
            this.Index = new int[(int)Minutes];
            for (int i = 0; i < this.Index.Length; i++)
            {
                this.Index[i] = -1;
            }

            for (int i = 0; i < this.Locations.Length; i++)
            {
                int idx = (int)(this.Locations[i].Time - this.Locations[0].Time).TotalMinutes;
                if (idx >= this.Index.Length)
                {
                    idx = this.Index.Length - 1;
                }

                this.Index[idx] = i;
            }
        }

        /// <summary>
        /// Takes the parallel lists in their given order without sorting, so times must already
        /// ascend for BuildIndex and the lookups; Latitudes sets the count, so the other lists need
        /// at least as many entries.
        /// </summary>
        public BasicLocationSet(List<double> Latitudes, List<double> Longitudes, List<DateTime> Times)
        {
            List<int> Order = new List<int>();
            this.Locations = new BasicLocation[Latitudes.Count];

            for(int i = 0; i < Latitudes.Count; i++)
            {
                Order.Add(i);
                this.Locations[i] = new BasicLocation(Times[i], Latitudes[i], Longitudes[i]);
            }

            this.geometry = new GISGeometry(
                GISTopology.Points,
                IndexBitWidth.int32,
                Latitudes.Select(x => (int)(x * (Math.Pow(2, 31) / 90.0))).ToArray(),
                Longitudes.Select(x => (int)(x * (Math.Pow(2, 31) / 180.0))).ToArray(),
                Order.ToArray()
            );
            BuildIndex();
            BasicLocationSet.All.Add(this);
        }

        /// <summary>
        /// Returns the sample nearest in time to dt, or null when dt is before the first or after
        /// the last sample.
        /// </summary>
        public BasicLocation GetLocation(DateTime dt)
        {
            if (dt > this.Locations[this.Locations.Length - 1].Time)
            {
                return null;
            }

            double min = (dt - this.Locations[0].Time).TotalMinutes;

            if (min < 0)
            {
                return null;
            }

            // A minute past the end of the table is clamped to the last slot; empty slots are then
            // skipped backwards to the nearest earlier minute that holds a sample.
            int slot = Math.Min((int)min, this.Index.Length - 1);
            int curIdx = this.Index[slot];//get the minute
            while (curIdx == -1) { curIdx = this.Index[--slot]; }

            // From that sample, step back while the previous one is closer to dt, then forward
            // while the next one is closer. With samples at 00:00:00, 00:00:30, 00:02:10 and dt
            // 00:01:30: slot 1 is empty, slot 0 gives sample 1 (60 s away); sample 0 is 90 s away
            // so no step back; sample 2 is 40 s away, so sample 2 is returned.
            for (; curIdx > 0 && Math.Abs((dt - this.Locations[curIdx - 1].Time).TotalSeconds) < Math.Abs((dt - this.Locations[curIdx].Time).TotalSeconds); curIdx--) { }
            for (; curIdx < this.Locations.Length - 1; curIdx++) { if (Math.Abs((dt - this.Locations[curIdx + 1].Time).TotalSeconds) < Math.Abs((dt - this.Locations[curIdx].Time).TotalSeconds)) { } else { break; } }

            return this.Locations[curIdx];
        }

        /// <summary>
        /// Position in Locations of the highlighted sample, or -1 for none; Draw passes it to the
        /// shader.
        /// </summary>
        private int SelectedIndex = -1;
        /// <summary>
        /// Runs the same nearest-sample search as GetLocation and stores the result;
        /// Renderer.RerenderAll is called only when the stored index changes, so repeated calls
        /// with the same time cause no redraw.
        /// </summary>
        public void SetSelected(DateTime dt)
        {
            int old = this.SelectedIndex;

            if (dt > this.Locations[this.Locations.Length - 1].Time)
            {
                this.SelectedIndex = -1;
                if (this.SelectedIndex != old) { Renderer.RerenderAll(); }
                return;
            }

            double min = (dt - this.Locations[0].Time).TotalMinutes;

            if (min < 0)
            {
                this.SelectedIndex = -1;
                if (this.SelectedIndex != old) { Renderer.RerenderAll(); }
                return;
            }
            // Unlike GetLocation, a minute past the end of the table clears the selection instead
            // of clamping to the last slot.
            if ((int)min >= this.Index.Length)
            {
                this.SelectedIndex = -1;
                if (this.SelectedIndex != old) { Renderer.RerenderAll(); }
                return;
            }
            int slot = (int)min;
            int curIdx = this.Index[slot];//get the minute
            while (curIdx == -1) { curIdx = this.Index[--slot]; }

            if(curIdx == -1 && this.SelectedIndex != old)
            {
                Renderer.RerenderAll();
            }

            for (; curIdx > 0 && Math.Abs((dt - this.Locations[curIdx - 1].Time).TotalSeconds) < Math.Abs((dt - this.Locations[curIdx].Time).TotalSeconds); curIdx--) { }
            for (; curIdx < this.Locations.Length-1; curIdx++) { if (Math.Abs((dt - this.Locations[curIdx + 1].Time).TotalSeconds) < Math.Abs((dt - this.Locations[curIdx].Time).TotalSeconds)) { } else { break; } }

            this.SelectedIndex = curIdx;
            if (this.SelectedIndex != old) { Renderer.RerenderAll(); }
        }

        /// <summary>
        /// Returns the sample chosen by the last SetSelected call, or null when nothing is
        /// selected.
        /// </summary>
        public BasicLocation GetSelectedLocation()
        {
            if(this.SelectedIndex == -1)
            {
                return null;
            }
            else
            {
                return this.Locations[this.SelectedIndex];
            }
        }

        /// <summary>
        /// Draws every set in All twice with the SHP_RenderPoints2D effect: first a larger point in
        /// the Border colour, then a smaller one in the Fill colour on top, so each point shows a
        /// ring of border colour.
        /// </summary>
        public static void Draw(float WindowWidth, float WindowHeight)
        {
            // These two settings are made once and hold for every set drawn below.
            Renderer.SHP_DisableMembership.Set(1.0f); //So actually you can select point-data
            Renderer.SHP_FilterVisibility.Set(0f);

            foreach (BasicLocationSet s in BasicLocationSet.All)
            {
                //Draw Border Around the points
                Renderer.SHP_DrawDepth.Set(0);
                // The border pass gets no selected index, so only the fill pass can mark the
                // selected point.
                Renderer.SHP_SelectedIndex.Set(-1);
                // Colour channels go to the shader as 0..1 floats, so a channel of 255 gives 1.0.
                Renderer.SHP_A.Set(s.Border.A / 255.0f);
                Renderer.SHP_R.Set(s.Border.R / 255.0f);
                Renderer.SHP_G.Set(s.Border.G / 255.0f);
                Renderer.SHP_B.Set(s.Border.B / 255.0f);
                // Point half-size is a pixel count over the window size, scaled by DPIScale; the
                // border pass uses 5 and the fill pass 3, leaving a 2-pixel ring before scaling.
                Renderer.SHP_XHalfLineWidth.Set(5.0f / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set(5.0f / WindowHeight * (float)Renderer.DPIScale);
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(s.geometry.VertexBuffer, s.geometry.VertexSize, 0));

                // Each pass of the effect draws all vertices of the set's point buffer.
                for (int i = 0; i < Renderer.SHP_RenderPoints2D.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2D.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(s.geometry.VertexCount, 0);
                }

                //Draw the point
                Renderer.SHP_SelectedIndex.Set(s.SelectedIndex);
                Renderer.SHP_A.Set(s.Fill.A / 255.0f);
                Renderer.SHP_R.Set(s.Fill.R / 255.0f);
                Renderer.SHP_G.Set(s.Fill.G / 255.0f);
                Renderer.SHP_B.Set(s.Fill.B / 255.0f);
                Renderer.SHP_XHalfLineWidth.Set(3.0f / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set(3.0f / WindowHeight * (float)Renderer.DPIScale);
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(s.geometry.VertexBuffer, s.geometry.VertexSize, 0));

                for (int i = 0; i < Renderer.SHP_RenderPoints2D.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2D.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(s.geometry.VertexCount, 0);
                }
            }

        }
    }

}

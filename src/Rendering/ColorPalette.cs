/*
 * Loads colour palettes written in a text format, from a built-in default or from a .pal file,
 * into a list of colour rows sorted by value key. It maps data values to colours in two ways: on
 * the CPU through GetColor, and as a float texture for shaders through MakeTexture. Load parses
 * and normalizes the rows, sets Min, Max and MaxUserOffset from the first and last keys, then
 * builds the texture. ColorPaletteInstance copies a palette's scaling and range and builds the
 * on-screen legend from them as tick labels over a translucent background. Both use the same
 * forward mapping v = ((x + Offset) * Scaler + UserOffset) * UserScaler, from a raw value x to a
 * palette value v.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using GURU2.GIS;
using Microsoft.Win32.SafeHandles;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX;

namespace GURU2.Rendering
{
	/// <summary>
	/// Holds one use of a palette with its own scaling, range and legend geometry;
	/// ColorPalette.GetInstance creates one.
	/// </summary>
	public class ColorPaletteInstance
	{
		public ColorPalette ColorPalette;
		public string Comments;
		public double Scaler = 1;
		public double Offset = 0;
		public double UserScaler = 1;
		public double UserOffset = 0;
		public double MaxUserOffset = 100;
		public List<string> Assignments = new List<string>();

		public double Min = 0;
		public double Max = 100;

		public OverlayPrimitiveGeometry Background;
		public List<StaticLabelGeometry> Labels;
		public float BGWidth = 32;

		/// <summary>
		/// UserScaler and UserOffset start at identity (1 and 0) whatever the palette holds, and
		/// the legend is built at once, so Labels and Background are set as soon as construction
		/// ends.
		/// </summary>
		public ColorPaletteInstance(ColorPalette cp)
		{
			Scaler = cp.Scaler;
			Offset = cp.Offset;
			UserScaler = 1;
			UserOffset = 0;
			MaxUserOffset = cp.MaxUserOffset;
			Min = cp.Min;
			Max = cp.Max;
			this.ColorPalette = cp;
			UpdateLegend();
		}

		/// <summary>
		/// Rebuilds the legend labels and background from the current Min, Max and scaling, so call
		/// it again after changing any of them. The new geometry is assigned before the old is
		/// disposed, so Labels and Background never point at disposed objects.
		/// </summary>
		public void UpdateLegend()
		{
			var oldLabels = Labels;
			var newLabels = new List<StaticLabelGeometry>();

			var f = this;
			float min = (float)f.Min;
			float max = (float)f.Max;

			// Inverts the forward mapping to turn the displayed range back into raw values; the
			// width of that raw range only chooses how many decimals labels get.
			float min_deScaled = (float)((f.Min / f.UserScaler - f.UserOffset) / f.Scaler - f.Offset);
			float max_deScaled = (float)((f.Max / f.UserScaler - f.UserOffset) / f.Scaler - f.Offset);
			double LegendValueEpsilon = 0.00001;
			float barWidth = App.ColorBarWidth;

			// With no file labels, evenly spaced ticks are generated; otherwise the palette's own
			// labels are placed.
			if (f.ColorPalette.Labels.Count == 0)
			{
				float deScaled_range = max_deScaled - min_deScaled;
				// Example: a raw range of 164 gives "0", 3 gives "0.0" and 0.2 gives "0.00".
				string LabelFormat = "0";
				if (deScaled_range > 10)
				{
					LabelFormat = "0";
				}
				else if (deScaled_range > 0.5)
				{
					LabelFormat = "0.0";
				}
				else
				{
					LabelFormat = "0.00";
				}

				// The step starts from the palette's Step and is halved until the range holds at
				// least 8 steps, then doubled until it holds fewer than 20. Built-in palette:
				// range 80 - (-84) = 164, and 164 / 14 = 11.7, so the step stays 14.
				var legendDeltaValue = f.ColorPalette.LegendStep;
				float legendDeltaPoints = (float)(legendDeltaValue * f.UserScaler * f.Scaler);
				while (Math.Abs((max - min) / legendDeltaPoints) < 8)
				{
					legendDeltaValue /= 2;
					legendDeltaPoints = (float)(legendDeltaValue * f.UserScaler * f.Scaler);
				}
				// A zero Step makes the step count infinite, which ends the halving loop; setting
				// it to 1 lets the doubling loop work from a nonzero value.
				if (legendDeltaValue == 0)
				{
					legendDeltaValue = 1;
				}
				while (Math.Abs((max - min) / legendDeltaPoints) >= 20)
				{
					legendDeltaValue *= 2;
					legendDeltaPoints = (float)(legendDeltaValue * f.UserScaler * f.Scaler);
				}

				//1. calculate starting original value
				double originalTickmarkValue = 0;
				//2.if the original value not on screen, adjust it
				double startV = ((originalTickmarkValue + f.Offset) * f.Scaler + f.UserOffset) * f.UserScaler;
				// Ticks are anchored at raw value 0 when it maps inside the range. Otherwise they
				// are anchored at the midpoint of min and max, rounded down to a multiple of the
				// step. Example: min 200, max 300, step 20 gives floor(250 / 20) * 20 = 240.
				if (startV < min || startV > max)
				{
					originalTickmarkValue = Math.Floor((min + (max - min) / 2) / legendDeltaValue) * legendDeltaValue;
				}
				{
					// The anchor tick is drawn only if it maps inside the range widened by
					// LegendValueEpsilon, so an end value off by rounding still counts.
					double v = ((originalTickmarkValue + f.Offset) * f.Scaler + f.UserOffset) * f.UserScaler;
					// Maps v linearly so that min lands at -1 and max at +1; with the built-in
					// palette, v = 0 gives 84 / 164 * 2 - 1 ≈ 0.02.
					double yPosFloat = (v - min) / (max - min) * 2 - 1;
					if (v >= (min - LegendValueEpsilon) && v <= (max + LegendValueEpsilon))
					{
						// Labels sit at x = -1 with a horizontal offset of barWidth + 17
						// multiplied by 12 / BaseLegendFontSize, the inverse of the factor that
						// scales PointWidth in BGWidth below.
						newLabels.Add(Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new[] { -1.0f, (float)yPosFloat },
							new[] { ((barWidth + 17)) * (12.0f / Renderer.BaseLegendFontSize), 0 },
							originalTickmarkValue.ToString(LabelFormat), Renderer.BaseLegendFontSize, LabelAnchorPoint.MiddleLeft));
					}
				}
				//3. go up until off-screen
				for (double originalV = originalTickmarkValue + legendDeltaValue; true;originalV += legendDeltaValue)
				{
					// Steps upward in raw units and maps each value forward, and the first value
					// above max ends the loop. Built-in example: 14, 28 and so on up to 70 are
					// drawn, then 84 stops.
					double v = ((originalV + f.Offset) * f.Scaler + f.UserOffset) * f.UserScaler;
					double yPosFloat = (v - min) / (max - min) * 2 - 1;
					if (v > (max + LegendValueEpsilon))
					{
						break;
					}
					newLabels.Add(Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new[] { -1.0f, (float)yPosFloat },
							new[] { ((barWidth + 17)) * (12.0f / Renderer.BaseLegendFontSize), 0 },
							originalV.ToString(LabelFormat), Renderer.BaseLegendFontSize, LabelAnchorPoint.MiddleLeft));
				}

				//4. go down until off-screen
				for (double originalV = originalTickmarkValue - legendDeltaValue; true; originalV -= legendDeltaValue)
				{
					// Built-in example: -14 down to -84 are drawn, since -84 equals min, and -98
					// stops.
					double v = ((originalV + f.Offset) * f.Scaler + f.UserOffset) * f.UserScaler;
					double yPosFloat = (v - min) / (max - min) * 2 - 1;
					if (v < (min - LegendValueEpsilon))
					{
						break;
					}
					newLabels.Add(Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new[] { -1.0f, (float)yPosFloat },
						new[] { ((barWidth + 17)) * (12.0f / Renderer.BaseLegendFontSize), 0 },
						originalV.ToString(LabelFormat), Renderer.BaseLegendFontSize, LabelAnchorPoint.MiddleLeft));
				}
			}
			else
			{
				// File labels are placed with the same forward mapping as the colours. A label
				// below the range is skipped. A label above the range ends the loop, so labels
				// after it in enumeration order are not drawn.
				foreach (var kv in f.ColorPalette.Labels)
				{
					float v = (float)(((kv.Key + f.Offset) * f.Scaler + f.UserOffset) * f.UserScaler);
					float yPosFloat = (v - min) / (max - min) * 2 - 1;
					if (v < (min - LegendValueEpsilon))
					{
						continue;
					}
					if (v > (max + LegendValueEpsilon))
					{
						break;
					}
					newLabels.Add(Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new[] { -1.0f, (float)yPosFloat },
						new[] { ((barWidth + 17)) * (12.0f / Renderer.BaseLegendFontSize), 0 },
						kv.Value, Renderer.BaseLegendFontSize, LabelAnchorPoint.MiddleLeft));
				}
			}
			// Without labels the background is 32 wide. With labels it spans the bar, the 17-unit
			// gap, the widest label rescaled by BaseLegendFontSize / 12, and a 3-unit margin.
			BGWidth = 32;

			if (newLabels.Count > 0)
			{
				BGWidth = ((float)barWidth) + 17 + newLabels.Select(x => x.PointWidth).Max() * (Renderer.BaseLegendFontSize / 12.0f) + 3;
			}

			//5. update legend bg
			var oldBG = Background;
			Background = new OverlayPrimitiveGeometry(new float[] { -1, -1 }, new float[] { 0, 0 },
					new float[] { BGWidth, -1 }, new float[] { 0, 0 },
					new float[] { 0, 0, 0, 0.50f });

			//6. update legend labels
			Labels = newLabels;

			if (oldLabels != null)
			{
				foreach (var l in oldLabels)
				{
					l.Dispose();
				}
			}

			if (oldBG != null)
			{
				oldBG.Dispose();
			}
		}
	}

	/// <summary>
	/// Each Values row holds nine floats: [0] is the palette value key, [1..4] are the first
	/// colour's R, G, B and A, and [5..8] are the second colour, which is blended toward across the
	/// segment up to the next key. Load leaves the rows sorted by key.
	/// </summary>
	public class ColorPalette : IDisposable
	{
		/// <summary>
		/// Legend text keyed by raw value; when it is not empty, it replaces the generated ticks.
		/// </summary>
		public Dictionary<float, string> Labels = new Dictionary<float, string>();
		public List<float[]> Values = new List<float[]>();
        public bool CubeHelix = false;
		public string FileName = "DEFAULT";
		public string Product = "DEFAULT";
		public string Unit = "NA";
		public double Scaler = 1;
		public double UserScaler = 1;
		public double Offset = 0;
		public double UserOffset = 0;
		/// <summary>
		/// Load sets this to the larger absolute value of the first and last keys.
		/// </summary>
		public double MaxUserOffset = 0;
		public int ScalerTB = 500;
		public int OffsetTB = 500;
		public double LegendStep = 1;

		/// <summary>
		/// Load sets these to the first and last keys, so they span the palette.
		/// </summary>
		public double Min = 0, Max = 100;
		/// <summary>
		/// RF is the colour returned for NaN input and is stored in row 0 of the texture; ARGBRF is
		/// its packed ARGB value, refreshed by Load.
		/// </summary>
		public Color RF = Color.FromArgb(64, 0, 64);
		public int ARGBRF;
		/// <summary>
		/// Scales alpha only for values that fall between two keys in GetColor.
		/// </summary>
		public float OpacityFactor = 1;
		public bool isReference = false;
		public TextureObject2D PaletteTexture;
		public SlimDX.Direct3D11.Buffer deviceProjBuf;
		public PixelShader pixelShader;

		private bool disposed = false;
		/// <summary>
		/// Non-owning handle around IntPtr.Zero, released by Dispose(true).
		/// </summary>
		SafeHandle handle = new SafeFileHandle(IntPtr.Zero, false);

		public ColorPalette()
		{
			// Built-in palette in the same text format Load reads: header fields followed by one
			// SolidColor row per key.
			string content = "Product:	solo\r\n" +
"Units:		unitless\r\n" +
"Step:		14\r\n" +
"Scale:		1.0\r\n" +
"Offset:		0.0\r\n" +
"\r\n" +
"SolidColor:	-84	120	5	163\r\n" +
"SolidColor:	-80	103	58	143\r\n" +
"SolidColor:	-76	42	14	148\r\n" +
"SolidColor:	-72	58	14	171\r\n" +
"SolidColor:	-68	74	14	195\r\n" +
"SolidColor:	-64	90	36	229\r\n" +
"SolidColor:	-60	106	96	254\r\n" +
"SolidColor:	-56	113	143	254\r\n" +
"SolidColor:	-52	72	150	154\r\n" +
"SolidColor:	-48	48	133	95\r\n" +
"SolidColor:	-44	1	113	0\r\n" +
"SolidColor:	-40	0	125	0\r\n" +
"SolidColor:	-36	0	137	0\r\n" +
"SolidColor:	-32	15	149	15\r\n" +
"SolidColor:	-28	45	161	45\r\n" +
"SolidColor:	-24	74	173	74\r\n" +
"SolidColor:	-20	103	184	103\r\n" +
"SolidColor:	-16	133	196	133\r\n" +
"SolidColor:	-12	161	208	161\r\n" +
"SolidColor:	-8	191	220	191\r\n" +
"SolidColor:	-4	208	228	208\r\n" +
"SolidColor:	0	236	228	176\r\n" +
"SolidColor:	4	239	219	90\r\n" +
"SolidColor:	8	239	207	0\r\n" +
"SolidColor:	12	239	195	6\r\n" +
"SolidColor:	16	239	183	14\r\n" +
"SolidColor:	20	236	171	22\r\n" +
"SolidColor:	24	222	159	30\r\n" +
"SolidColor:	28	208	147	38\r\n" +
"SolidColor:	32	193	135	46\r\n" +
"SolidColor:	36	179	123	54\r\n" +
"SolidColor:	40	165	112	62\r\n" +
"SolidColor:	44	150	100	64\r\n" +
"SolidColor:	48	136	88	64\r\n" +
"SolidColor:	52	124	84	76\r\n" +
"SolidColor:	56	160	80	96\r\n" +
"SolidColor:	60	159	1	0\r\n" +
"SolidColor:	64	183	22	48\r\n" +
"SolidColor:	68	207	38	70\r\n" +
"SolidColor:	72	224	54	91\r\n" +
"SolidColor:	76	242	70	91\r\n" +
"SolidColor:	80	255	3	0\r\n";

			// FileName is set before Load so that a load error message names this palette.
			FileName = "carbone42";
			Load(content);
		}

		public ColorPalette(string path)
		{
			// FileName becomes the text between the last backslash and the last ".pal", so
			// dir\radar.pal gives radar. A path without ".pal" makes LastIndexOf return -1, and
			// Substring then throws.
			FileName = path.Substring(path.LastIndexOf('\\') + 1);
			FileName = FileName.Substring(0, FileName.LastIndexOf(".pal"));
			string content = "";
			using (StreamReader tr = new StreamReader(path))
			{
				content = tr.ReadToEnd();
			}
			Load(content);
		}

		/// <summary>
		/// Reads one keyword per line, case-insensitive, ignoring text after ';' and skipping
		/// unknown keywords; Convert throws on malformed numbers.
		/// </summary>
		private void Load(string content)
		{
			// Removing CR, turning tabs into spaces and collapsing repeated spaces and blank lines
			// leaves single spaces, so the three-part split for labels keeps the label text
			// intact.
			string text = content.Replace("\r", "");
			while (text.IndexOf("\t") > -1)
			{
				text = text.Replace("\t", " ");
			}
			while (text.IndexOf("  ") > -1)
			{
				text = text.Replace("  ", " ");
			}
			while (text.IndexOf("\n\n") > -1)
			{
				text = text.Replace("\n\n", "\n");
			}
			var lines = text.Split('\n');

			//Range folded color
			ARGBRF = RF.ToArgb();

			foreach (var line in lines)
			{
				var nqLine = line.Trim();
				if (nqLine.IndexOf(";") != -1)
				{
					nqLine = nqLine.Substring(0, nqLine.IndexOf(";"));
				}
				var args = nqLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (args.Length == 0)
					continue;

				switch (args[0].ToLower())
				{
					case "product:":
						Product = args[1];
						break;
					case "units:":
						Unit = args[1];
						break;
					case "scale:":
						Scaler = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
						break;
					case "offset:":
						Offset = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
						break;
                    case "step:":
						LegendStep = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
						break;
					case "rf:":
						RF = Color.FromArgb(Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]));
						// Packs alpha 255 with R, G and B into one int; Convert.ToByte throws for
						// a component outside 0..255.
						ARGBRF = unchecked((int)0xff000000 + (Convert.ToByte(args[1]) << 16) + (Convert.ToByte(args[2]) << 8) + Convert.ToByte(args[3]));
						break;
					case "label:":
						// The line is split into at most three parts so the label text keeps its
						// spaces, and quotes are removed. Example: Label: 10 "heavy" gives key 10
						// and text heavy. Dictionary.Add throws if the same value appears twice.
						var joinedArgs = nqLine.Split(new[] { ' ' }, 3);
						float v = Convert.ToSingle(joinedArgs[1], CultureInfo.InvariantCulture);
						string s = joinedArgs[2].Replace("\"", "");
						Labels.Add(v, s);
						break;
					case "color:":
						// Color rows are opaque. With only a value and R G B, the second colour is
						// set to -1, meaning blend toward the next row's first colour; three more
						// numbers give the second colour explicitly.
						float[] valueColor3 = new float[9];
						if (args.Length >= 5)
						{
							valueColor3[0] = Convert.ToSingle(args[1], CultureInfo.InvariantCulture);
							valueColor3[1] = Convert.ToInt32(args[2]);//r1
							valueColor3[2] = Convert.ToInt32(args[3]);//g1
							valueColor3[3] = Convert.ToInt32(args[4]);//b1
							valueColor3[4] = 255;
						}
						if (args.Length == 5)
						{
							valueColor3[5] = -1;//r2
							valueColor3[6] = -1;//g2
							valueColor3[7] = -1;//b2
							valueColor3[8] = -1;
						}
						else if (args.Length == 8)
						{
							valueColor3[5] = Convert.ToInt32(args[5]);//r2
							valueColor3[6] = Convert.ToInt32(args[6]);//g2
							valueColor3[7] = Convert.ToInt32(args[7]);//b2
							valueColor3[8] = 255;
						}
						Values.Add(valueColor3);
						break;
					case "color4:":
						// Same as color: but with alpha as a fourth number per colour: 6 args mean
						// blend to the next row, and 10 give both colours.
						float[] valueColor4 = new float[9];
						if (args.Length >= 5)
						{
							valueColor4[0] = Convert.ToSingle(args[1], CultureInfo.InvariantCulture);
							valueColor4[1] = Convert.ToInt32(args[2]);//r1
							valueColor4[2] = Convert.ToInt32(args[3]);//g1
							valueColor4[3] = Convert.ToInt32(args[4]);//b1
							valueColor4[4] = Convert.ToInt32(args[5]);//a1
						}
						if (args.Length == 6)
						{
							valueColor4[5] = -1;//r2
							valueColor4[6] = -1;//g2
							valueColor4[7] = -1;//b2
							valueColor4[8] = -1;
						}
						else if (args.Length == 10)
						{
							valueColor4[5] = Convert.ToInt32(args[6]);//r2
							valueColor4[6] = Convert.ToInt32(args[7]);//g2
							valueColor4[7] = Convert.ToInt32(args[8]);//b2
							valueColor4[8] = Convert.ToInt32(args[9]);//a2
						}
						Values.Add(valueColor4);
						break;
					case "solidcolor:":
						// -2 marks the row as solid: the second colour later becomes a copy of the
						// first, so the segment does not blend.
						valueColor3 = new float[9];
						if (args.Length >= 5)
						{
							valueColor3[0] = Convert.ToSingle(args[1], CultureInfo.InvariantCulture);
							valueColor3[1] = Convert.ToInt32(args[2]);//r1
							valueColor3[2] = Convert.ToInt32(args[3]);//g1
							valueColor3[3] = Convert.ToInt32(args[4]);//b1
							valueColor3[4] = 255;
						}
						if (args.Length == 5)
						{
							valueColor3[5] = -2;//r2
							valueColor3[6] = -2;//g2
							valueColor3[7] = -2;//b2
							valueColor3[8] = -2;
						}
						else if (args.Length == 8)
						{
							valueColor3[5] = Convert.ToInt32(args[5]);//r2
							valueColor3[6] = Convert.ToInt32(args[6]);//g2
							valueColor3[7] = Convert.ToInt32(args[7]);//b2
							valueColor3[8] = 255;
						}
						Values.Add(valueColor3);
						break;
					case "solidcolor4:":
						valueColor4 = new float[9];
						if (args.Length >= 5)
						{
							valueColor4[0] = Convert.ToSingle(args[1], CultureInfo.InvariantCulture);
							valueColor4[1] = Convert.ToInt32(args[2]);//r1
							valueColor4[2] = Convert.ToInt32(args[3]);//g1
							valueColor4[3] = Convert.ToInt32(args[4]);//b1
							valueColor4[4] = Convert.ToInt32(args[5]);//a1
						}
						if (args.Length == 6)
						{
							valueColor4[5] = -2;//r2
							valueColor4[6] = -2;//g2
							valueColor4[7] = -2;//b2
							valueColor4[8] = -2;
						}
						else if (args.Length == 10)
						{
							valueColor4[5] = Convert.ToInt32(args[6]);//r2
							valueColor4[6] = Convert.ToInt32(args[7]);//g2
							valueColor4[7] = Convert.ToInt32(args[8]);//b2
							valueColor4[8] = Convert.ToInt32(args[9]);//a2
						}
						Values.Add(valueColor4);
						break;
				}
			}
            try
            {
				// Rows are sorted by key because GetColor's scan and the Min and Max below assume
				// ascending keys, so file order does not matter.
				Values = Values.OrderBy((float[] arr) => arr[0]).ToList();
			}
            catch
            {
            }
			// With no colour rows the user is told, and two fallback rows with keys 0 and 1 are
			// added so that later indexing finds rows.
			if (Values.Count == 0)
			{
				MessageBox.Show("Error reading palette: " + FileName);
				Values.Add(new float[] { 0, 0, 0, 0, 1, 1, 1, 1, 1 });
				Values.Add(new float[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 });
			}

			//Interpolate unassigned color 2's
			for (int i = 0; i < Values.Count; i++)
			{
				// -1 takes the next row's first colour (RGBA), so the segment blends into it. The
				// last row has no next row and keeps -1; GetColor never reads it, because values
				// at or above the last key return that row's first colour.
				if (Values[i][5] == -1 && i < Values.Count - 1)
				{
					Values[i][5] = Values[i + 1][1];
					Values[i][6] = Values[i + 1][2];
					Values[i][7] = Values[i + 1][3];
					Values[i][8] = Values[i + 1][4];
				}
				else if (Values[i][5] == -2)
				{
					Values[i][5] = Values[i][1];
					Values[i][6] = Values[i][2];
					Values[i][7] = Values[i][3];
					Values[i][8] = Values[i][4];
				}
			}

			try
			{
				// Built-in palette: max(|-84|, |80|) = 84.
				MaxUserOffset = Math.Max(Math.Abs(Values[0][0]), Math.Abs(Values[Values.Count - 1][0]));
			}
			catch
			{ }

			try
			{
				// After sorting, the first key is the smallest, so the built-in palette gives Min
				// -84 and Max 80.
				Min = Math.Min(Values[0][0], Values[Values.Count - 1][0]);
				Max = Math.Max(Values[0][0], Values[Values.Count - 1][0]);
			}
			catch
			{ }

			// The texture is built from the final, sorted and filled-in rows.
			MakeTexture();
		}

		public ColorPaletteInstance GetInstance()
		{
			return new ColorPaletteInstance(this);
		}

		private Dictionary<float, Color> ColorCache = new Dictionary<float, Color>();
		public void ClearCache()
		{
			ColorCache.Clear();
		}

		/// <summary>
		/// Maps the input forward with this palette's own scaling, not an instance's, then finds
		/// the segment holding it and blends linearly from the first colour to the second.
		/// </summary>
		public virtual Color GetColor(float inputValue)
		{
			// float.Equals treats NaN as equal to NaN, unlike ==, so this check does match NaN
			// input.
			if (inputValue.Equals(float.NaN))
			{
				return RF;
			}

			double v = ((inputValue + Offset) * Scaler + UserOffset) * UserScaler;

			// Below the first key, the first row's first colour is returned unblended and without
			// OpacityFactor.
			if (v < this.Values[0][0])
			{
				return Color.FromArgb((int)Values[0][4], (int)Values[0][1], (int)Values[0][2], (int)Values[0][3]);
			}

			int index = 0;
			// Advances while v is at or past a key, and running off the end returns the last row's
			// first colour. After the decrement, key[index] <= v < key[index + 1].
			while (v >= Values[index][0])
			{
				index++;
				if (index == Values.Count)
				{
					return Color.FromArgb((int)Values[index - 1][4], (int)Values[index - 1][1], (int)Values[index - 1][2], (int)Values[index - 1][3]);
				}
			}
			index--;
			// p is the fraction through the segment. Example: keys 0 and 10 with R going from 0 to
			// 100, and v = 2.5, give p = 0.25 and R = 25. Solid rows have equal colours, so p has
			// no effect on them.
			float p = ((float)v - (float)Values[index][0]) / ((float)Values[index + 1][0] - (float)Values[index][0]);
			float drd = (Values[index][5] - Values[index][1]);
			float dgd = (Values[index][6] - Values[index][2]);
			float dbd = (Values[index][7] - Values[index][3]);
			float dad = (Values[index][8] - Values[index][4]);

			int r = (int)(Values[index][1] + drd * p);
			int g = (int)(Values[index][2] + dgd * p);
			int b = (int)(Values[index][3] + dbd * p);
			// Only here is alpha scaled by OpacityFactor; Color.FromArgb throws if a component
			// falls outside 0..255.
			return Color.FromArgb((int)((int)(Values[index][4] + dad * p) * OpacityFactor), r, g, b);
		}

		/// <summary>
		/// Packs the palette into a 9-wide R32_Float texture so a shader can look up keys and
		/// colours: row 0 holds RF and each later row holds one palette row. Example: the built-in
		/// palette's 42 rows give a 9 × 43 texture.
		/// </summary>
		public virtual void MakeTexture()
		{
			float[] values = new float[(Values.Count + 1) * 9];

			// Column 0 of row 0 stays 0, and columns 1..4 hold RF normalized to 0..1.
			values[1] = RF.R / 255.0f; //red
			values[2] = RF.G / 255.0f; //green
			values[3] = RF.B / 255.0f; //blue
			values[4] = RF.A / 255.0f; //alpha

			for (int i = 0; i < Values.Count; i++)
			{
				// Keys are copied unchanged, while colour components are divided by 255.
				values[(i + 1) * 9] = Values[i][0];
				for (int j = 1; j < 9; j++)
					values[(i + 1) * 9 + j] = Values[i][j] / 255.0f;
			}

			var texDesc = new Texture2DDescription()
			{
				ArraySize = 1,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = 0,
				Format = Format.R32_Float,
				MipLevels = 1,
				OptionFlags = ResourceOptionFlags.None,
				Usage = ResourceUsage.Default,
				Width = 9,
				Height = Values.Count + 1,
				SampleDescription = new SampleDescription(1, 0)
			};

			DataStream paletteStream = new DataStream(values, true, true);
			// The row pitch is 9 floats × 4 bytes = 36 bytes, matching Width 9.
			DataRectangle texRect = new DataRectangle(9 * 4, paletteStream);

			var paletteTexture = new Texture2D(Renderer.device, texDesc, texRect);

			var viewDesc = new ShaderResourceViewDescription
			{
				Format = texDesc.Format,
				Dimension = ShaderResourceViewDimension.Texture2D,
				MipLevels = texDesc.MipLevels,
				MostDetailedMip = 0
			};

			var srv = new ShaderResourceView(Renderer.device, paletteTexture, viewDesc);

			PaletteTexture = new TextureObject2D
			{
				Device = Renderer.device,
				TextureStream = paletteStream,
				TextureRectangle = texRect,
				Texture = paletteTexture,
				TextureSRV = srv,
				RayLength = 9
			};
		}

		/// <summary>
		/// Repeated calls return early because of the disposed flag.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The texture is released on both paths, while the handle is released only when disposing
		/// is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}

			if (disposing)
			{
				// Free other state (managed objects).
				handle.Dispose();
			}
			// Free your own state (unmanaged objects).
			if (this.PaletteTexture != null)
				this.PaletteTexture.Dispose();
			disposed = true;
		}
	}
}

/*
 * Parses a plain-text gridded swath made of whitespace-separated "key value" header lines followed
 * by rows of numbers, into metadata fields and a float grid. fromText reads the header, checks the
 * declared size against the rows that follow, and fills Data. fromText_nodata and HeaderFromFile
 * read the same header keys but stop at the first data row and leave Data null. In every reader, a
 * line with more than two tokens ends the header.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;

namespace GURU2.Data.Data_Sources.Grid
{
    /// <summary>
    /// Unset header fields keep their initializer values: negative infinity for coordinates and
    /// spacings, -1 for sizes, fixed strings for the text fields, and 0 for UnixTime. Callers can
    /// test against these to see which keys the file supplied.
    /// </summary>
    public class SwathASCII
    {
        public UInt32 UnixTime;
        public double OriginLatitude = double.NegativeInfinity;
        public double OriginLongitude = double.NegativeInfinity;
        public float OriginAltitude = float.NegativeInfinity;

        public double X0 = double.NegativeInfinity;
        public double Y0 = double.NegativeInfinity;

        /// <summary>
        /// fromText requires both nX and nY to be changed from -1, so a file that omits either key
        /// is rejected rather than parsed as an empty grid.
        /// </summary>
        public int nX = -1;
        public int nY = -1;

        public double dX = double.NegativeInfinity;
        public double dY = double.NegativeInfinity;

        public string Sensor = "unknown";
        public string Product = "none";
        public string Unit = "unitless";

        /// <summary>
        /// Indexed [x, y] with x in 0..nX-1 and y in 0..nY-1, and stays null for swaths built by
        /// HeaderFromFile or fromText_nodata.
        /// </summary>
        public float[,] Data;

        /// <summary>
        /// Instances come only from the static factories or from subclasses, so every swath starts
        /// from the sentinel defaults above.
        /// </summary>
        protected SwathASCII() { }

        /// <summary>
        /// Throws if the size keys are missing or negative, or if the data rows do not match nX and
        /// nY. Parsing errors from the Convert and float.Parse calls also propagate.
        /// </summary>
        public static SwathASCII fromText(string inText)
        {
            SwathASCII swath = new SwathASCII();
            
            // Removing carriage returns first lets Windows and Unix line endings split the same
            // way. Blank lines vanish here, so they never count as header or data rows.
            string[] lines = inText.Replace("\r","").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string[][] Lines = new string[lines.Length][];

            for (int i = 0; i < lines.Length; i++)
            {
                Lines[i] = lines[i].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            // Stays -1 when no line has more than two tokens, which the size check below treats as
            // "no data present".
            int firstDatum = -1;
            for (int i = 0; i < Lines.Length; i++)
            {
                // The first row with three or more tokens ends the header and marks where the grid
                // starts. Header lines after that point are never read.
                if (Lines[i].Length > 2)
                {
                    firstDatum = i;
                    break;
                }
                // Single-token lines are skipped. Keys are matched case-insensitively, unknown
                // keys are ignored, and a repeated key overwrites the earlier value.
                if (Lines[i].Length == 2)
                {
                    switch (Lines[i][0].ToLower())
                    {
                        case "ut":
                            swath.UnixTime = Convert.ToUInt32(Lines[i][1]);
                            break;
                        case "xg":
                            swath.OriginLongitude = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "yg":
                            swath.OriginLatitude = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "zg":
                            swath.OriginAltitude = Convert.ToSingle(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "x0":
                            swath.X0 = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "y0":
                            swath.Y0 = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "nx":
                            swath.nX = Convert.ToInt32(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "ny":
                            swath.nY = Convert.ToInt32(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "dx":
                            swath.dX = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "dy":
                            swath.dY = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "sn":
                            swath.Sensor = Lines[i][1];
                            break;
                        case "pr":
                            swath.Product = Lines[i][1];
                            break;
                        case "un":
                            swath.Unit = Lines[i][1];
                            break;
                        default:
                            break;
                    }
                }
            }

            // Exactly -1 means the key was absent. Any other negative value is a malformed size
            // and is reported separately.
            if (swath.nX != -1 && swath.nY != -1)
            {
                if (swath.nX < 0 || swath.nY < 0)
                {
                    throw new Exception("Swath size is invalid!");
                }
                // With nY zero, no rows are needed and an empty grid is allocated. Otherwise at
                // least nY lines must remain from firstDatum onward, and the first of them must
                // hold exactly nX values.
                if (swath.nY > 0 && (firstDatum < 0 || Lines.Length - firstDatum < swath.nY || Lines[firstDatum].Length != swath.nX))
                {
                    throw new Exception("Data does not match the swath size!");
                }
                swath.Data = new float[swath.nX, swath.nY];
            }
            else
            {
                throw new Exception("Swath size not defined!");
            }

            // Only nY rows are consumed, so any lines after the grid are ignored.
            for(int i = firstDatum; i < firstDatum + swath.nY; i++)
            {
                if (Lines[i].Length != swath.nX)
                {
                    throw new Exception("Data line does not contain enough elements!");
                }
                for (int j = 0; j < swath.nX; j++)
                {
                    // Rows are stored bottom-up. With nY = 3, the first text row goes to y = 2 and
                    // the third goes to y = 0, so y grows opposite to the order of the file.
                    swath.Data[j, (swath.nY - 1) - (i - firstDatum)] = float.Parse(Lines[i][j], NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                }
            }

            return swath;
        }

        /// <summary>
        /// Reads only the header lines and stops at the first data row, so a large grid body is
        /// never read. The returned swath has a null Data and is not size-checked.
        /// </summary>
        public static SwathASCII HeaderFromFile(string path)
        {
            SwathASCII swath = new SwathASCII();
            // FileShare.ReadWrite lets the file be opened while another handle still has it open
            // for writing.
            using (FileStream FS = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader SR = new StreamReader(FS))
                {
                    string line;
                    while ((line = SR.ReadLine()) != null)
                    {
                        string[] splitLine = line.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        // Same header/data boundary rule as fromText. ReadLine already strips line
                        // endings, so no carriage-return removal is needed here.
                        if (splitLine.Length > 2)
                        {
                            break;
                        }
                        if (splitLine.Length == 2)
                        {
                            ApplyHeaderLine(swath, splitLine[0], splitLine[1]);
                        }
                    }
                }
            }

            return swath;
        }

        // Summary:
        //     Applies one metadata line (key/value pair) to the swath header.
        private static void ApplyHeaderLine(SwathASCII swath, string key, string value)
        {
            // Same key set as the inline switches in fromText and fromText_nodata: matching is
            // case-insensitive, unknown keys are ignored, and a later value for a key overwrites
            // an earlier one.
            switch (key.ToLower())
            {
                case "ut":
                    swath.UnixTime = Convert.ToUInt32(value);
                    break;
                case "xg":
                    swath.OriginLongitude = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "yg":
                    swath.OriginLatitude = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "zg":
                    swath.OriginAltitude = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    break;
                case "x0":
                    swath.X0 = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "y0":
                    swath.Y0 = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "nx":
                    swath.nX = Convert.ToInt32(value);
                    break;
                case "ny":
                    swath.nY = Convert.ToInt32(value);
                    break;
                case "dx":
                    swath.dX = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "dy":
                    swath.dY = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "sn":
                    swath.Sensor = value;
                    break;
                case "pr":
                    swath.Product = value;
                    break;
                case "un":
                    swath.Unit = value;
                    break;
                default:
                    break;
            }
        }
        

        /// <summary>
        /// Unlike fromText, this does no size validation: nX and nY stay -1 if absent, and Data is
        /// never allocated.
        /// </summary>
        public static SwathASCII fromText_nodata(string inText) //This is for loading a swath from an ASCII file without the data matrix, which is important e.g. in LRStorage
        {
            SwathASCII swath = new SwathASCII();

            string[] lines = inText.Replace("\r", "").Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string[][] Lines = new string[lines.Length][];

            for (int i = 0; i < lines.Length; i++) //Splits ASCII file's lines into its contents.
            {
                Lines[i] = lines[i].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            for (int i = 0; i < Lines.Length; i++) //Reads ASCII file's metadata prior to data.
            {
                // Parsing stops at the first row of numbers, so the grid body is only split into
                // tokens and never converted.
                if (Lines[i].Length > 2)
                {
                    break;
                }
                if (Lines[i].Length == 2)
                {
                    switch (Lines[i][0].ToLower()) //Reads the right metadata type and stores it into the SwathASCII type with a Convert.To() type method.
                    {
                        case "ut":
                            swath.UnixTime = Convert.ToUInt32(Lines[i][1]);
                            break;
                        case "xg":
                            swath.OriginLongitude = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "yg":
                            swath.OriginLatitude = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "zg":
                            swath.OriginAltitude = Convert.ToSingle(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "x0":
                            swath.X0 = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "y0":
                            swath.Y0 = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "nx":
                            swath.nX = Convert.ToInt32(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "ny":
                            swath.nY = Convert.ToInt32(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "dx":
                            swath.dX = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "dy":
                            swath.dY = Convert.ToDouble(Lines[i][1], CultureInfo.InvariantCulture);
                            break;
                        case "sn":
                            swath.Sensor = Lines[i][1];
                            break;
                        case "pr":
                            swath.Product = Lines[i][1];
                            break;
                        case "un":
                            swath.Unit = Lines[i][1];
                            break;
                        default:
                            break;
                    }
                }
            }

            return swath;
        }
    }
}

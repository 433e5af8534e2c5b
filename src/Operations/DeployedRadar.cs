/*
 * Holds one deployed radar: its position, heading, pulse and label offset. Negative infinity marks
 * a heading that is not known. ToString writes a "RADAR2" comma-separated line. FromString and
 * FromString2 rebuild an instance from its split fields, and FromString2 also reads LabelOffset
 * and logs failures. Lookups by sequence number or name search the radars in Deployment and return
 * the first match.
 */
using GURU2.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

namespace GURU2.Operations {
    public class DeployedRadar : DeployedInstrument {
        public int Pulse;
        /// <summary>
        /// Negative infinity means the heading is unknown. Both readers set it when the field
        /// contains '?', and FromString2 also sets it for "-?", "-∞", an empty field or a value
        /// that fails to parse.
        /// </summary>
        public double Heading = double.NegativeInfinity;
        public double Nyquist1 = double.NegativeInfinity;
        public double Nyquist2 = double.NegativeInfinity;

        public string DualString = "";
        public List<string> Duals = new List<string>();

        #region "Constructor"
        private static int CurrentSequenceNumber = 1;

        public DeployedRadar() {
            SequenceNumber = CurrentSequenceNumber++;
        }
        #endregion 

        #region "Fancy"
        /// <summary>
        /// Returns false only when latitude or longitude is negative infinity. Any other value,
        /// including NaN, counts as valid.
        /// </summary>
        public bool isValidDual() {
            if (double.IsNegativeInfinity(Latitude) || double.IsNegativeInfinity(Longitude)) { return false; }
            return true;
        }

        public static void DrawOverlay(RenderSurface RenderSurface) {
            if (RenderSurface == null) { return; }
            var viewport = RenderSurface.viewport;
        }
        #endregion

        #region "File I/O"
        /// <summary>
        /// Fields after the tag are sequence, name, lat, lon, heading, pulse and LabelOffset, each
        /// followed by a comma. An unknown heading is written as the invariant-culture text for
        /// negative infinity.
        /// </summary>
        public override string ToString() {
            var s = "RADAR2,";
            s += "" + SequenceNumber.ToString() + ",";
            s += "" + this.Name + ",";
            s += "" + this.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            s += "" + this.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            s += "" + this.Heading.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            s += "" + this.Pulse.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            s += "" + this.LabelOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            return s;
        }

        /// <summary>
        /// Heading reads Elements[idx] twice without advancing, so idx is moved on after the
        /// initializer. Any '?' in the heading field gives the sentinel. A bad pulse or other field
        /// returns null. LabelOffset is not read.
        /// </summary>
        public static DeployedRadar FromString(string[] Elements) {
            try {
                var idx = 1;
                var item = new DeployedRadar {
                    SequenceNumber = Convert.ToInt32(Elements[idx++]),
                    Name = Elements[idx++],
                    Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
                    Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture),
                    Heading = Elements[idx].Contains("?") ? double.NegativeInfinity : Convert.ToDouble(Elements[idx], System.Globalization.CultureInfo.InvariantCulture)
                };
                idx++;
                item.Pulse = Convert.ToInt32(Elements[idx++]);
                return item;
            } catch { return null; }
        }

        /// <summary>
        /// Fields are set one at a time. Heading and LabelOffset each have their own inner catch,
        /// so a bad value there becomes negative infinity instead of rejecting the record. For
        /// example, "RADAR2,2,R1,35.1,-97.4,?,1,12," gives Heading -∞, Pulse 1 and LabelOffset 12.
        /// </summary>
        public static DeployedRadar FromString2(string[] Elements) {
            try {
                var idx = 1;

                var item = new DeployedRadar();
                item.SequenceNumber = Convert.ToInt32(Elements[idx++]);
                item.Name = Elements[idx++];
                item.Latitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture);
                item.Longitude = Convert.ToDouble(Elements[idx++], System.Globalization.CultureInfo.InvariantCulture);
                // The explicit cases catch common unknown markers and an empty field before any
                // parse is tried.
                switch (Elements[idx]) {
                    case "-?": case "-∞": case "": item.Heading = double.NegativeInfinity; break;
                    default: try { item.Heading = Elements[idx].Contains("?") ? double.NegativeInfinity : Convert.ToDouble(Elements[idx], System.Globalization.CultureInfo.InvariantCulture); } catch { item.Heading = double.NegativeInfinity; } break;
                }
                idx++;

                // Pulse has no inner catch, so a non-integer pulse lands in the outer catch and
                // the whole record becomes null.
                item.Pulse = Convert.ToInt32(Elements[idx++]);
                // A missing LabelOffset field still throws IndexOutOfRange here, because only
                // parse failures are caught inside.
                switch (Elements[idx]) {
                    case "-?": case "-∞": case "": item.LabelOffset = double.NegativeInfinity; break;
                    default: try { item.LabelOffset = Elements[idx].Contains("?") ? double.NegativeInfinity : Convert.ToDouble(Elements[idx], System.Globalization.CultureInfo.InvariantCulture); } catch { item.LabelOffset = double.NegativeInfinity; } break;
                }
                idx++;


                return item;
            } catch (Exception ex) {
                // The message and stack trace are logged in red under "Deployment" before null is
                // returned.
                Program.Print(Color.Red, "Deployment", ex.Message);
                Program.Print(Color.Red, "Deployment", ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Projects Deployment.Radars to their sequence numbers and takes the first index that
        /// matches, so a duplicate number resolves to the earliest radar. It returns null when
        /// nothing matches.
        /// </summary>
        public static DeployedRadar GetBySequenceNumber(int SequenceNumber) {
            var i = Deployment.Radars.Select(x => x.SequenceNumber).ToList().IndexOf(SequenceNumber);
            if (i >= 0) { return Deployment.Radars[i]; }
            return null;
        }

        /// <summary>
        /// Uses List.IndexOf, which compares names exactly and is case-sensitive. The first radar
        /// with that name wins, and the method returns null when there is no match.
        /// </summary>
        public static DeployedRadar GetByName(string Name) {
            var i = Deployment.Radars.Select(x => x.Name).ToList().IndexOf(Name);
            if (i >= 0) { return Deployment.Radars[i]; }
            return null;
        }
        #endregion
    }
}

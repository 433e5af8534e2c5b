/*
 * Holds a remote file's name, size, optional URL and timestamp, and parses timestamps out of file
 * names in several formats. The pollers use these times to match files across products and to age
 * out packages.
 */
using GURU2.Data.DataSources;
using GURU2.Utilities;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Automation.Peers;

namespace GURU2.Polling
{
    public class WebFile
    {
        public int Size;
        public string FileName;
        public DateTime Time;
        public string FullURL;

        public WebFile(string Name, int Size, FileFormat Format)
        {
            this.Size = Size;
            this.FileName = Name;
            this.Time = ParseFilename(Name, Format);
        }

        /// <summary>
        /// Used by MRMSPoller, where Name is the bare link and URL is the full address that gets
        /// downloaded.
        /// </summary>
        public WebFile(string Name, string URL, int Size, FileFormat Format)
        {
            this.Size = Size;
            this.FileName = Name;
            this.Time = ParseFilename(Name, Format);
            this.FullURL = URL;
        }

        /// <summary>
        /// Takes a time already parsed elsewhere, as GOESBandPoller does from GOESFileInfo.
        /// </summary>
        public WebFile(string Name, int Size, DateTime FileTime)
        {
            this.Size = Size;
            this.FileName = Name;
            this.Time = FileTime;
        }

        /// <summary>
        /// Picks the parse by format. NEXRADMessage drops underscores and reads yyyyMMddHHmm from
        /// the 12 characters after the first four. GURU_PK reads the fifth and sixth dot-separated
        /// parts as yyyyMMdd and HHmmss. MRMS reads yyyyMMdd-HHmm after the last underscore.
        /// CFRadial reads yyyyMMdd_HHmmss from the second dot-separated part.
        /// </summary>
        public static DateTime ParseFilename(string InitialName, FileFormat Format)
        {
            try
            {
                switch (Format)
                {
                    case FileFormat.NEXRADMessage:
                        string S = InitialName.Replace("_", "").Substring(4, 12);
                        int Y = Convert.ToInt32(S.Substring(0, 4));
                        int M = Convert.ToInt32(S.Substring(4, 2));
                        int D = Convert.ToInt32(S.Substring(6, 2));
                        int H = Convert.ToInt32(S.Substring(8, 2));
                        int MM = Convert.ToInt32(S.Substring(10, 2));
                        return new(Y, M, D, H, MM, 0);
                    case FileFormat.GURU_PK:
                        string[] Split1 = InitialName.Split(".".ToCharArray());
                        string Date = Split1[4];
                        string Time = Split1[5];
                        return DateTime.ParseExact(Date + Time, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    case FileFormat.MRMS:
                        return DateTime.ParseExact(InitialName.Substring(InitialName.LastIndexOf('_') + 1, 13), "yyyyMMdd'-'HHmm", System.Globalization.CultureInfo.InvariantCulture);
                    case FileFormat.CFRadial:
                        return DateTime.ParseExact(InitialName.Split(".".ToCharArray())[1].Substring(0, 15), "yyyyMMdd'_'HHmmss", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception E)
            {
                Program.Print(Color.Red, "WebFile", E.Message + "\n" + E.StackTrace);
            }
            // Any other format, or a parse failure (which is also printed), yields the 1970
            // fallback, which the pollers' 24-hour check treats as expired.
            return new DateTime(1970, 1, 1);
        }

        /// <summary>
        /// Guesses the format from the name. Any path up to the last slash is dropped, a GPK.
        /// prefix parses like GURU_PK, a cfrad. prefix parses like CFRadial, and everything else
        /// parses like NEXRADMessage.
        /// </summary>
        public static DateTime ParseFilename(string InitialName)
        {
            try
            {
                if (InitialName.Contains("/"))
                {
                    InitialName = InitialName.Substring(InitialName.LastIndexOf('/') + 1);
                }
                if (InitialName.StartsWith("GPK."))
                {
                    string[] Split1 = InitialName.Split(".".ToCharArray());
                    string Date = Split1[4];
                    string Time = Split1[5];
                    return DateTime.ParseExact(Date + Time, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                } else if (InitialName.StartsWith("cfrad.")) {
                    return DateTime.ParseExact(InitialName.Split(".".ToCharArray())[1].Substring(0, 15), "yyyyMMdd'_'HHmmss", CultureInfo.InvariantCulture);
                }
                string S = InitialName.Replace("_", "").Substring(4, 12);
                int Y = Convert.ToInt32(S.Substring(0, 4));
                int M = Convert.ToInt32(S.Substring(4, 2));
                int D = Convert.ToInt32(S.Substring(6, 2));
                int H = Convert.ToInt32(S.Substring(8, 2));
                int MM = Convert.ToInt32(S.Substring(10, 2));
                return new(Y, M, D, H, MM, 0);
            }
            catch (Exception E)
            {
                // The failing name is printed with the error before the 1970 fallback is returned.
                Program.Print(Color.Red, "WebFile", E.Message + "\n" + E.StackTrace + "\nFile: " + InitialName);
            }
            return new DateTime(1970, 1, 1);
        }
    }
}

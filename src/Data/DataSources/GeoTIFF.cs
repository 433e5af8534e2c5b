/*
 * Reads a GeoTIFF file into a TIFFImage plus its georeferencing. The constructor loads the whole
 * file into memory, detects byte order, reads the first IFD and hands its entries to TIFFImage. A
 * first pass then pulls pixel scale, tie points, GeoKey entries and GDAL metadata from their tag
 * payloads. A second pass turns each GeoKey into an enum field or a named string or double
 * parameter, reading values held in other tags through GeoKeyEntry. BuildProjection then builds
 * GeographicProjection from these values, so an unsupported projection makes construction throw;
 * GetLowerLeftCorner derives the raster corner from the scale, first tie point and image height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace GURU2.Data.DataSources
{
    public class GeoTIFF
    {
        public TIFFImage TIFF;
        public double[] ModelPixelScale;
        /// <summary>
        /// Each element is {raster point (I, J, K), model point (X, Y, Z)}, in the order they
        /// appear in the tag.
        /// </summary>
        public List<double[][]> ModelTiePoints = new List<double[][]>();

        private string GTCitation = "";
        private string GeogCitation = "";
        private string GDALMetadata = "";

        private GTModelType ModelType;
        private GTRasterType RasterType;
        private GTGeographicCS GeographicCS;
        private GTProjectedCS ProjectedCS;
        private GTProjection Projection;
        private GTCoordinateTransform CoordinateTransform;

        /// <summary>
        /// Both dictionaries are filled only from GeoKeys. Add throws ArgumentException if the same
        /// key appears twice in the directory.
        /// </summary>
        private Dictionary<string, string> StringParameters = new Dictionary<string, string>();
        private Dictionary<string, double> DoubleParameters = new Dictionary<string, double>();

		public GURU2.GIS.Projections.Projection GeographicProjection;

        public GeoTIFF(string file)
        {
            //Read the file Byte by Byte
            byte[] fileArray = File.ReadAllBytes(file);

			//Drop the file into a memory stream
			MemoryStream memoryStream = new MemoryStream(fileArray);

            //Read this stream as Little Endian
            BinaryReader br = new BinaryReader(memoryStream);

            //Check to see if standard endian or if we need to swap
            string ByteOrder = new string(br.ReadChars(2));
			// "II" keeps the default little-endian reader, and "MM" swaps in BinaryReaderBE over
			// the same stream. Any other value carries on little-endian without an error.
			if (ByteOrder == "II")
			{
				//Do nothing
			}
			else if (ByteOrder == "MM")
			{
				br = new GURU.Core.IO.BinaryReaderBE(memoryStream);
			}

            //Seek past the byte order mark
            br.BaseStream.Position = 2;

            //Load up the version and offset
            UInt16 Version = br.ReadUInt16();
            // The IFD offset is read as a signed 32-bit value and used as an absolute position;
            // Version is read but not checked.
            Int32 Offset = br.ReadInt32();

            //Seek to the IFD
            br.BaseStream.Position = Offset;

            //Read the number of IFD entries that are here
            UInt16 EntryCount = br.ReadUInt16();

			
            //Add IFD Entries
            List<IFDEntry> IFDEntries = new List<IFDEntry>();
            
			// Each entry is also printed to the console with its index.
			for (int i = 0; i < EntryCount; i++)
            {
                IFDEntry Entry = IFDEntry.FromReader(br);
                IFDEntries.Add(Entry);
                Console.WriteLine(i.ToString().PadLeft(2) + " " + Entry.Tag.ToString());
            }

			Console.WriteLine();

			//Read data
			TIFF = new TIFFImage(br, IFDEntries);

			//Add our GeoKeys
			List<GeoKeyEntry> GeoKeys = new List<GeoKeyEntry>();

            //Read our IFD entries
            foreach (IFDEntry ie in IFDEntries)
            {
                // This pass only collects GeoKey entries; they are resolved after the loop, so it
                // does not matter whether the tags holding their values come before or after the
                // directory.
                switch (ie.Tag)
                {
                    case TIFFTag.GT_ModelPixelScaleTag:
						// Three doubles at the payload give the X, Y and Z pixel scale.
						ModelPixelScale = new double[3];

						br.BaseStream.Position = ie.Payload;
						ModelPixelScale[0] = br.ReadDouble();
						ModelPixelScale[1] = br.ReadDouble();
						ModelPixelScale[2] = br.ReadDouble();
						break;

                    case TIFFTag.GT_ModelTiepointTag:
                        br.BaseStream.Position = ie.Payload;
                        // Each tie point takes six doubles, so a Count of 12 gives two points;
                        // integer division drops any leftover values.
                        uint NumPoints = ie.Count / 6;

                        for (int i = 0; i < NumPoints; i++)
                        {
                            double[][] DoubleArray = new double[2][];
                            DoubleArray[0] = new double[3];
                            DoubleArray[1] = new double[3];

                            for (int j = 0; j < 3; j++)
                            {
                                DoubleArray[0][j] = br.ReadDouble();
                            }
                            for (int j = 0; j < 3; j++)
                            {
                                DoubleArray[1][j] = br.ReadDouble();
                            }

                            ModelTiePoints.Add(DoubleArray);
                        }
                        break;

                    case TIFFTag.GT_GeoKeyDirectoryTag:
						br.BaseStream.Position = ie.Payload;

                        //Get GeoTIFF Header values
                        UInt16 GeoTIFFVersion = br.ReadUInt16();
                        // These header values are read only to move past them; only NumberKeys is
                        // used.
                        UInt16 KeyRevision = br.ReadUInt16();
                        UInt16 MinorRevision = br.ReadUInt16();
                        UInt16 NumberKeys = br.ReadUInt16();

                        for (int i = 0; i < NumberKeys; i++)
                        {
                            GeoKeyEntry ge = GeoKeyEntry.FromReader(br);
                            GeoKeys.Add(ge);
                            Console.WriteLine(i.ToString().PadLeft(2) + " " + ge.KeyID.ToString());
                        }
                        break;
                    case TIFFTag.GT_GDALMetadata:
                        br.BaseStream.Position = ie.Payload;
                        // Count characters are read from the tag's payload.
                        GDALMetadata = new string(br.ReadChars((int)ie.Count));
                        break;
                    // These tags hold values that GeoKeys point into; they are read on demand in
                    // the second pass.
                    case TIFFTag.GT_GeoDoubleParamsTag:
                        break;
                    case TIFFTag.GT_GeoAsciiParamsTag:
                        break;

                }
            }

			IFDEntry TIFFKey = null;
            // The tag list runs parallel to IFDEntries, so IndexOf finds the first entry carrying
            // a key's TIFFTagLocation. A location that no entry has yields -1, and indexing then
            // throws ArgumentOutOfRangeException.
            List<TIFFTag> TIFFTagList = IFDEntries.Select(x => x.Tag).ToList();

            foreach (GeoKeyEntry gk in GeoKeys)
            {
                switch (gk.KeyID)
                {
                    case GeoKeyType.GTModelTypeGeoKey: //GeoKey_GTModelType pg 32-33
                        // Short-valued keys keep their value in Value_Offset itself, which is cast
                        // straight to the enum.
                        ModelType = (GTModelType)gk.Value_Offset;
                        break;

                    case GeoKeyType.GTRasterTypeGeoKey:
                        RasterType = (GTRasterType)gk.Value_Offset;
                        break;

                    case GeoKeyType.GTCitationGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];

                        //Read String
                        GTCitation = gk.ReadString(br, TIFFKey);

                        break;

                    case GeoKeyType.GeographicTypeGeoKey:
                        GeographicCS = (GTGeographicCS)gk.Value_Offset;
                        break;

                    case GeoKeyType.GeogCitationGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];

                        //Read String
                        GeogCitation = gk.ReadString(br, TIFFKey);

                        break;

                    case GeoKeyType.GeogAngularUnitsGeoKey: // GeogAngularUnitsGeoKey
                        // The unit is stored as the enum's name, not as its number.
                        StringParameters.Add("AngularUnits", ((GTAngularUnit)gk.Value_Offset).ToString());
                        break;
                    case GeoKeyType.GeogSemiMajorAxisGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        // Double-valued keys are read from the payload of the tag named by
                        // TIFFTagLocation, at the entry's offset.
                        DoubleParameters.Add("SemiMajorAxis", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.GeogInvFlatteningGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("InverseFlattening", gk.ReadDouble(br, TIFFKey));
                        break;

                    case GeoKeyType.ProjectedCSTypeGeoKey: // Projections
                        ProjectedCS = (GTProjectedCS)gk.Value_Offset;
                        break;
                    case GeoKeyType.ProjectionGeoKey:
                        Projection = (GTProjection)gk.Value_Offset;
                        break;
                    case GeoKeyType.ProjCoordTransGeoKey:
                        CoordinateTransform = (GTCoordinateTransform)gk.Value_Offset;
                        break;
                    case GeoKeyType.ProjLinearUnitsGeoKey:
                        StringParameters.Add("LinearUnits", ((GTLinearUnit)gk.Value_Offset).ToString());
                        break;
                    case GeoKeyType.ProjStdParallel1GeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("StandardParallel_1", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjStdParallel2GeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("StandardParallel_2", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjNatOriginLongGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("NaturalLongitudeOrigin", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjNatOriginLatGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("NaturalLatitudeOrigin", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseEastingGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseEasting", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseNorthingGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseNorthing", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseOriginLatGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseOriginLatitude", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseOriginLongGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseOriginLongitude", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseOriginEastingGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseOriginEasting", gk.ReadDouble(br, TIFFKey));
                        break;
                    case GeoKeyType.ProjFalseOriginNorthingGeoKey:
                        TIFFKey = IFDEntries[TIFFTagList.IndexOf(gk.TIFFTagLocation)];
                        DoubleParameters.Add("FalseOriginNorthing", gk.ReadDouble(br, TIFFKey));
                        break;
                }
            }

			// Runs after every key is resolved, because the projection needs the ProjectedCS,
			// CoordinateTransform and double parameters set above.
			GeographicProjection = BuildProjection();

        }

        // Reference spheroid for the (a, 1/f) GeoKeys, else infer from the geographic CS.
        private GURU2.GIS.Projections.Spheroid GetDatum()
        {
            double a, flat;
            // Both values must be present before a custom spheroid is built from them; one alone
            // falls through to the checks below.
            if (DoubleParameters.TryGetValue("SemiMajorAxis", out a) && DoubleParameters.TryGetValue("InverseFlattening", out flat))
                return GURU2.GIS.Projections.Spheroid.FromInverseFlattening("Custom", a, flat);

            if (GeographicCS == GTGeographicCS.GCS_WGS_84)
                return GURU2.GIS.Projections.Spheroid.WGS84;

            // NAD83 (GeographicCS 6269) and the default both resolve to GRS80.
            return GURU2.GIS.Projections.Spheroid.GRS80;
        }

        /// <summary>
        /// Lookup order is key, then alternateKey, then fallback, and otherwise it throws. For
        /// example, GetParameter("FalseEasting", "FalseOriginEasting", 0) with neither key present
        /// returns 0.
        /// </summary>
        private double GetParameter(string key, string alternateKey, double? fallback = null)
        {
            double v;
            if (DoubleParameters.TryGetValue(key, out v)) return v;
            if (alternateKey != null && DoubleParameters.TryGetValue(alternateKey, out v)) return v;
            if (fallback != null) return fallback.Value;
            throw new KeyNotFoundException("GeoTIFF is missing GeoKey parameter " + key + (alternateKey != null ? " / " + alternateKey : ""));
        }

        private GURU2.GIS.Projections.Projection BuildProjection()
        {
            switch (ProjectedCS)
            {

                // This projected CS gets the predefined CONUS NAD83 Albers projection, whatever
                // the other keys say.
                case GTProjectedCS.PCS_NAD83_CONUS_Albers:       // 5070
                    return GURU2.GIS.Projections.AlbersEqualArea.ConusNAD83();

                default:
                    switch (CoordinateTransform)
                    {
                        case GTCoordinateTransform.CT_AlbersEqualArea:
                            // The latitude and longitude of origin accept either the
                            // natural-origin or the false-origin key. Both standard parallels are
                            // required, and false easting and northing default to 0.
                            return new GURU2.GIS.Projections.AlbersEqualArea(
                                GetParameter("NaturalLatitudeOrigin", "FalseOriginLatitude"),
                                GetParameter("NaturalLongitudeOrigin", "FalseOriginLongitude"),
                                GetParameter("StandardParallel_1", null),
                                GetParameter("StandardParallel_2", null),
                                GetDatum(),
                                GetParameter("FalseEasting", "FalseOriginEasting", 0),
                                GetParameter("FalseNorthing", "FalseOriginNorthing", 0));

                        default:
                            // Any other combination makes the constructor throw, because
                            // BuildProjection runs there.
                            throw new NotSupportedException("GeoTIFF projection not supported: ProjectedCS=" + ProjectedCS + ", CoordinateTransform=" + CoordinateTransform);
                    }
            }
        }

        /// <summary>
        /// Needs ModelPixelScale and at least one tie point, and uses only the first tie point. For
        /// example, tie point raster (0,0) to model (100,500), scale 10 and height 50 give {100,
        /// 0}.
        /// </summary>
        public double[] GetLowerLeftCorner()
        {
            double PixelSizeX = ModelPixelScale[0];
            double PixelSizeY = ModelPixelScale[1];

            double[]   TiePoint = ModelTiePoints[0][0]; // raster coordinate of the tie point

            double[]   TiePointWorldCoordinate = ModelTiePoints[0][1]; // get the lat/long of the tie point

            // lat here == easting/mapX
            double llLat = TiePointWorldCoordinate[0] - (TiePoint[0] * PixelSizeX);
            double llLong = TiePointWorldCoordinate[1] + (TiePoint[1] * PixelSizeY);

            // For point rasters the corner moves half a pixel left and up; the same example then
            // gives {95, 5}. The image height is subtracted only after this shift, to go from the
            // top edge to the bottom edge.
            if(RasterType == GTRasterType.RasterPixelIsPoint)
            {
                llLat -= PixelSizeX / 2.0;
                llLong += PixelSizeY / 2.0;
            }

            // lat here == easting/mapX
            return new double[2] { llLat, llLong - (TIFF.Height * PixelSizeY) };
        }
    }
}

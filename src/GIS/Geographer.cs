/*
 * Keeps the GIS layer configuration, the loaded shapefile packages and their draw depths in shared
 * static state. LoadGISSettings reads GIS.cfg and binds each layer's feature names to entries of
 * ShapefilePackages, and SaveGISLayerSettings writes the same format back. Shapefile packages are
 * zip archives. MergedShapefileIngest builds one from a Shapefile/DBF pair, and RefreshGeometry
 * decodes its binary entries into spatial indexes, membership textures and GISGeometry.
 * MergeTIGERRoads combines a folder of zipped shapefiles and passes the result to that ingest.
 * UpdateGISLayers prunes stale layer entries and assigns draw depths, and metadata edits reach the
 * archives through a debounced background save.
 */
using GURU.Core;
using GURU.Core.Threading;
using GURU2.Data;
using GURU2.Data.Metadata;
using GURU2.GIS.RTree;
using GURU2.Rendering;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using TriangleNet.Geometry;

namespace GURU2.GIS
{
	public static class Geographer
	{
		/// <summary>
		/// Replaced as a whole by UpdateGISLayers. It holds the GISLayers entries from index
		/// DataPosition to the end.
		/// </summary>
		public static List<GISLayerMetadata> LayersBelow;
		/// <summary>
		/// Replaced as a whole by UpdateGISLayers. It holds the GISLayers entries with index below
		/// DataPosition.
		/// </summary>
		public static List<GISLayerMetadata> LayersAbove;
		/// <summary>
		/// The running debounce thread, or null when there is none. It is set under TimerLock by
		/// TriggerShapefileMetadataSave and cleared by the thread itself before it writes.
		/// </summary>
		private static Thread SaveWorker;
		private static readonly object TimerLock = new object();
		/// <summary>
		/// Milliseconds left before the delayed metadata write. Every trigger resets it to 2000,
		/// and the worker counts it down.
		/// </summary>
		private static int SaveTimeout;
		/// <summary>
		/// Passed by reference to ThreadManager.LaunchThread when the save worker starts; nothing
		/// in this class reads it.
		/// </summary>
		private static Wrapper<bool> SaveWorkerKill = new Wrapper<bool>();

		/// <summary>
		/// Registers the bundled placemark set first, whether or not a config file exists. Then it
		/// rebuilds GISLayers from GIS.cfg and binds each listed feature name to a loaded package.
		/// </summary>
		public static void LoadGISSettings()
		{
			string uscities = GURU2.Utilities.ApplicationData.Folders["Executable"] + "Resources\\uscities.csv";
			PlacemarkSets.Add(new PlacemarkSet(uscities, false));

			string config = GURU2.Utilities.ApplicationData.Folders["Configuration"] + "GIS.cfg";
			if (!File.Exists(config))
				return;

			string[] conf = File.ReadAllLines(config);
			GISLayerMetadata lyr = null;
			foreach (string line in conf)
			{
				// Each line is a four-character key, one separator character, and a value from
				// offset 5, so "FEAT roads" gives key "FEAT" and value "roads". A line shorter
				// than five characters makes Substring throw. Every key except DATA and LAYR needs
				// an earlier LAYR line so that lyr is not null.
				string key = line.Substring(0, 4);
				string value = line.Substring(5);

				switch (key)
				{
					case "DATA":
						DataPosition = Convert.ToInt32(value);
						break;
					case "INDX":
						lyr.DrawIndex = Convert.ToInt32(value);
						break;
					// A LAYR line closes the previous layer: its visibility list is padded with
					// true up to the feature count before the layer is added. The last layer is
					// added after the loop without this padding. The check at the end of the
					// method covers that case.
					case "LAYR":
						if (lyr != null)
						{
							while (lyr.SHPVisibility.Count < lyr.SHPMetadata.Count && lyr.SHPMetadata.Count > 0)
								lyr.SHPVisibility.Add(true);
							GISLayers.Add(lyr);
						}
						lyr = new GISLayerMetadata(value);
						break;
					// The null placeholder keeps SHPMetadata parallel to SHPNames. It is replaced
					// below when a package with the same name is found.
					case "FEAT":
						lyr.SHPNames.Add(value);
						lyr.SHPMetadata.Add(null);
						break;
					case "GVIS":
						lyr.Render = Convert.ToBoolean(value);
						break;
					// Space-separated booleans, one per feature. They replace the whole list, and
					// empty entries from a trailing space are dropped.
					case "SVIS":
						lyr.SHPVisibility = value.Split(new char[] { ' ', }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToBoolean(x)).ToList();
						break;
					// One boolean array per LVIS line is appended in file order. The saver writes
					// exactly one LVIS after each FEAT, so array n belongs to feature n.
					case "LVIS":
						bool[] Visibility = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToBoolean(x)).ToArray();
						lyr.LYRVisibility.Add(Visibility);
						break;
				}
			}
			if (lyr != null)
				GISLayers.Add(lyr);

			if (GISLayers.Count() > 0)
			{
				// List order is the draw order. The saver writes each layer's position as INDX, so
				// this sort restores the order after a round trip.
				GISLayers = GISLayers.OrderBy(x => x.DrawIndex).ToList();

				// Starts as a copy of all packages and loses each one as soon as a feature claims
				// it. A package can therefore be bound to only one feature in the whole config. A
				// second feature with the same name is treated as invalid. UnassignedNames is kept
				// index-aligned with this list.
				UnassignedShapefiles = ShapefilePackages.ToList();
				List<string> UnassignedNames = UnassignedShapefiles.Select(x => x.Name).ToList();
				List<string> ShapefileNames = ShapefilePackages.Select(x => x.Name).ToList();

				foreach (GISLayerMetadata Layer in GISLayers)
				{
					List<string> InvalidFeatures = new List<string>();

					foreach (string Feature in Layer.SHPNames)
					{
						int Index = UnassignedNames.IndexOf(Feature);
						if (Index != -1)
						{
							ShapefileMetadata shp = UnassignedShapefiles[Index];
							// IndexOf gives the first feature with this name. The package lands in
							// that slot of SHPMetadata.
							int fIndex = Layer.SHPNames.IndexOf(Feature);
							Layer.SHPMetadata[fIndex] = shp;
							UnassignedShapefiles.RemoveAt(Index);
							UnassignedNames.RemoveAt(Index);
						}
						else
						{
							InvalidFeatures.Add(Feature);
						}
					}

					// If the saved flags are fewer than the features, every stored flag is
					// discarded and all features become visible.
					if(Layer.SHPVisibility.Count < Layer.SHPMetadata.Count)
					{
						Layer.SHPVisibility = (new bool[Layer.SHPMetadata.Count]).Select(x => true).ToList();
					}

					// Unresolved features are removed at the same index from all three parallel
					// lists, so names, metadata and visibility stay aligned.
					foreach (string Feature in InvalidFeatures)
					{
						int fIndex = Layer.SHPNames.IndexOf(Feature);
						Layer.SHPNames.RemoveAt(fIndex);
						Layer.SHPMetadata.RemoveAt(fIndex);
						Layer.SHPVisibility.RemoveAt(fIndex);
					}
				}
			}
		}

		/// <summary>
		/// Overwrites GIS.cfg in the line format LoadGISSettings parses. Every SHPMetadata entry
		/// must be non-null, because each one's FeatureLayers are read.
		/// </summary>
		public static void SaveGISLayerSettings()
		{
			StreamWriter sw = new StreamWriter(new FileStream(GURU2.Utilities.ApplicationData.Folders["Configuration"] + "GIS.cfg", FileMode.Create));
			sw.WriteLine("DATA " + DataPosition);
			int index = 0;
			foreach (GISLayerMetadata Layer in GISLayers)
			{
				sw.WriteLine("LAYR " + Layer.Name);
				// The layer's current list position is written, not its stored DrawIndex, so the
				// file records the present order.
				sw.WriteLine("INDX " + index++);
				sw.WriteLine("GVIS " + Layer.Render);
				string svis = "SVIS ";
				// This leaves a trailing space, which the reader ignores because it drops empty
				// entries.
				Layer.SHPVisibility.ToList().ForEach(x => svis += x.ToString() + " ");
				sw.WriteLine(svis);
				for (int i = 0; i < Layer.SHPNames.Count; i++)
				{
					sw.WriteLine("FEAT " + Layer.SHPNames[i]);

					ShapefileMetadata Shapefile = Layer.SHPMetadata[i];
					string lvis = "LVIS ";
					// One Render flag per feature layer of this shapefile, read back as one LVIS
					// array.
					Shapefile.FeatureLayers.ForEach(x => lvis += x.Render.ToString() + " ");
					sw.WriteLine(lvis);
				}
			}
			sw.Close();
		}

		/// <summary>
		/// Debounces metadata writes. Each call pushes the deadline back to 2000 ms, and at most
		/// one worker thread is started while one exists. For example, calls at 0 ms and 1500 ms
		/// produce a single write at about 3500 ms.
		/// </summary>
		public static void TriggerShapefileMetadataSave()
		{
			lock (TimerLock)
			{
				SaveTimeout = 2000;
				if (SaveWorker == null)
					SaveWorker = ThreadManager.LaunchThread(WriteSHPMetadataDelayed, ref SaveWorkerKill, "GIS Save", ThreadPriority.Normal);
			}
		}

		/// <summary>
		/// Counts SaveTimeout down in 10 ms steps, so the actual wait is at least the remaining
		/// timeout. SaveWorker is cleared before the write starts, so a trigger that arrives during
		/// the write launches a new thread.
		/// </summary>
		private static void WriteSHPMetadataDelayed()
		{
			while (SaveTimeout > 0)
			{
				lock (TimerLock)
				{
					SaveTimeout -= 10;
				}
				Thread.Sleep(10);
			}
			SaveWorker = null;

			WriteShapefileMetadataChanges();
		}

		/// <summary>
		/// Flushes metadata.txt for every package flagged with UncommittedChanges. The work runs
		/// under the package's PackageLock, so it cannot overlap RefreshGeometry reading the same
		/// archive. The flag is cleared only after the archive has been rewritten.
		/// </summary>
		public static void WriteShapefileMetadataChanges()
		{
			for(int i = 0; i < ShapefilePackages.Count; i ++)
			{
				ShapefileMetadata Shapefile = ShapefilePackages[i];
				if(Shapefile.UncommittedChanges)
				{
					lock (Shapefile.PackageLock)
					{
						string Spath = Shapefile.Path;
						ZipArchive zip = new ZipArchive(new FileStream(Spath, FileMode.Open), ZipArchiveMode.Update);

						// Disposing an update-mode archive writes its changes to the file. The
						// delete is committed this way, and the archive is reopened before the new
						// entry is created.
						if (zip.Entries.Select(x => x.Name).Contains("metadata.txt"))
						{
							zip.GetEntry("metadata.txt").Delete();
							zip.Dispose();
							zip = new ZipArchive(new FileStream(Spath, FileMode.Open), ZipArchiveMode.Update);
						}

						Stream mstream = zip.CreateEntry("metadata.txt").Open();
						Shapefile.ToStream(mstream);
						mstream.Close();

						zip.Dispose();
						// The archive must already contain an md5 entry, because GetEntry returns
						// null when it is missing. The old checksum is removed and committed
						// before a new one is generated.
						zip = new ZipArchive(new FileStream(Spath, FileMode.Open), ZipArchiveMode.Update);
						zip.GetEntry("md5").Delete();
						zip.Dispose();

						// The MD5 is regenerated in a separate open after the metadata is
						// committed, so it covers the new content.
						zip = new ZipArchive(new FileStream(Spath, FileMode.Open), ZipArchiveMode.Update);
						GURUPK.GenerateMD5(zip);
						zip.Dispose();
					}
					Shapefile.UncommittedChanges = false;
				}
			}
		}

		/// <summary>
		/// Brings each package's loaded geometry in line with its LoadGeometry flag. If loading is
		/// off, vertices are disposed and the spatial index dropped. If loading is on and nothing
		/// is loaded, geometry is read from the archive. Packages that are already loaded and still
		/// wanted are left alone. It ends with a rerender and UpdateGISLayers.
		/// </summary>
		public static void RefreshGeometry(bool output = false)
		{
			ShapefileMetadata[] SHPP = ShapefilePackages.ToArray();
			// Throws a bare Exception if ShapefilePackages gained entries between the snapshot and
			// this check.
			if (ShapefilePackages.Count != 0 && SHPP.Length < ShapefilePackages.Count)
				throw new Exception();
			for (int i = 0; i < SHPP.Length; i++)
			{
				ShapefileMetadata shp = SHPP[i];

				if(output)
					Program.winMain.splash.UpdateText("Loading: " + shp.Name);

				if (shp.Vertices != null)
				{
					if(!shp.LoadGeometry)
					{
						shp.Vertices.Dispose();
						shp.Vertices = null;

						shp.SpatialIndex = null;
					}
				}
				else if(shp.LoadGeometry)
				{
					lock (shp.PackageLock)
					{
						// The whole package is copied into memory and the file closed before
						// decoding, so no file handle stays open while the entries are parsed.
						FileStream fs = new FileStream(shp.Path, FileMode.Open);
						MemoryStream ms = new MemoryStream((int)fs.Length);
						fs.CopyTo(ms);
						fs.Close();
						ms.Position = 0;

						ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read);
						// Each .rtx record is four doubles and one int32 (36 bytes). The doubles
						// are narrowed to float in read order and the int is a sequential piece ID
						// written by the ingest.
						ZipArchiveEntry rtx = zip.GetEntry(shp.Name + ".rtx");
						MemoryStream rtc = new MemoryStream((int)rtx.Length);
						Stream entryStream = rtx.Open();
						entryStream.CopyTo(rtc);
						rtc.Position = 0;
						entryStream.Close();

						BinaryReader br = new BinaryReader(rtc);
						shp.SpatialIndex = new RTree<int>();
						while (br.BaseStream.Position < br.BaseStream.Length)
						{
							float w = (float)br.ReadDouble();
							float a2 = (float)br.ReadDouble();
							float x = (float)br.ReadDouble();
							float b2 = (float)br.ReadDouble();
							int i2 = br.ReadInt32();
							shp.SpatialIndex.Add(new GURU2.GIS.RTree.Rectangle(w, a2, x, b2, 0f, 0f), i2);
						}

						// One int32 per .rtx record, giving the record number for each piece ID.
						// The array length is the entry size divided by 4.
						ZipArchiveEntry rtm = zip.GetEntry(shp.Name + ".rtm");
						MemoryStream rtmc = new MemoryStream((int)rtm.Length);
						entryStream = rtm.Open();
						entryStream.CopyTo(rtmc);
						rtmc.Position = 0;
						entryStream.Close();
						br = new BinaryReader(rtmc);
						int n = 0;
						int[] SHXMap2 = new int[br.BaseStream.Length / 4];
						while (br.BaseStream.Position < br.BaseStream.Length)
						{
							SHXMap2[n++] = br.ReadInt32();
						}
						br.Close();
						shp.SpatialIndexIDMap = SHXMap2;
						// Starts empty with capacity Records. It is filled from the feature
						// layers' .rtx entries with zero-based record indices, in the order they
						// appear across all feature layers. A record listed in two feature layers
						// appears twice. If it stays empty, no geometry is built.
						List<int> RecordIDs = new List<int>(shp.Records);

						for (int i2 = 0; i2 < shp.FeatureLayers.Count; i2++)
						{
							FeatureLayerMetadata FL = shp.FeatureLayers[i2];

							ZipArchiveEntry flrtx = zip.GetEntry(FL.Name + ".rtx");
							MemoryStream flrtc = new MemoryStream((int)flrtx.Length);
							entryStream = flrtx.Open();
							entryStream.CopyTo(flrtc);
							flrtc.Position = 0;
							entryStream.Close();

							BinaryReader fbr = new BinaryReader(flrtc);
							FL.SpatialIndex = new RTree<int>();
							byte[] Membership = new byte[shp.Records];

							// Only the record ID of each entry is used here. The four doubles are
							// read just to advance the stream.
							while (fbr.BaseStream.Position < fbr.BaseStream.Length)
							{
								float w = (float)fbr.ReadDouble();
								float x = (float)fbr.ReadDouble();
								float a2 = (float)fbr.ReadDouble();
								float b2 = (float)fbr.ReadDouble();
								int RecordID = fbr.ReadInt32();
								// Record IDs are one-based: an ID of 0 or above Records throws
								// IndexOutOfRangeException.
								Membership[RecordID - 1] = 1;
								RecordIDs.Add(RecordID - 1);
							}

							// Membership is laid into a 4096-wide float grid, with record r at [r
							// % 4096, r / 4096], 100 for members and 0 otherwise. With 5000
							// records this gives two rows, and record index 4500 sits at [404, 1].
							int RowSize = 4096;
							int TextureRows = (int)Math.Ceiling((double)Membership.Length / RowSize);
							float[,] Bytes = new float[RowSize, TextureRows];
							int bY = 0, bX = 0;
							foreach (byte b in Membership)
							{
								Bytes[bY++, bX] = b * 100f;
								if(bY == RowSize)
								{
									bY = 0;
									bX++;
								}
							}

							FL.MembershipTexture = new TextureObject2D(Bytes);
							FL.MembershipRows = TextureRows;
						}


						// Type is set at ingest from the ShapeType name, so the Z and M variants
						// match these prefixes as well.
						if (shp.Type.StartsWith("Point"))
						{
							// .crx holds one int32 record number per point. .cvx holds two int32
							// per point, the X-derived value first. The point count comes from the
							// .crx size divided by 4.
							ZipArchiveEntry crx = zip.GetEntry(shp.Name + ".crx");
							ZipArchiveEntry cvx = zip.GetEntry(shp.Name + ".cvx");

							MemoryStream crc = new MemoryStream((int)crx.Length);
							crx.Open().CopyTo(crc);
							crc.Position = 0;
							BinaryReader br2 = new BinaryReader(crc);

							int VCount = (int)crc.Length / 4;
							int[] VGISIDs = new int[VCount];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								VGISIDs[i2] = br2.ReadInt32();
							}
							br2.Close();

							crc = new MemoryStream();
							cvx.Open().CopyTo(crc);
							crc.Position = 0;
							br2 = new BinaryReader(crc);

							int[] VLatitudes = new int[VCount];
							int[] VLongitudes = new int[VCount];
							int[] PGISIDs = new int[VCount];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								VLongitudes[i2] = br2.ReadInt32();
								VLatitudes[i2] = br2.ReadInt32();
								PGISIDs[i2] = VGISIDs[i2];
							}
							br2.Close();


							IndexBitWidth Width = IndexBitWidth.int8;
							if (VCount < 256)
								Width = IndexBitWidth.int8;
							if (VCount < 65536)
								Width = IndexBitWidth.int16;
							else
								Width = IndexBitWidth.int32;

							if (RecordIDs.Count > 0)
							{
								// Point geometry takes every point in file order. RecordIDs only
								// decides whether the geometry is built at all.
								shp.Vertices = new GISGeometry(GISTopology.Points, Width, VLatitudes, VLongitudes, PGISIDs, null);
							}
						}
						else if (shp.Type.StartsWith("Polyline"))
						{
							// .lrx has 12 bytes per feature: record number, vertex count and
							// segment count. .lvx holds that many coordinate pairs per feature, in
							// order. .ldx holds two vertex indices per segment, local to the
							// feature.
							ZipArchiveEntry lrx = zip.GetEntry(shp.Name + ".lrx");
							ZipArchiveEntry lvx = zip.GetEntry(shp.Name + ".lvx");
							ZipArchiveEntry ldx = zip.GetEntry(shp.Name + ".ldx");

							MemoryStream lrc = new MemoryStream((int)lrx.Length);
							lrx.Open().CopyTo(lrc);
							lrc.Position = 0;
							BinaryReader lbr = new BinaryReader(lrc);

							int VCount = (int)lrc.Length / 12;
							int[] VGISIDs = new int[VCount];
							int[] VPNumPoints = new int[VCount];
							int[] VPNumPrimitives = new int[VCount];

							for (int i2 = 0; i2 < VCount; i2++)
							{
								VGISIDs[i2] = lbr.ReadInt32();
								VPNumPoints[i2] = lbr.ReadInt32();
								VPNumPrimitives[i2] = lbr.ReadInt32();
							}
							lbr.Close();

							lrc = new MemoryStream();
							lvx.Open().CopyTo(lrc);
							lrc.Position = 0;
							lbr = new BinaryReader(lrc);

							int[][] VLatitudes = new int[VCount][];
							int[][] VLongitudes = new int[VCount][];
							int[][] VGISIDsAll = new int[VCount][];
							int[][] PIndicesAll = new int[VCount][];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] La = new int[VPNumPoints[i2]];
								int[] Lo = new int[VPNumPoints[i2]];
								int[] Id = new int[VPNumPoints[i2]];
								for (int j = 0; j < VPNumPoints[i2]; j++)
								{
									Lo[j] = lbr.ReadInt32();
									La[j] = lbr.ReadInt32();
									// Each vertex carries its feature's record number, which
									// becomes the id stream of the geometry.
									Id[j] = VGISIDs[i2];
								}
								VLatitudes[i2] = La;
								VLongitudes[i2] = Lo;
								VGISIDsAll[i2] = Id;
							}
							lbr.Close();

							lrc = new MemoryStream();
							ldx.Open().CopyTo(lrc);
							lrc.Position = 0;
							lbr = new BinaryReader(lrc);

							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] indices = new int[VPNumPrimitives[i2] * 2];
								int k = 0;
								for (int j = 0; j < VPNumPrimitives[i2]; j++)
								{
									indices[k++] = lbr.ReadInt32();
									indices[k++] = lbr.ReadInt32();
								}
								PIndicesAll[i2] = indices;
							}
							lbr.Close();

							IndexBitWidth Width = IndexBitWidth.int8;
							if (VCount < 256)
								Width = IndexBitWidth.int8;
							if (VCount < 65536)
								Width = IndexBitWidth.int16;
							else
								Width = IndexBitWidth.int32;

							// RecordIDs values are used as positions in .lrx order, so record
							// number n must be at position n-1. The arrays are sized to the
							// concatenation of the selected records, repeats included.
							int[] la = new int[RecordIDs.Select(x => VLatitudes[x].Length).Sum()];
							int[] lo = new int[RecordIDs.Select(x => VLongitudes[x].Length).Sum()];
							int[] id = new int[RecordIDs.Select(x => VGISIDsAll[x].Length).Sum()];
							int[] ix = new int[RecordIDs.Select(x => PIndicesAll[x].Length).Sum()];
							int k1 = 0;
							int k2 = 0;
							int k3 = 0;
							int k4 = 0;
							int k5 = 0;
							for (int j = 0; j < RecordIDs.Count; j++)
							{
								for (int i2 = 0; i2 < VLatitudes[RecordIDs[j]].Length; i2++)
								{
									la[k1++] = VLatitudes[RecordIDs[j]][i2];
									lo[k2++] = VLongitudes[RecordIDs[j]][i2];
									id[k3++] = VGISIDsAll[RecordIDs[j]][i2];
								}

								// k5 is the number of vertices already appended, which turns local
								// segment indices into global ones. If record A has 3 vertices
								// with segments (0,1),(1,2), then a following record B's segment
								// (0,1) becomes (3,4).
								if (j > 0)
									k5 += VLatitudes[RecordIDs[j-1]].Length;

								for(int i2 = 0; i2 < PIndicesAll[RecordIDs[j]].Length; i2 ++)
								{
									ix[k4++] = PIndicesAll[RecordIDs[j]][i2] + k5;
								}
							}


							if (RecordIDs.Count > 0)
							{
								shp.Vertices = new GISGeometry(GISTopology.Lines, Width, la, lo, id, ix);
							}
						}
						else if (shp.Type.StartsWith("Polygon"))
						{
							// Polygon packages get their outlines into Vertices in the same way as
							// polylines, then their triangle mesh into Fill.
							ZipArchiveEntry lrx = zip.GetEntry(shp.Name + ".lrx");
							ZipArchiveEntry lvx = zip.GetEntry(shp.Name + ".lvx");
							ZipArchiveEntry ldx = zip.GetEntry(shp.Name + ".ldx");

							MemoryStream lrc = new MemoryStream((int)lrx.Length);
							lrx.Open().CopyTo(lrc);
							lrc.Position = 0;
							BinaryReader lbr = new BinaryReader(lrc);

							int VCount = (int)lrc.Length / 12;
							int[] VGISIDs = new int[VCount];
							int[] VPNumPoints = new int[VCount];
							int[] VPNumPrimitives = new int[VCount];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								VGISIDs[i2] = lbr.ReadInt32();
								VPNumPoints[i2] = lbr.ReadInt32();
								VPNumPrimitives[i2] = lbr.ReadInt32();
							}
							lbr.Close();

							lrc = new MemoryStream();
							lvx.Open().CopyTo(lrc);
							lrc.Position = 0;
							lbr = new BinaryReader(lrc);

							int[][] VLatitudes = new int[VCount][];
							int[][] VLongitudes = new int[VCount][];
							int[][] VGISIDsAll = new int[VCount][];
							int[][] PIndicesAll = new int[VCount][];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] La = new int[VPNumPoints[i2]];
								int[] Lo = new int[VPNumPoints[i2]];
								int[] Id = new int[VPNumPoints[i2]];
								for (int j = 0; j < VPNumPoints[i2]; j++)
								{
									Lo[j] = lbr.ReadInt32();
									La[j] = lbr.ReadInt32();
									Id[j] = VGISIDs[i2];
								}
								VLatitudes[i2] = La;
								VLongitudes[i2] = Lo;
								VGISIDsAll[i2] = Id;
							}
							lbr.Close();

							lrc = new MemoryStream();
							ldx.Open().CopyTo(lrc);
							lrc.Position = 0;
							lbr = new BinaryReader(lrc);

							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] indices = new int[VPNumPrimitives[i2] * 2];
								int k = 0;
								for (int j = 0; j < VPNumPrimitives[i2]; j++)
								{
									indices[k++] = lbr.ReadInt32();
									indices[k++] = lbr.ReadInt32();
								}
								PIndicesAll[i2] = indices;
							}
							lbr.Close();

							IndexBitWidth Width = IndexBitWidth.int8;
							if (VCount < 256)
								Width = IndexBitWidth.int8;
							if (VCount < 65536)
								Width = IndexBitWidth.int16;
							else
								Width = IndexBitWidth.int32;

							int[] la = new int[RecordIDs.Select(x => VLatitudes[x].Length).Sum()];
							int[] lo = new int[RecordIDs.Select(x => VLongitudes[x].Length).Sum()];
							int[] id = new int[RecordIDs.Select(x => VGISIDsAll[x].Length).Sum()];
							int[] ix = new int[RecordIDs.Select(x => PIndicesAll[x].Length).Sum()];
							int k1 = 0;
							int k2 = 0;
							int k3 = 0;
							int k4 = 0;
							int k5 = 0;
							for (int j = 0; j < RecordIDs.Count; j++)
							{
								for (int i2 = 0; i2 < VLatitudes[RecordIDs[j]].Length; i2++)
								{
									la[k1++] = VLatitudes[RecordIDs[j]][i2];
									lo[k2++] = VLongitudes[RecordIDs[j]][i2];
									id[k3++] = VGISIDsAll[RecordIDs[j]][i2];
								}

								if (j > 0)
									k5 += VLatitudes[RecordIDs[j - 1]].Length;

								for (int i2 = 0; i2 < PIndicesAll[RecordIDs[j]].Length; i2++)
								{
									ix[k4++] = PIndicesAll[RecordIDs[j]][i2] + k5;
								}
							}

							if (RecordIDs.Count > 0)
							{
								shp.Vertices = new GISGeometry(GISTopology.Lines, Width, la, lo, id, ix);
							}


							// .prx has, per feature, the record number, mesh vertex count and
							// triangle count. .pvx holds the mesh coordinate pairs, and .pdx holds
							// three int32 per triangle.
							ZipArchiveEntry prx = zip.GetEntry(shp.Name + ".prx");
							ZipArchiveEntry pvx = zip.GetEntry(shp.Name + ".pvx");
							ZipArchiveEntry pdx = zip.GetEntry(shp.Name + ".pdx");

							MemoryStream prc = new MemoryStream((int)prx.Length);
							prx.Open().CopyTo(prc);
							prc.Position = 0;
							BinaryReader pbr = new BinaryReader(prc);

							VCount = (int)prc.Length / 12;
							VGISIDs = new int[VCount];
							VPNumPoints = new int[VCount];
							VPNumPrimitives = new int[VCount];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								VGISIDs[i2] = pbr.ReadInt32();
								VPNumPoints[i2] = pbr.ReadInt32();
								VPNumPrimitives[i2] = pbr.ReadInt32();
							}
							pbr.Close();

							prc = new MemoryStream();
							pvx.Open().CopyTo(prc);
							prc.Position = 0;
							pbr = new BinaryReader(prc);

							VLatitudes = new int[VCount][];
							VLongitudes = new int[VCount][];
							VGISIDsAll = new int[VCount][];
							PIndicesAll = new int[VCount][];
							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] La = new int[VPNumPoints[i2]];
								int[] Lo = new int[VPNumPoints[i2]];
								int[] Id = new int[VPNumPoints[i2]];
								for (int j = 0; j < VPNumPoints[i2]; j++)
								{
									Lo[j] = pbr.ReadInt32();
									La[j] = pbr.ReadInt32();
									Id[j] = VGISIDs[i2];
								}
								VLatitudes[i2] = La;
								VLongitudes[i2] = Lo;
								VGISIDsAll[i2] = Id;
							}
							pbr.Close();

							prc = new MemoryStream();
							pdx.Open().CopyTo(prc);
							prc.Position = 0;
							pbr = new BinaryReader(prc);

							for (int i2 = 0; i2 < VCount; i2++)
							{
								int[] indices = new int[VPNumPrimitives[i2] * 3];
								for (int j = 0; j < VPNumPrimitives[i2]; j++)
								{
									// Each triangle's indices are stored in reverse read order, so
									// an ingest order of (0,1,2) is loaded as (2,1,0).
									indices[j * 3 + 2] = pbr.ReadInt32();
									indices[j * 3 + 1] = pbr.ReadInt32();
									indices[j * 3] = pbr.ReadInt32();
								}
								PIndicesAll[i2] = indices;
							}
							pbr.Close();

							if (VCount < 256)
								Width = IndexBitWidth.int8;
							if (VCount < 65536)
								Width = IndexBitWidth.int16;
							else
								Width = IndexBitWidth.int32;

							la = new int[RecordIDs.Select(x => VLatitudes[x].Length).Sum()];
							lo = new int[RecordIDs.Select(x => VLongitudes[x].Length).Sum()];
							id = new int[RecordIDs.Select(x => VGISIDsAll[x].Length).Sum()];
							ix = new int[RecordIDs.Select(x => PIndicesAll[x].Length).Sum()];
							k1 = 0;
							k2 = 0;
							k3 = 0;
							k4 = 0;
							k5 = 0;
							for (int j = 0; j < RecordIDs.Count; j++)
							{
								for (int i2 = 0; i2 < VLatitudes[RecordIDs[j]].Length; i2++)
								{
									la[k1++] = VLatitudes[RecordIDs[j]][i2];
									lo[k2++] = VLongitudes[RecordIDs[j]][i2];
									id[k3++] = VGISIDsAll[RecordIDs[j]][i2];
								}

								// The same offsetting as for outlines, here counted in mesh
								// vertices so the triangle indices address the concatenated mesh.
								if (j > 0)
									k5 += VLatitudes[RecordIDs[j - 1]].Length;

								for(int i2 = 0; i2 < PIndicesAll[RecordIDs[j]].Length; i2 ++)
								{
									ix[k4++] = PIndicesAll[RecordIDs[j]][i2] + k5;
								}
							}

							if (RecordIDs.Count > 0)
							{
								shp.Fill = new GISGeometry(GISTopology.Triangles, Width, la, lo, id, ix);
							}
						}

						zip.Dispose();
					}

					// ShapefilePackages is replaced by a new list built from the snapshot after
					// each package loads.
					ShapefilePackages = SHPP.ToList();
				}
			}

			// Runs once, after every package has been loaded or unloaded.
			GURU2.Rendering.Renderer.RerenderAll();

			List<string> UnassignedShapefiles = ShapefilePackages.Select(x => x.Name).ToList();
			for (int i = 0; i > GISLayers.Count; i++)
			{
				GISLayerMetadata Layer = GISLayers[i];
				for (int j = 0; j < Layer.SHPMetadata.Count; j++)
				{
					ShapefileMetadata Feature = Layer.SHPMetadata[j];
					int Index = UnassignedShapefiles.IndexOf(Feature.Name);
					if (Index != -1)
					{
						Layer.SHPMetadata[j] = SHPP[Index];
					}
					else
					{
						Layer.SHPNames.RemoveAt(j);
						Layer.SHPMetadata.RemoveAt(j);
						j--;
					}
				}
			}

			UpdateGISLayers();
		}

		/// <summary>
		/// Set by UpdateGISLayers to one tenth of the smallest feature-layer depth step. It keeps
		/// this starting value until the first update.
		/// </summary>
		public static float ComponentSeparation = 0.0001f;
		/// <summary>
		/// Drops layer entries whose shapefile name is no longer loaded, then assigns every feature
		/// layer a draw depth. Layers before DataPosition share a band starting at 0.3, and the
		/// rest share a band starting at 0.6, each 0.1 wide. DataPosition must lie between 0 and
		/// GISLayers.Count.
		/// </summary>
		public static void UpdateGISLayers()
		{
			for (int i = 0; i < GISLayers.Count; i++)
			{
				GISLayerMetadata Layer = GISLayers[i];
				for (int j = 0; j < Layer.SHPMetadata.Count; j++)
				{
					ShapefileMetadata Feature = Layer.SHPMetadata[j];
					if (!ShapefilePackages.Select(x => x.Name).Contains(Feature.Name))
					{
						Layer.SHPNames.RemoveAt(j);
						Layer.SHPMetadata.RemoveAt(j);
						Layer.SHPVisibility.RemoveAt(j);
						// The decrement re-checks the index that the removal shifted down, so
						// adjacent stale entries are not skipped.
						j--;
					}
				}
			}

			List<ShapefileMetadata> UnassignedShapefiles = ShapefilePackages.ToList();

			List<GISLayerMetadata> LayersAbove = new List<GISLayerMetadata>();
			List<GISLayerMetadata> LayersBelow = new List<GISLayerMetadata>();
			for (int i = 0; i < DataPosition; i++)
				LayersAbove.Add(GISLayers[i]);
			for (int i = DataPosition; i < GISLayers.Count; i++)
				LayersBelow.Add(GISLayers[i]);

			float MinSep = 1;

			// A group's band is split evenly over its layers, each layer's share over its
			// shapefiles, and each shapefile's share over its feature layers. With 2 layers, a
			// layer of 4 shapefiles and 5 feature layers each, the steps are 0.05, 0.0125 and
			// 0.0025. Feature layer 2 of shapefile 1 in layer 0 gets 0.3 + 0.0125 + 0.005 =
			// 0.3175. A zero count gives float infinity rather than an exception, and the loop
			// that would use it then runs zero times.
			float LayerSep = 0.1f / LayersAbove.Count;
			for (int i = 0; i < LayersAbove.Count; i++)
			{
				GISLayerMetadata Layer = LayersAbove[i];
				float ShapefileSep = LayerSep / Layer.SHPMetadata.Count;
				for (int j = 0; j < Layer.SHPMetadata.Count; j++)
				{
					ShapefileMetadata shp = Layer.SHPMetadata[j];

					// Removal here goes by name, and RemoveAt throws if the name is absent. In
					// this group a shapefile referenced twice fails on its second reference.
					UnassignedShapefiles.RemoveAt(UnassignedShapefiles.Select(x => x.Name).ToList().IndexOf(shp.Name));

					float FeatureLayerSep = ShapefileSep / shp.FeatureLayers.Count;
					if(FeatureLayerSep < MinSep)
						MinSep = FeatureLayerSep;

					for (int k = 0; k < shp.FeatureLayers.Count; k++)
					{
						shp.FeatureLayers[k].DrawDepth = 3f / 10 + LayerSep * (i) + ShapefileSep * (j) + FeatureLayerSep * k;
					}
				}
			}

			LayerSep = 0.1f / LayersBelow.Count;
			for (int i = 0; i < LayersBelow.Count; i++)
			{
				GISLayerMetadata Layer = LayersBelow[i];
				float ShapefileSep = LayerSep / Layer.SHPMetadata.Count;
				for (int j = 0; j < Layer.SHPMetadata.Count; j++)
				{
					ShapefileMetadata shp = Layer.SHPMetadata[j];

					// Removal here goes by reference and does nothing when the shapefile is
					// absent.
					UnassignedShapefiles.Remove(shp);

					float FeatureLayerSep = ShapefileSep / shp.FeatureLayers.Count;
					if (FeatureLayerSep < MinSep)
						MinSep = FeatureLayerSep;

					for (int k = 0; k < shp.FeatureLayers.Count; k++)
					{
						shp.FeatureLayers[k].DrawDepth = 3f / 10 * 2 + LayerSep * (i) + ShapefileSep * (j) + FeatureLayerSep * k;
					}
				}
			}

			// The statics are replaced only here, after all depths are set. Until then the locals
			// with the same names shadow them.
			Geographer.UnassignedShapefiles = UnassignedShapefiles;
			Geographer.LayersAbove = LayersAbove;
			Geographer.LayersBelow = LayersBelow;
			ComponentSeparation = MinSep / 10;
		}

		/// <summary>
		/// List order is the draw order that SaveGISLayerSettings writes as INDX.
		/// </summary>
		public static List<GISLayerMetadata> GISLayers = new List<GISLayerMetadata>();
		public static List<ShapefileMetadata> ShapefilePackages = new List<ShapefileMetadata>();
		/// <summary>
		/// Packages not bound to any layer, recomputed by LoadGISSettings and UpdateGISLayers.
		/// </summary>
		public static List<ShapefileMetadata> UnassignedShapefiles = new List<ShapefileMetadata>();

		public static List<PlacemarkSet> PlacemarkSets = new List<PlacemarkSet>();

		/// <summary>
		/// Split index: GISLayers entries below it go into LayersAbove, the rest into LayersBelow.
		/// </summary>
		public static int DataPosition = 0;

		/// <summary>
		/// Appended to the merged package name by MergeTIGERRoads when set.
		/// </summary>
		public static string Subdomain = null;
		/// <summary>
		/// Bounds filter for MergeTIGERRoads. The infinite defaults accept every file.
		/// </summary>
		public static double MinLat = double.NegativeInfinity;
		public static double MinLon = double.NegativeInfinity;
		public static double MaxLat = double.PositiveInfinity;
		public static double MaxLon = double.PositiveInfinity;

		/// <summary>
		/// Takes a folder path as an object and names the merge after its parent folder: for
		/// "C:\gis\roads\files" the name is "TIGER-roads". All zips in the folder are merged and
		/// de-duplicated, records are renumbered, and the result is ingested. Any exception is
		/// printed and swallowed.
		/// </summary>
		public static void MergeTIGERRoads(object obj)
		{
			try
			{
				string Path = obj.ToString();
				int FD = Path.LastIndexOf('\\');
				int SD = Path.LastIndexOf('\\', FD - 1);
				string Merge = "TIGER-" + Path.Substring(SD + 1, FD - SD - 1);
				if (Subdomain != null)
					Merge += "-" + Subdomain;

				string[] Files = System.IO.Directory.GetFiles(Path).Where(x => x.EndsWith(".zip")).ToArray();
				string ProjString = null;

				Shapefile FullSHP = null;
				DBFTable FullDBF = null;

				foreach (string file in Files)
				{
					Program.Print(Color.LawnGreen, "TIGER", file.Substring(file.LastIndexOf('\\') + 1));

					MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(file));
					ZipArchive zip = new ZipArchive(ms);

					// The first zip's .prj text becomes the reference. The first zip whose
					// projection text differs stops the loop, and everything merged so far is
					// kept.
					StreamReader sr = new StreamReader(zip.Entries.Where(x => x.Name.EndsWith(".prj")).ToArray()[0].Open());
					if (ProjString == null)
						ProjString = sr.ReadToEnd();
					else if (ProjString != sr.ReadToEnd())
						break;

					Shapefile SHP = new Shapefile(zip.Entries.Where(x => x.Name.EndsWith(".shp")).ToArray()[0].Open());

					// The filter compares MaxY with the latitude bounds and MinX with the
					// longitude bounds. Skipped zips contribute neither shapes nor records.
					if (SHP.MaxY < MinLat || SHP.MaxY > MaxLat || SHP.MinX < MinLon || SHP.MinX > MaxLon)
					{
						Program.Print(Color.LawnGreen, "TIGER", "skip");
						continue;
					}

					if (FullSHP == null)
						FullSHP = SHP;
					else
						FullSHP.Merge(SHP);

					DBFTable DBF = new DBFTable(zip.Entries.Where(x => x.Name.EndsWith(".dbf")).ToArray()[0].Open());
					if (FullDBF == null)
						FullDBF = DBF;
					else
						FullDBF = FullDBF.Merge(DBF);

					zip.Dispose();
					ms.Close();
				}

				// If the shape and record counts disagree, the method returns without ingesting.
				if (FullSHP.Features.Count != (long)FullDBF.RecordCount)
					return;

				for(uint i = 0; i < FullDBF.RecordCount; i ++)
				{
					// Null shapes stay in the feature list, but their records get the '*' deletion
					// marker.
					if(FullSHP.Features[(int)i].GetShapeType() == ShapeIdentifier.NullShape)
					{
						FullDBF.Records[i].DeletionMarker = '*';
					}
				}

				Program.Print(Color.LawnGreen, "TIGER", "Locating duplicates records...");
				HashSet<int> Duplicates = new HashSet<int>();
				HashSet<string> KeyTracker = new HashSet<string>();
				// Keys come from the first DBF column. Scanning from the end keeps the last
				// occurrence of each key and removes earlier ones. Removing at i keeps lower
				// indices valid. Keys [A, B, A] keep rows 1 and 2 and remove row 0.
				for (int i = (int)FullDBF.RecordCount - 1; i >= 0; i--)
				{
					string key = FullDBF.Records[i].Values[0].ToString();

					if (KeyTracker.Contains(key))
					{
						Duplicates.Add(i);
						FullSHP.Features.RemoveAt(i);
					}
					else
					{
						KeyTracker.Add(key);
					}
				}
				Program.Print(Color.LawnGreen, "TIGER", Duplicates.Count + " found.");

				int k = 0;
				// Surviving rows keep their order, so they stay aligned with the surviving
				// features.
				DBFRow[] newDBFrows = new DBFRow[FullDBF.RecordCount - Duplicates.Count];
				for (int i = 0; i < (int)FullDBF.RecordCount; i++)
				{
					if (!Duplicates.Contains(i))
						newDBFrows[k++] = FullDBF.Records[i];
				}
				FullDBF.Records = newDBFrows;
				FullDBF.RecordCount = (uint)FullDBF.Records.Length;

				Program.Print(Color.LawnGreen, "TIGER", "Reassigning IDs...");
				for (int i = 0; i < FullSHP.Features.Count; i++)
				{
					// The record number i+1 is set and also written into the first four bytes of
					// RawData, with BitConverter's byte order reversed. On a little-endian
					// machine, record 1 becomes 00 00 00 01. DBF IDs are zero-based.
					FullSHP.Features[i].SetRecordNumber(i + 1);

					byte[] Vs = BitConverter.GetBytes(i + 1);
					FullSHP.Features[i].RawData[0] = Vs[3];
					FullSHP.Features[i].RawData[1] = Vs[2];
					FullSHP.Features[i].RawData[2] = Vs[1];
					FullSHP.Features[i].RawData[3] = Vs[0];

					FullDBF.Records[i].ID = i;
				}

				if (FullSHP.Features.Count != (long)FullDBF.RecordCount)
					return;

				MergedShapefileIngest(Merge, FullSHP, FullDBF);
			}
			catch (Exception exc)
			{
				Program.Print(Color.Red, "TIGER", exc.Message);
			}
		}

		/// <summary>
		/// Writes a package archive GPK.SHP.&lt;Name&gt;.zip in the GIS folder, replacing any
		/// existing file. It holds a header, the dbf and shp, geometry caches for the shape type,
		/// metadata.txt, and the .rtx/.rtm index. It then reopens the archive to add the MD5,
		/// updates the layers and refreshes the shapefile cache window.
		/// </summary>
		public static void MergedShapefileIngest(string Name, Shapefile shp, DBFTable dbf)
		{
			Program.Print(Color.LawnGreen, "TIGER", "Ingesting...");
			string Filename = ApplicationData.Folders["GIS"] + "GPK.SHP." + Name + ".zip";

			ZipArchive zip = new ZipArchive(new FileStream(Filename, FileMode.Create), ZipArchiveMode.Update);

			StreamWriter sw = new StreamWriter(zip.CreateEntry("guru-pk.txt", CompressionLevel.Optimal).Open());
			sw.WriteLine("[GURU-PK]");
			sw.WriteLine("VRSN 1");
			sw.WriteLine("FRMT gis-cache-01");
			sw.Flush();
			sw.Close();

			ShapefileMetadata shpfm = new ShapefileMetadata(Filename);
			shpfm.Name = Name;
			shpfm.Type = shp.ShapeType.ToString();
			shpfm.Records = shp.Features.Count;
			shpfm.Parts = shp.Features.Select(x => x.GetPartCount()).Sum();

			ZipArchiveEntry DBF = zip.CreateEntry(Name + ".dbf");
			dbf.Write().CopyTo(DBF.Open());
			ZipArchiveEntry SHP = zip.CreateEntry(Name + ".shp");
			shp.ToStream().CopyTo(SHP.Open());

			if (dbf != null)
			{
				// Per column, the name, the type and a distinct-value count are appended to
				// parallel lists. 'C' columns count strings and 'N'/'F' columns count values cast
				// to float, so those values must be boxed floats. Other types record -1.
				DBFTable FullDBF = dbf;
				DBFField[] Fields = FullDBF.Columns;
				foreach (DBFField col in Fields)
				{
					shpfm.FieldNames.Add(col.FieldName);
					shpfm.FieldTypes.Add(col.FieldType);

					if (col.FieldType == 'C')
					{
						List<string> unique = FullDBF.Records.Select(x => x.Values[col.FieldIndex] as string).Distinct().ToList();
						shpfm.FieldUniqueValueCount.Add(unique.Count);
					}
					else if (col.FieldType == 'N' || col.FieldType == 'F')
					{
						List<float> unique = FullDBF.Records.Select(x => (float)x.Values[col.FieldIndex]).Distinct().ToList();
						shpfm.FieldUniqueValueCount.Add(unique.Count);
					}
					else
					{
						shpfm.FieldUniqueValueCount.Add(-1);
					}
				}
			}

			Feature[] Features = shp.Features.ToArray();
			// Only features of the file's own shape type are kept, which drops null shapes. This
			// filtered order drives every cache entry, so per-feature records in different entries
			// line up by position.
			Features = Features.Where(x => x.GetShapeType() == shp.ShapeType).ToArray();

			int[][] Points = null;
			int[][] LinePoints = null;
			int[][] Indices = null;
			int[][] TLatitudes = null;
			int[][] TLongitudes = null;
			switch (shp.ShapeType)
			{
				case ShapeIdentifier.Point:
				case ShapeIdentifier.PointZ:
				case ShapeIdentifier.PointM:
					Points = new int[Features.Length][];
					for (int i = 0; i < Features.Length; i++)
					{
						Points[i] = new int[2];
						SPoint Point = (SPoint)Features[i];
						// Coordinates are stored as scaled int32, X-derived value first.
						// RefreshGeometry reads them in that order.
						Points[i][0] = (int)(Point.X * 11930464.7111111);
						Points[i][1] = (int)(Point.Y * 23860929.4222222);
					}
					break;
				case ShapeIdentifier.MultiPoint:
				case ShapeIdentifier.MultiPointZ:
				case ShapeIdentifier.MultiPointM:
					throw new NotSupportedException();
				case ShapeIdentifier.Polyline:
				case ShapeIdentifier.PolylineZ:
				case ShapeIdentifier.PolylineM:
					LinePoints = new int[Features.Length][];
					Indices = new int[Features.Length][];
					for (int i = 0; i < Features.Length; i++)
					{
						LinePoints[i] = new int[Features[i].GetVertexCount() * 2];
						// A part with n vertices gives n-1 segments, so a feature has vertex count
						// minus part count segments, two ints each. With parts starting at [0, 3]
						// and 5 points, the segments are (0,1), (1,2) and (3,4): 3 = 5 - 2.
						Indices[i] = new int[(Features[i].GetVertexCount() - Features[i].GetPartCount()) * 2];
						Polyline Polyline = (Polyline)Features[i];
						for (int j = 0; j < Polyline.Points.Count; j++)
						{
							LinePoints[i][j * 2] = (int)(Polyline.Points[j].X * 11930464.7111111);
							LinePoints[i][j * 2 + 1] = (int)(Polyline.Points[j].Y * 23860929.4222222);
						}

						int k = 0;
						for (int j = 0; j < Polyline.NumParts; j++)
						{
							int I2 = Polyline.PartIndices[j];

							int I3;
							if (j == Polyline.NumParts - 1)
								I3 = Polyline.NumPoints;
							else
								I3 = Polyline.PartIndices[j + 1];

							for (int x = I2; x < I3 - 1; x++)
							{
								Indices[i][k++] = x;
								Indices[i][k++] = x + 1;
							}
						}
					}
					break;
				case ShapeIdentifier.Polygon:
				case ShapeIdentifier.PolygonZ:
				case ShapeIdentifier.PolygonM:
					LinePoints = new int[Features.Length][];
					Indices = new int[Features.Length][];
					TLatitudes = new int[Features.Length][];
					TLongitudes = new int[Features.Length][];
					for (int i = 0; i < Features.Length; i++)
					{
						LinePoints[i] = new int[Features[i].GetVertexCount() * 2];
						Indices[i] = new int[(Features[i].GetVertexCount() - Features[i].GetPartCount()) * 2];
						Polygon Polygon = Features[i] as Polygon;
						if (Polygon != null && Polygon.Points != null)
						{
							// Besides the outline arrays, every vertex and every part edge goes
							// into a TriangleNet polygon, which is then triangulated into the fill
							// mesh.
							TriangleNet.Geometry.Polygon polygon = new TriangleNet.Geometry.Polygon();

							for (int j = 0; j < Polygon.Points.Count; j++)
							{
								LinePoints[i][j * 2] = (int)(Polygon.Points[j].X * 11930464.7111111);
								LinePoints[i][j * 2 + 1] = (int)(Polygon.Points[j].Y * 23860929.4222222);

								polygon.Add(new Vertex(Polygon.Points[j].X, Polygon.Points[j].Y));
							}

							int k = 0;
							for (int j = 0; j < Polygon.NumParts; j++)
							{
								int I2 = Polygon.PartIndices[j];

								int I3;
								if (j == Polygon.NumParts - 1)
									I3 = Polygon.NumPoints;
								else
									I3 = Polygon.PartIndices[j + 1];

								for (int x = I2; x < I3 - 1; x++)
								{
									Indices[i][k++] = x;
									Indices[i][k++] = x + 1;

									polygon.Segments.Add(new Segment(polygon.Points[x], polygon.Points[x + 1]));
								}
							}

							TriangleNet.Meshing.QualityOptions q = new TriangleNet.Meshing.QualityOptions();
							q.MinimumAngle = 25;
							q.MaximumArea = 0.01;

							TriangleNet.Mesh mesh = (TriangleNet.Mesh)polygon.Triangulate();
							// Mesh vertices are stored as interleaved pairs here, and triangles as
							// the vertices' ID values in TLongitudes.
							TLatitudes[i] = new int[mesh.Vertices.Count * 2];
							Vertex[] vertices = mesh.Vertices.ToArray();
							for (int v = 0; v < mesh.Vertices.Count; v++)
							{
								int Longitude = (int)(vertices[v].X * 11930464.7111111);
								// If the cast result's sign disagrees with the source coordinate's
								// sign, it is set to the int extreme with the correct sign.
								if (Longitude < 0 && vertices[v].X > 0)
									Longitude = int.MaxValue;
								if (Longitude > 0 && vertices[v].X < 0)
									Longitude = int.MinValue;

								TLatitudes[i][v * 2] = Longitude;
								TLatitudes[i][v * 2 + 1] = (int)(vertices[v].Y * 23860929.4222222);
							}

							TLongitudes[i] = new int[mesh.Triangles.Count * 3];
							TriangleNet.Topology.Triangle[] triangles = mesh.Triangles.ToArray();
							for (int t = 0; t < mesh.Triangles.Count; t++)
							{
								TLongitudes[i][t * 3] = ((TriangleNet.Geometry.Point)triangles[t].GetVertex(0)).ID;
								TLongitudes[i][t * 3 + 1] = ((TriangleNet.Geometry.Point)triangles[t].GetVertex(1)).ID;
								TLongitudes[i][t * 3 + 2] = ((TriangleNet.Geometry.Point)triangles[t].GetVertex(2)).ID;
							}
						}
					}
					break;
				case ShapeIdentifier.NullShape:
				case ShapeIdentifier.MultiPatch:
					throw new NotSupportedException();
			}

			if (Points != null)
			{
				BinaryWriter cr = new BinaryWriter(zip.CreateEntry(Name + ".crx").Open());
				for (int i = 0; i < Features.Length; i++)
				{
					cr.Write(Features[i].GetRecordNumber());
				}
				cr.Close();
				BinaryWriter cv = new BinaryWriter(zip.CreateEntry(Name + ".cvx").Open());
				for (int i = 0; i < Points.Length; i++)
				{
					for (int j = 0; j < Points[i].Length; j++)
					{
						cv.Write(Points[i][j]);
					}
				}
				cv.Close();
			}

			if (LinePoints != null)
			{
				// 12 bytes per feature, which matches RefreshGeometry deriving the feature count
				// from the entry length divided by 12. The third value is the segment count.
				BinaryWriter lr = new BinaryWriter(zip.CreateEntry(Name + ".lrx").Open());
				for (int i = 0; i < Features.Length; i++)
				{
					lr.Write(Features[i].GetRecordNumber());
					lr.Write(Features[i].GetVertexCount());
					lr.Write(Indices[i].Length / 2);
				}
				lr.Close();
				BinaryWriter lv = new BinaryWriter(zip.CreateEntry(Name + ".lvx").Open());
				for (int i = 0; i < LinePoints.Length; i++)
				{
					for (int j = 0; j < LinePoints[i].Length; j++)
					{
						lv.Write(LinePoints[i][j]);
					}
				}
				lv.Close();
				BinaryWriter ld = new BinaryWriter(zip.CreateEntry(Name + ".ldx").Open());
				for (int i = 0; i < Indices.Length; i++)
				{
					for (int j = 0; j < Indices[i].Length; j++)
					{
						ld.Write(Indices[i][j]);
					}
				}
				ld.Close();
			}

			if (TLatitudes != null)
			{
				BinaryWriter pr = new BinaryWriter(zip.CreateEntry(Name + ".prx").Open());
				for (int i = 0; i < Features.Length; i++)
				{
					pr.Write(Features[i].GetRecordNumber());
					// Mesh vertex count and triangle count per feature, derived from the pair and
					// triple layouts.
					pr.Write(TLatitudes[i].Length / 2);
					pr.Write(TLongitudes[i].Length / 3);
				}
				pr.Close();
				BinaryWriter pv = new BinaryWriter(zip.CreateEntry(Name + ".pvx").Open());
				for (int i = 0; i < TLatitudes.Length; i++)
				{
					for (int j = 0; j < TLatitudes[i].Length; j++)
					{
						pv.Write(TLatitudes[i][j]);
					}
				}
				pv.Close();
				BinaryWriter pd = new BinaryWriter(zip.CreateEntry(Name + ".pdx").Open());
				for (int i = 0; i < TLongitudes.Length; i++)
				{
					for (int j = 0; j < TLongitudes[i].Length; j++)
					{
						pd.Write(TLongitudes[i][j]);
					}
				}
				pd.Close();
			}

			Stream metastream = zip.CreateEntry("metadata.txt").Open();
			shpfm.ToStream(metastream);
			metastream.Close();

			ZipArchiveEntry rtx = zip.CreateEntry(Name + ".rtx", CompressionLevel.Optimal);
			BinaryWriter rtw = new BinaryWriter(rtx.Open());

			int ID = 0;
			List<int> SHPIDS = new List<int>(Features.Length * 2);

			foreach (Feature feature in Features)
			{
				// A feature may split into several pieces. Each piece gets its own bounds and a
				// sequential ID, so .rtx can have more records than there are features.
				foreach (Feature splitfeature in feature.SplitDateline())
				{
					double[] Extremeties = splitfeature.GetBounds();
					rtw.Write(Extremeties[0]);
					rtw.Write(Extremeties[1]);
					rtw.Write(Extremeties[2]);
					rtw.Write(Extremeties[3]);
					rtw.Write(ID++);
					SHPIDS.Add(splitfeature.GetRecordNumber());
				}
			}

			rtw.Close();

			ZipArchiveEntry rtm = zip.CreateEntry(Name + ".rtm", CompressionLevel.Optimal);
			rtw = new BinaryWriter(rtm.Open());
			// .rtm maps each piece ID, by position, back to the record number it came from.
			SHPIDS.ForEach(x => rtw.Write(x));
			rtw.Close();

			// Disposing commits every entry. The archive is reopened so the MD5 is generated over
			// the finished contents.
			zip.Dispose();
			zip = new ZipArchive(new FileStream(Filename, FileMode.Open), ZipArchiveMode.Update);
			GURUPK.GenerateMD5(zip);
			zip.Dispose();

			UpdateGISLayers();

			Program.Print(Color.LawnGreen, "TIGER", "Done.");

			Program.Print(Color.LawnGreen, "TIGER", "Updating cache...");
			Program.winMain.winShapefiles.DoCacheUpdate();
			Program.Print(Color.LawnGreen, "TIGER", "Done.");
		}
	}
}

/*
 * Keeps the deployed radars, mesonets, nonmesonets, pods and dual-Doppler regions in static lists
 * that the whole program shares. Each add or remove method changes a list, then calls
 * UpdateGeometry and SaveToFile, so the on-screen markers and Deployment.cfg follow the lists.
 * UpdateGeometry builds new dot polygons and label vertex buffers for each list and disposes the
 * old ones only after the swap. The load methods clear the lists and parse comma-separated lines
 * by their leading tag, but they call neither UpdateGeometry nor SaveToFile. DrawOverlay draws
 * whatever geometry exists at that moment, gated by the Render flags.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU2.Operations
{
    public static class Deployment
    {
		/// <summary>
		/// The remove-by-name methods and RemoveLast assign a new list object to these fields, so a
		/// reference to an old list held elsewhere stops seeing later changes.
		/// </summary>
		public static List<DeployedRadar> Radars = new List<DeployedRadar>();
		public static List<DeployedMesonet> Mesonets = new List<DeployedMesonet>();
		public static List<DeployedPod> Pods = new List<DeployedPod>();
		public static List<DeployedNonmesonet> Nonmesonets = new List<DeployedNonmesonet>();
		/// <summary>
		/// Each region refers to two radar objects; RemoveOrphanDuals drops any region whose RadarA
		/// or RadarB is no longer found in Radars by Contains.
		/// </summary>
		public static List<DualDopplerRegion> Duals = new List<DualDopplerRegion>();

		/// <summary>
		/// Each dot geometry is null while its list is empty, and it is owned here:
		/// UpdateDottedLabelGeometry disposes the old object whenever it replaces it.
		/// </summary>
		public static PolygonGeometry RadarDots = null;
		public static PolygonGeometry MesonetDots = null;
		public static PolygonGeometry NonmesonetDots = null;
		public static PolygonGeometry PodDots = null;

		/// <summary>
		/// Label geometries follow the same null-when-empty and dispose-on-replace rule as the dot
		/// geometries above.
		/// </summary>
		public static PlaceLabelGeometry RadarLabels = null;
		public static PlaceLabelGeometry MesonetLabels = null;
		public static PlaceLabelGeometry NonmesonetLabels = null;
		public static PlaceLabelGeometry PodLabels = null;

		public static Dictionary<long, string> ALPACAS_Names = new Dictionary<long, string>();
		public static Dictionary<long, string> ALPACAS_Deployments = new Dictionary<long, string>();


		/// <summary>
		/// DrawOverlay reads these flags on each call; they only choose what is drawn and change
		/// neither the geometry nor the saved file.
		/// </summary>
		public static bool RenderRadars = true;
        public static bool RenderDuals = true;
        public static bool RenderMesonetVehicles = true;
        public static bool RenderTransects = true;
        public static bool RenderDeployableMesonet = true;
        public static bool RenderNonmesonetVehicles = true;

        /// <summary>
        /// RadarA is compared with RadarA and RadarB with RadarB, so a region holding the same two
        /// radars in swapped order does not count as existing.
        /// </summary>
        public static bool DualExists(DualDopplerRegion DD)
        {
            for (int i = 0; i < Duals.Count; i++)
            {
                if (Duals[i].RadarA == DD.RadarA && Duals[i].RadarB == DD.RadarB)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Matches when the radar's Name is contained in SensorName, not when the two are equal,
        /// and returns the first match in list order. For example, with "R1" listed before "R12", a
        /// query for "R12" returns "R1".
        /// </summary>
        public static DeployedRadar GetRadar(string SensorName)
        {
            foreach (DeployedRadar v in Radars)
            {
                if (SensorName.Contains(v.Name))
                    return v;
            }
            return null;
        }

		/// <summary>
		/// Looks up the name by exact match in the list for this message type and moves the first
		/// entry with that name. Only a name with no match, or ForceAdd, appends a new entry. Any other type
		/// value changes no list but still rebuilds geometry and rewrites the file.
		/// </summary>
		public static void AddOrUpdateItem(int SystemMessageType, string Name, double Latitude, double Longitude, bool ForceAdd = false)
		{
			DeployedInstrument Deployed;
			int Index = -1;
			switch (SystemMessageType)
			{
				case 3: // radar
					// IndexOf over the projected names gives the first exact, case-sensitive
					// match, or -1 when there is none.
					Index = Radars.Select((x) => x.Name).ToList().IndexOf(Name);
					// With ForceAdd a new object is created even when the name matches, so the
					// list can end up with two entries of the same name.
					if (Index > -1 && !ForceAdd)
						Deployed = Radars[Index];
					else
						Deployed = new DeployedRadar();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					// This test repeats the one above, so an entry that was updated in place is
					// not appended a second time.
					if (Index == -1 || ForceAdd)
						Radars.Add(Deployed as DeployedRadar);
					break;
				case 4: // pod
					Index = Pods.Select((x) => x.Name).ToList().IndexOf(Name);
					if (Index > -1 && !ForceAdd)
						Deployed = Pods[Index];
					else
						Deployed = new DeployedPod();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					if (Index == -1 || ForceAdd)
						Pods.Add(Deployed as DeployedPod);
					break;
				case 7: // mesonet
					Index = Mesonets.Select((x) => x.Name).ToList().IndexOf(Name);
					if (Index > -1 && !ForceAdd)
						Deployed = Mesonets[Index];
					else
						Deployed = new DeployedMesonet();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					if (Index == -1 || ForceAdd)
						Mesonets.Add(Deployed as DeployedMesonet);
					break;
				case 9: // nonmesonet
					Index = Nonmesonets.Select((x) => x.Name).ToList().IndexOf(Name);
					if (Index > -1 && !ForceAdd)
						Deployed = Nonmesonets[Index];
					else
						Deployed = new DeployedNonmesonet();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					if (Index == -1 || ForceAdd)
						Nonmesonets.Add(Deployed as DeployedNonmesonet);
					break;
			}
			// Both steps run whatever the type value is, including values that matched no case.
			UpdateGeometry();
			SaveToFile();
		}

		/// <summary>
		/// Always appends a new entry without checking for an existing name. A type value with no
		/// case leaves every list as it was but still rebuilds the geometry and saves the file.
		/// </summary>
		public static void AddItem(AnnotationCreationType type, string Name, double Latitude, double Longitude)
        {
            DeployedInstrument Deployed;
            switch (type)
            {
                case AnnotationCreationType.Radar:
                    Deployed = new DeployedRadar();
                    Deployed.Name = Name;
                    Deployed.Latitude = Latitude;
                    Deployed.Longitude = Longitude;
                    Radars.Add(Deployed as DeployedRadar);
                    break;
                case AnnotationCreationType.Mesonet:
					Deployed = new DeployedMesonet();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					Mesonets.Add(Deployed as DeployedMesonet);
                    break;
                case AnnotationCreationType.Nonmesonet:
					Deployed = new DeployedNonmesonet();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					Nonmesonets.Add(Deployed as DeployedNonmesonet);
                    break;
                case AnnotationCreationType.Pod:
					Deployed = new DeployedPod();
					Deployed.Name = Name;
					Deployed.Latitude = Latitude;
					Deployed.Longitude = Longitude;
					Pods.Add(Deployed as DeployedPod);
                    break;
            }
            UpdateGeometry();
            SaveToFile();
        }
        /// <summary>
        /// Returns the name of the entry that was dropped, or null when that list was already empty
        /// or the type has no case.
        /// </summary>
        public static string RemoveLast(AnnotationCreationType type)
        {
            string name = null;
            switch (type)
            {
                case AnnotationCreationType.Radar:
                    if (Radars.Count > 0)
                        name = Radars[Radars.Count - 1].Name;
                    // Take with a count of -1 gives an empty sequence, so an empty list stays
                    // empty instead of throwing. The field then points at a new list.
                    Radars = Radars.Take(Radars.Count - 1).ToList();
                    break;
                case AnnotationCreationType.Mesonet:
                    if (Mesonets.Count > 0)
                        name = Mesonets[Mesonets.Count - 1].Name;
                    Mesonets = Mesonets.Take(Mesonets.Count - 1).ToList();
                    break;
                case AnnotationCreationType.Nonmesonet:
                    if (Nonmesonets.Count > 0)
                        name = Nonmesonets[Nonmesonets.Count - 1].Name;
                    Nonmesonets = Nonmesonets.Take(Nonmesonets.Count - 1).ToList();
                    break;
                case AnnotationCreationType.Pod:
                    if (Pods.Count > 0)
                        name = Pods[Pods.Count - 1].Name;
                    Pods = Pods.Take(Pods.Count - 1).ToList();
                    break;
            }
            UpdateGeometry();
            SaveToFile();
            return name;
        }
        /// <summary>
        /// Duals are cleared here as well, so the file that is rewritten afterwards has no lines
        /// and every dot and label geometry becomes null.
        /// </summary>
        public static void RemoveAll()
        {
            Radars.Clear();
            Duals.Clear();
            Mesonets.Clear();
            Nonmesonets.Clear();
            Pods.Clear();
            UpdateGeometry();
            SaveToFile();
        }
        /// <summary>
        /// List.Remove drops only the first element equal to pod; if pod is not in the list,
        /// nothing changes, but geometry and the file are still rebuilt.
        /// </summary>
        public static void RemoveItem(DeployedPod pod)
        {
            Pods.Remove(pod);
            UpdateGeometry();
            SaveToFile();
        }
        /// <summary>
        /// SequenceEqual compares the characters in order, which makes this an exact,
        /// case-sensitive match. Every entry with that name is removed, including duplicates
        /// created through ForceAdd.
        /// </summary>
        public static void RemoveMesonet(string name)
        {
            Mesonets = Mesonets.Where((x) => !x.Name.SequenceEqual(name)).ToList();
            UpdateGeometry();
            SaveToFile();
        }
        public static void RemoveNonmesonet(string name)
        {
            Nonmesonets = Nonmesonets.Where((x) => !x.Name.SequenceEqual(name)).ToList();
            UpdateGeometry();
            SaveToFile();
        }
        public static void RemovePod(string name)
        {
            Pods = Pods.Where((x) => !x.Name.SequenceEqual(name)).ToList();
            UpdateGeometry();
            SaveToFile();
        }
        /// <summary>
        /// Orphaned regions are pruned before the geometry rebuild, so no region that points at the
        /// removed radar has its geometry generated or is saved.
        /// </summary>
        public static void RemoveRadar(string name)
        {
            Radars = Radars.Where((x) => !x.Name.SequenceEqual(name)).ToList();
            RemoveOrphanDuals();
            UpdateGeometry();
            SaveToFile();
        }
        /// <summary>
        /// Returns true if at least one region was removed.
        /// </summary>
        public static bool RemoveOrphanDuals()
        {
            bool removed = false;
            for (int i = 0; i < Duals.Count; i++)
            {
                var dd = Duals[i];
                if (!Radars.Contains(dd.RadarA) || !Radars.Contains(dd.RadarB))
                {
                    removed = true;
                    // After RemoveAt, the next region shifts into slot i, so i is moved back one
                    // step to check it. Example: with Duals [D0, D1, D2] and D0 orphaned, i goes
                    // from 0 to -1 and then back to 0, and D1 is checked next.
                    Duals.RemoveAt(i);
                    i--;
                }
            }
            return removed;
        }

        /// <summary>
        /// Rebuilds the four dot and label pairs, each with its own shape and colour, then
        /// regenerates every dual region's geometry. It asks for a full rerender last, so the
        /// redraw uses the new buffers.
        /// </summary>
        public static void UpdateGeometry()
        {
			// The lists are projected to the base type because List<T> is invariant, so a
			// List<DeployedRadar> cannot be passed as a List<DeployedInstrument> directly.
			UpdateDottedLabelGeometry(
				Radars.Select((x) => (DeployedInstrument)x).ToList(),
				PolygonDefinitionType.Triacontagon,
				System.Drawing.Color.Blue,
				App.BasePlaceLabelFontSize,
				ref RadarDots, ref RadarLabels
			);
			UpdateDottedLabelGeometry(
				Mesonets.Select((x) => (DeployedInstrument)x).ToList(),
				PolygonDefinitionType.Rhombus,
				System.Drawing.Color.ForestGreen,
				App.BasePlaceLabelFontSize,
				ref MesonetDots, ref MesonetLabels
			);
			UpdateDottedLabelGeometry(
				Nonmesonets.Select((x) => (DeployedInstrument)x).ToList(),
				PolygonDefinitionType.Square,
				System.Drawing.Color.DarkOrange,
				App.BasePlaceLabelFontSize,
				ref NonmesonetDots, ref NonmesonetLabels
			);
			UpdateDottedLabelGeometry(
				Pods.Select((x) => (DeployedInstrument)x).ToList(),
				PolygonDefinitionType.Triangle,
				System.Drawing.Color.Yellow,
				App.BasePlaceLabelFontSize,
				ref PodDots, ref PodLabels
			);

            foreach (var dd in Duals)
                dd.GenerateGeometry();
            Renderer.RerenderAll();
        }
        /// <summary>
        /// The geometry parameters are passed by ref so this method can replace or null the
        /// caller's static fields. When the list is empty, both existing objects are disposed and
        /// set to null, and DrawOverlay then skips that type.
        /// </summary>
        public static void UpdateDottedLabelGeometry(List<DeployedInstrument> Instruments,
			PolygonDefinitionType Shape, System.Drawing.Color DotColor,
			float FontSize, ref PolygonGeometry DotGeometry, ref PlaceLabelGeometry LabelGeometry)
        {
            if (Instruments.Count == 0)
            {
                if (DotGeometry != null)
                    DotGeometry.Dispose();
                DotGeometry = null;
                if (LabelGeometry != null)
                    LabelGeometry.Dispose();
                LabelGeometry = null;
                return;
            }
            // Five lists are filled in step, one entry per instrument. FontSizes takes the
            // FontSize argument, while fontsizes always takes App.BasePlaceLabelFontSize, and both
            // go to GeneratePlaceLabelVBO.
            List<PolygonDefinition> dots = new List<PolygonDefinition>();
            List<double[]> labelPositions = new List<double[]>();
            List<float> FontSizes = new List<float>();
            List<string> labels = new List<string>();
			List<double> offsets = new List<double>();
			List<double> fontsizes = new List<double>();
			foreach (var radar in Instruments)
            {
                // Each instrument adds four concentric shapes, in this order: black at 8, light
                // gray at 7, black at 5 and DotColor at 4 (all passed as negatives). The smaller
                // ones come later in the vertex data, so n instruments give 4n polygons. A Shape
                // with no case here adds no dots, but the label is still added.
                switch (Shape)
                {
					case PolygonDefinitionType.Triacontagon:
						dots.Add(PolygonDefinition.GenerateTriacontagon(radar.Latitude, radar.Longitude, -8, -8, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriacontagon(radar.Latitude, radar.Longitude, -7, -7, System.Drawing.Color.LightGray, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriacontagon(radar.Latitude, radar.Longitude, -5, -5, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriacontagon(radar.Latitude, radar.Longitude, -4, -4, DotColor, 0, 0));
						break;
					case PolygonDefinitionType.Rhombus:
						dots.Add(PolygonDefinition.GenerateRhombus(radar.Latitude, radar.Longitude, -8, -8, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateRhombus(radar.Latitude, radar.Longitude, -7, -7, System.Drawing.Color.LightGray, 0, 0));
						dots.Add(PolygonDefinition.GenerateRhombus(radar.Latitude, radar.Longitude, -5, -5, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateRhombus(radar.Latitude, radar.Longitude, -4, -4, DotColor, 0, 0));
						break;
					case PolygonDefinitionType.Square:
						dots.Add(PolygonDefinition.GenerateSquare(radar.Latitude, radar.Longitude, -8, -8, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateSquare(radar.Latitude, radar.Longitude, -7, -7, System.Drawing.Color.LightGray, 0, 0));
						dots.Add(PolygonDefinition.GenerateSquare(radar.Latitude, radar.Longitude, -5, -5, System.Drawing.Color.Black, 0, 0));
						dots.Add(PolygonDefinition.GenerateSquare(radar.Latitude, radar.Longitude, -4, -4, DotColor, 0, 0));
						break;
					case PolygonDefinitionType.Triangle:
						dots.Add(PolygonDefinition.GenerateTriangle(radar.Latitude, radar.Longitude, -8, System.Drawing.Color.Black, 0, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriangle(radar.Latitude, radar.Longitude, -7, System.Drawing.Color.LightGray, 0, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriangle(radar.Latitude, radar.Longitude, -5, System.Drawing.Color.Black, 0, 0, 0));
						dots.Add(PolygonDefinition.GenerateTriangle(radar.Latitude, radar.Longitude, -4, DotColor, 0, 0, 0));
						break;
				}

                // Label positions are stored as longitude then latitude, the reverse of the
                // latitude, longitude order passed to the polygon generators.
                labelPositions.Add(new double[] { radar.Longitude, radar.Latitude });
                FontSizes.Add(FontSize);
                labels.Add(radar.Name);
				offsets.Add(radar.LabelOffset);
				fontsizes.Add(App.BasePlaceLabelFontSize);
			}

			// The new geometry is fully built before the fields change, and the old objects are
			// disposed only after the fields point at the new ones, so the fields never hold a
			// disposed object.
			PolygonGeometry New = new PolygonGeometry(dots);
            PlaceLabelGeometry New2 = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(labelPositions, FontSizes, labels, offsets, fontsizes);
            PolygonGeometry Prev = DotGeometry;
            PlaceLabelGeometry Prev2 = LabelGeometry;
            DotGeometry = New;
            LabelGeometry = New2;

            if (Prev != null)
                Prev.Dispose();
            if (Prev2 != null)
                Prev2.Dispose();
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, and the lines are written as radars,
        /// mesonets, nonmesonets, duals and then pods. Because radars come before duals, they are
        /// already back in Radars when DUAL lines are parsed on reload.
        /// </summary>
        public static void SaveToFile()
        {
            StreamWriter file = new StreamWriter(new FileStream(ApplicationData.Folders["Configuration"] + "Deployment.cfg", FileMode.Create));
            for (int i = 0; i < Radars.Count; i++)
                file.WriteLine(Radars[i].ToString());
            for (int i = 0; i < Mesonets.Count; i++)
                file.WriteLine(Mesonets[i].ToString());
            for (int i = 0; i < Nonmesonets.Count; i++)
                file.WriteLine(Nonmesonets[i].ToString());
            for (int i = 0; i < Duals.Count; i++)
                file.WriteLine(Duals[i].ToString());
            for (int i = 0; i < Pods.Count; i++)
                file.WriteLine(Pods[i].ToString());
            file.Close();
        }
        /// <summary>
        /// Turns the two-character sequences backslash-r and backslash-n into real CR and LF
        /// characters before writing. For example, the text RADAR,…\nPOD,… becomes two lines. The
        /// in-memory lists are not reloaded.
        /// </summary>
        public static void ReplaceFile(string FileContents)
        {
            StreamWriter file = new StreamWriter(new FileStream(ApplicationData.Folders["Configuration"] + "Deployment.cfg", FileMode.Create));
            file.Write(FileContents.Replace(@"\r", "\r").Replace(@"\n", "\n"));
            file.Close();
        }
        public static void LoadFromFile()
        {
            LoadFromFile(ApplicationData.Folders["Configuration"] + "Deployment.cfg");
        }
        /// <summary>
        /// A missing file returns before anything is cleared, so the current lists stay as they
        /// are.
        /// </summary>
        public static void LoadFromFile(string FilePath)
        {
            if (!File.Exists(FilePath))
                return;
            Radars.Clear();
            Mesonets.Clear();
            Nonmesonets.Clear();
            Duals.Clear();
            Pods.Clear();
            ProcessDeploymentLines(File.ReadAllLines(FilePath));
        }
        /// <summary>
        /// Clears the lists in every case and splits only on '\n', dropping empty entries. With
        /// CRLF text, each line keeps its trailing '\r', which ends up in the last field passed to
        /// FromString.
        /// </summary>
        public static void LoadFromFileContents(string contents)
        {
            Radars.Clear();
            Mesonets.Clear();
            Nonmesonets.Clear();
            Duals.Clear();
            Pods.Clear();
            ProcessDeploymentLines(contents.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
        /// <summary>
        /// The first comma-separated field picks the parser, and the full field array, tag
        /// included, is passed on. The "2" tags use the FromString2 parsers. Unknown tags are
        /// ignored, and a null result drops only that line.
        /// </summary>
        private static void ProcessDeploymentLines(string[] Lines)
        {
            for (int i = 0; i < Lines.Length; i++)
            {
                var Lines2 = Lines[i].Split(new char[] { ',' });
                switch (Lines2[0])
                {
                    case "RADAR":
                        DeployedRadar x3 = DeployedRadar.FromString(Lines2);
                        if (x3 == null)
                            continue;
                        Radars.Add(x3);
                        continue;
                    case "MESONET":
                        DeployedMesonet x2 = DeployedMesonet.FromString(Lines2);
                        if (x2 == null)
                            continue;
                        Mesonets.Add(x2);
                        continue;
                    case "NONMESONET":
                        DeployedNonmesonet x10 = DeployedNonmesonet.FromString(Lines2);
                        if (x10 == null)
                            continue;
                        Nonmesonets.Add(x10);
                        continue;
                    case "POD":
                        DeployedPod x = DeployedPod.FromString(Lines2);
                        if (x == null)
                            continue;
                        Pods.Add(x);
                        continue;
                    case "RADAR2":
                        DeployedRadar x6 = DeployedRadar.FromString2(Lines2);
                        if (x6 == null)
                            continue;
                        Radars.Add(x6);
                        continue;
                    case "MESONET2":
                        DeployedMesonet x5 = DeployedMesonet.FromString2(Lines2);
                        if (x5 == null)
                            continue;
                        Mesonets.Add(x5);
                        continue;
                    case "NONMESONET2":
                        DeployedNonmesonet x13 = DeployedNonmesonet.FromString2(Lines2);
                        if (x13 == null)
                            continue;
                        Nonmesonets.Add(x13);
                        continue;
                    case "POD2":
                        DeployedPod x9 = DeployedPod.FromString2(Lines2);
                        if (x9 == null)
                            continue;
                        Pods.Add(x9);
                        continue;
                    case "DUAL":
                        DualDopplerRegion x1 = DualDopplerRegion.FromString(Lines2);
                        if (x1 == null)
                            continue;
                        Duals.Add(x1);
                        continue;
                    case "DUAL2":
                        DualDopplerRegion x11 = DualDopplerRegion.FromString2(Lines2);
                        if (x11 != null)
                            Duals.Add(x11);
                        continue;
                }
            }
        }
        /// <summary>
        /// Dual regions are drawn first and radars last, so radar markers end up over pods,
        /// mesonets and nonmesonets. The pod layer is gated by RenderDeployableMesonet.
        /// </summary>
        public static void DrawOverlay(RenderSurface RenderSurface)
        {
            if (RenderDuals)
                DualDopplerRegion.DrawOverlay(RenderSurface);

            if (RenderDeployableMesonet)
                RenderDeployedInstrument(RenderSurface, ref Deployment.PodDots, ref Deployment.PodLabels);
            if (RenderMesonetVehicles)
                RenderDeployedInstrument(RenderSurface, ref Deployment.MesonetDots, ref Deployment.MesonetLabels);
            if (RenderNonmesonetVehicles)
                RenderDeployedInstrument(RenderSurface, ref Deployment.NonmesonetDots, ref Deployment.NonmesonetLabels);

            if (RenderRadars)
                RenderDeployedInstrument(RenderSurface, ref Deployment.RadarDots, ref Deployment.RadarLabels);
        }
        /// <summary>
        /// Dots and labels are each drawn only when their geometry is not null, so an empty list
        /// draws nothing. The input layout and vertex buffer are set again for each part because
        /// the two parts use different layouts.
        /// </summary>
        private static void RenderDeployedInstrument(RenderSurface RenderSurface, ref PolygonGeometry Dots, ref PlaceLabelGeometry Labels)
        {
            if (Dots != null)
            {
                // The meters-per-point value comes from the current GeoPPI viewport scale and is
                // set before the dots are drawn, so it follows the zoom on every frame.
                Renderer.TXT_MetersPerPoint.Set((float)RenderSurface.viewport.GetScale(DatasetLayerType.GeoPPI));

                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalEllipseInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Dots.VertexBuffer, Dots.VertexSize, 0));
                // Pass 0 of the ellipse-fill technique is applied, and then all of the dot
                // vertices are drawn in one call.
                Renderer.TXT_RenderGeographicalEllipseFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                Renderer.device.ImmediateContext.Draw(Dots.VertexCount, 0);
            }
            if (Labels != null)
            {
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(Labels.VertexBuffer, Labels.VertexSize, 0));
                // The label fill is set to white and the border to black on every call, just
                // before the text technique runs over all the label vertices.
                Renderer.TXT_FillColor.Set(new Vector4(1f, 1f, 1f, 1f));
                Renderer.TXT_BorderColor.Set(new Vector4(0f, 0f, 0f, 1f));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, Labels.VertexCount);
            }
        }
    }
}

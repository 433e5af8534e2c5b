/*
 * Tracks which dataset and layer group of one DataSeries is selected, and keeps a Looper, the
 * attached render surfaces and any synchronized bindings in step with that choice. The series
 * reports changes through DataSeriesSizeChanged, DatasetAdded and DatasetReplaced. Selection
 * requests come through SelectByIndex, SelectByTime, SelectByTimeLooper, ChangeSelection and
 * SelectFirst/LastByLevel, and most of them end in SelectDataset or SelectDatasetLooper. Those two
 * store the new selection, notify Tool.SelectedTool, push the selected time to synchronized peers
 * when allowed, and rerender when the layer group changed. SelectedFixedAngle is shared by every
 * search, so moving through time stays on the chosen slice; synchronized bindings also share one
 * Looper.
 */
using GURU2.Rendering;
using GURU2.Tools;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data
{
	/// <summary>
	/// Selection state and surface/peer bookkeeping for a single DataSeries; none of its methods
	/// lock, so callers must use it from one thread.
	/// </summary>
	public class DataBinding
	{
		public int FilterOperation;
		public bool SynchronizeLow;
		/// <summary>
		/// When not DatasetLayerType.NONE, time searches and traversal only consider datasets whose
		/// lowest layer group's first layer has this type.
		/// </summary>
		public DatasetLayerType TopologyRestriction;

		/// <summary>
		/// Each binding gets its own Looper in the constructor; BeginSynchronization replaces the
		/// target's looper with this one, and EndSynchronization gives a binding a fresh one when
		/// it leaves a shared looper.
		/// </summary>
		public Looper DataLooper;
		/// <summary>
		/// Used as the identity key in DetachFrom and isSynchronized, so two bindings with the same
		/// Name count as the same peer.
		/// </summary>
		public string Name = "";

		public string FilterProduct = "[none]"; // "" to disable. Set to "[none]" for client-side control.
		public float FilterValue = float.NegativeInfinity; // Set to NegativeInfinity for client-side control.

		private DataSeries BoundDataSeries;
		private Dataset SelectedDataset;
		private DatasetLayerGroup SelectedDatasetLayerGroup;
		/// <summary>
		/// -1 means nothing selected; kept together with SelectedDataset and
		/// SelectedDatasetLayerGroup by SelectDataset, SelectDatasetLooper and ClearSelections.
		/// </summary>
		private int SelectedDatasetIndex = -1;
		private List<RenderSurface> RenderSurfaces = new List<RenderSurface>();
		/// <summary>
		/// Links are made in both directions by BeginSynchronization, so every member of a group
		/// lists every other member.
		/// </summary>
		private List<DataBinding> SynchronizedBindings = new List<DataBinding>();

		/// <summary>
		/// Slice value held while moving through time; negative infinity means unset, and searches
		/// then fall back to each dataset's first layer group slice.
		/// </summary>
		private double SelectedFixedAngle = double.NegativeInfinity;

		/// <summary>
		/// Bind runs first, so DataLooper is still null while ds.Bind(this) executes and is
		/// assigned only after it returns.
		/// </summary>
		public DataBinding(DataSeries ds) // Constructor
		{
			Bind(ds);
			DataLooper = new Looper(this);
		}


		/*
		 *	Fascinade
		 */

		public Dataset GetSelectedDataset() // Getter for current dataset.
		{
			return SelectedDataset;
		}

		public DatasetLayerGroup GetSelectedDatasetLayerGroup() // Getter for current DLG.
		{
			return SelectedDatasetLayerGroup;
		}

		public DatasetLayer GetSelectedDatasetLayer(string Product) // Gets the DL to wrap.
		{
			// With no layer group selected there is nothing to look the product up in, so null is
			// returned.
			if (SelectedDatasetLayerGroup != null)
			{
				DatasetLayer DL = SelectedDatasetLayerGroup.GetLayer(Product);
				return DL;
			}
			return null;

		}

		public void Bind(DataSeries ds) // Binds this Data Binding to a Data Series so it displays stuff. This is how "operations" are done underneath the hood.
		{
			// The reference is stored before registering with the series, so the binding already
			// knows its series when ds.Bind receives it.
			BoundDataSeries = ds;
			ds.Bind(this);
		}

		public void AttachSurface(RenderSurface rs) // Attaches a render surface to the DB to link it to a {datatype, timestamp}.
		{
			// No duplicate check: a surface added twice stays in the list twice and is rerendered
			// twice.
			RenderSurfaces.Add(rs);
		}

		public void RerenderAttached()
		{
			// Calls Rerender on each surface's control in the order the surfaces were attached.
			RenderSurfaces.ForEach(x => x.control.Rerender());
		}

		public void DetachSurface(RenderSurface rs) // Detaches a render surface. Usually when it is closed.
		{
			// Matches by ID rather than reference; the a-- after RemoveAt re-examines the element
			// that slid into the freed slot, so every entry with that ID is removed.
			for (int a = 0; a < RenderSurfaces.Count; a++)
			{
				if (RenderSurfaces[a].ID == rs.ID)
				{
					rs.dataBinding = null;
					RenderSurfaces.RemoveAt(a--);
				}
			}
		}

		public void DetachAllSurfaces()
		{
			// With a-- after RemoveAt(a), index 0 is removed on every pass until the list is
			// empty, clearing each surface's back reference first.
			for (int a = 0; a < RenderSurfaces.Count; a++)
			{
				RenderSurfaces[a].dataBinding = null;
				RenderSurfaces.RemoveAt(a--);
			}
		}

		public void ClearSelections()
		{
			// Unlike SelectDataset(-1, null, null), this leaves the looper cursor, surfaces, tool
			// and peers untouched.
			SelectedDataset = null;
			SelectedDatasetIndex = -1;
			SelectedDatasetLayerGroup = null;
		}

		public DataSeries GetDataSeries() // Getter for the the current data series
		{
			return BoundDataSeries;
		}


		public void DataSeriesSizeChanged() // Typically called when the BoundDataSeries gets new data
		{
			// The selection is settled before the looper refresh and surface notifications so they
			// see the final state.
			if (SelectedDataset == null && BoundDataSeries.Datasets.Count > 0)
			{
				// This is important. If you remove this, the data will not display unless the user has previously loaded data at some point.
				SelectDataset(0, BoundDataSeries.Datasets[0], BoundDataSeries.Datasets[0].GetLayerGroup(0));
			}
			else if (SelectedDataset != null)
			{
				// Copies the dataset's own Index so the stored index follows the dataset if it
				// moved within the series.
				SelectedDatasetIndex = SelectedDataset.Index;
			}
			if (BoundDataSeries.Datasets.Count == 0) // This is also important - the BoundDataSeries can be empty.
			{
				SelectDataset(-1, null, null);
			}

			DataLooper.Refresh();

			for (int a = 0; a < RenderSurfaces.Count; a++)
			{
				// A surface that throws is skipped so the rest, and the window updates below,
				// still run.
				try
				{
					RenderSurfaces[a].DataBindingSizeChanged();
				}
				catch { }
			}

			Program.winMain.RequestLooperControlsUpdate();
			Program.winMain.RequestPerusalControlsUpdate();
		}


		public void DatasetAdded(Dataset New)
		{
			DataSeriesSizeChanged();

			// Only when the first dataset arrives and no slice has been chosen, its first layer
			// group's slice becomes the fixed angle that later time searches hold to.
			if (BoundDataSeries.Datasets.Count == 1 && double.IsNegativeInfinity(SelectedFixedAngle))
			{
				SelectedFixedAngle = New.GetAllLayerGroups()[0].GetSlice();
			}

			RerenderAttached();

			DataLooper.Refresh();
		}

		public void DatasetReplaced(Dataset Old, Dataset New)
		{
			// Datasets are matched by start time, and the new one must already sit at Old.Index
			// with at least as many layer groups as the index of the previously selected group.
			if (SelectedDataset != null && SelectedDataset.GetStartTime() == Old.GetStartTime()) // If the old dataset was selected...
			{
				SelectDataset(Old.Index, BoundDataSeries.Datasets[Old.Index], BoundDataSeries.Datasets[Old.Index].GetAllLayerGroups()[SelectedDatasetLayerGroup.Index]);
			}

			DataLooper.Refresh();
			RerenderAttached();
		}


		/// <summary>
		/// Example: A is synced with B; A.BeginSynchronization(C) links C with A, then with B, and
		/// all three end up sharing A's looper before A pushes its time to both.
		/// </summary>
		public void BeginSynchronization(DataBinding Target) // Adds this and target to eachother's SynchronizedBindings and ties both of them together in one time-sequence.
		{
			// Removes the target from any earlier group so it never belongs to two groups at once.
			Target.EndSynchronization();

			AttachTo(Target);
			Target.AttachTo(this);

			if (Target.DataLooper.isLooping)
			{
				Target.DataLooper.End();
			}
			// From here Refresh on the shared looper covers both bindings.
			Target.DataLooper = DataLooper; // discard existing looper
			DataLooper.Bindings.Add(Target);
			DataLooper.Refresh();

			// The list already contains Target from the AttachTo above, which is why Target is
			// skipped here.
			for (int a = 0; a < SynchronizedBindings.Count; a++)
			{
				DataBinding DB = SynchronizedBindings[a];
				if (DB != Target)
				{
					Target.AttachTo(DB);
					DB.AttachTo(Target);
				}
			}

			DataLooper.Refresh();

			SendSynchronize();
		}

		/// <summary>
		/// Removes this binding from each peer's list, leaves the looper only if it is shared, then
		/// clears its own list; the remaining peers stay linked to each other.
		/// </summary>
		public void EndSynchronization() // Disables S2 by removing these two bindings from each others' SynchronizedBindings list.
		{
			for (int a = 0; a < SynchronizedBindings.Count; a++)
			{
				SynchronizedBindings[a].DetachFrom(this);
			}

			// A binding that was alone on its looper keeps it.
			if (DataLooper.Bindings.Count > 1) // Make a new looper if necessary.
			{
				DataLooper.Bindings.Remove(this);
				DataLooper.Refresh();
				DataLooper = new Looper(this);
			}

			SynchronizedBindings.Clear();
		}

		public void AttachTo(DataBinding toAttach)
		{
			SynchronizedBindings.Add(toAttach);
		}

		public void DetachFrom(DataBinding toDetach)
		{
			// Rebuilds the list without every entry whose Name matches, not just the first.
			SynchronizedBindings = SynchronizedBindings.Where(x => x.Name != toDetach.Name).ToList();
		}

		public bool isSynchronized(DataBinding Target)
		{
			return SynchronizedBindings.Select(x => x.Name).Contains(Target.Name);
		}

		public void SendSynchronize()
		{
			// Each peer receives the start time of the first layer in this binding's selected
			// group; nothing is sent when no group is selected.
			for (int a = 0; a < SynchronizedBindings.Count; a++)
			{
				DataBinding DB = SynchronizedBindings[a];
				DatasetLayerGroup DLG = GetSelectedDatasetLayerGroup();
				if (DLG != null)
				{
					DB.ReceiveSynchronize(DLG.GetAllLayers()[0].GetStartTime());
				}
			}
		}

		public void ReceiveSynchronize(DateTime TargetTime)
		{
			// Uses the default SuppressSynchronize of false, so a peer that is DataManager's
			// selected binding will send its own new time onward.
			SelectByTime(TargetTime);
		}


		public List<DataBinding> GetSynchronizedBindings()
		{
			// Returns a copy, so callers cannot add or remove peers through it.
			return SynchronizedBindings.ToList();
		}


		private void SelectDataset(int Index, Dataset toSelect, DatasetLayerGroup toSelectDLG, bool SuppressSynchronize = false)
		{
			bool DLGChanged = false;
			// Compared by reference before the fields are overwritten; only a different group
			// object triggers the rerender at the end.
			if (toSelectDLG != SelectedDatasetLayerGroup)
			{
				DLGChanged = true;
			}

			SelectedDatasetIndex = Index;
			SelectedDataset = toSelect;
			SelectedDatasetLayerGroup = toSelectDLG;

			if (toSelectDLG != null)
			{
				// The looper cursor follows the selected group's start time, or DateTime.MinValue
				// when the selection is cleared.
				DataLooper.CursorTime = toSelectDLG.GetStartTime();

				List<string> Products = toSelectDLG.GetAllProducts();
				for (int Product = 0, Surface = 0; Surface < RenderSurfaces.Count && Product < Products.Count; Surface++)
					if (RenderSurfaces[Surface].Product == "<none>")
						RenderSurfaces[Surface].SelectProduct(Products[Product++]);
			}
			else
			{
				DataLooper.CursorTime = DateTime.MinValue;
			}

			if (Tool.SelectedTool != null)
			{
				Tool.SelectedTool.OnChangeDataset(this, toSelect); // Notify the selected tool of the change
			}
			// Only the binding DataManager reports as selected pushes its time to peers, and
			// callers receiving a sync can suppress it.
			if (DataManager.GetSelectedDataBinding() == this && !SuppressSynchronize)
			{
				SendSynchronize();
			}

			if (DLGChanged)
			{
				RerenderAttached();
			}
		}

		/// <summary>
		/// Same as SelectDataset except that the looper cursor and surface products are left alone,
		/// so playback driven by the looper keeps its own cursor.
		/// </summary>
		private void SelectDatasetLooper(int Index, Dataset toSelect, DatasetLayerGroup toSelectDLG, bool SuppressSynchronize = false)
		{
			bool DLGChanged = false;
			if (toSelectDLG != SelectedDatasetLayerGroup)
			{
				DLGChanged = true;
			}

			SelectedDatasetIndex = Index;
			SelectedDataset = toSelect;
			SelectedDatasetLayerGroup = toSelectDLG;

			if (Tool.SelectedTool != null)
			{
				Tool.SelectedTool.OnChangeDataset(this, toSelect); // Notify the selected tool of the change
			}
			if (DataManager.GetSelectedDataBinding() == this && !SuppressSynchronize)
			{
				SendSynchronize();
			}

			if (DLGChanged)
			{
				RerenderAttached();
			}
		}



		public void SelectByIndex(int Index) // Select a dataset by its index in the DataSeries list.
		{
			// -1 or an index past the end clears the selection; the window controls are not
			// refreshed on this path.
			if (Index == -1 || Index >= GetDataSeries().Datasets.Count)
			{
				SelectDataset(-1, null, null); // Clears the selection. "Deselects" it by setting null.
				return;
			}

			// A dataset of the wrong type is not selected directly; the time search picks the
			// nearest dataset of the allowed type around its start time instead.
			if (TopologyRestriction != DatasetLayerType.NONE && BoundDataSeries.Datasets[Index].GetAllLayerGroups()[0].GetAllLayers()[0].Type != TopologyRestriction)
			{
				SelectByTime(BoundDataSeries.Datasets[Index].GetStartTime());
				return;
			}

			Dataset D = BoundDataSeries.Datasets[Index];
			DatasetLayerGroup DLG = D.GetAllLayerGroups()[0];
			SelectDataset(Index, D, DLG);

			Program.winMain.RequestLooperControlsUpdate();
			Program.winMain.RequestPerusalControlsUpdate();
		}

		/// <summary>
		/// Example with target 12:00:00: groups at 11:58 (120 s back) and 12:03 (180 s ahead)
		/// select 11:58; equal distances on both sides select nothing, and nothing is selected if
		/// the nearest group is 600 s or more away.
		/// </summary>
		public void SelectByTime(DateTime TargetTime, bool SuppressSynchronize = false) // Select a dataset by a specified timestamp target.
		{
			TimeSpan ForwardsNext = TimeSpan.MaxValue;
			int ForwardsIndex = -1;
			Dataset ForwardsDataset = null;
			DatasetLayerGroup ForwardsDLG = null;

			TimeSpan BackwardsNext = TimeSpan.MaxValue;
			int BackwardsIndex = -1;
			Dataset BackwardsDataset = null;
			DatasetLayerGroup BackwardsDLG = null;

			// Both search windows are 600 seconds from the target.
			double MaxFutureWindowSecondsBefore = 600.0d;
			double MaxPastWindowSecondsAfter = 600.0d;

			List<Dataset> DatasetList = BoundDataSeries.Datasets;

			if (TopologyRestriction != DatasetLayerType.NONE)
			{
				DatasetList = BoundDataSeries.Datasets.Where(x => x.GetLowestLayer().GetAllLayers()[0].Type == TopologyRestriction).ToList();
			}

			for (int d = 0; d < DatasetList.Count; d++)
			{
				Dataset Dataset = DatasetList[d];

				// NOTE: Dataset != Slice
				// Slice exists within Datasets.
				List<DatasetLayerGroup> Slices = null;

				Slices = Dataset.GetAllLayerGroups();

				double UseSlice = SelectedFixedAngle;
				if (double.IsNegativeInfinity(UseSlice)) // This is the default value - if it wasn't set, it is -inf.
				{
					UseSlice = Slices[0].GetSlice();
				}

				// Picks the slice position in this dataset closest to the fixed angle, so each
				// dataset is searched at a comparable slice.
				int SliceIndex = Dataset.GetSlices().GetClosestIndex(UseSlice);

				/*	Search only for Slice matching the selected SliceIndex (or its closest equivalent, maybe higher or maybe lower, where there is
					no matching SliceIndex).
				*/
				Slices = Slices.Where(x => x.LayerIndex == SliceIndex).ToList();


				/*	Search in the good Slices for a good datetime.
				 *	This will find the absolute best-matching time, instead of the previous/next (never an identical match).
				 */

				foreach (DatasetLayerGroup Slice in Slices)
				{
					// Select the closest with a later timestamp (future).

					TimeSpan Offset = Slice.GetAllLayers()[0].GetStartTime() - TargetTime;

					// The comparison is >= 0, so a group starting exactly at the target counts as
					// forward with offset 0 and always wins, since the backward offset must be
					// strictly positive.
					if (Offset.TotalSeconds >= 0 && Offset < ForwardsNext)
					{
						ForwardsNext = Offset;
						ForwardsDataset = Dataset;
						ForwardsDLG = Slice;
						ForwardsIndex = d;
					}
				}
				foreach (DatasetLayerGroup Slice in Slices)
				{
					// Select the closest with an earlier timestamp (past).

					TimeSpan Offset = TargetTime - Slice.GetAllLayers()[0].GetStartTime();

					if (Offset.TotalSeconds > 0 && Offset < BackwardsNext)
					{
						BackwardsNext = Offset;
						BackwardsDataset = Dataset;
						BackwardsDLG = Slice;
						BackwardsIndex = d;
					}
				}
			}

			// Backward wins only when strictly closer than forward; a tie falls through both
			// branches to clearing the selection.
			if (BackwardsIndex > -1 && BackwardsNext.TotalSeconds < MaxPastWindowSecondsAfter && BackwardsNext < ForwardsNext)
			{
				SelectDataset(BackwardsIndex, BackwardsDataset, BackwardsDLG, SuppressSynchronize);
			}
			else if (ForwardsIndex > -1 && ForwardsNext.TotalSeconds < MaxFutureWindowSecondsBefore && ForwardsNext < BackwardsNext)
			{
				SelectDataset(ForwardsIndex, ForwardsDataset, ForwardsDLG, SuppressSynchronize);
			}
			else
			{
				SelectDataset(-1, null, null, SuppressSynchronize);
			}

			Program.winMain.RequestLooperControlsUpdate();
			Program.winMain.RequestPerusalControlsUpdate();
		}

		/// <summary>
		/// Unlike SelectByTime, forward distance is measured to a group's end time, synchronization
		/// is always suppressed, and SelectDatasetLooper is used so the looper cursor is not moved.
		/// </summary>
		public void SelectByTimeLooper(DateTime TargetTime, double ToleranceSeconds = 300.0d) // Select a dataset by a specified timestamp target. This is intended for use when selecting a whole tranche of radars (i.e. the one that is closest, or within tolerance).
		{
			TimeSpan ForwardsNext = TimeSpan.MaxValue;
			int ForwardsIndex = SelectedDatasetIndex;
			Dataset ForwardsDataset = SelectedDataset;
			DatasetLayerGroup ForwardsDLG = GetSelectedDatasetLayerGroup();

			TimeSpan BackwardsNext = TimeSpan.MaxValue;
			int BackwardsIndex = SelectedDatasetIndex;
			Dataset BackwardsDataset = SelectedDataset;
			DatasetLayerGroup BackwardsDLG = GetSelectedDatasetLayerGroup();

			double MaxFutureWindowSecondsBefore = 600.0d;
			double MaxPastWindowSecondsAfter = 600.0d;

			// ToList copies the series list, so the search works on a snapshot.
			List<Dataset> DatasetList = BoundDataSeries.Datasets.ToList();


			if (TopologyRestriction != DatasetLayerType.NONE)
			{
				DatasetList = BoundDataSeries.Datasets.ToList().Where(x => x.GetLowestLayer().GetAllLayers()[0].Type == TopologyRestriction).ToList();
			}

			for (int d = 0; d < DatasetList.Count; d++)
			{
				Dataset Dataset = DatasetList[d];

				// NOTE: Dataset != Slice
				// Slice exists within Datasets.
				List<DatasetLayerGroup> Slices = null;

				Slices = Dataset.GetAllLayerGroups();

				double UseSlice = SelectedFixedAngle;
				if (double.IsNegativeInfinity(UseSlice)) // This is the default value - if it wasn't set, it is -inf.
				{
					UseSlice = Slices[0].GetSlice();
				}

				int SliceIndex = Dataset.GetSlices().GetClosestIndex(UseSlice);

				/*	Search only for Slice matching the selected SliceIndex (or its closest equivalent, maybe higher or maybe lower, where there is
					no matching SliceIndex).
				*/
				Slices = Slices.Where(x => x.LayerIndex == SliceIndex).ToList();


				/*	Search in the good Slices for a good datetime.
				 *	This will find the absolute best-matching time, instead of the previous/next (never an identical match).
				 */

				foreach (DatasetLayerGroup Slice in Slices)
				{
					// Select the closest with a later timestamp (future).

					TimeSpan Offset = Slice.GetAllLayers()[0].GetEndTime() - TargetTime;

					if (Offset.TotalSeconds >= 0 && Offset < ForwardsNext)
					{
						ForwardsNext = Offset;
						ForwardsDataset = Dataset;
						ForwardsDLG = Slice;
						ForwardsIndex = d;
					}
				}
				foreach (DatasetLayerGroup Slice in Slices)
				{
					// Select the closest with an earlier timestamp (past).

					TimeSpan Offset = TargetTime - Slice.GetAllLayers()[0].GetStartTime();

					if (Offset.TotalSeconds > 0 && Offset < BackwardsNext)
					{
						BackwardsNext = Offset;
						BackwardsDataset = Dataset;
						BackwardsDLG = Slice;
						BackwardsIndex = d;
					}
				}
			}

			// Priority order: a forward group ending within 60 s and closer than the backward one,
			// then a backward start within 600 s, then a forward end within 600 s, otherwise the
			// selection is cleared.
			if (ForwardsIndex > -1 && ForwardsNext.TotalSeconds < 60.000 && ForwardsNext < BackwardsNext)
			{
				SelectDatasetLooper(ForwardsIndex, ForwardsDataset, ForwardsDLG, true);
				return;
			}
			if (BackwardsIndex > -1 && BackwardsNext.TotalSeconds < MaxFutureWindowSecondsBefore)
			{
				SelectDatasetLooper(BackwardsIndex, BackwardsDataset, BackwardsDLG, true);
				return;
			}
			if (ForwardsIndex > -1 && ForwardsNext.TotalSeconds < MaxPastWindowSecondsAfter)
			{
				SelectDatasetLooper(ForwardsIndex, ForwardsDataset, ForwardsDLG, true);
				return;
			}
			SelectDatasetLooper(-1, null, null, true);
		}

		public virtual void ChangeSelection(DataBindingMove movement) // Logic for time/level traversal.
		{
			// With nothing selected, the first dataset is selected if there is one and the
			// requested movement is not applied.
			if (SelectedDataset == null)
			{
				DataSeries DS = GetDataSeries();

				if (DS.Datasets != null && DS.Datasets.Count > 0)
				{
					SelectFirstByLevel();
				}
				return;
			}

			List<Dataset> Datasets = BoundDataSeries.Datasets.ToList();

			if (TopologyRestriction != DatasetLayerType.NONE)
			{
				Datasets = BoundDataSeries.Datasets.Where(x => x.GetLowestLayer().GetAllLayers()[0].Type == TopologyRestriction).ToList();
			}

			// The current dataset is kept in the list even if the type filter removed it, so
			// IndexOf finds it and its neighbours can be found.
			if (!Datasets.Contains(SelectedDataset))
			{
				Datasets.Add(SelectedDataset);
			}

			// Neighbours are taken by start time, not by position in the series list.
			Datasets = Datasets.OrderBy(x => x.GetStartTime()).ToList();

			int AtIndex = Datasets.IndexOf(SelectedDataset);

			int Prev = AtIndex - 1;
			int Next = AtIndex + 1;

			Dataset PrevDataset = null;
			Dataset NextDataset = null;

			if (Prev > -1)
			{
				PrevDataset = Datasets[Prev];
			}

			if (Next < Datasets.Count)
			{
				NextDataset = Datasets[Next];
			}

			DatasetLayerGroup DLG = null;

			switch (movement)
			{
				case DataBindingMove.UpLevel:
					// Level moves stay inside the current dataset and record the new slice as the
					// fixed angle, so later time moves keep to it.
					if (SelectedDataset.HasLayerUp(SelectedDatasetLayerGroup, out DLG))
					{
						SelectedFixedAngle = DLG.GetSlice();
						SelectedDatasetLayerGroup = DLG;

						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice(); // Bug fix
					}
					break;
				case DataBindingMove.DownLevel:
					if (SelectedDataset.HasLayerDown(SelectedDatasetLayerGroup, out DLG))
					{
						SelectedFixedAngle = DLG.GetSlice();
						SelectedDatasetLayerGroup = DLG;

						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice(); // Bug fix
					}
					break;

				case DataBindingMove.HighestLevel:
					SelectedDatasetLayerGroup = SelectedDataset.GetHighestLayer();

					SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();  // Bug fix
					break;

				case DataBindingMove.LowestLevel:
					SelectedDatasetLayerGroup = SelectedDataset.GetLowestLayer();

					SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();  // Bug fix
					break;

				case DataBindingMove.NextByTime:
					// Tries the next group inside the current dataset first; only then asks the
					// next dataset for its first group in time, passing null as the starting
					// group.
					if (SelectedDataset.HasLayerNextByTime(SelectedDatasetLayerGroup, out DLG))
					{
						// Assigned directly, so the surface product fill and tool notification in
						// SelectDataset do not run for moves within one dataset.
						SelectedDatasetLayerGroup = DLG;
					}
					else
					{
						if (NextDataset != null && NextDataset.HasLayerNextByTime(null, out DLG))
						{
							SelectDataset(NextDataset.Index, NextDataset, DLG);
						}
					}
					break;

				case DataBindingMove.PreviousByTime:
					if (SelectedDataset.HasLayerPreviousByTime(SelectedDatasetLayerGroup, out DLG))
					{
						SelectedDatasetLayerGroup = DLG;
					}
					else
					{
						if (PrevDataset != null && PrevDataset.HasLayerPreviousByTime(null, out DLG))
						{
							SelectDataset(PrevDataset.Index, PrevDataset, DLG);
						}
					}
					break;
				case DataBindingMove.NextByLevel:
					// If no angle was fixed yet, the current group's slice is adopted before
					// searching.
					if (double.IsNegativeInfinity(SelectedFixedAngle))
					{
						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();
					}

					if (SelectedDataset.HasLayerNextByLevel(SelectedDatasetLayerGroup, SelectedFixedAngle, out DLG))
					{
						SelectedDatasetLayerGroup = DLG;
					}
					else
					{
						if (NextDataset != null && NextDataset.HasLayerNextByLevel(null, SelectedFixedAngle, out DLG))
						{
							SelectDataset(NextDataset.Index, NextDataset, DLG);
						}
					}
					break;
				case DataBindingMove.PreviousByLevel:
					if (double.IsNegativeInfinity(SelectedFixedAngle))
					{
						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();
					}

					if (SelectedDataset.HasLayerPreviousByLevel(SelectedDatasetLayerGroup, SelectedFixedAngle, out DLG))
					{
						SelectedDatasetLayerGroup = DLG;
					}
					else
					{
						if (PrevDataset != null && PrevDataset.HasLayerPreviousByLevel(null, SelectedFixedAngle, out DLG))
						{
							SelectDataset(PrevDataset.Index, PrevDataset, DLG);
						}
					}
					break;
			}

			// Shared tail: with a group selected, the cursor moves to its start time, peers are
			// synced when this is DataManager's selected binding, and the window controls are
			// refreshed.
			if (SelectedDatasetLayerGroup != null)
			{
				DataLooper.CursorTime = SelectedDatasetLayerGroup.GetStartTime();

				if (DataManager.GetSelectedDataBinding() == this)
				{
					SendSynchronize();
				}

				Program.winMain.RequestLooperControlsUpdate();
				Program.winMain.RequestPerusalControlsUpdate();
			}

			// Runs on every call, even when no movement was possible.
			RerenderAttached();
		}

		/// <summary>
		/// Returns the group a movement would select without changing the selection, except that
		/// level moves set SelectedFixedAngle when it is unset.
		/// </summary>
		public DatasetLayerGroup PeekNext(DataBindingMove movement) // Just see what's up next!
		{
			if (SelectedDataset == null)
			{
				return null;
			}

			DatasetLayerGroup DLG = null;

			switch (movement)
			{
				case DataBindingMove.UpLevel:
					if (SelectedDataset.HasLayerUp(SelectedDatasetLayerGroup, out DLG))
					{
						return DLG;
					}
					return null;
				case DataBindingMove.DownLevel:
					if (SelectedDataset.HasLayerDown(SelectedDatasetLayerGroup, out DLG))
					{
						return DLG;
					}
					return null;

				case DataBindingMove.HighestLevel:
					return SelectedDataset.GetHighestLayer();

				case DataBindingMove.LowestLevel:
					return SelectedDataset.GetLowestLayer();

				case DataBindingMove.NextByTime:
					if (SelectedDataset.HasLayerNextByTime(SelectedDatasetLayerGroup, out DLG))
					{
						return DLG;
					}
					else
					{
						// Neighbours here are found by SelectedDatasetIndex in the unfiltered
						// series list, not by the start-time ordering ChangeSelection uses.
						int NI = SelectedDatasetIndex + 1;

						if (NI >= BoundDataSeries.Datasets.Count)
						{
							// At the end of the list, break reaches the final return, which yields
							// whatever the failed HasLayerNextByTime call wrote to DLG.
							break;
						}
						else
						{
							if (BoundDataSeries.Datasets[NI].HasLayerNextByTime(null, out DLG))
							{

								return DLG;
							}
							else
							{
								return null;
							}
						}
					}

				case DataBindingMove.PreviousByTime:
					if (SelectedDataset.HasLayerPreviousByTime(SelectedDatasetLayerGroup, out DLG))
					{
						return DLG;
					}
					else
					{
						int NJ = SelectedDatasetIndex - 1;

						if (NJ < 0)
						{
							break;
						}
						else
						{
							if (BoundDataSeries.Datasets[NJ].HasLayerPreviousByTime(null, out DLG))
							{
								
								return DLG;
							}
							else
							{
								return null;
							}
						}
					}

				case DataBindingMove.NextByLevel:
					if (double.IsNegativeInfinity(SelectedFixedAngle))
					{
						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();
					}

					if (SelectedDataset.HasLayerNextByLevel(SelectedDatasetLayerGroup, SelectedFixedAngle, out DLG))
					{
						return DLG;
					}
					else
					{
						int NI = SelectedDatasetIndex + 1;

						if (NI >= BoundDataSeries.Datasets.Count)
						{
							break;
						}
						else
						{
							if (BoundDataSeries.Datasets[NI].HasLayerNextByLevel(null, SelectedFixedAngle, out DLG))
							{
								return DLG;
							}
							else
							{
								return null;
							}
						}
					}

				case DataBindingMove.PreviousByLevel:
					if (double.IsNegativeInfinity(SelectedFixedAngle))
					{
						SelectedFixedAngle = SelectedDatasetLayerGroup.GetSlice();
					}

					if (SelectedDataset.HasLayerPreviousByLevel(SelectedDatasetLayerGroup, SelectedFixedAngle, out DLG))
					{
						return DLG;
					}
					else
					{
						int NJ = SelectedDatasetIndex - 1;

						if (NJ < 0)
						{
							break;
						}
						else
						{
							if (BoundDataSeries.Datasets[NJ].HasLayerPreviousByLevel(null, SelectedFixedAngle, out DLG))
							{
								return DLG;
							}
							else
							{
								return null;
							}
						}
					}
			}
			return DLG;
		}

		/// <summary>
		/// Picks the first dataset's slice closest to the fixed angle, treating -1 as slice 0, and
		/// selects that slice's first layer group.
		/// </summary>
		public void SelectFirstByLevel()
		{
			DataSeries DS = GetDataSeries();

			if (DS.Datasets.Count > 0)
			{
				Dataset D = DS.Datasets.First();
				int Index = D.GetSlices().GetClosestIndex(SelectedFixedAngle);

				if (Index == -1)
					Index = 0;

				DatasetLayerGroup DLG = D.GetSliceLayerGroups(Index)[0];

				SelectDataset(0, D, DLG);
				RerenderAttached();
			}
		}

		/// <summary>
		/// Picks the last dataset's last layer group at the slice closest to the fixed angle, then
		/// rerenders every surface through Renderer rather than only the attached ones.
		/// </summary>
		public void SelectLastByLevel()
		{
			DataSeries DS = GetDataSeries();

			if (DS.Datasets.Count > 0)
			{
				Dataset D = DS.Datasets.Last();
				int Index = D.GetSlices().GetClosestIndex(SelectedFixedAngle);

				if (Index == -1)
					Index = 0;

				DatasetLayerGroup DLG = D.GetSliceLayerGroups(Index).Last();

				SelectDataset(DS.Datasets.Count - 1, D, DLG);
				Renderer.RerenderAll();
			}
		}



		/// <summary>
		/// Lists dataset names in series order; a null list gives an empty result, and an exception
		/// returns the names collected so far.
		/// </summary>
		public virtual List<string> GetPerusalItems()
		{
			List<string> Perusal = new List<string>();

			try
			{
				if (BoundDataSeries.Datasets == null)
				{
					return Perusal;
				}

				for (int a = 0; a < BoundDataSeries.Datasets.Count; a++)
				{
					Dataset D = BoundDataSeries.Datasets[a];

					Perusal.Add(D.Name);
				}
			}
			catch { }

			return Perusal;
		}
	}
}

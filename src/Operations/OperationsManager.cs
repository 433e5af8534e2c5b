/*
 * Keeps one ALPACASCellTracker per group ID and lets callers create, remove or toggle trackers;
 * removing a tracker stops it and redraws every view.
 */
using System;
using System.Collections.Generic;
using GURU2.Data;

namespace GURU2.Operations
{
    /// <summary>
    /// Helper class for managing all application operations
    /// </summary>
    public static class OperationsManager
    {
        /// <summary>
        /// Keyed by group ID, with at most one tracker per ID.
        /// </summary>
        public static Dictionary<Int64, ALPACASCellTracker> ALPACASTrackers = new Dictionary<long, ALPACASCellTracker>();

        /// <summary>
        /// Creates a tracker when the ID has none and otherwise removes the existing one.
        /// </summary>
        public static void ToggleALPACASTracker(Int64 GroupID)
        {
            if (!ALPACASTrackers.ContainsKey(GroupID))
            {
                CreateALPACASTracker(GroupID);
            }
            else
            {
                RemoveALPACASTracker(GroupID);
            }
        }

        public static void CreateALPACASTracker(Int64 GroupID)
        {
            // Calling this for an ID that already has a tracker does nothing.
            if (!ALPACASTrackers.ContainsKey(GroupID))
            {
                ALPACASTrackers.Add(GroupID,new ALPACASCellTracker(GroupID));
            }
        }

        public static void RemoveALPACASTracker(Int64 GroupID)
        {
            if (ALPACASTrackers.ContainsKey(GroupID))
            {
                ALPACASCellTracker A = ALPACASTrackers[GroupID];
                // The tracker leaves the dictionary before Stop is called, and all views are
                // rerendered afterwards.
                ALPACASTrackers.Remove(GroupID);
                A.Stop();
                Rendering.Renderer.RerenderAll();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU.Core.ALPACAS
{
    /// <summary>
    /// Subscription to one tracking group. Client feeds it the positions newer than
    /// LastSequenceNumber; each batch goes to the callback.
    /// </summary>
    public class Tracker
    {
        public long GroupID;
        public long LastSequenceNumber { get; set; }

        private readonly Dictionary<long, ALPACASPosition> Received = new Dictionary<long, ALPACASPosition>();
        private ALPACASGroupStyle Style;
        private Action<ALPACASPositionSet> PositionsUpdated;

        public IEnumerable<ALPACASPosition> Positions
        {
            get { lock (Received) return Received.Values.ToList(); }
        }

        public static Tracker CreateTracker(long groupId, Action<ALPACASPositionSet> positionsUpdated)
        {
            Tracker tracker = new Tracker { GroupID = groupId, PositionsUpdated = positionsUpdated };
            lock (Client.ActiveTrackers) Client.ActiveTrackers[groupId] = tracker;
            return tracker;
        }

        /// <summary>
        /// Hands everything received so far to the callback again.
        /// </summary>
        public void UpdateGeometry()
        {
            PositionsUpdated(new ALPACASPositionSet { Positions = Positions, Styles = Styles() });
        }

        internal void Receive(List<ALPACASPosition> positions, ALPACASGroupStyle style)
        {
            lock (Received)
            {
                // Keyed by sequence number, so a re-sent fix (after trak-reset or an archive
                // request) replaces its earlier copy.
                foreach (ALPACASPosition p in positions)
                {
                    Received[p.SequenceNumber] = p;
                    LastSequenceNumber = Math.Max(LastSequenceNumber, p.SequenceNumber);
                }
                if (style != null) Style = style;
            }
            if (positions.Count > 0) PositionsUpdated(new ALPACASPositionSet { Positions = positions, Styles = Styles() });
        }

        private List<ALPACASGroupStyle> Styles()
        {
            return Style == null ? new List<ALPACASGroupStyle>() : new List<ALPACASGroupStyle> { Style };
        }
    }
}

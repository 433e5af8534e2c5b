/*
 * Reacts to sweep-loaded events by printing a line naming the target series, or a plain
 * "Executed." when it has none. A null target matches every event; otherwise only events for that
 * same series object match.
 */
using Gavaghan.Geodesy;
using GURU2.CUDA;
using GURU2.Rendering;
using GURU2.Data;
using GURU2.Processing;
using GURU2.Utilities;
using GURU2.Events;
using GURU2.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace GURU2.Events.Tasks
{
    public class SweepQCTask : TriggerableTask
    {
        DataSeries TargetDataSeries;

        public SweepQCTask(DataSeries ds)
        {
            Name = "Sweep QC";
            TargetDataSeries = ds;
        }

        public override bool ConditionsMet(Event e)
        {
            SweepLoadedEvent evt = e as SweepLoadedEvent;
            // With a null target, ConditionsMet never reads the event, so any event passes.
            if (TargetDataSeries == null) return true;
            return evt.DataSeries == TargetDataSeries;
        }

        public override void Run(object e)
        {
            if (TargetDataSeries == null)
            {
                Program.Print(System.Drawing.Color.PowderBlue, this.Name, "Executed.");
            }
            else
            {
                Program.Print(System.Drawing.Color.PowderBlue, this.Name, "Executed on target: " + TargetDataSeries.SensorName);
            }
        }
    }
}

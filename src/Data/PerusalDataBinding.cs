/*
 * Steps through a perusal series one file at a time by moving the series' requested file index and
 * reloading that file.
 */
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data
{
    public class PerusalDataBinding : DataBinding
    {
        public PerusalDataBinding(DataSeries ds) : base(ds) { }

        public override List<string> GetPerusalItems()
        {
            return (GetDataSeries() as PerusalDataSeries).DatasetNames;
        }
        public override void ChangeSelection(DataBindingMove movement)
        {
            var psds = GetDataSeries() as PerusalDataSeries;
            var requested = psds.RequestedFile;
            var change = 0;

            // Down and previous moves step back one and up and next moves step forward one; any
            // other move keeps the index but still reloads.
            switch (movement)
            {
                case DataBindingMove.DownLevel:
                case DataBindingMove.PreviousByTime:
                case DataBindingMove.PreviousByLevel:
                    change--;
                    break;
                case DataBindingMove.UpLevel:
                case DataBindingMove.NextByTime:
                case DataBindingMove.NextByLevel:
                    change++;
                    break;

            }
            requested += change;
            // With 3 files at index 2, NextByTime gives 3, which is clamped to 2. With no files
            // both clamps run and leave -1, so nothing loads.
            if (requested < 0) requested = 0;
            if (requested >= psds.DatasetNames.Count) requested = psds.DatasetNames.Count - 1;

            psds.RequestedFile = requested;
            psds.UpdateLoadedFile();
        }
    }
}

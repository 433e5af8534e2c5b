using System.Collections.Generic;

namespace GURU2.Data.DataSources
{
    public partial class DataFile
    {
        /// <summary>
        /// The series' datasets from an earlier load of this file, for the decoder to update.
        /// </summary>
        public List<Dataset> PreexistingDatasets;
    }
}

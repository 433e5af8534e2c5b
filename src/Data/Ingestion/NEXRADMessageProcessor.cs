using GURU2.Data.Metadata;
using GURU2.Events;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data.Ingestion
{
    /// <summary>
    /// Holds the live volumes of one data series: one per file name, ordered by file name.
    /// </summary>
    public class NEXRADMessageProcessor
    {
        public LiveDataSeries DataSeries;

        public bool DiscardAboveBase = true;

        public List<NEXRADLiveVolume> Volumes = new List<NEXRADLiveVolume>();

        

        public NEXRADMessageProcessor(LiveDataSeries lds) //A NEXRADMessageProcessor is created alongside a NEXRADPoller, responsible for downloading files.
            //The NEXRADMessageProcessor is responsible for parsing downloaded NEXRAD files into NEXRADVolume datatypes
        {
            DataSeries = lds;
        }

        public void ProcessFile(DataSources.DataFile df) //One NEXRADMessageProcessor can have a list of active NEXRADVolumes
            //This list updates with a new volume from any NEXRADVolume that is created from the newest filewhen it comes.
        {
            // A known file name is read incrementally. A new name gets a new volume and the list
            // is re-sorted.
            int foundFile = Volumes.Select(x => x.File.FileName).ToList().IndexOf(df.FileName);
            if (foundFile > -1)
            {
                Volumes[foundFile].UpdateFile(df);
            }
            else
            {
                NEXRADLiveVolume newVolume = new NEXRADLiveVolume(DataSeries, df, this);

                Volumes.Add(newVolume);
                Volumes = Volumes.OrderBy(x => x.File.FileName).ToList();
            }

            // An update to any file except the first in the list drops that first volume. New
            // files never remove anything.
            if (foundFile > 0)
            {
                Volumes.RemoveAt(0);
            }

            

            
        }

    }
}

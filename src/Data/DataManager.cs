/*
 * Keeps a static registry of every open data series, split by kind into Analysis, Perusal and Live
 * dictionaries keyed by each series' current Name. Each Create method picks a sequence number and
 * builds the series. It registers the series under a provisional key and attaches a new
 * DataBinding, then calls OnAddRemoveDataSeries. That call renames every series and binding and
 * re-keys the dictionaries, so the name a Create method builds does not last. Live creators also
 * attach a poller and start it. The one exception is the RELAMPAGO creator, which leaves starting
 * the poller to its caller. RemoveDataSeries reverses this, and for live series it frees memory on
 * a thread-pool thread once polling and ingestion have stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Interop;
using System.Threading;
using GURU.Core;
using GURU2.Rendering;
using GURU2.Data.Ingestion;
using GURU2.Data.DataSources;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Research.Science.Data;

namespace GURU2.Data
{
    /// <summary>
    /// Pairs a start time with a binding and a list of render surface numbers;
    /// GetScheduledBindingAssignment picks one of these from BindingSchedule by time.
    /// </summary>
    public class ScheduledBindingAssignment
    {
        public DataBinding Binding;
        public List<int> RenderSurfaces;
        /// <summary>
        /// The constructor always overwrites this default, so MinValue is never seen on a
        /// constructed object.
        /// </summary>
        public DateTime Time = DateTime.MinValue;
        public ScheduledBindingAssignment(DateTime time, DataBinding binding, List<int> renderSurfaces)
        {
            Time = time;
            Binding = binding;
            RenderSurfaces = renderSurfaces;
        }
    }

    public class DataManager
    {
        #region Globals and Variables
        private static DataBinding SelectedDataBinding = null;

        public static DataBinding GetSelectedDataBinding()
        {
            return SelectedDataBinding;
        }

        public static void SetSelectedDataBinding(DataBinding db)
        {
            // Compares references before storing, so re-selecting the current binding triggers no
            // update, while clearing a selection (non-null to null) does.
            bool Change = db != SelectedDataBinding;
            SelectedDataBinding = db;
            if (Change) OnSelectedDataBindingChange();
        }

        private static void OnSelectedDataBindingChange()
        {
            Program.winMain.RequestLooperControlsUpdate();
            Program.winMain.RequestPerusalControlsUpdate();
        }


        /// <summary>
        /// Only the CreateAnalysisDataSeries overload that takes DataFiles reads and advances this
        /// counter; the other analysis and perusal creators number from the largest existing
        /// SequenceNumber instead.
        /// </summary>
        public static int AnalysisSequenceNumber = 1;
        public static int PerusalSequenceNumber = 2;
        /// <summary>
        /// Shared by every live creator, so live series of any source kind never get the same
        /// number from it; each call takes the current value and then adds one.
        /// </summary>
        public static int LiveSequenceNumber = 3;

        // Dictionaries to hold all datasets while the program is open
        public static Dictionary<string, DataSeries> AnalysisDataSeriesDict = new Dictionary<string, DataSeries>();
        /// <summary>
        /// Keys match each series' Name only because UpdateSeriesNames re-keys after every add or
        /// remove; RemoveDataSeries removes by ds.Name and depends on that.
        /// </summary>
        public static Dictionary<string, DataSeries> PerusalDataSeriesDict = new Dictionary<string, DataSeries>();
        public static Dictionary<string, DataSeries> LiveDataSeriesDict = new Dictionary<string, DataSeries>();
        #endregion

        #region Terrible PERiLS hacks
        public static List<MosaicBinding> Mosaics = new List<MosaicBinding>();

        /// <summary>
        /// GetScheduledBindingAssignment treats this list as sorted by ascending Time; entries out
        /// of order give wrong picks.
        /// </summary>
        public static List<ScheduledBindingAssignment> BindingSchedule = new List<ScheduledBindingAssignment>();// TERRIBLE PERiLS HACK

        /// <summary>
        /// Rebuilt from scratch and replaced as a whole by TEMPORARY_PERiLS_UpdateMosaicOptions,
        /// mapping each non-empty Tag to the sensor names that carry it.
        /// </summary>
        public static Dictionary<string, List<string>> MosaicOptions = new Dictionary<string, List<string>>();// TERRIBLE PERiLS HACK
        #endregion

        #region Funcs - Getters etc
        /// <summary>
        /// Returns a list, of all current active dataseries, types of all types (Analysis, Live, Perusal)
        /// </summary>
        /// <returns></returns>
        public static List<DataSeries> GetAllSeries()
        {
            // The result is a new list, so callers such as UpdateSeriesNames can remove and re-add
            // dictionary keys while looping over it. Series come in Analysis, Perusal, Live order,
            // and an exception in one block leaves the others in the result.
            List<DataSeries> allDataSeries = new List<DataSeries>();

            // Handle all Analysis dataseries
            try
            {
                allDataSeries = allDataSeries.Concat(AnalysisDataSeriesDict.Values).ToList();
            }
            catch
            {
            }

            // Handle all Perusal dataseries
            try
            {
                allDataSeries = allDataSeries.Concat(PerusalDataSeriesDict.Values).ToList();
            }
            catch
            {
            }

            // Handle all Live dataseries
            try
            {
                allDataSeries = allDataSeries.Concat(LiveDataSeriesDict.Values).ToList();
            }
            catch
            {
            }

            return allDataSeries;
        }

        public static List<DataSeries> GetEligibleAnalysisSeries(string Name)
        {
            List<DataSeries> eligibleDataSeries = new List<DataSeries>();

            // Handle all Analysis dataseries
            foreach(KeyValuePair<string, DataSeries> kv in AnalysisDataSeriesDict)
            {
                // Exact, case-sensitive match on SensorName, unlike GetDataseriesByShortname,
                // which matches substrings of the key.
                if (kv.Value.SensorName.Equals(Name))
                    eligibleDataSeries.Add(kv.Value);
            }

            return eligibleDataSeries;
        }
        #endregion

        #region Funcs - Add/Remove/Clean datasets etc

        /// <summary>
        /// Creates a perusal dataseries from a file path. Supported formats: DORADE.
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="parent"></param>
        public static DataSeries CreateDORADEPerusalDataSeries(string Path, MainWindow parent)
        {
            int SequenceNumber = 0;
            // Numbers from the largest existing perusal SequenceNumber, or 1 when none exist; with
            // perusal series numbered 2 and 5, the new one gets 6.
            if (PerusalDataSeriesDict.Count() > 0)
                SequenceNumber = PerusalDataSeriesDict.Values.Select(x => x.SequenceNumber).Max();

            int ThisSeqNum = SequenceNumber + 1;
            // Only a provisional key; UpdateSeriesNames, reached through OnAddRemoveDataSeries,
            // replaces it with the sensor-based name.
            string ThisName = "DORADE Perusal" + " / " + DataSeriesType.Perusal.ToString() + " - " + ThisSeqNum.ToString();
            PerusalDataSeries ds = new PerusalDataSeries(Path, FileFormat.DORADESweep);
            ds.Name = ThisName;
            ds.SequenceNumber = ThisSeqNum;
            ds.Parent = parent;
            // Dictionary.Add throws ArgumentException if this key is already present.
            PerusalDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            // The binding is not kept here; later code reaches bindings through ds.Bindings, as
            // GetBindings and AssignUnassignedFrames do.
            new PerusalDataBinding(ds);
            OnAddRemoveDataSeries();
            return ds;
        }

        public static DataSeries CreateAnalysisDataSeries(string SensorName, MainWindow parent)
        {
            int SequenceNumber = 0;
            // Same numbering as the perusal creator: largest existing analysis number plus one, or
            // 1 when the dictionary is empty.
            if (AnalysisDataSeriesDict.Count() > 0)
                SequenceNumber = AnalysisDataSeriesDict.Values.Select(x => x.SequenceNumber).Max();

            int ThisSeqNum = SequenceNumber + 1;
            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Analysis.ToString() + " - " + ThisSeqNum.ToString();
            AnalysisDataSeries ds = new AnalysisDataSeries(ThisName, SensorName, new List<DataFile>());
            ds.Name = ThisName;
            ds.SensorName = SensorName;
            ds.SequenceNumber = ThisSeqNum;
            ds.Parent = parent;
            AnalysisDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            OnAddRemoveDataSeries();
            return ds;
        }

        public static DataSeries CreateAnalysisDataSeries(string SensorName, List<DataFile> DataFiles, MainWindow parent)
        {
            // Numbered from the AnalysisSequenceNumber counter, raised above the largest existing
            // number so it never repeats one handed out by the overload above.
            int SequenceNumber = Math.Max(AnalysisSequenceNumber, AnalysisDataSeriesDict.Count() > 0 ? AnalysisDataSeriesDict.Values.Select(x => x.SequenceNumber).Max() + 1 : 1);
            AnalysisSequenceNumber = SequenceNumber + 1;

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Analysis.ToString() + " - " + (SequenceNumber).ToString();
            AnalysisDataSeries ds = new AnalysisDataSeries(ThisName, SensorName, DataFiles);

            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            AnalysisDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            OnAddRemoveDataSeries();

            return ds;
        }

        public static DataSeries CreateGRLevelXLiveDataSeries(NEXRADL2DataSource Source, string SensorName, MainWindow parent)
        {
            int SequenceNumber = LiveSequenceNumber;
            LiveSequenceNumber += 1; // Increment before doing anything else - kinda standard practice as it's a global

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            // The local download folder is the Polling application folder, then the source name,
            // then the sensor name, each followed by a backslash.
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + Source.Name + "\\" + SensorName + "\\";

            LiveDataSeries ds = new LiveDataSeries(ThisName, SensorName, Source);
            ds.Tag = Source.Tag;
            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            ds.Poller = new GURU2.Polling.GRLevelXPoller(ds, SensorName, 10000, PollingDirectory, Source.URL); // 10 seconds?? SHOULD NEVER BE USED
            // Only GRLevelX live series get a NEXRADMessageProcessor here; the other live creators
            // leave nmp unset.
            ds.nmp = new NEXRADMessageProcessor(ds);

            LiveDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            // Polling starts only after the series is in LiveDataSeriesDict and has its binding.
            ds.BeginPolling();
            OnAddRemoveDataSeries();
            return ds;
        }
        public static DataSeries CreateGURULiveDataSeries(string SensorName, MainWindow parent)
        {
            int SequenceNumber = LiveSequenceNumber;
            LiveSequenceNumber += 1; // Increment before doing anything else - kinda standard practice as it's a global
            // Always polls the FARM source from DataSourceManager, whatever the sensor.
            GURUDataSource Source = DataSourceManager.FARMDataSource;

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + Source.Name + "\\" + SensorName + "\\";

            LiveDataSeries ds = new LiveDataSeries(ThisName, SensorName, Source);
            // Only the GURU live creator sets RequiresCorrection.
            ds.RequiresCorrection = true;
            ds.Tag = Source.Tag;
            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            ds.Poller = new GURU2.Polling.GURUPoller(ds, SensorName, 10000, PollingDirectory, Source.URL); // 10 seconds?? SHOULD NEVER BE USED

            LiveDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            ds.BeginPolling();
            OnAddRemoveDataSeries();
            return ds;
        }
        public static DataSeries CreateMRMSLiveDataSeries(string SensorName, List<MRMSProduct> Products, string GPKFormat, MainWindow parent, int[] Bounds)
        {
            int SequenceNumber = LiveSequenceNumber;
            LiveSequenceNumber += 1; // Increment before doing anything else - kinda standard practice as it's a global

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            // Substring(5) drops the first five characters of the sensor name for the folder, and
            // throws ArgumentOutOfRangeException for names shorter than five characters.
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + "MRMS" + "\\" + SensorName.Substring(5) + "\\";

            // MRMS series have no data source object; the MRMSPoller receives products, format and
            // bounds directly instead.
            LiveDataSeries ds = new LiveDataSeries(ThisName, SensorName, null); // Source is NULL
            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            ds.Poller = new GURU2.Polling.MRMSPoller(ds, SensorName, Products, GPKFormat, FileFormat.GURU_PK, 10000, PollingDirectory); // 10 seconds?? SHOULD NEVER BE USED
            ds.MRMSBounds = Bounds;

            LiveDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            ds.BeginPolling();
            OnAddRemoveDataSeries();
            return ds;
        }
        public static DataSeries CreateFTPLiveDataSeries(FTPDataSource Source, string SensorName, MainWindow parent)
        {
            int SequenceNumber = LiveSequenceNumber;
            LiveSequenceNumber += 1; // Increment before doing anything else - kinda standard practice as it's a global

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + Source.Name + "\\" + SensorName + "\\";

            LiveDataSeries ds = new LiveDataSeries(ThisName, SensorName, Source);
            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            ds.Poller = new GURU2.Polling.FTPPoller(ds, SensorName, 10000, PollingDirectory, Source.Host, Source.Username, Source.Password, Source.RootDirectory); // 10 seconds?? SHOULD NEVER BE USED

            LiveDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            ds.BeginPolling();
            OnAddRemoveDataSeries();
            return ds;
        }


        /// <summary>
        /// A RELAMPAGO field feed, polled from the FTP data source named "RELAMPAGO" (set up in the
        /// data sources window) at RemotePath, which may hold %UTC_DATE%. The caller starts the
        /// polling.
        /// </summary>
        public static LiveDataSeries CreateRELAMPAGOLiveDataSeries(string SensorName, string RemotePath)
        {
            FTPDataSource Source = DataSourceManager.FTPSources.FirstOrDefault(x => x.Name == "RELAMPAGO");
            // Without a configured source the series is still created, with an FTPDataSource that
            // has only its Name set, and a warning is printed.
            if (Source == null)
            {
                Program.Print(System.Drawing.Color.IndianRed, "DataManager", "No FTP data source named RELAMPAGO is set up; " + SensorName + " polls nothing.");
                Source = new FTPDataSource { Name = "RELAMPAGO" };
            }

            int SequenceNumber = LiveSequenceNumber;
            LiveSequenceNumber += 1;

            string ThisName = SensorName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + Source.Name + "\\" + SensorName + "\\";

            LiveDataSeries ds = new LiveDataSeries(ThisName, SensorName, Source);
            ds.SequenceNumber = SequenceNumber;
            // Parented to the main window directly instead of taking a parent argument like the
            // other creators.
            ds.Parent = Program.winMain;

            GURU2.Polling.FTPPoller poller = new GURU2.Polling.FTPPoller(ds, SensorName, 10000, PollingDirectory, Source.Host, Source.Username, Source.Password, RemotePath);
            // The feed paths are absolute on the server, not below a folder named after the sensor.
            poller.PathToData = RemotePath;
            ds.Poller = poller;

            LiveDataSeriesDict.Add(ThisName, ds);
            new DataBinding(ds);
            // Unlike the other live creators, BeginPolling is not called here.
            OnAddRemoveDataSeries();
            return ds;
        }


        public static DataSeries CreateAWSGOESLiveDataSeries(string Satellite, string Sector, string Product, MainWindow parent)
        {
            int SequenceNumber = LiveSequenceNumber;
            // The number is consumed even when the product check below throws
            // NotSupportedException.
            LiveSequenceNumber += 1; // Increment before doing anything else - kinda standard practice as it's a global

            string DataSeriesName = Satellite + " " + Sector + " " + Product;
            string ThisName = DataSeriesName + " / " + GURU2.Data.DataSeriesType.Live.ToString() + " - " + (SequenceNumber).ToString();
            String PollingDirectory = GURU2.Utilities.ApplicationData.Folders["Polling"] + Satellite + "\\" + Sector + "\\" + Product + "\\";

            string AWSBucket = "";
            // The public AWS bucket is chosen by the satellite's final letter: E selects the
            // GOES-19 bucket, W the GOES-18 bucket, and any other ending leaves it empty.
            if (Satellite.EndsWith("E"))
                AWSBucket = "noaa-goes19";
            if (Satellite.EndsWith("W"))
                AWSBucket = "noaa-goes18";

            // The first letter of the sector becomes the suffix of each product channel; sector
            // "CONUS" gives "ABI-L1b-RadC". An empty sector makes Substring throw.
            string V = Sector.Substring(0, 1);
            List<int> FTPBandNumbers = new List<int>();
            List<string> FTPBandChannels = new List<string>();

            if (Product == "VIS+IR")
            {
                // Band numbers and channel names pair by index: bands 1, 2 and 3 use L1b radiance,
                // and band 13 uses the L2 CMIP product.
                FTPBandNumbers = new int[] { 1, 2, 3, 13 }.ToList();
                FTPBandChannels = new string[] { "ABI-L1b-Rad" + V, "ABI-L1b-Rad" + V, "ABI-L1b-Rad" + V, "ABI-L2-CMIP" + V }.ToList();
            }
            else
                throw new NotSupportedException();


            LiveDataSeries ds = new LiveDataSeries(ThisName, 
                DataSeriesName, 
                null); // Source is NULL
            // This Tag groups the series in MosaicOptions by satellite and sector.
            ds.Tag = Satellite + "-" + Sector;
            ds.SequenceNumber = SequenceNumber;
            ds.Parent = parent;

            ds.Poller = new GURU2.Polling.GOESBandPoller(ds, DataSeriesName, Product, FileFormat.GURU_PK, 10000, PollingDirectory, AWSBucket, Sector, FTPBandChannels, FTPBandNumbers); // 10 seconds?? SHOULD NEVER BE USED
            LiveDataSeriesDict.Add(ThisName, ds); // Add it to the dictionary
            new DataBinding(ds);
            ds.BeginPolling();
            OnAddRemoveDataSeries();
            return ds;
        }

        public static DataSeries GetDataseriesByShortname(string ShortName, Dictionary<string, DataSeries> Dict)
        {
            List<DataSeries> Candidates = new List<DataSeries>();
            // Dictionary Keys and Values enumerate in the same order, so ElementAt(i) on both
            // refers to the same entry.
            for(int i = 0; i < Dict.Count; i++)
            {
                // Case-sensitive substring match on the key; "KTLX" matches both "KTLX / Live" and
                // "KTLX / Analysis", which makes the method throw.
                if(Dict.Keys.ElementAt(i).Contains(ShortName))
                    Candidates.Add(Dict.Values.ElementAt(i));
            }

            // One match returns it, none returns null, and more than one throws, so callers must
            // pass a name unique enough to single out one series.
            if (Candidates.Count == 1)
                return Candidates[0];
            else if (Candidates.Count == 0)
                return null;
            else
                throw new Exception("Multiple candidate dataseries!");
        }
        /// <summary>
        /// Same rules as the dictionary overload, but matches against each series' Name in the
        /// list.
        /// </summary>
        public static DataSeries GetDataseriesByShortname(string ShortName, List<DataSeries> Dict)
        {
            List<DataSeries> Candidates = new List<DataSeries>();
            for (int i = 0; i < Dict.Count; i++)
            {
                if (Dict[i].Name.Contains(ShortName))
                    Candidates.Add(Dict[i]);
            }

            if (Candidates.Count == 1)
                return Candidates[0];
            else if (Candidates.Count == 0)
                return null;
            else
                throw new Exception("Multiple candidate dataseries!");
        }

        public static List<DataBinding> GetBindings()
        {
            List<DataSeries> AllDataSeries = GetAllSeries();
            List<DataBinding> Bindings = new List<DataBinding>();

            foreach (DataSeries ds in AllDataSeries)
            {
                // Flattens each series' Bindings in GetAllSeries order; the lists are read without
                // taking the series' MutEx.
                for(int j = 0; j < ds.Bindings.Count; j++)
                {
                    DataBinding db = ds.Bindings[j];
                    Bindings.Add(db);
                }
            }
            return Bindings;
        }

        public static void RemoveDataSeries(DataSeries ds)
        {
            // Remove all bindings from looper before freeing on the DataSeries end
            foreach (DataBinding db in ds.Bindings)
                db.DataLooper.Bindings.Remove(db);

            // Remove from dictionaries
            switch (ds.Type)
            {
                case DataSeriesType.Live:
                    LiveDataSeriesDict.Remove(ds.Name);

                    // stop and free!
                    LiveDataSeries TempSeries = (ds as LiveDataSeries);
                    // The poller is told to end and dependents are detached right away, but Free
                    // waits on a thread-pool thread so the caller does not block until polling and
                    // ingestion finish.
                    TempSeries.Poller.End();
                    TempSeries.DetachDependents();

                    ThreadPool.QueueUserWorkItem(new WaitCallback(AwaitLiveDataSeriesEnd), TempSeries);
                    break;
                case DataSeriesType.Analysis:
                    AnalysisDataSeriesDict.Remove(ds.Name);
                    break;
                case DataSeriesType.Perusal:
                    PerusalDataSeriesDict.Remove(ds.Name);
                    break;
                default:
                    break;
            }
            
            OnAddRemoveDataSeries();
        }

        public static void AwaitLiveDataSeriesEnd(object StateInfo)
        {
            LiveDataSeries ds = StateInfo as LiveDataSeries;
            // Spins in 10 ms sleeps until the poller thread has stopped and then until the
            // ingestor is no longer loading; Free runs only after both.
            while (ds.Poller.isAlive) { Thread.Sleep(10); }
            while (ds.Ingestor.isLoading) { Thread.Sleep(10); }
            ds.Free();
        }

        private static void OnAddRemoveDataSeries()
        {
            // Series names must be settled first, because UpdateBindingNames builds each binding
            // name from its series' Name.
            UpdateSeriesNames();
            UpdateBindingNames();
            TEMPORARY_PERiLS_UpdateMosaicOptions();
        }

        public static void UpdateSeriesNames()
        {
            List<DataSeries> datasets = GetAllSeries();

            // One global flag: if any two series of any kind share a SensorName but differ in
            // SequenceNumber, every series gets its number appended.
            bool NeedSeqNum = false;
            foreach(DataSeries ds in datasets)
            {
                foreach(DataSeries ds2 in datasets)
                {
                    if(ds.SensorName.Equals(ds2.SensorName) && ds.SequenceNumber != ds2.SequenceNumber)
                    {
                        NeedSeqNum = true;
                        break;
                    }
                }
            }

            foreach (DataSeries ds in datasets)
            {
                string OriginalName = ds.Name;
                // Worked example: KTLX analysis number 1 and KTLX live number 3 become "KTLX /
                // Analysis 1" and "KTLX / Live 3", and an unrelated series also gains its number,
                // e.g. "KFWS / Live 4".
                ds.Name = ds.SensorName;
                switch (ds.Type)
                {
                    case DataSeriesType.Analysis:
                        ds.Name += " / Analysis";
                        break;
                    case DataSeriesType.Live:
                        ds.Name += " / Live";
                        break;
                    case DataSeriesType.Perusal:
                        ds.Name += " / Perusal";
                        break;
                    default:
                        break;
                }

                if (NeedSeqNum)
                    ds.Name += " " + ds.SequenceNumber.ToString();

                // Remove and re-add to dictionaries to update keys
                switch (ds.Type)
                {
                    case DataSeriesType.Analysis:
                        // Dictionary keys cannot be renamed, so each entry is removed under its
                        // old name and added under the new one; Add throws if another series of
                        // the same kind already holds the new name.
                        AnalysisDataSeriesDict.Remove(OriginalName);
                        AnalysisDataSeriesDict.Add(ds.Name, ds);
                        break;
                    case DataSeriesType.Live:
                        LiveDataSeriesDict.Remove(OriginalName);
                        LiveDataSeriesDict.Add(ds.Name, ds);
                        break;
                    case DataSeriesType.Perusal:
                        PerusalDataSeriesDict.Remove(OriginalName);
                        PerusalDataSeriesDict.Add(ds.Name, ds);
                        break;
                    default:
                        break;
                }
            }
        }

        public static void UpdateBindingNames()
        {
            List<DataSeries> datasets = GetAllSeries();

            foreach(DataSeries ds in datasets)
            {
                // A lone binding takes the series name; with several, each gets a 1-based suffix,
                // e.g. "KTLX / Live (B1)" and "KTLX / Live (B2)".
                bool multiple = ds.Bindings.Count > 1;
                for(int i = 0; i < ds.Bindings.Count; i++)
                {
                    DataBinding db = ds.Bindings[i];
                    string name = ds.Name;
                    if (multiple)
                        name += " (B" + (i+1).ToString() + ")";

                    db.Name = name;
                }
            }
        }

        public static void TEMPORARY_PERiLS_UpdateMosaicOptions()
        {
            Dictionary<string, List<string>> NewMosaicOptions = new Dictionary<string, List<string>>();
            List<DataSeries> alldata = GetAllSeries();
            for(int i = 0; i < alldata.Count; i++)
            {
                DataSeries ds = alldata[i];
                // Series with an empty Tag are left out of the mosaic options.
                if (ds.Tag == "")
                    continue;

                if (!NewMosaicOptions.ContainsKey(ds.Tag))
                    NewMosaicOptions.Add(ds.Tag, new List<string>());

                // A sensor name is added once per tagged series, so two tagged series of the same
                // sensor list it twice under that tag.
                NewMosaicOptions[ds.Tag].Add(ds.SensorName);
            }

            MosaicOptions = NewMosaicOptions;

            foreach(KeyValuePair<string, List<string>> kv in MosaicOptions)
            {
                // Prints each tag with how many series carry it.
                Program.Print(System.Drawing.Color.PowderBlue, "Mosaic", kv.Key + ": " + kv.Value.Count.ToString());
            }
        }

        public static void AssignUnassignedFrames(List<LiveDataSeries> NewDataSeries)
        {
            // For now, assigns all unassigned frames to simply the first element.
            List<RenderSurface> VisibleRenderSurfaces = Renderer.RenderSurfaces.Where(x => x.control.IsVisible && x.dataBinding == null).ToList();
            if(VisibleRenderSurfaces.Count > 0 && NewDataSeries.Count > 0)
                VisibleRenderSurfaces.ForEach(x => x.SetDataBinding(NewDataSeries[0].Bindings[0]));

            // Only fills an empty selection and never replaces an existing one.
            if (NewDataSeries.Count > 0 && GetSelectedDataBinding() == null)
                SetSelectedDataBinding(NewDataSeries[0].Bindings[0]);
        }

        public static ScheduledBindingAssignment GetScheduledBindingAssignment(DateTime time)
        {
            // Finds the entry whose half-open interval from its Time up to the next entry's Time
            // contains the given time. With entries at 10:00, 11:00 and 12:00, 10:30 returns the
            // first, 12:05 the third, and 09:00 returns null.
            if (BindingSchedule.Count == 0)
                return null;
            // With a single entry, a time before it skips the empty loop and fails the final
            // check, so the method returns null.
            if (BindingSchedule.Count == 1 && time >= BindingSchedule[0].Time)
                return BindingSchedule[0];
            for(int i = 0; i < BindingSchedule.Count - 1; i++)
            {
                if(time >= BindingSchedule[i].Time && time < BindingSchedule[i + 1].Time)
                {
                    return BindingSchedule[i];
                }
            }

            // Any time at or after the last entry's Time returns that entry, with no end bound.
            if (time >= BindingSchedule[BindingSchedule.Count - 1].Time)
                return BindingSchedule[BindingSchedule.Count - 1];

            return null;
        }
        #endregion
    }
}

using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Groups the blocks of one sensor. RADD, CELV, CSFD and CFAC stay null until assigned, and
    /// PARM starts as an empty list.
    /// </summary>
    public class DORADESensorDescriptor
    {
        public RadarDescription RADD = null;
        public CellVectorBlock CELV = null;
        public CellSpacingTable CSFD = null;
        public CorrectionFactor CFAC = null;
        public System.Collections.Generic.List<ParameterDescription> PARM = new System.Collections.Generic.List<ParameterDescription>();
    }

    public enum DORADERadarType : short { Ground = 0, Airborne = 1, Shipborne = 2, AirborneFore = 1, AirborneAft = 2 };

    /// <summary>
    /// Codes 13 through 20 form a range of user modes. VerticalScan, Surveillance and
    /// VerticalSweep carry the DORADE file codes (VER 4, SUR 8, AIR 9).
    /// </summary>
    public enum DORADEScanMode : short { Calibration = 0, PPI = 1, COP = 2, RHI = 3, Manual = 4, Idle = 5, VertPointing = 6, Target =7, Manual_PPI = 8, Manual_RHI = 9, Point = 10, SUR = 11, SEC = 12, FIRST_USER_MODE = 13, LAST_USER_MODE = 20, VerticalScan = 4, Surveillance = 8, VerticalSweep = 9 };
}

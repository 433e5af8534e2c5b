/*
 * Defines the types used when reading ODIM_H5 radar files. `ODIMLoadOptions` is a mutable bag of
 * load settings. `WithFileName` copies it per file. `ODIMAttributes` holds the attributes read
 * from one HDF5 group and links to a parent set; lookups search this object first and then its
 * ancestors, so the nearest declaration wins. The enums name the ODIM object types and the scan
 * modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PureHDF;

namespace GURU2.Data
{
    /// <summary>Options controlling what is loaded/produced when reading an ODIM file.</summary>
    public class ODIMLoadOptions
    {
        public bool LoadQuality;

        /// <summary>Which moments to extract.</summary>
        public HashSet<string> Quantities;

        /// <summary>If true, only the attribute groups are read.</summary>
        public bool MetadataOnly;

        /// <summary>A-priori file name.</summary>
        public string FileNameHint;

        /// <summary>Optional site → { lon, lat, height } lookup.</summary>
        public Func<string, double[]> SiteLookup;

        /// <summary>Value assigned to no-data bins. Default: NEGATIVE_INFINITY.</summary>
        public float NoDataValue = float.NegativeInfinity;

        /// <summary>Value assigned to undetect bins. Default: NEGATIVE_INFINITY.</summary>
        public float UndetectValue = float.NegativeInfinity;

        /// <summary>
        /// Both output kinds are loaded unless a caller turns them off.
        /// </summary>
        public bool LoadCartesian = true;
        public bool LoadPolar = true;

        /// <summary>Returns a copy of these options with the A-priori file name set.</summary>
        public ODIMLoadOptions WithFileName(string fileName)
        {
            // `MemberwiseClone` is a shallow copy: the `Quantities` set and the `SiteLookup`
            // delegate are shared with the original.
            ODIMLoadOptions c = (ODIMLoadOptions)MemberwiseClone();
            c.FileNameHint = fileName;
            return c;
        }

        /// <summary>
        /// A new instance is built on every access, so changing the result never alters later
        /// defaults.
        /// </summary>
        public static ODIMLoadOptions Default { get { return new ODIMLoadOptions(); } }
    }

    /// <summary>
    /// Collected ODIM_H5 attributes of one HDF5 object (the root, a group or a dataset). The
    /// inheritance chain is kept explicit: a key lookup checks this object first and then walks
    /// up to the root.
    /// </summary>
    public class ODIMAttributes
    {
        public readonly string GroupPath;
        public readonly ODIMAttributes Parent;
        /// <summary>
        /// Keys compare case-insensitively, so `Gain` and `gain` map to the same entry.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ODIMAttributes(string groupPath, ODIMAttributes parent)
        {
            GroupPath = groupPath;
            Parent = parent;
        }

        public static ODIMAttributes FromGroup(IH5Group parent, string parentPath, string name, ODIMAttributes inherit, List<string> warnings)
        {
            // For example, parent "/" and name "what" give "/what", while "/dataset1" and "data1"
            // give "/dataset1/data1".
            ODIMAttributes a = new ODIMAttributes((parentPath == "/" ? "/" : (parentPath + "/")) + name, inherit);
            // A missing or unopenable group still yields an empty, parent-linked object, so
            // lookups on it fall through to the inherited values.
            if (parent == null || !parent.LinkExists(name)) { return a; }
            IH5Group g;
            try { g = parent.Group(name); } catch { return a; }
            a.ReadAll(g, warnings);
            return a;
        }

        public void ReadAll(IH5Object obj, List<string> warnings)
        {
            foreach (IH5Attribute attr in obj.Attributes())
            {
                try
                {
                    object v = ODIMHdf.ReadAttribute(attr);
                    // Null reads are not stored, so `Has` reports false for them and an ancestor's
                    // value stays visible.
                    if (v != null) { Values[attr.Name] = v; }
                }
                catch (Exception e)
                {
                    // One unreadable attribute is recorded and skipped; the rest of the group is
                    // still read.
                    if (warnings != null) { warnings.Add(GroupPath + "/" + attr.Name + ": unreadable attribute (" + e.Message + ")"); }
                }
            }
        }

        /// <summary>True only if this exact object (not an ancestor) declares the attribute.</summary>
        public bool HasLocal(string key) { return Values.ContainsKey(key); }

        public bool Has(string key)
        {
            for (ODIMAttributes c = this; c != null; c = c.Parent)
            {
                if (c.Values.ContainsKey(key)) { return true; }
            }
            return false;
        }

        public object Get(string key)
        {
            for (ODIMAttributes c = this; c != null; c = c.Parent)
            {
                object v;
                if (c.Values.TryGetValue(key, out v)) { return v; }
            }
            return null;
        }

        public string GetString(string key, string def = null)
        {
            object v = this.Get(key);
            if (v == null) { return def; }
            if (v is string) { return (string)v; }
            if (v is string[]) { return string.Join(",", (string[])v); }
            if (v is double) { return ((double)v).ToString(CultureInfo.InvariantCulture); }
            if (v is long) { return ((long)v).ToString(CultureInfo.InvariantCulture); }
            if (v is Array) { return string.Join(",", ((Array)v).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))); }
            return v.ToString();
        }

        public double GetDouble(string key, double def = double.NaN)
        {
            return ODIMHdf.ToDouble(this.Get(key), def);
        }

        public long GetLong(string key, long def = -1)
        {
            // A missing or non-numeric value comes back as NaN and maps to `def`. Rounding uses
            // .NET's default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
            double d = this.GetDouble(key);
            if (double.IsNaN(d)) { return def; }
            return (long)Math.Round(d);
        }

        /// <summary>Vector-valued attributes.</summary>
        public double[] GetDoubleArray(string key)
        {
            object v = this.Get(key);
            if (v == null) { return null; }
            if (v is double[]) { return (double[])v; }
            if (v is long[]) { return ((long[])v).Select(x => (double)x).ToArray(); }
            if (v is double) { return new double[] { (double)v }; }
            if (v is long) { return new double[] { (long)v }; }
            if (v is string)
            {
                // Accepts commas, spaces or both: "1, 2 3" gives {1, 2, 3}. One token that fails
                // to parse makes the whole result null.
                string[] t = ((string)v).Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double[] r = new double[t.Length];
                for (int i = 0; i < t.Length; i++)
                {
                    if (!double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out r[i])) { return null; }
                }
                return r;
            }
            return null;
        }

        /// <summary>
        /// Keys are yielded from this object first and then upward; a parent key shadowed by a
        /// child is yielded only once, under the child's spelling.
        /// </summary>
        public IEnumerable<string> AllKeys()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (ODIMAttributes c = this; c != null; c = c.Parent)
            {
                foreach (string k in c.Values.Keys)
                {
                    if (seen.Add(k)) { yield return k; }
                }
            }
        }
    }

    /// <summary>ODIM_H5 /what/object; the names are the ODIM strings (parsed ignoring case).</summary>
    public enum ODIMObjectType
    {
        /// <summary>
        /// As the first member, `Unknown` is the enum's default value.
        /// </summary>
        Unknown,
        PVOL,
        CVOL,
        SCAN,
        RAY,
        AZIM,
        ELEV,
        IMAGE,
        COMP
    }

    public enum ODIMScanMode
    {
        /// <summary>
        /// `Ppi` is the default value of this enum.
        /// </summary>
        Ppi,
        Rhi
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace GURU2.Utilities
{
    /// <summary>
    /// Migration support for the NetCDF data layer rewrite.
    ///
    /// A migrated reader hands a delegate for the legacy implementation and one for the new one
    /// to <see cref="Pick"/>, which runs the one <see cref="Mode"/> selects. In the comparison mode
    /// both run, their results are compared with tolerance and logged, and the legacy result is
    /// returned.
    ///
    /// A throw from either path is caught and recorded, so one path throwing never takes the run
    /// down with it. A legacy throw is re-raised after the comparison has been logged, so the
    /// caller still sees the legacy exception.
    /// </summary>
    public static class NetCDFMigration
    {
        /// <summary>
        /// Which implementation a read goes through.
        /// </summary>
        public static NetCDFPath Mode = NetCDFPath.New;

        /// <summary>
        /// Diffs listed per load before the rest are counted and left out.
        /// </summary>
        public static int MaxDiffsPrinted = 15;

        /// <summary>
        /// Value comparison - values match when
        /// |a - b| &lt;= AbsoluteTolerance + RelativeTolerance * max(|a|, |b|).
        /// </summary>
        public static double RelativeTolerance = 1.0e-5;
        public static double AbsoluteTolerance = 1.0e-6;

        /// <summary>
        /// Grows for the life of the process. Nothing here removes entries, and Summary reads them
        /// all.
        /// </summary>
        public static readonly List<Result> Results = new List<Result>();

        /// <summary>
        /// Tag names the call site and file names the input; both only label the log. Legacy and
        /// New modes run a single delegate and record nothing.
        /// </summary>
        public static T Pick<T>(String tag, String file, Func<T> legacy, Func<T> fresh)
        {
            if (Mode == NetCDFPath.Legacy)
                return legacy();
            if (Mode == NetCDFPath.New)
                return fresh();

            // Legacy runs first, then new, on the calling thread. In comparison mode, any side
            // effect of the delegates happens twice.
            T a = default(T), b = default(T);
            ExceptionDispatchInfo le = null;
            Exception ne = null;
            try { a = legacy(); }
            catch (Exception x) { le = ExceptionDispatchInfo.Capture(x); }
            try { b = fresh(); }
            catch (Exception x) { ne = x; }
            // When legacy threw, a is still default(T) and values are not compared.
            Record(tag, file, a, b, le == null ? null : le.SourceException, ne);
            // The rethrow waits until Record so the failure is logged first. A throw from the new
            // path alone is never rethrown.
            if (le != null)
                le.Throw();
            return a;
        }

        /// <summary>
        /// Records one load's comparison and, when the two do not agree, prints what differs.
        /// </summary>
        public static void Record(String tag, String file, Object legacy, Object fresh, Exception legacyError, Exception newError)
        {
            Result r = new Result { Tag = tag, File = file };
            if (legacyError != null)
                r.LegacyError = legacyError.GetType().Name + ": " + legacyError.Message;
            if (newError != null)
                r.NewError = newError.GetType().Name + ": " + newError.Message;

            List<String> diffs = new List<String>();
            // Values are compared only when neither path threw. An error on either side makes the
            // result not Identical.
            if (legacyError == null && newError == null)
                CompareValue("", legacy, fresh, diffs, 0);
            r.Differences = diffs.Count;

            // Results is shared, so both adding and Summary take its lock.
            lock (Results)
                Results.Add(r);

            if (r.Identical)
            {
                Print(Color.LimeGreen, tag, file + ": legacy and new loaders agree");
                return;
            }
            if (r.LegacyError != null)
                Print(Color.Orange, tag, file + ": LEGACY threw " + r.LegacyError);
            if (r.NewError != null)
                Print(Color.OrangeRed, tag, file + ": NEW threw " + r.NewError + (newError.StackTrace == null ? "" : " @ " + newError.StackTrace.Split('\n')[0].Trim()));
            if (diffs.Count > 0)
            {
                Print(Color.OrangeRed, tag, file + ": " + diffs.Count + " difference(s)");
                foreach (String d in diffs.Take(MaxDiffsPrinted))
                    Print(Color.Orange, tag, "    " + d);
                // Example: 20 diffs with a limit of 15 prints 15 lines, then "... 5 more".
                if (diffs.Count > MaxDiffsPrinted)
                    Print(Color.Orange, tag, "    ... " + (diffs.Count - MaxDiffsPrinted) + " more");
            }
        }

        static void Print(Color c, String tag, String msg)
        {
            // Falls back to the console when Program.Print throws.
            try
            {
                Program.Print(c, "nc-" + tag, msg);
            }
            catch
            {
                Console.WriteLine("[nc-" + tag + "] " + msg);
            }
        }

        /// <summary>
        /// Verdict for the verification run: loads recorded, identical count, and each call site
        /// with differences and the files that hit it.
        /// </summary>
        public static String Summary()
        {
            lock (Results)
            {
                int identical = Results.Count(r => r.Identical);
                String s = "mode=" + Mode + ", compared " + Results.Count + " load(s): " + identical + " identical, " + (Results.Count - identical) + " with differences/errors";
                foreach (var g in Results.Where(r => !r.Identical).GroupBy(r => r.Tag))
                    s += Environment.NewLine + "    " + g.Key + ": " + String.Join(", ", g.Select(r => r.File).Distinct().Take(10)) + (g.Count() > 10 ? ", ..." : "");
                return s;
            }
        }

        /// <summary>
        /// One recorded comparison.
        /// </summary>
        public sealed class Result
        {
            public String Tag, File;
            public int Differences;
            public String LegacyError, NewError;
            public bool Identical => Differences == 0 && LegacyError == null && NewError == null;
        }

        /// <summary>
        /// Walks both values as object graphs (public fields and zero-parameter properties), comparing
        /// scalars with tolerance and arrays by shape and element.
        /// </summary>
        static void CompareValue(String path, Object a, Object b, List<String> diffs, int depth)
        {
            // Two nulls count as equal; a single null is a difference.
            if (a == null && b == null)
                return;
            if (a == null || b == null)
            {
                diffs.Add(Label(path) + ": legacy=" + Show(a) + "  new=" + Show(b));
                return;
            }
            if (a is Array && b is Array)
            {
                CompareArray(path, (Array)a, (Array)b, diffs);
                return;
            }
            Type t = a.GetType();
            // Treated as scalar if either side is, so a boxed int against a long still compares
            // numerically.
            if (IsScalar(t) || IsScalar(b.GetType()))
            {
                if (!ScalarEqual(a, b))
                    diffs.Add(Label(path) + ": legacy=" + Show(a) + "  new=" + Show(b));
                return;
            }
            // Objects below depth 2 are not walked into, though scalars and arrays reached there
            // are still compared.
            if (depth > 2)
                return;
            // Members are taken from a's type only.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                CompareValue(Join(path, f.Name), f.GetValue(a), f.GetValue(b), diffs, depth + 1);
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                Object va, vb;
                try
                {
                    va = p.GetValue(a, null);
                    vb = p.GetValue(b, null);
                }
                catch
                {
                    continue;
                }
                CompareValue(Join(path, p.Name), va, vb, diffs, depth + 1);
            }
        }

        static void CompareArray(String path, Array a, Array b, List<String> diffs)
        {
            // Shapes must match before any element is compared; a shape mismatch is reported as
            // one diff.
            String sa = Shape(a), sb = Shape(b);
            if (sa != sb)
            {
                diffs.Add(Label(path) + ": shape legacy=" + sa + "  new=" + sb);
                return;
            }
            // 1-D arrays of non-scalars are compared per element. Depth 99 means only scalars and
            // arrays inside them are checked, never their members.
            if (a.Rank == 1 && !IsScalar(a.GetType().GetElementType()))
            {
                for (int i = 0; i < a.Length; i++)
                    CompareValue(path + "[" + i + "]", a.GetValue(i), b.GetValue(i), diffs, 99);
                return;
            }
            int count = 0;
            String example = null;
            int[] idx = new int[a.Rank];
            // The flat index is unrolled row-major, with the last dimension changing fastest.
            // Example: in a 2x3 array, i = 4 gives [1,1].
            for (long i = 0; i < a.LongLength; i++)
            {
                long r = i;
                for (int d = a.Rank - 1; d >= 0; d--)
                {
                    int len = a.GetLength(d);
                    idx[d] = (int)(r % len);
                    r /= len;
                }
                Object va = a.GetValue(idx);
                Object vb = b.GetValue(idx);
                if (ScalarEqual(va, vb))
                    continue;
                // Only the first three mismatches are quoted; all of them are counted.
                if (count < 3)
                    example = (example == null ? "" : example + ", ") + "[" + String.Join(",", idx) + "] " + Show(va) + " vs " + Show(vb);
                count++;
            }
            if (count > 0)
                diffs.Add(Label(path) + ": " + count + " of " + a.LongLength + " elements differ (legacy vs new): " + example + (count > 3 ? ", ..." : ""));
        }

        static bool IsScalar(Type t)
        {
            // decimal, DateTime and TimeSpan are not primitive, so they are listed explicitly.
            return t.IsPrimitive || t.IsEnum || t == typeof(String) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan);
        }

        /// <summary>
        /// Implements the relative+absolute tolerance documented on <see cref="RelativeTolerance"/>
        /// for anything boxed that is number-shaped, exact for the rest.
        /// </summary>
        static bool ScalarEqual(Object a, Object b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            // Strings compare ordinally. A string against a non-string is unequal, because as
            // gives null for the non-string.
            if (a is String || b is String)
                return String.Equals(a as String, b as String, StringComparison.Ordinal);
            if (a is DateTime && b is DateTime)
                return Math.Abs(((DateTime)a - (DateTime)b).TotalMilliseconds) < 1;
            if (a is TimeSpan && b is TimeSpan)
                return a.Equals(b);
            if (a.GetType().IsEnum || b.GetType().IsEnum)
                return a.Equals(b);
            if (a is bool || b is bool)
                return a.Equals(b);
            double da, db;
            try
            {
                da = Convert.ToDouble(a, CultureInfo.InvariantCulture);
                db = Convert.ToDouble(b, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Values Convert cannot turn into a double fall back to Equals.
                return a.Equals(b);
            }
            // Two NaNs count as equal here, unlike with ==.
            if (Double.IsNaN(da) || Double.IsNaN(db))
                return Double.IsNaN(da) && Double.IsNaN(db);
            if (Double.IsInfinity(da) || Double.IsInfinity(db))
                return da == db;
            // Example: 1000 against 1000.005 allows 1e-6 + 1e-5 * 1000.005, about 0.011, so the
            // two match.
            return Math.Abs(da - db) <= AbsoluteTolerance + RelativeTolerance * Math.Max(Math.Abs(da), Math.Abs(db));
        }

        static String Shape(Array a)
        {
            if (a.Rank == 1)
                return "[" + a.Length + "]";
            // Example: a 4x5 array gives "[4,5]".
            return "[" + String.Join(",", Enumerable.Range(0, a.Rank).Select(a.GetLength)) + "]";
        }

        static String Show(Object o)
        {
            if (o == null)
                return "null";
            if (o is String)
                return "\"" + o + "\"";
            if (o is Array)
                return o.GetType().GetElementType().Name + Shape((Array)o);
            if (o is DateTime)
                return ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Invariant culture keeps the decimal separator the same on every machine.
            if (o is IFormattable)
                return ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
            return o.ToString();
        }

        static String Join(String path, String name)
        {
            // Nested paths read like "A[2].B".
            return path.Length == 0 ? name : path + "." + name;
        }

        static String Label(String path)
        {
            // "(value)" labels the root value itself.
            return path.Length == 0 ? "(value)" : path;
        }
    }
}

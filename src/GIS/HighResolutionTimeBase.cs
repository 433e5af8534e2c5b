/*
 * Converts between Unix-epoch times and millisecond offsets from one base instant, and packs those
 * offsets into biased GPU time values. The base is validated and rounded to whole milliseconds in
 * the constructor, and every other value (Seconds, Ticks, the offsets and the GPU times) is
 * derived from Milliseconds. Offsets run from zero to MaxOffsetMilliseconds. IsValidOffset
 * enforces that range, and ToGpuTime and TryGetGpuFrameTime rely on it before adding GpuBias.
 * TryParse and TryParseRelativeMilliseconds read invariant-culture text and report failure through
 * their return value instead of throwing.
 */
using System;
using System.Globalization;

namespace GURU2.GIS
{
    // Shared Unix-epoch time base for high-resolution overlay sets.  The base is held as integer
    // milliseconds, and sample times are passed to the GPU as millisecond offsets from it.
    public sealed class HighResolutionTimeBase : IEquatable<HighResolutionTimeBase>
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A DateTime tick is 100 ns, so one millisecond is 10,000 ticks.
        /// </summary>
        public const long TicksPerMillisecond = 10000L;

        // GPU times are offsets biased by one millisecond, so that an offset of zero (the base
        // time itself) does not map to a GPU time of zero.
        public const int GpuBias = 1;

        /// <summary>
        /// Seconds is recomputed from the rounded Milliseconds, so sub-millisecond input is
        /// dropped: 1.0006 becomes 1001 ms and then 1.001.
        /// </summary>
        public double Seconds { get; private set; }
        public long Milliseconds { get; private set; }
        /// <summary>
        /// Ticks is rebuilt from whole milliseconds, so it never carries a sub-millisecond part.
        /// </summary>
        public long Ticks { get { return UnixEpoch.Ticks + (Milliseconds * TicksPerMillisecond); } }

        // Valid time bases lie between 1970-01-01 and 9999-12-31 23:59:59 UTC.
        private const double MinSeconds = 0.0;
        private const double MaxSeconds = 253399708799.0;

        public HighResolutionTimeBase(double SecondsSinceUnixEpoch)
        {
            // NaN has to be tested on its own, because every comparison with NaN is false and it
            // would pass the range checks.
            if (double.IsNaN(SecondsSinceUnixEpoch) ||
                double.IsInfinity(SecondsSinceUnixEpoch) ||
                SecondsSinceUnixEpoch < MinSeconds ||
                SecondsSinceUnixEpoch > MaxSeconds)
            {
                throw new ArgumentOutOfRangeException(
                    "SecondsSinceUnixEpoch",
                    "Time base must be a finite number of seconds after 1970-01-01.");
            }

            // All accepted values are non-negative, so AwayFromZero rounds half-millisecond
            // midpoints upward.
            Milliseconds = (long)Math.Round(SecondsSinceUnixEpoch * 1000.0, MidpointRounding.AwayFromZero);
            Seconds = Milliseconds / 1000.0;
        }

        /// <summary>
        /// The value goes through double seconds and the normal constructor, so the same range
        /// check applies and a negative count throws.
        /// </summary>
        public static HighResolutionTimeBase FromMilliseconds(long MillisecondsSinceUnixEpoch)
        {
            return new HighResolutionTimeBase(MillisecondsSinceUnixEpoch / 1000.0);
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts a '.' decimal point, a sign and
        /// exponents such as "1.5e9". On any failure TimeBase stays null and the method returns
        /// false; an out-of-range value is caught here instead of escaping.
        /// </summary>
        public static bool TryParse(string Text, out HighResolutionTimeBase TimeBase)
        {
            TimeBase = null;
            if (Text == null)
            {
                return false;
            }

            double Seconds;
            if (!double.TryParse(
                    Text.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out Seconds))
            {
                return false;
            }

            try
            {
                TimeBase = new HighResolutionTimeBase(Seconds);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Decimal parsing keeps text such as "0.0015" exact, so it rounds to 2 ms without binary
        /// error. Negative offsets are accepted. Values too large for decimal multiplication or for
        /// long raise OverflowException, which is reported as false with the offset left at 0.
        /// </summary>
        public static bool TryParseRelativeMilliseconds(string Text, out long OffsetMilliseconds)
        {
            OffsetMilliseconds = 0L;
            if (Text == null)
            {
                return false;
            }

            decimal Seconds;
            if (!decimal.TryParse(
                    Text.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out Seconds))
            {
                return false;
            }

            try
            {
                OffsetMilliseconds = (long)Math.Round(
                    Seconds * 1000L,
                    MidpointRounding.AwayFromZero);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// The absolute time is rounded to whole milliseconds before the base is subtracted. With a
        /// base of 1000 s, the input 1000.0004 gives 1,000,000 − 1,000,000 = 0.
        /// </summary>
        public long OffsetFromUnixSeconds(double UnixSeconds)
        {
            return (long)Math.Round(UnixSeconds * 1000.0, MidpointRounding.AwayFromZero) - Milliseconds;
        }

        /// <summary>
        /// Returns the floor of the tick difference in milliseconds. C# integer division truncates
        /// toward zero, so a negative remainder needs one extra decrement: −5000 ticks gives a
        /// quotient of 0 and a remainder of −5000, which becomes −1 ms. Only Ticks is used, so the
        /// DateTimeKind of Time is ignored.
        /// </summary>
        public long OffsetFromDateTime(DateTime Time)
        {
            long DeltaTicks = Time.Ticks - Ticks;
            long Quotient = DeltaTicks / TicksPerMillisecond;
            if ((DeltaTicks % TicksPerMillisecond) < 0L)
            {
                Quotient--;
            }
            return Quotient;
        }

        public DateTime ToDateTime(long OffsetMilliseconds)
        {
            return new DateTime(Ticks + (OffsetMilliseconds * TicksPerMillisecond), DateTimeKind.Utc);
        }

        // The largest offset whose biased value still fits in the signed int GPU time uniform.
        public const long MaxOffsetMilliseconds =
            (long)(int.MaxValue - GpuBias);

        public static bool IsValidOffset(long OffsetMilliseconds)
        {
            // Zero (the base instant itself) is valid; samples before the base are not.
            return OffsetMilliseconds >= 0L &&
                OffsetMilliseconds <= MaxOffsetMilliseconds;
        }

        // Biases the offset by one millisecond, so that the base instant itself maps to a
        // non-zero GPU time.
        public static uint ToGpuTime(long OffsetMilliseconds)
        {
            if (!IsValidOffset(OffsetMilliseconds))
            {
                throw new ArgumentOutOfRangeException(
                    "OffsetMilliseconds",
                    "High-resolution samples must lie between the time base and ~24.8 days after it.");
            }

            // An offset of 0 becomes 1 and the largest offset becomes int.MaxValue, so the result
            // also fits in an int.
            return (uint)(OffsetMilliseconds + GpuBias);
        }

        public bool TryGetGpuFrameTime(DateTime CursorTime, out int GpuTime)
        {
            long Offset = OffsetFromDateTime(CursorTime);
            if (!IsValidOffset(Offset))
            {
                // The failure value 0 can never come from a valid offset, because the bias makes
                // every valid result at least 1.
                GpuTime = 0;
                return false;
            }

            // At this point Offset <= int.MaxValue - GpuBias, so Offset + GpuBias fits in the
            // int GPU time uniform.
            GpuTime = (int)(Offset + GpuBias);
            return true;
        }

        public string Describe()
        {
            // For a base of 1.5 s this gives "1.500 (1970-01-01 00:00:01.500 UTC)".
            return Seconds.ToString("0.000", CultureInfo.InvariantCulture) +
                " (" + ToDateTime(0).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " UTC)";
        }

        public override string ToString()
        {
            return Describe();
        }

        public bool Equals(HighResolutionTimeBase other)
        {
            // Only Milliseconds is compared, so bases built from 1.0001 and 1.0004 s are equal,
            // both being 1000 ms.
            return other != null && other.Milliseconds == Milliseconds;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HighResolutionTimeBase);
        }

        public override int GetHashCode()
        {
            // Hashes the same field Equals compares, so equal bases share a hash code.
            return Milliseconds.GetHashCode();
        }
    }
}

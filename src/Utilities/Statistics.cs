/*
 * Computes descriptive statistics over double and float sequences: spread (standard deviation,
 * variance, covariance), location (median, mode, percentile), the complementary error function,
 * nearest-element search and piecewise-linear interpolation. Each method works only on its own
 * arguments, so no state is shared and the methods can be called in any order. On empty input,
 * StdDev, Median and Variance return negative infinity, while Percentile, Mode and Covariance
 * throw. Inputs are enumerated several times through Count, Average, Sum and ElementAt, so a
 * lazily generated sequence is regenerated on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Utilities
{
    public static class Statistics
    {
        #region StandardDeviation

        /// <summary>
        /// This is the sample standard deviation: it sums the squared distances from the mean,
        /// divides by n−1 and takes the square root. For {2,4,6} the mean is 4, the sum is 8, 8/2 =
        /// 4, and the result is 2. A single value gives 0/0 and so NaN.
        /// </summary>
        public static double StdDev(IEnumerable<double> values)
        {
            double ret = double.NegativeInfinity;
            if (values.Count() > 0)
            {
                //Compute the Average      
                double avg = values.Average();
                double sum=  values.Sum(d => Math.Pow(d - avg, 2));
                ret = Math.Sqrt((sum) / (values.Count() - 1));
            }
            return ret;
        }

        /// <summary>
        /// This overload computes the average and each squared deviation in double, so precision is
        /// lost only in the float inputs themselves.
        /// </summary>
        public static double StdDev(IEnumerable<float> values)
        {
            double ret = double.NegativeInfinity;
            if (values.Count() > 0)
            {
                //Compute the Average      
                double avg = values.Average();
                ret = Math.Sqrt((values.Sum(d => Math.Pow(d - avg, 2))) / (values.Count() - 1));
            }
            return ret;
        }

        #endregion StandardDeviation
        #region Median

        // The middle value in a set of 12 numbersis found by taking the average, or arithmetic mean, of the two middle values 
        // (6 and 7 in this case).The middle value in a set of nine numbers is found by taking the middle, or 5th, number

        public static double Median(IEnumerable<double> values)
        {
            // Empty input returns negative infinity; otherwise the values are sorted in ascending
            // order and the middle is taken.
            if (values.Count() > 0)
            {
                // sort and convert to a List.  
                List<double> sorted = values.OrderBy(x => x).ToList();
                int half = sorted.Count() / 2;
                // One or two values are averaged directly: {4} gives 4 and {3,7} gives 5. Larger
                // counts use the rules below, where half = Count/2 indexes the upper middle
                // element.
                if (sorted.Count() <= 2)
                {
                    return sorted.Average();
                }
                else if (sorted.Count() % 2 == 0)
                {
                    // For {1,3,5,9}, half is 2 and the result is (3+5)/2 = 4.
                    return (sorted[half - 1] + sorted[half]) / 2.0;
                }
                else
                {
                    return sorted[half];
                }
            }
            return double.NegativeInfinity;
        }

        /// <summary>
        /// This overload has no short-list branch. One value gives half 0, fails the half &gt; 0
        /// test and returns sorted[0]. Two values give half 1 and are averaged.
        /// </summary>
        public static double Median(IEnumerable<float> values)
        {
            if (values.Count() > 0)
            {
                // sort and convert to a List.  
                List<float> sorted = values.OrderBy(x => x).ToList();
                int half = sorted.Count() / 2;

                // Even number of entries  
                if ((sorted.Count() % 2 == 0) && (half > 0))
                {
                    // The sum is computed in float and then divided by the double 2.0, so the
                    // average comes back as a double.
                    return (sorted[half - 1] + sorted[half]) / 2.0;
                }

                // // Odd number of entries  
                return sorted[half];
            }
            return double.NegativeInfinity;
        }

        #endregion Median

        #region Variance

        /// <summary>
        /// Computes the sample variance around a center supplied by the caller, not the computed
        /// mean, dividing the summed squared deviations by n−1. With values {1,3} and center 2, the
        /// sum is 2 and the result is 2.
        /// </summary>
        public static double Variance(IEnumerable<float> values, float center)
        {
            if (values.Count() == 0)
            {
                return double.NegativeInfinity;
            }

            // Accumulates in float, so the result has float precision even though the return type
            // is double. A single value gives 0/0, which is NaN in float division.
            float sum_devsqrd = 0;
            foreach (float v in values)
            {
                sum_devsqrd += (center - v) * (center - v);
            }

            return (sum_devsqrd / (values.Count() - 1));
        }

        #endregion Variance

        #region Mode

        /// <summary>
        /// Groups equal values and returns the key of the largest group. GroupBy keeps groups in
        /// order of first appearance and OrderByDescending is stable, so ties go to the value seen
        /// first: {2,5,5,2,3} returns 2. Empty input makes First throw InvalidOperationException.
        /// </summary>
        public static double Mode(IEnumerable<float> values)
        {
            var mode = values
                      .GroupBy(v => v)
                      .OrderByDescending(g => g.Count())
                      .First()
                      .Key;

            return mode;
        }

        #endregion Mode
        #region Percentile
        /// <summary>
        /// Return the value that lies at a given percentile of a data set.
        /// </summary>
        public static double Percentile(IEnumerable<float> values, double percent)
        {
            float index = 0;
            float Percentile = float.NegativeInfinity;

            // Sanity check
            if (values.Count() <= 0)
            {
                throw new System.Exception("Percentile compute failure.");
            }
            // percent must lie between 0 and 100 inclusive; values outside that range throw, as
            // does empty input.
            if (percent < 0 || percent > 100)
            {
                throw new System.Exception("Error: Unable to calculate percentile");
            }

            // Setup
            List<float> p = values.OrderBy(x => x).ToList();

            // With 5 values and 30 percent, index is 1.2, and the result lies a fifth of the way
            // from p[1] to p[2]. When index is a whole number, floor and ceiling match and a single
            // element is returned.
            index = (float)((percent / 100) * (p.Count() - 1));
            // After the range check, index already lies within 0..Count−1; these branches clamp to
            // the first or last element if it falls outside.
            if (index < 0)
            {
                Percentile = p[0];
            }
            else if (index > (p.Count() - 1))
            {
                Percentile = p[p.Count() - 1];
            }
            else
            {
                // Linearly interpolates between the elements just below and just above index,
                // computed in float arithmetic.
                Percentile = p[(int)Math.Floor(index)] + (index - (float)Math.Floor(index)) * (p[(int)Math.Ceiling(index)] - p[(int)Math.Floor(index)]);
            }

            return Percentile;
        }

        /// <summary>
        /// Uses the same checks and interpolation as the float overload, in double. For values
        /// {10,20,30,40} at 50 percent, index is 1.5 and the result is 20 + 0.5·10 = 25.
        /// </summary>
        public static double Percentile(IEnumerable<double> values, double percent)
        {
            double index = 0;
            double Percentile = double.NegativeInfinity;

            // Sanity check
            if (values.Count() <= 0)
            {
                throw new System.Exception("Percentile compute failure.");
            }
            if (percent < 0 || percent > 100)
            {
                throw new System.Exception("Error: Unable to calculate percentile");
            }

            // Setup
            List<double> p = values.OrderBy(x => x).ToList();

            index = (double)((percent / 100) * (p.Count() - 1));
            if (index < 0)
            {
                Percentile = p[0];
            }
            else if (index > (p.Count() - 1))
            {
                Percentile = p[p.Count() - 1];
            }
            else
            {
                Percentile = p[(int)Math.Floor(index)] + (index - Math.Floor(index)) * (p[(int)Math.Ceiling(index)] - p[(int)Math.Floor(index)]);
            }

            return Percentile;
        }
        #endregion Percentile

        #region Errors

        /// <summary>
        /// Only forwards to Erfc, so it returns the complementary error function rather than erf.
        /// </summary>
        [Obsolete("Statistics.erf returns erfc(x). Call Statistics.Erfc instead.")]
        public static double erf(double x)
        {
            return Statistics.Erfc(x);
        }

        /// <summary>
        /// Numerical Recipes in F77; 2nd Ed. P 214.
        /// </summary>
        public static double Erfc(double x)
        {
            // ans starts at 1 so that x = 0 returns erfc(0) = 1 without evaluating the expression.
            double ans = 1;

            double z = Math.Abs(x);
            if (z > 0)
            {
                // Evaluates the approximation on |x|: t maps z into (0,1], and the fixed
                // polynomial in t inside the exponent yields erfc for nonnegative z.
                double t = 1.0 / (1.0 + 0.5 * z);
                ans = t * Math.Exp(-z * z + -1.26551223 +
                             t * (1.00002368 +
                             t * (0.37409196 +
                             t * (0.09678418 +
                             t * (-0.18628806 +
                             t * (0.27886807 +
                             t * (-1.13520398 +
                             t * (1.48851587 +
                             t * (-0.82215223 +
                             t * 0.17087277)))))))));
                // Negative arguments use the identity erfc(−x) = 2 − erfc(x), which keeps results
                // between 0 and 2.
                if (x < 0)
                {
                    ans = 2.0 - ans;
                }
            }

            return ans;
        }
        #endregion Errors

        /// <summary>
        /// Return index into sorted values corresponding to the closest value to the target.
        /// </summary>
        public static int GetClosestIndex(this IEnumerable<double> values, double target)
        {
            // Scans every element in order, so the input need not be sorted. Strict < keeps the
            // first of equally close elements, and empty input returns −1. For {1,4,6} and target
            // 5, the distances 4, 1 and 1 give index 1.
            int ret = -1;
            double closestDelta = double.PositiveInfinity;
            for (int i = 0; i < values.Count(); i++)
            {
                double absDiff = Math.Abs(values.ElementAt(i) - target);
                if (absDiff < closestDelta)
                {
                    ret = i;
                    closestDelta = absDiff;
                }
            }

            return ret;
        }
        /// <summary>
        /// Runs the same scan on DateTime tick counts; Kind is not compared, only raw ticks.
        /// </summary>
        public static int GetClosestIndex(this IEnumerable<DateTime> values, DateTime target)
        {
            int ret = -1;
            long closestDelta = long.MaxValue;
            for (int i = 0; i < values.Count(); i++)
            {
                long absDiff = Math.Abs(values.ElementAt(i).Ticks - target.Ticks);
                if (absDiff < closestDelta)
                {
                    ret = i;
                    closestDelta = absDiff;
                }
            }

            return ret;
        }
        /// <summary>
        /// For each xinterp point, finds the segment of ascending x whose left end is at or below
        /// the point and evaluates the line through that segment. This needs numpts ≥ 2 and x
        /// sorted in ascending order. Points left of x[0] or right of the last x are extrapolated
        /// from the first or last segment.
        /// </summary>
        public static void EvaluateLinearSpline(int numpts, int[] x, float[] y, int numinterpts, int[] xinterp, out float[] yinterp)
        {
            int j = 0;
            int i = 0;
            float[] newY = new float[numinterpts];

            for (i = 0; i < numinterpts; i++)
            {
                // Walks j down from the start of the last segment until x[j] ≤ xinterp[i] or j
                // reaches 0. With x = {0,10,20} and y = {0,5,25}, xinterp 15 stops at j = 1 and
                // gives 5 + 5·(20/10) = 15, and xinterp 25 also uses j = 1 and gives 35.
                for (j = numpts - 2; (j > 0) && ((xinterp[i] - (x[j])) < 0); j--) { }
                // The slope divides a float by an int, so it uses floating-point division, not
                // integer division.
                newY[i] = y[j] + (xinterp[i] - x[j]) * ((y[j + 1] - y[j]) / (x[j + 1] - x[j]));
            }
            yinterp = newY;
        }
        /// <summary>
        /// Computes the sample covariance with an n−1 divisor. For X = {1,2,3} and Y = {2,4,6}, the
        /// means are 2 and 4, the products 2, 0 and 2 sum to 4, and the result is 2. Unequal
        /// lengths throw, and empty input throws from Average.
        /// </summary>
        public static double Covariance(IEnumerable<double> X, IEnumerable<double> Y)
        {
            if (X.Count() != Y.Count())
            {
                throw new Exception("Bad counts");
            }
            double avg_X = X.Average();
            double avg_Y = Y.Average();
            double cov = 0;
            for (int i = 0; i < X.Count(); i++)
            {
                cov += (X.ElementAt(i) - avg_X) * (Y.ElementAt(i) - avg_Y);
            }

            cov = cov / (X.Count() - 1);

            return cov;
        }

        /// <summary>
        /// Treats X and Y as angles in radians and replaces each with its sine and cosine. It
        /// centers all four series on their means, multiplies the four deviations at each index and
        /// sums them before dividing by n−1.
        /// </summary>
        public static double AngularCovariance(IEnumerable<double> X, IEnumerable<double> Y)
        {
            if (X.Count() != Y.Count())
            {
                throw new Exception("Bad counts");
            }
            List<double> sinX = new List<double>();
            List<double> sinY = new List<double>();
            List<double> cosX = new List<double>();
            List<double> cosY = new List<double>();
            for (int i = 0; i < X.Count(); i++)
            {
                sinX.Add(Math.Sin(X.ElementAt(i)));
                sinY.Add(Math.Sin(Y.ElementAt(i)));
                cosX.Add(Math.Cos(X.ElementAt(i)));
                cosY.Add(Math.Cos(Y.ElementAt(i)));
            }
            double avg_sinx = sinX.Average();
            double avg_cosx = cosX.Average();
            double avg_siny = sinY.Average();
            double avg_cosy = cosY.Average();
            double avg_X = X.Average();
            double avg_Y = Y.Average();
            double cov = 0;
            for (int i = 0; i < X.Count(); i++)
            {
                cov += (sinX.ElementAt(i) - avg_sinx)*(cosX.ElementAt(i) - avg_cosx)
                     * (sinY.ElementAt(i) - avg_siny)*(cosY.ElementAt(i) - avg_cosy);
            }

            cov = cov / (X.Count()-1);

            return cov;
        }
    }
}

/*
 * Fills missing values (NaN) in a grouped frame with random draws, and normalizes a wide frame by
 * the median-of-ratios method. For imputation, computeColumnWiseUsing reduces each column to a
 * (mean, CV) pair, drops CV outliers, and fits CV against log2 mean. It can also take a low
 * quantile of the feature means as a shared centre, then hands ImputeSequenceFunction to a
 * column-wise mapper that replaces each NaN with a non-negative draw. medianOfRatiosWide divides
 * each column by its median, takes each sample's median ratio as its correction factor, and
 * divides the data by it. The quickselect helpers reorder the arrays they get, so the quantile and
 * median code passes them copies.
 */
using Deedle;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace App
{
  using System;
  using System.Collections.Generic;
  using FSharp.Stats.Testing;
  using Plotly.NET;

  public static partial class MetaxaTemp
  {
    public static partial class Imputation
    {
      public static partial class SimpleSampling
      {
        /// <summary>
        /// Adds every item still left in the enumerator to the running count n and sum acc, so
        /// callers start it with 0 and 0.0. For 2, 4 and 6 the sum is 12 over 3 items, giving 4. An
        /// enumerator with no items leaves n at 0 and yields NaN instead of dividing by zero.
        /// </summary>
        internal static double ComputeMeanOne(IEnumerator<double> e, int n, double acc)
        {
          while (e.MoveNext())
          {
            n = n + 1;
            acc = acc + e.Current;
          }
          return n > 0 ? acc / n : double.NaN;
        }

        /// <summary>
        /// Wraps the minimum count k in an estimator object; GeneStatsMapper builds one per column
        /// and invokes it on that column's series, whatever its key type.
        /// </summary>
        internal static FSharpFunc<Series<TKey, double>, double> CreateMeanEstimator<TKey>(int k) => new MeanEstimatorFunction<TKey>(k);

        /// <summary>
        /// Welford's single-pass update: m1 is the running mean and m2 the running sum of squared
        /// deviations from it, which avoids the cancellation of a sum-of-squares formula. The
        /// result is the sample standard deviation (divisor n − 1) over the final mean; callers
        /// pass 0, 0.0 and 0.0.
        /// </summary>
        internal static double ComputeCoefficientOfVariation(IEnumerator<double> e, int n, double m1, double m2)
        {
          while (e.MoveNext())
          {
            int count = n + 1;
            // Traced for 2 then 4: the first item gives mean 2 and m2 0. The second gives delta 2,
            // mean 3 and deltaToNewMean 1, so m2 = 2, the sd is √(2/1) ≈ 1.414 and the CV ≈ 1.414
            // / 3 ≈ 0.471.
            double delta = e.Current - m1;
            double mean = m1 + delta / count;
            double deltaToNewMean = e.Current - mean;
            // Multiplying the deviation from the old mean by the one from the new mean adds
            // exactly this item's share of the squared deviations.
            m2 = m2 + delta * deltaToNewMean;
            m1 = mean;
            n = count;
          }
          // With fewer than two items n − 1 would be zero, so NaN is returned; a final mean of
          // zero still gives an infinite or NaN ratio.
          if (n > 1)
            return Math.Sqrt(m2 / (n - 1)) / m1;
          return double.NaN;
        }

        /// <summary>
        /// Like CreateMeanEstimator, but the object yields the coefficient of variation of the
        /// column.
        /// </summary>
        internal static FSharpFunc<Series<TKey, double>, double> CreateCvEstimator<TKey>(int k) => new CvEstimatorFunction<TKey>(k);

        /// <summary>
        /// Partitions arr[j .. right − 1] around pivot, which the caller has already parked at
        /// arr[right]. i marks the last slot of the leading block of values ≤ pivot, and each such
        /// value found at j is swapped to i + 1. On return the block holds the values ≤ pivot and
        /// the rest of the scanned range holds the larger ones. Callers pass i = left − 1 (an empty
        /// block) and j = left.
        /// </summary>
        internal static int PartitionByPivotOne(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            // value != value holds only for NaN, since NaN is unequal even to itself; NaN fits on
            // neither side of the pivot, so the scan stops here.
            if (value != value)
            {
              // ~j equals −(j + 1), so a NaN at index 3 returns −4, and setting j to right ends
              // the loop at once. A normal result is never below left − 1, so the caller reads a
              // result below −1 as this signal and gets the index back with ~.
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              // Grows the ≤ block by one and swaps the current value into its new last slot;
              // values greater than the pivot are left behind and end up after the block.
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          // Either the index of the last value ≤ pivot, left − 1 if there is none, or the NaN
          // signal.
          return i;
        }

        ///<summary>Returns the element with index k.
        ///<para>
        ///quick select algorithm (Hoare)
        ///</para>
        ///</summary>
        ///<param name="left">the start index of the sequence of integers in the element list</param>
        ///<param name="right">the end index of the sequence of integers in the element list</param>
        ///<param name="k">index of the element</param>
        ///<param name="arr">The elemnt list</param>
        internal static double SelectKthOrderStatisticOne(int left, int right, int k, double[] arr)
        {
          // Each pass partitions arr[left .. right] around a random pivot and keeps only the side
          // that holds the wanted value, so the expected work is linear. k counts from 1 within
          // the current range, so k = 1 asks for its smallest value. The array is reordered in
          // place, and the loop returns as soon as the pivot's rank equals k.
          while (true)
          {
            // A range of one slot holds the answer by elimination.
            if (left == right)
              return arr[left];
            // A random pivot keeps sorted or reverse-sorted input from forcing quadratic work; the
            // offset is reduced modulo the range size right − left + 1.
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            // A NaN pivot cannot be ordered, so its own index is stored complemented and the
            // negative-position check below returns that NaN.
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              // Parks the pivot at arr[right], outside the scanned range, so the partition never
              // moves it.
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              int last = PartitionByPivotOne(right, arr, pivot, left - 1, left);
              // A result below −1 is the partition's NaN signal and already holds the complemented
              // index of that NaN.
              if (last < -1)
                position = last;
              else
              {
                // Swaps the pivot into the slot just after the ≤ block. Every value left of
                // position is then ≤ the pivot and every value right of it is larger, which is the
                // pivot's place in sorted order.
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            // A NaN met while selecting ends the search and is returned, so a range containing NaN
            // can yield NaN in place of the k-th value.
            if (position < 0)
              return arr[~position];
            // rank is the pivot's 1-based place in the current range. Example: left 0 and position
            // 2 give rank 3. With k = 2 the search goes on in [0, 1]; with k = 5 it goes on in [3,
            // right], looking for the 2nd smallest there.
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            if (k < rank)
              right = position - 1;
            else
            {
              // The rank values at or left of position are dropped, so k is rebased to the new
              // range.
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne, including the complemented-index signal for
        /// NaN; it serves SelectKthOrderStatisticTwo.
        /// </summary>
        internal static int PartitionByPivotTwo(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            // NaN is found by self-inequality; the scan stops and the complemented index of the
            // NaN is returned.
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        ///<summary>Returns the element with index k.
        ///<para>
        ///quick select algorithm (Hoare)
        ///</para>
        ///</summary>
        ///<param name="left">the start index of the sequence of integers in the element list</param>
        ///<param name="right">the end index of the sequence of integers in the element list</param>
        ///<param name="k">index of the element</param>
        ///<param name="arr">The elemnt list</param>
        internal static double SelectKthOrderStatisticTwo(int left, int right, int k, double[] arr)
        {
          // Same selection as SelectKthOrderStatisticOne, partitioning through
          // PartitionByPivotTwo. InterpolatedQuantileOne calls it second, for rank a + 1, on the
          // array the first selection has already reordered; selection gives the same value
          // whatever the input order.
          while (true)
          {
            if (left == right)
              return arr[left];
            // Random pivot inside [left, right], as in the other selections.
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              // i starts at left − 1 so that the ≤ block is empty before the scan.
              int last = PartitionByPivotTwo(right, arr, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            if (position < 0)
              return arr[~position];
            // 1-based rank of the pivot in the current range, compared with k to choose the side
            // to keep.
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            if (k < rank)
              right = position - 1;
            else
            {
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Interpolates linearly between the a-th and (a + 1)-th smallest values of data, counted
        /// from 1, with weight h − a, the fractional part of the position h. Ranks below 1 fall
        /// back to a minimum scan, and ranks of Length or more to a maximum scan. Both selections
        /// reorder data in place, so callers hand over a copy; unitVar carries no data.
        /// </summary>
        internal static double InterpolatedQuantileOne(double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          double lower;
          // A rank of 0 or less has no order statistic, so the minimum is found by a linear scan.
          if (a <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < lower)
                lower = data[index];
            }
          }
          else if (a > data.Length - 1)
          {
            // A rank equal to or above the length is served by a maximum scan; for a = Length this
            // is the same value the selection would give.
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > lower)
                lower = data[index];
            }
          }
          else
            lower = SelectKthOrderStatisticOne(0, data.Length - 1, a, data);
          // The upper neighbour uses rank a + 1 with the same clamping, so a = Length − 1 already
          // takes the maximum branch.
          int next = a + 1;
          double upper;
          if (next <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < upper)
                upper = data[index];
            }
          }
          else if (next > data.Length - 1)
          {
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > upper)
                upper = data[index];
            }
          }
          else
            upper = SelectKthOrderStatisticTwo(0, data.Length - 1, next, data);
          // Example with data 10, 20, 30, 40 and q = 0.5: h = (4 + 1/3)·0.5 + 1/3 = 2.5, a = 2,
          // lower = 20 and upper = 30, so the result is 20 + 0.5·10 = 25. When h is whole the
          // weight is 0 and lower is returned.
          return lower + (h - a) * (upper - lower);
        }

        /// <summary>
        /// Handles the top end of the quantile range. If the position a reaches past the data or q
        /// is exactly 1, the answer is the maximum, or NaN when any value is NaN. Other positions
        /// go to InterpolatedQuantileOne; LowerQuantileOrMin has already dealt with the bottom end.
        /// </summary>
        internal static double UpperQuantileOrMax(double q, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a >= data.Length || q == 1.0)
          {
            // CapturedValueMatchB compares with double.Equals, which, unlike ==, treats NaN as
            // equal to NaN, so this predicate finds NaN entries.
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchB(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            // The scan stops at the first NaN found.
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            // Reached only with no NaN present, so the > comparisons see ordered values.
            double max = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > max)
                max = data[index];
            }
            return max;
          }
          // null stands for the F# unit argument.
          return InterpolatedQuantileOne(data, h, a, null);
        }

        /// <summary>
        /// Entry point for one quantile of data at position h with whole part a. When a ≤ 0 or q =
        /// 0 the result is the minimum, or NaN if any value is NaN; other cases go on to
        /// UpperQuantileOrMax. Example: 4 means and q = 0.05 give h = (4 + 1/3)·0.05 + 1/3 ≈ 0.55
        /// and a = 0, so the minimum is returned. Callers have already rejected q outside [0, 1]
        /// and empty data.
        /// </summary>
        internal static double LowerQuantileOrMin(double q, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a <= 0 || q == 0.0)
          {
            // Equality is tested through double.Equals so that NaN matches NaN; == would never
            // match.
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchA(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double min = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < min)
                min = data[index];
            }
            return min;
          }
          // The bottom end is handled, so the top end and interpolation are checked next.
          return UpperQuantileOrMax(q, data, h, a, null);
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne; SelectKthOrderStatisticThree uses it.
        /// </summary>
        internal static int PartitionByPivotThree(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        /// <summary>
        /// Finds the k-th smallest value (k from 1) of arr[left .. right] with the same logic as
        /// SelectKthOrderStatisticOne, but partitioning with PartitionByPivotThree.
        /// InterpolatedQuantileTwo uses it for the lower neighbour.
        /// </summary>
        internal static double SelectKthOrderStatisticThree(int left, int right, int k, double[] arr)
        {
          while (true)
          {
            if (left == right)
              return arr[left];
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              // The pivot moves to the right end before partitioning.
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              int last = PartitionByPivotThree(right, arr, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            // A negative position means a NaN was met, and that NaN is returned.
            if (position < 0)
              return arr[~position];
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            if (k < rank)
              right = position - 1;
            else
            {
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne; SelectKthOrderStatisticFour uses it.
        /// </summary>
        internal static int PartitionByPivotFour(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            // NaN stops the scan and is reported as a complemented index.
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        ///<summary>Returns the element with index k.
        ///<para>
        ///quick select algorithm (Hoare)
        ///</para>
        ///</summary>
        ///<param name="left">the start index of the sequence of integers in the element list</param>
        ///<param name="right">the end index of the sequence of integers in the element list</param>
        ///<param name="k">index of the element</param>
        ///<param name="arr">The elemnt list</param>
        internal static double SelectKthOrderStatisticFour(int left, int right, int k, double[] arr)
        {
          // Same selection as SelectKthOrderStatisticOne, here picking the upper neighbour (rank a
          // + 1) for InterpolatedQuantileTwo.
          while (true)
          {
            if (left == right)
              return arr[left];
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              // Partition of arr[left .. right − 1], starting with an empty ≤ block.
              int last = PartitionByPivotFour(right, arr, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            if (position < 0)
              return arr[~position];
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            // The wanted rank lies left of the pivot, so the range shrinks to end just before it
            // and k stays the same.
            if (k < rank)
              right = position - 1;
            else
            {
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Same interpolation as InterpolatedQuantileOne, selecting through
        /// SelectKthOrderStatisticThree and Four; UpperQuantileOrMaxChecked calls it, and data is
        /// reordered in place.
        /// </summary>
        internal static double InterpolatedQuantileTwo(double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          double lower;
          if (a <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < lower)
                lower = data[index];
            }
          }
          else if (a > data.Length - 1)
          {
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > lower)
                lower = data[index];
            }
          }
          else
            lower = SelectKthOrderStatisticThree(0, data.Length - 1, a, data);
          // Upper neighbour rank, clamped to the minimum or maximum like the lower one.
          int next = a + 1;
          double upper;
          if (next <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < upper)
                upper = data[index];
            }
          }
          else if (next > data.Length - 1)
          {
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > upper)
                upper = data[index];
            }
          }
          else
            upper = SelectKthOrderStatisticFour(0, data.Length - 1, next, data);
          // The weight h − a lies in [0, 1) for h ≥ 0, so the result lies between the two
          // neighbours.
          return lower + (h - a) * (upper - lower);
        }

        /// <summary>
        /// Top-end handler for the chosen low-mean quantile in computeColumnWiseUsing. It returns
        /// the maximum (or NaN if any NaN) when a reaches past the data or quantileForLowMean is
        /// exactly 1, and otherwise calls InterpolatedQuantileTwo.
        /// </summary>
        internal static double UpperQuantileOrMaxChecked(double quantileForLowMean, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a >= data.Length || quantileForLowMean == 1.0)
          {
            // NaN is detected through Equals, as in UpperQuantileOrMax.
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchD(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double max = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > max)
                max = data[index];
            }
            return max;
          }
          return InterpolatedQuantileTwo(data, h, a, null);
        }

        /// <summary>
        /// Entry point for the quantile that sets the low mean. The bottom end (a ≤ 0 or
        /// quantileForLowMean exactly 0) returns the minimum, or NaN when any value is NaN;
        /// otherwise UpperQuantileOrMaxChecked decides. Example: 100 means and quantile 0.1 give h
        /// = (100 + 1/3)·0.1 + 1/3 ≈ 10.37 and a = 10, so the 10th and 11th smallest means are
        /// interpolated with weight ≈ 0.37.
        /// </summary>
        internal static double LowerQuantileOrMinChecked(double quantileForLowMean, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a <= 0 || quantileForLowMean == 0.0)
          {
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchC(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double min = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < min)
                min = data[index];
            }
            return min;
          }
          return UpperQuantileOrMaxChecked(quantileForLowMean, data, h, a, null);
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne; SelectKthOrderStatisticFive uses it.
        /// </summary>
        internal static int PartitionByPivotFive(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        /// <summary>
        /// Selects the lower neighbour for InterpolatedQuantileThree with the same logic as
        /// SelectKthOrderStatisticOne; it reorders arr in place and returns NaN if it meets one.
        /// </summary>
        internal static double SelectKthOrderStatisticFive(int left, int right, int k, double[] arr)
        {
          while (true)
          {
            if (left == right)
              return arr[left];
            // A random pivot keeps the expected work linear whatever the input order.
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              int last = PartitionByPivotFive(right, arr, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            // A NaN met at the pivot or during the partition is returned as the result.
            if (position < 0)
              return arr[~position];
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            if (k < rank)
              right = position - 1;
            else
            {
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne; SelectKthOrderStatisticSix uses it.
        /// </summary>
        internal static int PartitionByPivotSix(int right, double[] arr, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = arr[j];
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              double swap = arr[i];
              arr[i] = arr[j];
              arr[j] = swap;
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        ///<summary>Returns the element with index k.
        ///<para>
        ///quick select algorithm (Hoare)
        ///</para>
        ///</summary>
        ///<param name="left">the start index of the sequence of integers in the element list</param>
        ///<param name="right">the end index of the sequence of integers in the element list</param>
        ///<param name="k">index of the element</param>
        ///<param name="arr">The elemnt list</param>
        internal static double SelectKthOrderStatisticSix(int left, int right, int k, double[] arr)
        {
          // Selects rank a + 1 for InterpolatedQuantileThree with the same logic as
          // SelectKthOrderStatisticOne.
          while (true)
          {
            if (left == right)
              return arr[left];
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = arr[pivotIndex];
            int position;
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              arr[pivotIndex] = arr[right];
              arr[right] = pivot;
              int last = PartitionByPivotSix(right, arr, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                double swap = arr[last + 1];
                arr[last + 1] = arr[right];
                arr[right] = swap;
                position = last + 1;
              }
            }
            if (position < 0)
              return arr[~position];
            int rank = position - left + 1;
            if (rank == k)
              return arr[position];
            if (k < rank)
              right = position - 1;
            else
            {
              // Moving right past the pivot drops the rank values up to it from k.
              k = k - rank;
              left = position + 1;
            }
          }
        }

        /// <summary>
        /// Same interpolation as InterpolatedQuantileOne, selecting through
        /// SelectKthOrderStatisticFive and Six. UpperQuantileOrMaxAlt calls it for the quantile
        /// chart in computeColumnWiseUsing.
        /// </summary>
        internal static double InterpolatedQuantileThree(double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          double lower;
          if (a <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < lower)
                lower = data[index];
            }
          }
          else if (a > data.Length - 1)
          {
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            lower = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > lower)
                lower = data[index];
            }
          }
          else
            lower = SelectKthOrderStatisticFive(0, data.Length - 1, a, data);
          int next = a + 1;
          double upper;
          if (next <= 0)
          {
            if (data == null)
              throw new ArgumentNullException("array");
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < upper)
                upper = data[index];
            }
          }
          else if (next > data.Length - 1)
          {
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            upper = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > upper)
                upper = data[index];
            }
          }
          else
            upper = SelectKthOrderStatisticSix(0, data.Length - 1, next, data);
          return lower + (h - a) * (upper - lower);
        }

        /// <summary>
        /// Top-end handler feeding InterpolatedQuantileThree: it gives the maximum, or NaN, when a
        /// ≥ Length or q is exactly 1.
        /// </summary>
        internal static double UpperQuantileOrMaxAlt(double q, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a >= data.Length || q == 1.0)
          {
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchF(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double max = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] > max)
                max = data[index];
            }
            return max;
          }
          return InterpolatedQuantileThree(data, h, a, null);
        }

        /// <summary>
        /// Bottom-end entry point used for each point of the quantile chart when a low-mean
        /// quantile is given; it makes the same checks as LowerQuantileOrMin.
        /// </summary>
        internal static double LowerQuantileOrMinAlt(double q, double[] data, double h, int a, Microsoft.FSharp.Core.Unit unitVar)
        {
          if (a <= 0 || q == 0.0)
          {
            FSharpFunc<double, bool> isNaN = new CapturedValueMatchE(double.NaN);
            if (data == null)
              throw new ArgumentNullException("array");
            bool found = false;
            for (int index = 0; !found && index < data.Length; ++index)
              found = isNaN.Invoke(data[index]);
            if (found)
              return double.NaN;
            if (data.Length == 0)
              throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double min = data[0];
            for (int index = 1; index < data.Length; ++index)
            {
              if (data[index] < min)
                min = data[index];
            }
            return min;
          }
          return UpperQuantileOrMaxAlt(q, data, h, a, null);
        }

        ///<summary>Generates a sample from the provided distribution. Returns a value greater than or equal to <em>zero</em>.</summary>
        internal static double SampleNonNegative(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double mean, double standardDev, Microsoft.FSharp.Core.Unit unitVar0)
        {
          // Truncates the distribution at zero by rejection: draws repeat until one is not
          // negative, so the loop ends only once sampleF yields a value ≥ 0. A NaN draw also
          // leaves the loop, since NaN < 0.0 is false.
          double sample;
          do
          {
            // InvokeFast applies the curried sampleF to mean and then standardDev in one call.
            sample = FSharpFunc<double, double>.InvokeFast<double>(sampleF, mean, standardDev);
          }
          while (sample < 0.0);
          return sample;
        }

        /// <summary>
        /// Same running mean as ComputeMeanOne; ImputeSeries uses it for the mean of the non-NaN
        /// values, starting from 0 and 0.0.
        /// </summary>
        internal static double ComputeMeanTwo(IEnumerator<double> e, int n, double acc)
        {
          while (e.MoveNext())
          {
            n = n + 1;
            acc = acc + e.Current;
          }
          return n > 0 ? acc / n : double.NaN;
        }

        /// <summary>
        /// Each NaN of values is drawn around lowMean where it holds a value, else around the mean
        /// of the non-NaN values, with the spread meanToCv(centre) * centre.
        /// </summary>
        internal static IEnumerable<double> ImputeSeries(FSharpFunc<double, FSharpFunc<double, double>> sampleFunction, FSharpFunc<double, double> meanToCv, FSharpOption<double> lowMean, IEnumerable<double> values)
        {
          // The centre is chosen once per series: the shared low mean when one was set, else the
          // series' own mean. Either way the spread is CV times centre, because CV is sd over
          // mean; meanToCv takes the linear mean.
          FSharpFunc<double, double> replacer;
          // An F# option None is null at runtime, so this tests for Some. Example: a low mean of 8
          // and a fitted CV of 0.25 give a standard deviation of 2.
          if (lowMean != null)
            replacer = new NaNLowMeanReplacer(sampleFunction, lowMean.Value, meanToCv.Invoke(lowMean.Value) * lowMean.Value);
          else
          {
            // Mean of the non-NaN values only; if all values are NaN, no items remain and the mean
            // is NaN.
            double mean = ComputeMeanTwo(SeqModule.Filter<double>(NotNaNPredicate.Instance, values).GetEnumerator(), 0, 0.0);
            replacer = new NaNSampleReplacer(sampleFunction, mean, meanToCv.Invoke(mean) * mean);
          }
          // ToArray runs the mapping at once, so each NaN gets one fixed draw; a lazy Map would
          // draw new values every time the result is enumerated.
          return SeqModule.ToArray<double>(SeqModule.Map<double, double>(replacer, values));
        }

        /// <summary>
        /// <para>Imputes missing values (NaN) in a series by picking random values around the series' mean as defined by truncated normal distribution.</para>
        /// <para>This works well with exactly normal distribued data, such as simulated peptide data.</para>
        /// </summary>
        /// <param name="sampleFunction">Function yielding missing observations and comparing them to a theoretical underlying distribution</param>
        /// <param name="minCountsForVarEst">Minimum counts required to estimate the variance of a feature - otherwise the feature is not imputed</param>
        /// <param name="quantileForLowMean">If specified, the quantile of the mean abundances that is used as the mean for the imputation.</param>
        /// <param name="learnVarianceMeanDependence">Function to Yield a function working on the log2 of the mean to approximate an estimate of the variance (using the coefficient of variation (cv) from the mean across all samples)</param>
        /// <param name="grouped">Must be grouped as (Row,Column)</param>
        /// <returns>The imputed frame</returns>
        public static Frame<string, string> computeColumnWiseUsing(FSharpFunc<double, FSharpFunc<double, double>> sampleFunction, int minCountsForVarEst, FSharpOption<double> quantileForLowMean, FSharpFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<double, double>> learnVarianceMeanDependence, Frame<Tuple<string, string>, string> grouped)
        {
          // Reduces each column of grouped to a (mean, CV) pair over its non-NaN values. Columns
          // with fewer than minCountsForVarEst values, or with a NaN CV, are dropped, and the
          // pairs are sorted by mean ascending.
          Tuple<double, double>[] meanToCv = ArrayModule.SortBy<Tuple<double, double>, double>(FirstItemSelector.Instance, ArrayModule.Filter<Tuple<double, double>>(NonNaNPairFilter.Instance, ArrayModule.OfSeq<Tuple<double, double>>(Series.Map<string, Series<Tuple<string, string>, double>, Tuple<double, double>>(new GeneStatsMapper(minCountsForVarEst), FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped)).Values)));
          // Moves the means to log2 scale, where the CV fit is learned; example: a mean of 16
          // becomes 4.
          Tuple<double, double>[] log2MeanToCv = new Tuple<double, double>[meanToCv.Length];
          for (int index = 0; index < log2MeanToCv.Length; ++index)
            log2MeanToCv[index] = new Tuple<double, double>(Math.Log(meanToCv[index].Item1, 2.0), meanToCv[index].Item2);

          // The CVs alone feed the outlier borders.
          double[] cvs = new double[log2MeanToCv.Length];
          for (int index = 0; index < cvs.Length; ++index)
            cvs[index] = log2MeanToCv[index].Item2;
          // Tukey fences with factor 1.5 on the CVs; pairs whose CV lies outside them are dropped
          // before fitting, so extreme CVs do not pull the curve.
          Outliers.OutlierBorders borders = Outliers.tukey(1.5, cvs);
          // Comparisons are strict, so a CV exactly on a border is dropped too. The filter keeps
          // the sorted order.
          Tuple<double, double>[] filtered = ArrayModule.Filter<Tuple<double, double>>(new OutlierBorderFilter(borders), log2MeanToCv);

          // learnVarianceMeanDependence turns the kept (log2 mean, CV) pairs into a function from
          // log2 mean to CV. It is wrapped once and used both for the chart and for every
          // imputation.
          FSharpFunc<double, double> log2MeanToCvFit = new FittedCvFunction(learnVarianceMeanDependence.Invoke(filtered));
          // The fitted curve evaluated at each kept log2 mean, for the spline trace.
          Tuple<double, double>[] fitted = new Tuple<double, double>[filtered.Length];
          for (int index = 0; index < fitted.Length; ++index)
            fitted[index] = new Tuple<double, double>(filtered[index].Item1, log2MeanToCvFit.Invoke(filtered[index].Item1));
          // x and y columns of the kept pairs, for the density trace.
          double[] log2Means = new double[filtered.Length];
          for (int index = 0; index < log2Means.Length; ++index)
            log2Means[index] = filtered[index].Item1;
          double[] cvValues = new double[filtered.Length];
          for (int index = 0; index < cvValues.Length; ++index)
            cvValues[index] = filtered[index].Item2;

          // Density of the empirical (log2 mean, CV) pairs.
          GenericChart empiricalChart = Chart.withTraceInfo(FSharpOption<string>.Some("mean to CV empirical"), null, null, null, null, null).Invoke(Chart.combine(new GenericChart[] { Plotly.NET.Chart2D_Splom.Chart.PointDensity<double, double>(log2Means, cvValues, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null) }));
          // Spline through the fitted points, which are in ascending mean order because the sort
          // happened before the filters.
          GenericChart fittedChart = Chart.withTraceInfo(FSharpOption<string>.Some("mean Vs. CV fitted"), null, null, null, null, null).Invoke(Plotly.NET.Chart2D_Scatter.Chart.Spline<double, double, IConvertible>(fitted, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
          // Both traces in one chart with axis titles.
          GenericChart meanToCvChart = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("CV"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(mean Abundance)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(new GenericChart[] { empiricalChart, fittedChart })));

          // Holds the shared imputation centre; None means each series is centred on its own mean.
          // ImputeSequenceFunction keeps this ref and reads its contents on each call, so it must
          // be set before the mapping runs.
          FSharpRef<FSharpOption<double>> lowMean = new FSharpRef<FSharpOption<double>>(null);
          // Back to linear scale; only columns that survived the NaN and outlier filters
          // contribute.
          double[] means = new double[filtered.Length];
          for (int index = 0; index < means.Length; ++index)
            means[index] = Math.Pow(2.0, filtered[index].Item1);

          GenericChart quantileChart;
          // With no low-mean quantile, lowMean stays None and the quantile curve is built only for
          // the chart.
          if (quantileForLowMean == null)
          {
            lowMean.contents = null;
            // Grid from 0.05 to 0.95 in steps of 0.05.
            double[] quantiles = SeqModule.ToArray<double>(Microsoft.FSharp.Core.Operators.CreateSequence<double>(Microsoft.FSharp.Core.Operators.OperatorIntrinsics.RangeDouble(0.05, 0.05, 0.95)));
            Tuple<double, double>[] quantileToAbundance = new Tuple<double, double>[quantiles.Length];
            for (int index = 0; index < quantileToAbundance.Length; ++index)
            {
              double q = quantiles[index];
              // A fresh copy for each q, because the selection reorders its array.
              double[] data = ArrayModule.Copy<double>(means);
              // Position formula h = (N + 1/3)·q + 1/3; the cast truncates, which floors it since
              // h ≥ 1/3. Example: N = 4 and q = 0.5 give h = 2.5 and a = 2.
              double h = (data.Length + 1.0 / 3.0) * q + 1.0 / 3.0;
              int a = (int) h;
              // A q outside [0, 1] or an empty set of means gives NaN without calling the quantile
              // code.
              double abundance = q < 0.0 || q > 1.0 || data.Length == 0 ? double.NaN : LowerQuantileOrMin(q, data, h, a, null);
              quantileToAbundance[index] = new Tuple<double, double>(q, abundance);
            }
            // One point per grid quantile.
            GenericChart pointChart = Chart.withTraceInfo(FSharpOption<string>.Some("quantiles VS Abundance"), null, null, null, null, null).Invoke(Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(quantileToAbundance, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            quantileChart = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Quantiles"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(new GenericChart[] { pointChart })));
          }
          else
          {
            // When a quantile is given, the value of the feature means at that quantile becomes
            // the shared centre.
            double quantile = quantileForLowMean.Value;
            double[] data = ArrayModule.Copy<double>(means);
            double h = (data.Length + 1.0 / 3.0) * quantile + 1.0 / 3.0;
            int a = (int) h;
            // Same position formula and range checks as in the chart loop.
            double lowMeanValue = quantile < 0.0 || quantile > 1.0 || data.Length == 0 ? double.NaN : LowerQuantileOrMinChecked(quantile, data, h, a, null);
            // Stored before ImputeSequenceFunction is created.
            lowMean.contents = FSharpOption<double>.Some(lowMeanValue);
            // Grid from 0 to 0.95 in steps of 0.05, whose first entry FirstQuantileReplacer swaps
            // for 0.01, so the chart starts at q = 0.01 instead of 0.
            double[] quantiles = ArrayModule.MapIndexed<double, double>(FirstQuantileReplacer.Instance, SeqModule.ToArray<double>(Microsoft.FSharp.Core.Operators.CreateSequence<double>(Microsoft.FSharp.Core.Operators.OperatorIntrinsics.RangeDouble(0.0, 0.05, 0.95))));
            Tuple<double, double>[] quantileToAbundance = new Tuple<double, double>[quantiles.Length];
            for (int index = 0; index < quantileToAbundance.Length; ++index)
            {
              double q = quantiles[index];
              // A fresh copy per point, because selection reorders it.
              double[] values = ArrayModule.Copy<double>(means);
              double position = (values.Length + 1.0 / 3.0) * q + 1.0 / 3.0;
              int rank = (int) position;
              double abundance = q < 0.0 || q > 1.0 || values.Length == 0 ? double.NaN : LowerQuantileOrMinAlt(q, values, position, rank, null);
              quantileToAbundance[index] = new Tuple<double, double>(q, abundance);
            }
            GenericChart pointChart = Chart.withTraceInfo(FSharpOption<string>.Some("quantiles VS Abundance"), null, null, null, null, null).Invoke(Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(quantileToAbundance, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            // Extra trace marking the chosen quantile and its abundance.
            GenericChart selectedChart = Chart.withTraceInfo(FSharpOption<string>.Some("selected quantile"), null, null, null, null, null).Invoke(Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(new double[] { quantile }, new double[] { lowMeanValue }, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            quantileChart = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Quantiles"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(new GenericChart[] { pointChart, selectedChart })));
          }

          // The per-series imputer combines the sampler, the fitted log2-mean-to-CV curve and the
          // lowMean ref.
          FSharpFunc<IEnumerable<double>, IEnumerable<double>> sampleSeries = new ImputeSequenceFunction(sampleFunction, log2MeanToCvFit, lowMean);
          // The identity selector keeps every column as it is; the frame is then rebuilt from them
          // with a linear row index and array-backed vectors.
          Series<string, Series<Tuple<string, string>, double>> columns = Series.Map<string, Series<Tuple<string, string>, double>, Series<Tuple<string, string>, double>>(IdentitySeriesSelector.Instance, FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped));
          // mapColWiseGroupedByFactorLevels receives the imputer and the rebuilt frame, and the
          // frame it returns is the result.
          return MetaXa.MetaXaCore.Map.mapColWiseGroupedByFactorLevels(sampleSeries, Deedle.FrameUtils.fromColumns<Tuple<string, string>, string, Series<Tuple<string, string>, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, columns));
        }

        [Serializable]
        internal sealed partial class MeanEstimatorFunction<TKey> : FSharpFunc<Series<TKey, double>, double>
        {
          /// <summary>
          /// Least number of non-NaN values needed for a mean.
          /// </summary>
          public int MinCount;

          internal MeanEstimatorFunction(int minCount) => this.MinCount = minCount;

          /// <summary>
          /// The mean of the non-NaN values, or NaN when fewer than MinCount are there.
          /// </summary>
          public override double Invoke(Series<TKey, double> s)
          {
            // NaN values are removed through NotNaNPredicate before counting.
            double[] values = ArrayModule.Filter<double>(NotNaNPredicate.Instance, ArrayModule.OfSeq<double>(s.Values));
            // The threshold is inclusive. Example: MinCount 3 and values 1, NaN, 5 leave two
            // values, so the result is NaN.
            return values.Length >= this.MinCount ? ComputeMeanOne(((IEnumerable<double>) values).GetEnumerator(), 0, 0.0) : double.NaN;
          }
        }

        [Serializable]
        internal sealed partial class CvEstimatorFunction<TKey> : FSharpFunc<Series<TKey, double>, double>
        {
          /// <summary>
          /// Least number of non-NaN values needed for a CV.
          /// </summary>
          public int MinCount;

          internal CvEstimatorFunction(int minCount) => this.MinCount = minCount;

          /// <summary>
          /// The coefficient of variation of the non-NaN values, or NaN when fewer than MinCount
          /// are there.
          /// </summary>
          public override double Invoke(Series<TKey, double> s)
          {
            double[] values = ArrayModule.Filter<double>(NotNaNPredicate.Instance, ArrayModule.OfSeq<double>(s.Values));
            // The threshold is inclusive; even when it is met, fewer than two values still give
            // NaN from ComputeCoefficientOfVariation.
            return values.Length >= this.MinCount ? ComputeCoefficientOfVariation(((IEnumerable<double>) values).GetEnumerator(), 0, 0.0, 0.0) : double.NaN;
          }
        }

        /// <summary>
        /// Sort key for (mean, CV) pairs: the mean.
        /// </summary>
        [Serializable]
        internal sealed class FirstItemSelector : FSharpFunc<Tuple<double, double>, double>
        {
          internal FirstItemSelector()
          {
          }

          public override sealed double Invoke(Tuple<double, double> x) => x.Item1;

          /// <summary>
          /// The selector holds no state, so one shared instance serves every call.
          /// </summary>
          internal static readonly FirstItemSelector Instance = new FirstItemSelector();
        }

        [Serializable]
        internal sealed class NonNaNPairFilter : FSharpFunc<Tuple<double, double>, bool>
        {
          internal NonNaNPairFilter()
          {
          }

          /// <summary>
          /// double.NaN.Equals(x) is true only for NaN, so pairs with NaN in either slot are
          /// removed.
          /// </summary>
          public override sealed bool Invoke(Tuple<double, double> x) => !double.NaN.Equals(x.Item1) && !double.NaN.Equals(x.Item2);

          internal static readonly NonNaNPairFilter Instance = new NonNaNPairFilter();
        }

        /// <summary>
        /// Maps one column to its (mean, CV) pair, both gated by minCountsForVarEst.
        /// </summary>
        [Serializable]
        internal sealed class GeneStatsMapper : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Tuple<double, double>>
        {
          public int minCountsForVarEst;

          internal GeneStatsMapper(int minCountsForVarEst) => this.minCountsForVarEst = minCountsForVarEst;

          /// <summary>
          /// The column key is not used, and new estimator objects are built on each call.
          /// </summary>
          public override Tuple<double, double> Invoke(string geneID, Series<Tuple<string, string>, double> s) => new Tuple<double, double>(CreateMeanEstimator<Tuple<string, string>>(this.minCountsForVarEst).Invoke(s), CreateCvEstimator<Tuple<string, string>>(this.minCountsForVarEst).Invoke(s));
        }

        /// <summary>
        /// Keeps (log2 mean, CV) pairs whose CV lies strictly inside the Tukey borders.
        /// </summary>
        [Serializable]
        internal sealed class OutlierBorderFilter : FSharpFunc<Tuple<double, double>, bool>
        {
          public Outliers.OutlierBorders borders;

          internal OutlierBorderFilter(Outliers.OutlierBorders borders) => this.borders = borders;

          public override sealed bool Invoke(Tuple<double, double> x) => x.Item2 > this.borders.Lower && x.Item2 < this.borders.Upper;
        }

        /// <summary>
        /// Thin wrapper, so the fit is invoked through one object.
        /// </summary>
        [Serializable]
        internal sealed class FittedCvFunction : FSharpFunc<double, double>
        {
          public FSharpFunc<double, double> InnerFunction;

          internal FittedCvFunction(FSharpFunc<double, double> innerFunction) => this.InnerFunction = innerFunction;

          public override sealed double Invoke(double x) => this.InnerFunction.Invoke(x);
        }

        /// <summary>
        /// Predicate that tests equality with the captured value through double.Equals. With NaN
        /// captured it matches NaN, which == never does; LowerQuantileOrMin uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchA : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchA(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        /// <summary>
        /// Same predicate as CapturedValueMatchA; UpperQuantileOrMax uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchB : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchB(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        /// <summary>
        /// Same predicate; LowerQuantileOrMinChecked uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchC : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchC(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        /// <summary>
        /// Same predicate; UpperQuantileOrMaxChecked uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchD : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchD(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        /// <summary>
        /// Index-aware map over the quantile grid.
        /// </summary>
        [Serializable]
        internal sealed class FirstQuantileReplacer : OptimizedClosures.FSharpFunc<int, double, double>
        {
          internal FirstQuantileReplacer()
          {
          }

          /// <summary>
          /// Only the first entry changes: index 0 gets 0.01 and every other index keeps its q.
          /// </summary>
          public override sealed double Invoke(int i, double q) => i != 0 ? q : 0.01;

          internal static readonly FirstQuantileReplacer Instance = new FirstQuantileReplacer();
        }

        /// <summary>
        /// Same predicate; LowerQuantileOrMinAlt uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchE : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchE(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        /// <summary>
        /// Same predicate; UpperQuantileOrMaxAlt uses it.
        /// </summary>
        [Serializable]
        internal sealed class CapturedValueMatchF : FSharpFunc<double, bool>
        {
          public double matchValue;

          internal CapturedValueMatchF(double matchValue) => this.matchValue = matchValue;

          public override sealed bool Invoke(double x) => this.matchValue.Equals(x);
        }

        [Serializable]
        internal sealed class NotNaNPredicate : FSharpFunc<double, bool>
        {
          internal NotNaNPredicate()
          {
          }

          /// <summary>
          /// True for every value except NaN, since NaN.Equals matches NaN only.
          /// </summary>
          public override sealed bool Invoke(double x) => !double.NaN.Equals(x);

          internal static readonly NotNaNPredicate Instance = new NotNaNPredicate();
        }

        /// <summary>
        /// Replaces NaN with a non-negative draw around the series' own mean; other values pass
        /// through unchanged.
        /// </summary>
        [Serializable]
        internal sealed class NaNSampleReplacer : FSharpFunc<double, double>
        {
          public FSharpFunc<double, FSharpFunc<double, double>> sampleF;

          public double mean;

          public double standardDev;

          internal NaNSampleReplacer(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double mean, double standardDev)
          {
            this.sampleF = sampleF;
            this.mean = mean;
            this.standardDev = standardDev;
          }

          /// <summary>
          /// Each NaN gets its own independent draw.
          /// </summary>
          public override sealed double Invoke(double x) => !double.NaN.Equals(x) ? x : SampleNonNegative(this.sampleF, this.mean, this.standardDev, null);
        }

        /// <summary>
        /// Same replacement as NaNSampleReplacer, centred on the shared low mean.
        /// </summary>
        [Serializable]
        internal sealed class NaNLowMeanReplacer : FSharpFunc<double, double>
        {
          public FSharpFunc<double, FSharpFunc<double, double>> sampleF;

          public double lowMean;

          public double standardDev;

          internal NaNLowMeanReplacer(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double lowMean, double standardDev)
          {
            this.sampleF = sampleF;
            this.lowMean = lowMean;
            this.standardDev = standardDev;
          }

          public override sealed double Invoke(double x) => !double.NaN.Equals(x) ? x : SampleNonNegative(this.sampleF, this.lowMean, this.standardDev, null);
        }

        /// <summary>
        /// Accepts a linear mean and applies the fit to its log2, because the fit was learned on
        /// log2 means; example: 32 is passed to the fit as 5.
        /// </summary>
        [Serializable]
        internal sealed class Log2MeanToCvMapper : FSharpFunc<double, double>
        {
          public FSharpFunc<double, double> log2MeanToCv;

          internal Log2MeanToCvMapper(FSharpFunc<double, double> log2MeanToCv) => this.log2MeanToCv = log2MeanToCv;

          public override sealed double Invoke(double x) => this.log2MeanToCv.Invoke(Math.Log(x, 2.0));
        }

        /// <summary>
        /// Per-series imputer handed to the column-wise mapper.
        /// </summary>
        [Serializable]
        internal sealed class ImputeSequenceFunction : FSharpFunc<IEnumerable<double>, IEnumerable<double>>
        {
          public FSharpFunc<double, FSharpFunc<double, double>> sampleFunction;

          public FSharpFunc<double, double> log2MeanToCv;

          /// <summary>
          /// Despite its name, this holds the ref with the low mean itself, not a quantile.
          /// </summary>
          public FSharpRef<FSharpOption<double>> quantileForLowMean;

          internal ImputeSequenceFunction(FSharpFunc<double, FSharpFunc<double, double>> sampleFunction, FSharpFunc<double, double> log2MeanToCv, FSharpRef<FSharpOption<double>> quantileForLowMean)
          {
            this.sampleFunction = sampleFunction;
            this.log2MeanToCv = log2MeanToCv;
            this.quantileForLowMean = quantileForLowMean;
          }

          /// <summary>
          /// The ref's contents are read at call time, and a new Log2MeanToCvMapper is built on
          /// each call.
          /// </summary>
          public override sealed IEnumerable<double> Invoke(IEnumerable<double> x) => ImputeSeries(this.sampleFunction, new Log2MeanToCvMapper(this.log2MeanToCv), this.quantileForLowMean.contents, x);
        }

        /// <summary>
        /// Turns a series' values into an array.
        /// </summary>
        [Serializable]
        internal sealed class SeriesToArrayConverter : FSharpFunc<Series<Tuple<string, string>, double>, double[]>
        {
          internal SeriesToArrayConverter()
          {
          }

          public override double[] Invoke(Series<Tuple<string, string>, double> x) => ArrayModule.OfSeq<double>(x.Values);

          internal static readonly SeriesToArrayConverter Instance = new SeriesToArrayConverter();
        }

        /// <summary>
        /// Keeps (key, values) groups with more than one value.
        /// </summary>
        [Serializable]
        internal sealed class MultiSampleGroupFilter : FSharpFunc<Tuple<string, double[]>, bool>
        {
          internal MultiSampleGroupFilter()
          {
          }

          public override sealed bool Invoke(Tuple<string, double[]> group) => group.Item2.Length > 1;

          internal static readonly MultiSampleGroupFilter Instance = new MultiSampleGroupFilter();
        }

        /// <summary>
        /// Ignores its input and yields NaN.
        /// </summary>
        [Serializable]
        internal sealed class NaNConstantFunction : FSharpFunc<double, double>
        {
          internal NaNConstantFunction()
          {
          }

          public override sealed double Invoke(double s) => double.NaN;

          internal static readonly NaNConstantFunction Instance = new NaNConstantFunction();
        }

        [Serializable]
        internal sealed partial class IdentitySeriesSelector : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Series<Tuple<string, string>, double>>
        {
          internal IdentitySeriesSelector()
          {
          }

          /// <summary>
          /// Returns each column unchanged; the key is ignored.
          /// </summary>
          public override Series<Tuple<string, string>, double> Invoke(string columnKey, Series<Tuple<string, string>, double> s) => s;

          internal static readonly IdentitySeriesSelector Instance = new IdentitySeriesSelector();
        }
      }
    }

    /// <summary>
    /// Normalizations that act on a whole frame; MedianOfRatios is the one here.
    /// </summary>
    public static class Global
    {
      /// <summary>With Median of Ratios</summary>
      public static class MedianOfRatios
      {
        /// <summary>
        /// Swaps two slots of items in place.
        /// </summary>
        internal static void SwapItems(int left, int right, double[] items)
        {
          double swap = items[left];
          items[left] = items[right];
          items[right] = swap;
        }

        /// <summary>
        /// Largest of cMax and input[index .. rightIndex], with both bounds inclusive; an empty
        /// range returns cMax, and a NaN element never wins the &lt; comparison.
        /// </summary>
        internal static double FindMaxInRange(double cMax, int index, int rightIndex, double[] input)
        {
          while (index <= rightIndex)
          {
            if (cMax < input[index])
              cMax = input[index];
            ++index;
          }
          return cMax;
        }

        /// <summary>
        /// Same partition pass as PartitionByPivotOne, over items[j .. right − 1] with the pivot at
        /// items[right] and swapping through SwapItems. A NaN stops it and comes back as its
        /// complemented index.
        /// </summary>
        internal static int PartitionItemsByPivot(double[] items, int right, double pivot, int i, int j)
        {
          while (j < right)
          {
            double value = items[j];
            if (value != value)
            {
              i = ~j;
              j = right;
            }
            else if (value <= pivot)
            {
              ++i;
              SwapItems(i, j, items);
              ++j;
            }
            else
              ++j;
          }
          return i;
        }

        /// <summary>
        /// Selects the value at 0-based index k of items[left .. right], comparing k with position
        /// directly instead of with a rank. On success, items[0 .. position − 1] all hold values ≤
        /// items[position], which the even-length case relies on. It returns the two middle values
        /// for even lengths, or the middle value twice for odd ones.
        /// </summary>
        internal static Tuple<double, double> SelectMedianPair(double[] items, int left, int right, int k)
        {
          int position;
          while (true)
          {
            // Random pivot in [left, right]; a one-slot range picks that slot, partitions nothing
            // and lands at position = left.
            int pivotIndex = left + FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1);
            double pivot = items[pivotIndex];
            // A NaN pivot is stored as a complemented index and returned below as a NaN pair.
            if (pivot != pivot)
              position = ~pivotIndex;
            else
            {
              SwapItems(pivotIndex, right, items);
              // i starts one before left, so the ≤ block begins empty.
              int last = PartitionItemsByPivot(items, right, pivot, left - 1, left);
              if (last < -1)
                position = last;
              else
              {
                SwapItems(last + 1, right, items);
                position = last + 1;
              }
            }
            // A NaN met in the scanned ranges makes both halves NaN, so the median is NaN.
            if (position < 0)
              return new Tuple<double, double>(double.NaN, double.NaN);
            // If the pivot is left of k, the search goes right of it; if it equals k, the search
            // is done; if it is right of k, the search goes left of it. k needs no rebasing
            // because it is an absolute index.
            if (position < k)
              left = position + 1;
            else if (position <= k)
              break;
            else
              right = position - 1;
          }
          // Even length: the lower middle value is the largest value left of position, found by a
          // scan. Example: 3, 1, 4, 2 with k = 2 puts 3 at index 2 with 1 and 2 before it, giving
          // (2, 3).
          if (items.Length % 2 == 0)
            return new Tuple<double, double>(FindMaxInRange(items[position - 1], 0, position - 1, items), items[position]);
          // Odd length: the single middle value serves for both halves. Example: 5, 1, 3 with k =
          // 1 gives (3, 3).
          return new Tuple<double, double>(items[position], items[position]);
        }

        /// <summary>
        /// <para>This Functions used the median-of-ratios method to correct for global effects (size bias) in the data.</para>
        /// <para>Each feature is divided by its median; the median of these ratios per sample is the correction factor by which the sample is divided.</para>
        /// </summary>
        /// <param name="data">The frame to normalize; each column is a feature, each row a sample.</param>
        /// <returns>The normalized frame and charts of the initial medians, the correction factors and the corrected medians per sample.</returns>
        public static Tuple<Frame<string, string>, GenericChart, GenericChart, GenericChart> medianOfRatiosWide(Frame<string, string> data)
        {
          // Drops every column with missing values, then divides each remaining column by its own
          // median through MedianRatioCalculator.
          Series<string, Series<string, double>> ratioColumns = Series.Map<string, Series<string, double>, Series<string, double>>(MedianRatioCalculator.Instance, FrameModule.GetColumns<string, string, double>(FrameModule.DropSparseColumns<string, string>(data)));
          Frame<string, string> frame = Deedle.FrameUtils.fromColumns<string, string, Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, ratioColumns);
          // Transposing makes the samples the columns, so each per-column median is a sample's
          // median over the kept features' ratios, its correction factor. Example: ratios 0.8, 1.0
          // and 1.3 give a factor of 1.0.
          Series<string, double> correctionFactorPerSample = Deedle.Stats.median<string, string>(FrameModule.Transpose<string, string>(frame));
          // Divides every column of the full data, including those dropped for the ratios, by the
          // factor of the matching sample key.
          Series<string, Series<string, double>> correctedColumns = Series.Map<string, Series<string, double>, Series<string, double>>(new CorrectionFactorDivider(correctionFactorPerSample), FrameModule.GetColumns<string, string, double>(data));
          Frame<string, string> normalizedTarget = Deedle.FrameUtils.fromColumns<string, string, Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, correctedColumns);

          // Per-sample medians of the raw data, over features without missing values, as a bar
          // chart.
          GenericChart initialMediansColumns = Plotly.NET.Chart2D_Bar.Chart.Column<string, double, IConvertible, IConvertible, IConvertible>(Series.GetObservations<string, double>(Deedle.Stats.median<string, string>(FrameModule.DropSparseRows<string, string>(FrameModule.Transpose<string, string>(data)))), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
          GenericChart initialMedians = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Median of Initial Abundances"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("SampleId"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(initialMediansColumns));

          // One bar per sample for the correction factors.
          GenericChart correctionFactorColumns = Plotly.NET.Chart2D_Bar.Chart.Column<string, double, IConvertible, IConvertible, IConvertible>(Series.GetObservations<string, double>(correctionFactorPerSample), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
          GenericChart correctionFactors = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Correction Factor."), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("SampleId"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(correctionFactorColumns));

          // The same per-sample medians after correction, for comparison with the first chart.
          GenericChart correctedMediansColumns = Plotly.NET.Chart2D_Bar.Chart.Column<string, double, IConvertible, IConvertible, IConvertible>(Series.GetObservations<string, double>(Deedle.Stats.median<string, string>(FrameModule.DropSparseRows<string, string>(FrameModule.Transpose<string, string>(normalizedTarget)))), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
          GenericChart correctedMedians = Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Median of corrected abundances"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("SampleId"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(correctedMediansColumns));

          // The normalized frame comes first, then the three charts in the order initial medians,
          // correction factors, corrected medians.
          return new Tuple<Frame<string, string>, GenericChart, GenericChart, GenericChart>(normalizedTarget, initialMedians, correctionFactors, correctedMedians);
        }

        /// <summary>
        /// Divides each value by a captured median; the key is ignored.
        /// </summary>
        [Serializable]
        internal sealed class MedianNormalizer : OptimizedClosures.FSharpFunc<string, double, double>
        {
          public double median;

          internal MedianNormalizer(double median) => this.median = median;

          public override sealed double Invoke(string x, double sample) => sample / this.median;
        }

        /// <summary>
        /// Maps a column to its values divided by the column's median.
        /// </summary>
        [Serializable]
        internal sealed class MedianRatioCalculator : OptimizedClosures.FSharpFunc<string, Series<string, double>, Series<string, double>>
        {
          internal MedianRatioCalculator()
          {
          }

          public override sealed Series<string, double> Invoke(string geneID, Series<string, double> s)
          {
            double[] values = SeqModule.ToArray<double>(s.Values);
            double median;
            // An empty column gets NaN as its median.
            if (values.Length > 0)
            {
              // A copy, because SelectMedianPair reorders the array it gets.
              double[] items = ArrayModule.Copy<double>(values);
              // k = Length / 2 is the upper middle index for even lengths (4 gives 2) and the
              // middle index for odd ones (3 gives 1).
              Tuple<double, double> tuple = SelectMedianPair(items, 0, items.Length - 1, items.Length / 2);
              // Mean of the two halves; for odd lengths both are the same value.
              median = (tuple.Item1 + tuple.Item2) / 2.0;
            }
            else
              median = double.NaN;
            // Every value of the series, with its key kept, is divided by that median.
            return Series.Map<string, double, double>(new MedianNormalizer(median), s);
          }

          internal static readonly MedianRatioCalculator Instance = new MedianRatioCalculator();
        }

        /// <summary>
        /// Divides a column by the per-sample correction factors.
        /// </summary>
        [Serializable]
        internal sealed class CorrectionFactorDivider : OptimizedClosures.FSharpFunc<string, Series<string, double>, Series<string, double>>
        {
          public Series<string, double> correctionFactorPerSample;

          internal CorrectionFactorDivider(Series<string, double> correctionFactorPerSample) => this.correctionFactorPerSample = correctionFactorPerSample;

          /// <summary>
          /// Deedle's series division pairs values by key, so each value is divided by the factor
          /// of its own sample.
          /// </summary>
          public override sealed Series<string, double> Invoke(string geneID, Series<string, double> s) => s / this.correctionFactorPerSample;
        }
      }
    }
  }
}

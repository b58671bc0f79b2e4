/*
 * Three helpers for sampling-based imputation: picking the lowest value of an array (or delegating
 * to jc when an occurrence and quantile are given), drawing from a sampler until a result is not
 * negative, and averaging the rest of an enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class Stats
    {
        public static partial class Imputation
        {
            public static partial class SimpleSampling
            {
                /// Returns the lowest value of the data when no occurrence or quantile is given,
                /// otherwise the value computed by the general sampling rule.
                internal static double LowestValue(double quantile, double[] data, double scale, int occurrence, Unit unitVar)
                {
                    // Only a non-positive occurrence or a quantile of exactly zero takes this
                    // branch; scale is then ignored.
                    if (occurrence <= 0 || quantile == 0d)
                    {
                        double missing = double.NaN;
                        if (data == null)
                        {
                            throw new ArgumentNullException("array");
                        }
                        // Equals is used because NaN == NaN is false, so any NaN in the data
                        // returns NaN, even before the empty check.
                        if (Array.Exists(data, value => missing.Equals(value)))
                        {
                            return double.NaN;
                        }
                        if (data.Length == 0)
                        {
                            throw new ArgumentException("The input array was empty.", "array");
                        }
                        // For {3, -1, 2} the minimum starts at 3 and becomes -1.
                        double lowest = data[0];
                        for (int i = 1; i < data.Length; i++)
                        {
                            if (data[i] < lowest)
                            {
                                lowest = data[i];
                            }
                        }
                        return lowest;
                    }
                    return jc(quantile, data, scale, occurrence, null);
                }

                /// Draws samples until one is not negative.
                internal static double SampleNonNegative(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double mean, double standardDev, Unit unitVar)
                {
                    double res = FSharpFunc<double, double>.InvokeFast(sampleF, mean, standardDev);
                    // Zero is accepted. A NaN draw also ends the loop, since NaN < 0 is false.
                    // Each retry reuses the same mean and deviation.
                    while (res < 0d)
                    {
                        res = FSharpFunc<double, double>.InvokeFast(sampleF, mean, standardDev);
                    }
                    return res;
                }

                /// Averages the remaining items of the enumerator, starting from the given count and sum.
                internal static double MeanOf(IEnumerator<double> e, int n, double acc)
                {
                    // Counting resumes from the caller's n and acc. For n=2, acc=5 and remaining
                    // {1, 3}, this gives 9/4 = 2.25.
                    while (((IEnumerator)e).MoveNext())
                    {
                        n = n + 1;
                        acc = acc + e.Current;
                    }
                    if (n > 0)
                    {
                        return acc / n;
                    }
                    // This is NaN when nothing was counted at all.
                    return 0d / 0d;
                }
            }
        }
    }
}

/*
 * Supplies F# function objects for two imputation schemes over Deedle series keyed by pairs of
 * strings with double values. Under SamplingKNNHybrid, entries are tested for a present optional
 * value, grouped into arrays, counted, and finally paired with an imputed double through the
 * PairWithImputed closures. The ImputeUsingArray closures adapt an imputer curried as mode, then
 * aggregator, then sequence, so that its last argument can be an array. ImputeFeature carries the
 * parameters used in per-feature imputation, including a mutable reference cell that may hold a
 * quantile. SimpleSampling holds accumulator loops for a running mean and a running coefficient of
 * variation.
 */
namespace MetaXa;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Deedle;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class Stats
{
    public static partial class Imputation
    {
        public static partial class SamplingKNNHybrid
        {
            /// <summary>
            /// Reduces a series to one number: the optional values from StatsInternal.valuesAllOpt
            /// go through ArrayModule.Choose with au.hi, and the result is sums.sum divided by
            /// sums.nobs from StatsInternal.initSumsDense. One shared Instance is used because the
            /// constructor takes no arguments and the class holds no fields.
            /// </summary>
            [Serializable]
            internal sealed class SeriesMean : FSharpFunc<Series<Tuple<string, string>, double>, double>
            {
                [DebuggerNonUserCode]
                internal SeriesMean()
                {
                }

                public override double Invoke(Series<Tuple<string, string>, double> arg00)
                {
                    double[] present = ArrayModule.Choose<OptionalValue<double>, double>(au.hi, StatsInternal.valuesAllOpt(arg00));
                    double[] values = new double[present.Length];
                    for (int i = 0; i < present.Length; i++)
                    {
                        values[i] = Convert.ToDouble(present[i]);
                    }
                    StatsInternal.Sums sums = StatsInternal.initSumsDense(1, values);
                    return sums.sum / sums.nobs;
                }

                internal static readonly SeriesMean Instance = new SeriesMean();
            }

            [Serializable]
            internal sealed partial class ToSampleSeries : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Series<string, double>>
            {
                [DebuggerNonUserCode]
                internal ToSampleSeries()
                {
                }

                /// <summary>
                /// Two-argument closure that turns a string and a pair-keyed series into a series
                /// keyed by single strings. It is kept as one shared instance because its
                /// constructor takes no arguments.
                /// </summary>
                internal static readonly ToSampleSeries Instance = new ToSampleSeries();
            }

            /// <summary>
            /// Returns true for entries whose optional value is present. F# represents None as
            /// null, so a non-null Item2 means Some. HasValueFilter2 through HasValueFilter6 repeat
            /// this same test as separate singleton closures.
            /// </summary>
            [Serializable]
            internal sealed class HasValueFilter1 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter1()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter1 Instance = new HasValueFilter1();
            }

            [Serializable]
            internal sealed class HasValueFilter2 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter2()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter2 Instance = new HasValueFilter2();
            }

            [Serializable]
            internal sealed class HasValueFilter3 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter3()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter3 Instance = new HasValueFilter3();
            }

            [Serializable]
            internal sealed class HasValueFilter4 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter4()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter4 Instance = new HasValueFilter4();
            }

            [Serializable]
            internal sealed class HasValueFilter5 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter5()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter5 Instance = new HasValueFilter5();
            }

            /// <summary>
            /// Turns one group's entries into an array and drops the group key string. Each element
            /// keeps its own full pair key, so the grouping key can still be recovered from any
            /// element.
            /// </summary>
            [Serializable]
            internal sealed class GroupToArray : FSharpFunc<Tuple<string, IEnumerable<Tuple<Tuple<string, string>, FSharpOption<double>>>>, Tuple<Tuple<string, string>, FSharpOption<double>>[]>
            {
                [DebuggerNonUserCode]
                internal GroupToArray()
                {
                }

                public override Tuple<Tuple<string, string>, FSharpOption<double>>[] Invoke(
                    Tuple<string, IEnumerable<Tuple<Tuple<string, string>, FSharpOption<double>>>> x)
                {
                    return ArrayModule.OfSeq(x.Item2);
                }

                internal static readonly GroupToArray Instance = new GroupToArray();
            }

            /// <summary>
            /// Returns the first string of an entry's pair key and ignores the option value.
            /// </summary>
            [Serializable]
            internal sealed class SampleIdOf : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, string>
            {
                [DebuggerNonUserCode]
                internal SampleIdOf()
                {
                }

                public override string Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    Tuple<string, string> item = tupledArg.Item1;
                    return item.Item1;
                }

                internal static readonly SampleIdOf Instance = new SampleIdOf();
            }

            /// <summary>
            /// Used by NonDetectsOccurTwice to keep only entries that have a value before they are
            /// counted.
            /// </summary>
            [Serializable]
            internal sealed class HasValueFilter6 : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, bool>
            {
                [DebuggerNonUserCode]
                internal HasValueFilter6()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    return tupledArg.Item2 != null;
                }

                internal static readonly HasValueFilter6 Instance = new HasValueFilter6();
            }

            /// <summary>
            /// Returns true when more than one entry in the array has a present value, by filtering
            /// with HasValueFilter6 and counting. For example, [Some 1.0, None, Some 3.0] counts 2
            /// and gives true. An empty array, or one with a single Some, gives false.
            /// </summary>
            [Serializable]
            internal sealed class NonDetectsOccurTwice : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>[], bool>
            {
                [DebuggerNonUserCode]
                internal NonDetectsOccurTwice()
                {
                }

                public override bool Invoke(Tuple<Tuple<string, string>, FSharpOption<double>>[] sampleIDsAndValues)
                {
                    return SeqModule.Length(SeqModule.Filter<Tuple<Tuple<string, string>, FSharpOption<double>>>(HasValueFilter6.Instance, sampleIDsAndValues)) > 1;
                }

                internal static readonly NonDetectsOccurTwice Instance = new NonDetectsOccurTwice();
            }

            /// <summary>
            /// Projects an entry to its optional value, so None stays None and later steps can tell
            /// a missing value from a present one.
            /// </summary>
            [Serializable]
            internal sealed class ValueOf : FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, FSharpOption<double>>
            {
                [DebuggerNonUserCode]
                internal ValueOf()
                {
                }

                public override FSharpOption<double> Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> tupledArg)
                {
                    FSharpOption<double> option = tupledArg.Item2;
                    return option;
                }

                internal static readonly ValueOf Instance = new ValueOf();
            }

            /// <summary>
            /// Adapts a sequence-to-sequence imputer so it accepts a double array. An array already
            /// is an IEnumerable&lt;double&gt;, so the array goes straight to clo2.
            /// </summary>
            [Serializable]
            internal sealed class ImputeArray1 : FSharpFunc<double[], IEnumerable<double>>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpFunc<IEnumerable<double>, IEnumerable<double>> clo2;

                [DebuggerNonUserCode]
                internal ImputeArray1(FSharpFunc<IEnumerable<double>, IEnumerable<double>> clo2)
                {
                    this.clo2 = clo2;
                }

                public override IEnumerable<double> Invoke(double[] arg20) => this.clo2.Invoke(arg20);
            }

            /// <summary>
            /// Middle stage of the curried adapter. Applying it to an aggregator (a function from a
            /// sequence to one double) runs clo1 with that aggregator, then wraps the partly
            /// applied result in ImputeArray1 so the last argument can be an array.
            /// </summary>
            [Serializable]
            internal sealed class ImputeUsingCurried1 : FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> clo1;

                [DebuggerNonUserCode]
                internal ImputeUsingCurried1(
                  FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> clo1)
                {
                    this.clo1 = clo1;
                }

                public override FSharpFunc<double[], IEnumerable<double>> Invoke(
                  FSharpFunc<IEnumerable<double>, double> arg10)
                {
                    FSharpFunc<IEnumerable<double>, IEnumerable<double>> func = this.clo1.Invoke(arg10);
                    // A new adapter is built for each aggregator and holds that partly applied
                    // function.
                    return new ImputeArray1(func);
                }
            }

            /// <summary>
            /// Outer stage: given an ImputationMode, calls imputeUsing with it and wraps the result
            /// in ImputeUsingCurried1. The full chain therefore reads mode, then aggregator, then
            /// array, and returns whatever sequence imputeUsing would return for that array.
            /// </summary>
            [Serializable]
            internal sealed class ImputeUsingArray1 : FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>>>
            {
                /// <summary>
                /// The imputer being adapted. Each stage invokes it only when its own argument
                /// arrives, so nothing runs until the mode is supplied.
                /// </summary>
                public FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing;

                [DebuggerNonUserCode]
                internal ImputeUsingArray1(
                  FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing)
                {
                    this.imputeUsing = imputeUsing;
                }

                public override FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>> Invoke(
                  ImputationMode arg00)
                {
                    FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> func = this.imputeUsing.Invoke(arg00);
                    return new ImputeUsingCurried1(func);
                }
            }

            /// <summary>
            /// Aggregator that ignores its input and returns the mean captured at construction.
            /// Passed where an aggregator is expected, it makes the imputer fill with that
            /// precomputed constant.
            /// </summary>
            [Serializable]
            internal sealed class ConstantMean : FSharpFunc<IEnumerable<double>, double>
            {
                public double mean;

                [DebuggerNonUserCode]
                internal ConstantMean(double mean) => this.mean = mean;

                public override double Invoke(IEnumerable<double> x) => this.mean;
            }

            /// <summary>
            /// Two-argument closure that pairs an entry's key with its imputed value and discards
            /// the original option. Deriving from OptimizedClosures lets F# pass both arguments in
            /// one call instead of through a curried chain.
            /// </summary>
            [Serializable]
            internal sealed class PairWithImputed1 : OptimizedClosures.FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, double, Tuple<Tuple<string, string>, double>>
            {
                [DebuggerNonUserCode]
                internal PairWithImputed1()
                {
                }

                public override Tuple<Tuple<string, string>, double> Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> d, double dImp)
                {
                    return new Tuple<Tuple<string, string>, double>(d.Item1, dImp);
                }

                internal static readonly PairWithImputed1 Instance = new PairWithImputed1();
            }

            /// <summary>
            /// Same array adapter as ImputeArray1; this one is built by ImputeUsingCurried2.
            /// </summary>
            [Serializable]
            internal sealed class ImputeArray2 : FSharpFunc<double[], IEnumerable<double>>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpFunc<IEnumerable<double>, IEnumerable<double>> clo2;

                [DebuggerNonUserCode]
                internal ImputeArray2(FSharpFunc<IEnumerable<double>, IEnumerable<double>> clo2)
                {
                    this.clo2 = clo2;
                }

                public override IEnumerable<double> Invoke(double[] arg20) => this.clo2.Invoke(arg20);
            }

            [Serializable]
            internal sealed class ImputeUsingCurried2 : FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> clo1;

                [DebuggerNonUserCode]
                internal ImputeUsingCurried2(
                  FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> clo1)
                {
                    this.clo1 = clo1;
                }

                public override FSharpFunc<double[], IEnumerable<double>> Invoke(
                  FSharpFunc<IEnumerable<double>, double> arg10)
                {
                    FSharpFunc<IEnumerable<double>, IEnumerable<double>> func = this.clo1.Invoke(arg10);
                    return new ImputeArray2(func);
                }
            }

            /// <summary>
            /// Same mode, aggregator and array chain as ImputeUsingArray1, except that it ends in
            /// ImputeUsingCurried2 and ImputeArray2.
            /// </summary>
            [Serializable]
            internal sealed class ImputeUsingArray2 : FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>>>
            {
                public FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing;

                [DebuggerNonUserCode]
                internal ImputeUsingArray2(
                  FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing)
                {
                    this.imputeUsing = imputeUsing;
                }

                public override FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<double[], IEnumerable<double>>> Invoke(
                  ImputationMode arg00)
                {
                    FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>> func = this.imputeUsing.Invoke(arg00);
                    return new ImputeUsingCurried2(func);
                }
            }

            [Serializable]
            internal sealed partial class SeqAggregate1 : FSharpFunc<IEnumerable<double>, double>
            {
                [DebuggerNonUserCode]
                internal SeqAggregate1()
                {
                }

                /// <summary>
                /// Aggregator from a sequence of doubles to one double, the shape the imputeUsing
                /// chains take as their second argument.
                /// </summary>
                internal static readonly SeqAggregate1 Instance = new SeqAggregate1();
            }

            /// <summary>
            /// Pairs key and imputed value exactly as PairWithImputed1 does.
            /// </summary>
            [Serializable]
            internal sealed class PairWithImputed2 : OptimizedClosures.FSharpFunc<Tuple<Tuple<string, string>, FSharpOption<double>>, double, Tuple<Tuple<string, string>, double>>
            {
                [DebuggerNonUserCode]
                internal PairWithImputed2()
                {
                }

                public override Tuple<Tuple<string, string>, double> Invoke(Tuple<Tuple<string, string>, FSharpOption<double>> d, double dImp)
                {
                    return new Tuple<Tuple<string, string>, double>(d.Item1, dImp);
                }

                internal static readonly PairWithImputed2 Instance = new PairWithImputed2();
            }

            /// <summary>
            /// Maps every option to NaN, whether present or not, so a present value is discarded as
            /// well.
            /// </summary>
            [Serializable]
            internal sealed class ToNaN : FSharpFunc<FSharpOption<double>, double>
            {
                [DebuggerNonUserCode]
                internal ToNaN()
                {
                }

                public override double Invoke(FSharpOption<double> x) => double.NaN;

                internal static readonly ToNaN Instance = new ToNaN();
            }

            [Serializable]
            internal sealed partial class SeqAggregate2 : FSharpFunc<IEnumerable<double>, double>
            {
                [DebuggerNonUserCode]
                internal SeqAggregate2()
                {
                }

                internal static readonly SeqAggregate2 Instance = new SeqAggregate2();
            }

            [Serializable]
            internal sealed partial class ImputeFeature : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Series<Tuple<string, string>, double>>
            {
                /// <summary>
                /// The values captured here are shared by every call. Invoke takes a feature string
                /// and a series and returns a series with the same pair-string key type.
                /// </summary>
                public FSharpFunc<double, FSharpFunc<double, double>> sampleFunction;
                public int kNNStartingThreshold;
                public FSharpFunc<double, double> log2MeanToCv;
                /// <summary>
                /// FSharpRef is a mutable cell, so a value written through any holder of this
                /// reference is seen by every closure sharing it. It holds an option, so it may be
                /// empty (None).
                /// </summary>
                public FSharpRef<FSharpOption<double>> quantileForLowMean;
                public FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing;
                /// <summary>
                /// Curried function that takes an array of doubles, then an int, and returns one
                /// double.
                /// </summary>
                public FSharpFunc<double[], FSharpFunc<int, double>> kNearestImpute;

                [DebuggerNonUserCode]
                internal ImputeFeature(FSharpFunc<double, FSharpFunc<double, double>> sampleFunction, int kNNStartingThreshold, FSharpFunc<double, double> log2MeanToCv, FSharpRef<FSharpOption<double>> quantileForLowMean, FSharpFunc<ImputationMode, FSharpFunc<FSharpFunc<IEnumerable<double>, double>, FSharpFunc<IEnumerable<double>, IEnumerable<double>>>> imputeUsing, FSharpFunc<double[], FSharpFunc<int, double>> kNearestImpute)
                {
                    this.sampleFunction = sampleFunction;
                    this.kNNStartingThreshold = kNNStartingThreshold;
                    this.log2MeanToCv = log2MeanToCv;
                    this.quantileForLowMean = quantileForLowMean;
                    this.imputeUsing = imputeUsing;
                    this.kNearestImpute = kNearestImpute;
                }
            }

            /// <summary>
            /// Returns the second string of a pair key.
            /// </summary>
            [Serializable]
            internal sealed class SecondOf : FSharpFunc<Tuple<string, string>, string>
            {
                [DebuggerNonUserCode]
                internal SecondOf()
                {
                }

                public override string Invoke(Tuple<string, string> tupledArg) => tupledArg.Item2;

                internal static readonly SecondOf Instance = new SecondOf();
            }
        }

        [CompilationMapping(SourceConstructFlags.Module)]
        public static partial class SimpleSampling
        {
            /// <summary>
            /// Consumes the rest of the enumerator and adds to the count n and sum acc passed in,
            /// so the caller chooses the starting state or resumes a partial sum. Example: from n=0
            /// and acc=0 over 2, 4 and 6, the loop ends with n=3 and acc=12 and returns 4. With no
            /// elements and n=0, it returns NaN instead of dividing by zero. The enumerator is not
            /// disposed here.
            /// </summary>
            [DebuggerNonUserCode]
            internal static double AverageLoop(
              IEnumerator<double> e,
              int n,
              double acc)
            {
                while (e.MoveNext())
                {
                    n = n + 1;
                    acc = acc + e.Current;
                }
                return n > 0 ? acc / n : double.NaN;
            }

            internal static FSharpFunc<Series<TKey, double>, double> CreateSeriesFunc1<TKey>(
              int k)
            {
                return new bw<TKey>(k);
            }

            /// <summary>
            /// Welford's online update: m1 is the running mean and m2 the running sum of squared
            /// deviations, both carried in from the caller. The result is the sample standard
            /// deviation (divisor n - 1) over the mean. Example over 2, 4 and 6 starting from
            /// zeros: after 2, m1=2 and m2=0; after 4, m1=3 and m2=2; after 6, m1=4 and m2=8; the
            /// result is sqrt(8/2)/4 = 0.5. Fewer than two observations give NaN.
            /// </summary>
            [DebuggerNonUserCode]
            internal static double CoefficientOfVariationLoop(
              IEnumerator<double> e,
              int n,
              double m1,
              double m2)
            {
                while (e.MoveNext())
                {
                    n = n + 1;
                    double delta = e.Current - m1;
                    double mean = m1 + delta / n;
                    // Multiplying the deviation from the old mean by the deviation from the new
                    // mean adds exactly the growth in the sum of squared deviations. This avoids
                    // the cancellation of summing raw squares and subtracting afterwards.
                    m2 = m2 + delta * (e.Current - mean);
                    m1 = mean;
                }
                if (n > 1)
                {
                    // A mean of zero makes this ratio infinite or NaN under IEEE division, and a
                    // negative mean makes the result negative.
                    return Math.Sqrt(m2 / (n - 1)) / m1;
                }
                return double.NaN;
            }

            internal static FSharpFunc<Series<TKey, double>, double> CreateSeriesFunc2<TKey>(int k)
            {
                return new bx<TKey>(k);
            }
        }
    }
}

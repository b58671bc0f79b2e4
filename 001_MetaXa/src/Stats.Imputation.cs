using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Deedle;
using FSharp.Stats.Testing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace MetaXa
{
    public static partial class Stats
    {
#if OLD_VERSION_SIMPLESAMPLING // closures of the old computeColumnWiseUsing: left out of the build (README)
        public static partial class Imputation
        {
            public static partial class SimpleSampling
            {
                /// <summary>
                /// Closure over a minimum count k, applied to one row series and producing a single
                /// statistic.
                /// </summary>
                [Serializable]
                internal sealed class bw<a> : FSharpFunc<Series<a, double>, double>
                {
                    public int k;

                    [DebuggerNonUserCode]
                    internal bw(int k)
                    {
                        this.k = k;
                    }
                }

                /// <summary>
                /// Closure over a minimum count k, applied to one row series. It has the same shape
                /// as bw.
                /// </summary>
                [Serializable]
                internal sealed class bx<a> : FSharpFunc<Series<a, double>, double>
                {
                    public int k;

                    [DebuggerNonUserCode]
                    internal bx(int k)
                    {
                        this.k = k;
                    }
                }

                /// <summary>
                /// Projects a pair to its first item. Paired with ca, this extracts the values
                /// after pairs with missing items are removed.
                /// </summary>
                [Serializable]
                internal sealed class bz : FSharpFunc<Tuple<double, double>, double>
                {
                    [DebuggerNonUserCode]
                    internal bz()
                    {
                    }

                    public override double Invoke(Tuple<double, double> tupledArg)
                    {
                        return tupledArg.Item1;
                    }

                    internal static readonly bz ji = new bz();
                }

                [Serializable]
                internal sealed class ca : FSharpFunc<Tuple<double, double>, bool>
                {
                    [DebuggerNonUserCode]
                    internal ca()
                    {
                    }

                    /// <summary>
                    /// Keeps a pair only when neither item is NaN. A pair with one missing item is
                    /// dropped even if the other item is usable.
                    /// </summary>
                    public override bool Invoke(Tuple<double, double> x)
                    {
                        // double.Equals treats NaN as equal to NaN, unlike ==, so this test does
                        // detect a missing value.
                        double arg = double.NaN;
                        if (!arg.Equals(x.Item1))
                        {
                            double arg2 = double.NaN;
                            return !arg2.Equals(x.Item2);
                        }

                        return false;
                    }

                    internal static readonly ca jj = new ca();
                }

                [Serializable]
                internal sealed class cb : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Tuple<double, double>>
                {
                    public int minCountsForVarEst;

                    [DebuggerNonUserCode]
                    internal cb(int minCountsForVarEst)
                    {
                        this.minCountsForVarEst = minCountsForVarEst;
                    }

                    /// <summary>
                    /// Reduces one row series to a (mean, variance) pair. The key argument is not
                    /// used in the computation. Both statistics get the same minimum count, so they
                    /// share one threshold.
                    /// </summary>
                    public override Tuple<double, double> Invoke(string geneID, Series<Tuple<string, string>, double> s)
                    {
                        // Both statistics are computed on the whole series s, not per group.
                        double totalMean = SimpleSampling.ic<Tuple<string, string>>(minCountsForVarEst).Invoke(s);
                        double totalVar = SimpleSampling.ig<Tuple<string, string>>(minCountsForVarEst).Invoke(s);
                        return new Tuple<double, double>(totalMean, totalVar);
                    }
                }

                /// <summary>
                /// Filter on the second item of a (mean, variance) style pair against precomputed
                /// outlier borders.
                /// </summary>
                [Serializable]
                internal sealed class cc : FSharpFunc<Tuple<double, double>, bool>
                {
                    public Outliers.OutlierBorders borders;

                    [DebuggerNonUserCode]
                    internal cc(Outliers.OutlierBorders borders)
                    {
                        this.borders = borders;
                    }

                    /// <summary>
                    /// Both borders are exclusive. A second item exactly on Lower or Upper is
                    /// rejected, and so is a NaN, because every comparison with NaN is false.
                    /// </summary>
                    public override bool Invoke(Tuple<double, double> x)
                    {
                        if (!(x.Item2 > borders.Lower))
                        {
                            return false;
                        }

                        return x.Item2 < borders.Upper;
                    }
                }

                [Serializable]
                internal sealed class cd : FSharpFunc<double, double>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public FSharpFunc<double, double> clo1;

                    [DebuggerNonUserCode]
                    internal cd(FSharpFunc<double, double> clo1)
                    {
                        this.clo1 = clo1;
                    }

                    /// <summary>
                    /// Forwards to the wrapped function unchanged.
                    /// </summary>
                    public override double Invoke(double arg10)
                    {
                        return clo1.Invoke(arg10);
                    }
                }

                [Serializable]
                internal sealed class ce : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal ce(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        // Uses Equals rather than ==, so a NaN objectArg matches NaN inputs. With
                        // ==, NaN would match nothing.
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class cf : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal cf(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class cg : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal cg(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class ch : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal ch(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class ci : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal ci(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class cj : FSharpFunc<double, bool>
                {
                    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                    public double objectArg;

                    [DebuggerNonUserCode]
                    internal cj(double objectArg)
                    {
                        this.objectArg = objectArg;
                    }

                    public override bool Invoke(double arg00)
                    {
                        return objectArg.Equals(arg00);
                    }
                }

                [Serializable]
                internal sealed class cl : FSharpFunc<double, bool>
                {
                    [DebuggerNonUserCode]
                    internal cl()
                    {
                    }

                    /// <summary>
                    /// True for any value that is not NaN. This relies on Equals treating NaN as
                    /// equal to itself.
                    /// </summary>
                    public override bool Invoke(double x)
                    {
                        double arg = double.NaN;
                        return !arg.Equals(x);
                    }

                    internal static readonly cl jk = new cl();
                }

                [Serializable]
                internal sealed class cm : FSharpFunc<double, double>
                {
                    public FSharpFunc<double, FSharpFunc<double, double>> sampleF;

                    public double mean;

                    public double standardDev;

                    [DebuggerNonUserCode]
                    internal cm(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double mean, double standardDev)
                    {
                        this.sampleF = sampleF;
                        this.mean = mean;
                        this.standardDev = standardDev;
                    }

                    /// <summary>
                    /// Only missing entries are replaced with a random draw. Present values pass
                    /// through unchanged, so repeated calls change only the NaN positions.
                    /// </summary>
                    public override double Invoke(double x)
                    {
                        double arg = double.NaN;
                        if (arg.Equals(x))
                        {
                            // A fresh draw is made for each NaN, so two missing entries in the
                            // same series generally get different values.
                            return SimpleSampling.jf(sampleF, mean, standardDev);
                        }

                        return x;
                    }
                }

                [Serializable]
                internal sealed class cn : FSharpFunc<double, double>
                {
                    public FSharpFunc<double, FSharpFunc<double, double>> sampleF;

                    public double lowMean;

                    public double standardDev;

                    [DebuggerNonUserCode]
                    internal cn(FSharpFunc<double, FSharpFunc<double, double>> sampleF, double lowMean, double standardDev)
                    {
                        this.sampleF = sampleF;
                        this.lowMean = lowMean;
                        this.standardDev = standardDev;
                    }

                    /// <summary>
                    /// Same rule as cm, except that draws are centred on lowMean. Missing values
                    /// filled here are meant to sit at the low end rather than at the row mean.
                    /// </summary>
                    public override double Invoke(double x)
                    {
                        double arg = double.NaN;
                        if (arg.Equals(x))
                        {
                            return SimpleSampling.jf(sampleF, lowMean, standardDev);
                        }

                        return x;
                    }
                }

                [Serializable]
                internal sealed class co : FSharpFunc<double, double>
                {
                    /// <summary>
                    /// Maps a log2 mean to a coefficient of variation.
                    /// </summary>
                    public FSharpFunc<double, double> log2MeanToCv;

                    [DebuggerNonUserCode]
                    internal co(FSharpFunc<double, double> log2MeanToCv)
                    {
                        this.log2MeanToCv = log2MeanToCv;
                    }

                    /// <summary>
                    /// The mapping is keyed on log2 of the value. A value of 8 looks up the entry
                    /// for 3. Zero gives negative infinity and negatives give NaN before the
                    /// lookup.
                    /// </summary>
                    public override double Invoke(double x)
                    {
                        return log2MeanToCv.Invoke(Math.Log(x, 2.0));
                    }
                }

                [Serializable]
                internal sealed class cp : FSharpFunc<IEnumerable<double>, IEnumerable<double>>
                {
                    public FSharpFunc<double, FSharpFunc<double, double>> sampleFunction;

                    public FSharpFunc<double, double> log2MeanToCv;

                    /// <summary>
                    /// A ref cell, so the quantile can be set or cleared after the closure is
                    /// built. An empty option is passed on as is.
                    /// </summary>
                    public FSharpRef<FSharpOption<double>> quantileForLowMean;

                    [DebuggerNonUserCode]
                    internal cp(FSharpFunc<double, FSharpFunc<double, double>> sampleFunction, FSharpFunc<double, double> log2MeanToCv, FSharpRef<FSharpOption<double>> quantileForLowMean)
                    {
                        this.sampleFunction = sampleFunction;
                        this.log2MeanToCv = log2MeanToCv;
                        this.quantileForLowMean = quantileForLowMean;
                    }

                    /// <summary>
                    /// quantileForLowMean is read through the ref cell on every call, not at
                    /// construction. A change to the ref after this closure is built affects later
                    /// calls.
                    /// </summary>
                    public override IEnumerable<double> Invoke(IEnumerable<double> x)
                    {
                        return SimpleSampling.jh(sampleFunction, new co(log2MeanToCv), quantileForLowMean.contents, x);
                    }
                }

                [Serializable]
                internal sealed class cq : FSharpFunc<Series<Tuple<string, string>, double>, double[]>
                {
                    [DebuggerNonUserCode]
                    internal cq()
                    {
                    }

                    public override double[] Invoke(Series<Tuple<string, string>, double> x)
                    {
                        // Drops the keys and keeps only the values, in series order.
                        return ArrayModule.OfSeq(x.Values);
                    }

                    internal static readonly cq jl = new cq();
                }

                [Serializable]
                internal sealed class cs : FSharpFunc<Tuple<string, double[]>, bool>
                {
                    [DebuggerNonUserCode]
                    internal cs()
                    {
                    }

                    /// <summary>
                    /// Keeps groups with at least two values, since a single value cannot support a
                    /// spread estimate. The group name plays no part.
                    /// </summary>
                    public override bool Invoke(Tuple<string, double[]> tupledArg)
                    {
                        string item = tupledArg.Item1;
                        double[] item2 = tupledArg.Item2;
                        return item2.Length > 1;
                    }

                    internal static readonly cs jm = new cs();
                }

                [Serializable]
                internal sealed class ct : FSharpFunc<double, double>
                {
                    [DebuggerNonUserCode]
                    internal ct()
                    {
                    }

                    /// <summary>
                    /// Ignores its input and always yields NaN. It marks every entry as missing.
                    /// </summary>
                    public override double Invoke(double s)
                    {
                        return double.NaN;
                    }

                    internal static readonly ct jn = new ct();
                }

                [Serializable]
                internal sealed class cu : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Series<Tuple<string, string>, double>>
                {
                    [DebuggerNonUserCode]
                    internal cu()
                    {
                    }

                    internal static readonly cu jo = new cu();
                }
            }
        }
#endif

        [CompilationMapping(SourceConstructFlags.Module)]
        public static class Testing
        {
            [CompilationMapping(SourceConstructFlags.Module)]
            public static class AcrossLevels
            {
                [CompilationMapping(SourceConstructFlags.Module)]
                public static class OneWayAnova
                {
                    /// <summary>
                    /// Hays post-hoc test. contrasts and data are passed straight to PostHoc.hays.
                    /// </summary>
                    [CompilationArgumentCounts(new int[]
                    {
                        1,
                        1
                    })]
                    public static double[] hays(double[][] contrasts, double[][] data)
                    {
                        // Only the significance of each contrast is kept. The output array has one
                        // entry per contrast, in the same order as contrasts.
                        PostHoc.Contrast[] contrastResults = PostHoc.hays(contrasts, data);
                        return ArrayModule.Map(FSharpFunc<PostHoc.Contrast, double>.FromConverter(contrast => contrast.Significance), contrastResults);
                    }

                    [CompilationArgumentCounts(new int[]
                    {
                        1,
                        1
                    })]
                    public static double[] tukey(double[][] contrasts, double[][] data)
                    {
                        // The same projection as hays, but using Tukey HSD. The two are
                        // interchangeable as the postHoc argument of computeColumnWise.
                        PostHoc.Contrast[] contrastResults = PostHoc.tukeyHSD(contrasts, data);
                        return ArrayModule.Map(FSharpFunc<PostHoc.Contrast, double>.FromConverter(contrast => contrast.Significance), contrastResults);
                    }

                    /// <summary>
                    /// Runs a post-hoc test over every column of a frame whose rows are keyed by
                    /// (group, sample) pairs. postHoc takes the contrasts first and the data
                    /// second.
                    /// </summary>
                    [CompilationArgumentCounts(new int[]
                    {
                        1,
                        1
                    })]
                    public static Frame<string, string> computeColumnWise(FSharpFunc<double[][], FSharpFunc<double[][], double[]>> postHoc, Frame<Tuple<string, string>, string> grouped)
                    {
                        // Each column of grouped is tested on its own. The result is one series of
                        // p-values per column, keyed by the column name.
                        Series<string, Series<string, double>> columnResults = Series.Map<string, Series<Tuple<string, string>, double>, Series<string, double>>(new ColumnPostHocTester(postHoc), FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped));
                        // The column names become the row keys of the output. Columns of the
                        // output come from the keys of each result series, so rows with differing
                        // keys leave missing cells.
                        return FrameUtils.fromRows<string, string, Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, columnResults);
                    }

                    [Serializable]
                    internal sealed class SeriesToArrayConverter : FSharpFunc<Series<Tuple<string, string>, double>, double[]>
                    {
                        [DebuggerNonUserCode]
                        internal SeriesToArrayConverter()
                        {
                        }

                        /// <summary>
                        /// Identical to cq. It flattens one column to its values, in order.
                        /// </summary>
                        public override double[] Invoke(Series<Tuple<string, string>, double> x)
                        {
                            return ArrayModule.OfSeq(x.Values);
                        }

                        internal static readonly SeriesToArrayConverter Instance = new SeriesToArrayConverter();
                    }

                    [Serializable]
                    internal sealed class PartialFormat : FSharpFunc<string, string>
                    {
                        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                        public FSharpFunc<string, string> format;

                        [DebuggerNonUserCode]
                        internal PartialFormat(FSharpFunc<string, string> format)
                        {
                            this.format = format;
                        }

                        public override string Invoke(string second)
                        {
                            return format.Invoke(second);
                        }
                    }

                    [Serializable]
                    internal sealed class CurriedFormat : FSharpFunc<string, FSharpFunc<string, string>>
                    {
                        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                        public FSharpFunc<string, FSharpFunc<string, string>> format;

                        [DebuggerNonUserCode]
                        internal CurriedFormat(FSharpFunc<string, FSharpFunc<string, string>> format)
                        {
                            this.format = format;
                        }

                        /// <summary>
                        /// Applies the first string argument now and wraps the partial function, so
                        /// the second argument can be applied later.
                        /// </summary>
                        public override FSharpFunc<string, string> Invoke(string first)
                        {
                            FSharpFunc<string, string> partial = format.Invoke(first);
                            return new PartialFormat(partial);
                        }
                    }

                    [Serializable]
                    internal sealed class ContrastNameFormatter : OptimizedClosures.FSharpFunc<Tuple<string, string>, double, Tuple<string, double>>
                    {
                        [DebuggerNonUserCode]
                        internal ContrastNameFormatter()
                        {
                        }

                        /// <summary>
                        /// Pairs the formatted contrast name with its p-value and leaves the value
                        /// untouched.
                        /// </summary>
                        public override Tuple<string, double> Invoke(Tuple<string, string> desc, double pVal)
                        {
                            // Builds result names such as PostHoc_A_Vs_B from the two group labels
                            // of a contrast. The first label always comes first.
                            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("PostHoc_%s_Vs_%s"));
                            string formattedString = FSharpFunc<string, string>.InvokeFast<string>(new CurriedFormat(format), desc.Item1, desc.Item2);
                            return new Tuple<string, double>(formattedString, pVal);
                        }

                        internal static readonly ContrastNameFormatter Instance = new ContrastNameFormatter();
                    }

                    /// <summary>
                    /// Holds the post-hoc function that is applied to each column in
                    /// computeColumnWise.
                    /// </summary>
                    [Serializable]
                    internal sealed class ColumnPostHocTester : OptimizedClosures.FSharpFunc<string, Series<Tuple<string, string>, double>, Series<string, double>>
                    {
                        public FSharpFunc<double[][], FSharpFunc<double[][], double[]>> postHoc;

                        [DebuggerNonUserCode]
                        internal ColumnPostHocTester(FSharpFunc<double[][], FSharpFunc<double[][], double[]>> postHoc)
                        {
                            this.postHoc = postHoc;
                        }

                        /// <summary>
                        /// Groups the column by the group part of the row key, in row order, and
                        /// tests every pair of groups with the weights 1 and -1.
                        /// </summary>
                        public override Series<string, double> Invoke(string columnKey, Series<Tuple<string, string>, double> column)
                        {
                            string[] groups = ArrayModule.Distinct(ArrayModule.Map(FSharpFunc<Tuple<string, string>, string>.FromConverter(k => k.Item1), ArrayModule.OfSeq(column.Keys)));
                            double[][] data = ArrayModule.Map(FSharpFunc<string, double[]>.FromConverter(g => SeriesToArrayConverter.Instance.Invoke(column.Where(kv => string.Equals(kv.Key.Item1, g)))), groups);
                            List<Tuple<string, string>> pairs = new List<Tuple<string, string>>();
                            List<double[]> contrasts = new List<double[]>();
                            for (int i = 0; i < groups.Length; i++)
                            {
                                for (int j = i + 1; j < groups.Length; j++)
                                {
                                    double[] weights = new double[groups.Length];
                                    weights[i] = 1.0;
                                    weights[j] = -1.0;
                                    pairs.Add(new Tuple<string, string>(groups[i], groups[j]));
                                    contrasts.Add(weights);
                                }
                            }
                            double[] significances = postHoc.Invoke(contrasts.ToArray()).Invoke(data);
                            string[] names = new string[pairs.Count];
                            for (int i = 0; i < names.Length; i++)
                            {
                                names[i] = ContrastNameFormatter.Instance.Invoke(pairs[i], significances[i]).Item1;
                            }
                            return new Series<string, double>(names, significances);
                        }
                    }
                }
            }
        }

        [CompilationMapping(SourceConstructFlags.Module)]
        public static partial class Normalization
        {
            [CompilationMapping(SourceConstructFlags.Module)]
            public static partial class Global
            {
                [CompilationMapping(SourceConstructFlags.Module)]
                public static partial class MedianOfRatios
                {
                    /// <summary>
                    /// Geometric mean of the remaining values of e. The caller supplies the
                    /// starting count and log sum, normally 0 and 0.0. The enumerator is consumed.
                    /// </summary>
                    [DebuggerNonUserCode]
                    internal static double geometricMeanOfRemaining(IEnumerator<double> e, int n, double acc)
                    {
                        while (e.MoveNext())
                        {
                            // Each pass adds one log term and counts it, so on exit acc is the sum
                            // of logs and n is how many values were read, including any count
                            // passed in.
                            // A zero value gives a log of negative infinity and pulls the result
                            // to 0. A negative value gives NaN, and that NaN carries through to
                            // the result.
                            acc += Math.Log(e.Current);
                            n += 1;
                        }

                        if (n > 0)
                        {
                            // The geometric mean is exp of the mean log. For example, values 2 and
                            // 8 give logs summing to ln 16, and exp(ln 16 / 2) = 4.
                            return Math.Exp(acc / n);
                        }

                        // With no values an empty input returns NaN rather than throwing.
                        return double.NaN;
                    }
                }
            }
        }
    }
}

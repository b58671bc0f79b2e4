/*
 * Learns how the spread of each column depends on its mean, then applies a caller-supplied
 * sampling function to every value, scaled by that learned dependence. Column means and standard
 * deviations are paired, the means put on a log2 scale, and pairs with outlying spread are
 * trimmed. The remaining pairs go to the caller's fitting function, and the curve it returns is
 * used both for a diagnostic chart and inside the per-value sampler. A second chart plots
 * abundance at quantiles of the retained means, and it also marks the chosen quantile when one is
 * given. Both charts are displayed just before the sampled frame is returned.
 */
using System;
using Deedle;
using System.Linq;
using System.Collections.Generic;
using FSharp.Stats;
using FSharp.Stats.Testing;
using Microsoft.FSharp.Core;
using Plotly.NET;

namespace MetaXa
{
    public static partial class Stats
    {
        public static partial class Imputation
        {
            public static partial class SimpleSampling
            {
                /// <summary>
                /// sampleFunction takes a value and then a spread. learnVarianceMeanDependence
                /// receives (log2 mean, standard deviation) pairs and must return a function from
                /// log2 mean to spread.
                /// </summary>
                public static Frame<string, string> computeColumnWiseUsing(
                    FSharpFunc<double, FSharpFunc<double, double>> sampleFunction,
                    int minCountsForVarEst,
                    FSharpOption<double> quantileForLowMean,
                    FSharpFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<double, double>> learnVarianceMeanDependence,
                    Frame<Tuple<string, string>, string> grouped)
                {
                    // sort coming from grouping is lost
                    var sortedKeyValues =
                            (from kv in grouped.GetColumns<double>().Observations
                                 select Tuple.Create(kv.Value.Mean(), kv.Value.StdDev()) into kv
                             where kv.Item2 != 0.0
                             select kv)
                            .OrderBy(kv => kv.Item1)
                            .Select(kv =>
                                Tuple.Create(
                                    Math.Log(kv.Item1, 2.0),
                                    kv.Item2))
                            .ToArray();

                    // Tukey fences at k = 1.5 are computed over the standard deviations only. For
                    // example, quartiles 0.2 and 0.6 give an IQR of 0.4 and borders of -0.4 and
                    // 1.2. The input pairs already leave out columns with zero standard deviation.
                    // They are sorted by raw mean before log2 is taken, so a mean of 8 becomes 3,
                    // and the ascending order survives the log only while means are positive.
                    var outlierBorders =
                        Outliers.tukey(1.5, sortedKeyValues.Select(kv => kv.Item2).ToArray());

                    // The strict comparisons drop a value lying exactly on a border as well as
                    // those beyond it. This filtered array feeds the fit, both charts and the
                    // quantiles below.
                    var sortedKeyValuesFiltered =
                        sortedKeyValues.Where(kv => kv.Item2 > outlierBorders.Lower && kv.Item2 < outlierBorders.Upper).ToArray();

                    // The fitting function is invoked once, and the returned curve is reused for
                    // the plotted predictions and inside sampleSome. Every later call must
                    // therefore pass a log2 mean, the scale the curve was fitted on.
                    var dependence = learnVarianceMeanDependence.Invoke(sortedKeyValuesFiltered);

                    // This gives the fitted spread at each retained log2 mean, paired for the
                    // spline trace. Because the pairs are sorted by mean, the spline runs left to
                    // right.
                    var prediction =
                        sortedKeyValuesFiltered
                            .Select(kv => Tuple.Create(kv.Item1, dependence.Invoke(kv.Item1)))
                            .ToArray();

                    var means =
                        sortedKeyValuesFiltered
                            .Select(kv => kv.Item1)
                            .ToArray();

                    // means and cvs are parallel arrays built from the same filtered pairs, so
                    // index i refers to one column in both. cvs holds the standard deviations,
                    // which are plotted on the axis titled CV.
                    var cvs =
                        sortedKeyValuesFiltered
                            .Select(kv => kv.Item2)
                            .ToArray();

                    // The empirical point density of the retained pairs is overlaid with the
                    // fitted spline. The chart is only built here and is shown at the end.
                    var msChart =
                        Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("CV"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                            Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(mean Abundance)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                                Chart.combine(new[]
                                {
                                    Chart.withTraceInfo(FSharpOption<string>.Some("mean to CV empirical"), null, null, null, null, null).Invoke(
                                        Chart.combine(new[] { Plotly.NET.Chart2D_Splom.Chart.PointDensity<double, double>(means, cvs, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null) })),
                                    Chart.withTraceInfo(FSharpOption<string>.Some("mean Vs. CV fitted"), null, null, null, null, null).Invoke(
                                        Plotly.NET.Chart2D_Scatter.Chart.Spline<double, double, IConvertible>(prediction, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null))
                                })));

                    FSharpOption<double> lowMeanQuantile = null;

                    // Undoes the log2 so that quantiles come out in abundance units, e.g. 3
                    // becomes 2^3 = 8.
                    var actualMeans = sortedKeyValuesFiltered.Select(kv => kv.Item1).Select(m => Math.Pow(2.0, m)).ToArray();
                    GenericChart chart;
                    if (quantileForLowMean == null)
                    {
                        lowMeanQuantile = null;
                        // Quantile levels run from 0.05 to 0.95 in steps of 0.05. Each level is
                        // paired with the abundance at that level among the retained means.
                        var quant05 =
                            Operators.OperatorIntrinsics.RangeDouble(0.05, 0.05, 0.95)
                                .ToArray()
                                .Select(quantile =>
                                    Tuple.Create(
                                        quantile,
                                        Quantile.compute(quantile, actualMeans)))
                                .ToArray();
                        chart =
                            Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                                Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Quantiles"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                                    Chart.combine(new[]
                                    {
                                        Chart.withTraceInfo(FSharpOption<string>.Some("quantiles VS Abundance"), null, null, null, null, null).Invoke(
                                            Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(quant05, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null))
                                    })));
                    }
                    else
                    {
                        var quantile = quantileForLowMean.Value;
                        // The caller's quantile is evaluated on the same back-transformed means.
                        // For example, 0.1 gives the abundance below which about a tenth of the
                        // retained column means lie. The result is stored in lowMeanQuantile and
                        // drawn as an extra marker beside the 0.05-step series.
                        var abundanceAtQuantile = Quantile.compute(quantile, actualMeans);
                        lowMeanQuantile = FSharpOption<double>.Some(abundanceAtQuantile);
                        var quant05 =
                            Operators.OperatorIntrinsics.RangeDouble(0.05, 0.05, 0.95)
                                .ToArray()
                                .Select(q => Tuple.Create(q, Quantile.compute(q, actualMeans)))
                                .ToArray();
                        chart =
                            Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                                Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Quantiles"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                                    Chart.combine(new[]
                                    {
                                        Chart.withTraceInfo(FSharpOption<string>.Some("quantiles VS Abundance"), null, null, null, null, null).Invoke(
                                            Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(quant05, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null)),
                                        Chart.withTraceInfo(FSharpOption<string>.Some("selected quantile"), null, null, null, null, null).Invoke(
                                            Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, IConvertible>(new[] { quantile }, new[] { abundanceAtQuantile }, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null))
                                    })));
                    }

                    // Each value t is passed to sampleFunction together with dependence(log2 t),
                    // the scale the fit was learned on, so the spread matches.
                    FSharpFunc<IEnumerable<double>, IEnumerable<double>> sampleSome =
                        FSharpFunc<IEnumerable<double>, IEnumerable<double>>.FromConverter(
                            enumT => enumT.Select(t => sampleFunction.Invoke(t).Invoke(dependence.Invoke(Math.Log(t, 2.0)))));
                    // The sampler and a frame rebuilt from the grouped frame's columns, read as
                    // doubles, are handed to MetaXaCore.Map.mapColWiseGroupedByFactorLevels. Its
                    // result is returned unchanged. Under sampleSome, a value of 16 is sampled
                    // with spread dependence(4).
                    var estimationFrame =
                        MetaXaCore.Map.mapColWiseGroupedByFactorLevels(
                            sampleSome,
                            Deedle.Frame.FromColumns(grouped.GetColumns<double>().Observations));

                    // Display happens after the estimation call, just before returning, with the
                    // mean-versus-spread chart first and then the quantile chart.
                    Chart.show(msChart);
                    Chart.show(chart);

                    return estimationFrame;
                }
            }
        }
    }
}

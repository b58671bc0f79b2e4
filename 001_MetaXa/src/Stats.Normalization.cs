using System;
using System.Collections.Generic;
using System.Linq;
using Deedle;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class Stats
    {
        public static partial class Normalization
        {
            /// <summary>
            /// This module uses RNA Seq standard tools (DeSeq2-like) to normalize larger tables (or metapaths)
            /// containing gene ID's or equivalents (i.e. GO enrichment terms).
            /// The representation follows geneID-rows vs. samples-columns.
            /// </summary>
            public static partial class Global
            {
                // Median Of Ratios, of interest because of back-compatibility with DeSeq2.
                public static partial class MedianOfRatios
                {
                    public static Deedle.Frame<string, string> medianOfRatiosWide(Deedle.Frame<string, string> data)
                    {
                        var adjustments =
                            Frame.FromColumns<string, string, double>(
                                data
                                    .DropSparseColumns()
                                    .GetColumns<double>()
                                    .Select(column => ratiosToGeometricMean(column.Key, column.Value)));
                        // The frame is transposed so the median runs over each sample's ratios,
                        // which gives one factor per row key (sample).
                        var medianOfAdjustments = Deedle.Stats.median<string, string>(adjustments.Transpose());

                        var fig =
                            Plotly.NET.Chart2D_Bar.Chart.Column<string, double, IConvertible, IConvertible, IConvertible>(Deedle.Series.GetObservations(medianOfAdjustments), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                        fig = Plotly.NET.Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("SampleId"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(fig);
                        // Opens the chart as a side effect on every call, before the table is
                        // returned.
                        Plotly.NET.Chart.show(
                            Plotly.NET.Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("Correction Factor."), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(fig));

                        var correctionFactorPerSample = medianOfAdjustments;
                        // Division aligns each column with the factors by row key. Rows without a
                        // factor come out missing. This uses every column of data, including
                        // sparse ones left out of the factors.
                        return Frame.FromColumns<string, string, double>(
                            data
                                .GetColumns<double>()
                                .Select(column => column.Value / correctionFactorPerSample));
                    }

                    /// <summary>
                    /// The column's values divided by their geometric mean.
                    /// </summary>
                    static Deedle.Series<string, double> ratiosToGeometricMean(string key, Deedle.Series<string, double> column)
                    {
                        return column / geometricMeanOfRemaining(column.Values.GetEnumerator(), 0, 0.0);
                    }
                }
            }

            /// <summary>
            /// These module normalizes in rowspace or within each sample/column of an experiment.
            /// </summary>
            public static class Local
            {
                /// <summary>
                /// Continues from a running sum acc over n values already read. With n = 0 and
                /// nothing left it returns NaN. Example: acc 3, n 1, remaining {5} gives 8 / 2 = 4.
                /// </summary>
                internal static double meanOfRemaining(IEnumerator<double> e, int n, double acc)
                {
                    while (e.MoveNext())
                    {
                        acc += e.Current;
                        n += 1;
                    }
                    if (n > 0)
                    {
                        return acc / n;
                    }
                    return double.NaN;
                }

                // Welford's online algorithm for the sample variance.
                internal static double varianceOfRemaining(IEnumerator<double> e, int n, double m1, double m2)
                {
                    while (e.MoveNext())
                    {
                        n += 1;
                        double delta = e.Current - m1;
                        m1 += delta / n;
                        // Must use m1 after its update. Mixing the old and new mean keeps m2 as
                        // the running sum of squared deviations.
                        m2 += delta * (e.Current - m1);
                    }
                    // Sample variance needs at least two values. Example: {2, 4} gives m1 = 3 and
                    // m2 = 2, so 2 / 1 = 2.
                    if (n > 1)
                    {
                        return m2 / (n - 1);
                    }
                    return double.NaN;
                }
            }
        }
    }
}

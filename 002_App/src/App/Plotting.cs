/*
 * Builds Plotly.NET charts from a Deedle frame with one row per protein: an MA-style scatter, a
 * volcano-style scatter and a histogram of MeanR. Each public method first maps every row into a
 * ProteinStat or ProteinStatWithQ through one of the private mappers, then draws from those
 * values. The two scatter plots layer three traces over the same points: all rows, rows with
 * IsCandidate true, and rows whose ProtName is in the highlight list. A protein can therefore
 * appear in up to three traces. Missing numeric columns become NaN and a missing name becomes an
 * empty string.
 */
using Deedle;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Plotly.NET;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App
{
    public static class Plotting
    {
        /// <summary>
        /// Puts MeanAbundance on x and MeanR on y. Traces are combined in the order all,
        /// candidates, highlighted, so highlighted markers are drawn last and sit on top. For
        /// example, with highlightList ["P1"], a candidate row named "P1" is plotted three times at
        /// the same spot. Highlight membership is a linear scan of the F# list for each row, so the
        /// cost grows with rows times list length.
        /// </summary>
        public static GenericChart plotMA(FSharpList<string> highlightList, Frame<string, string> f)
        {
            // retrieve data
            // Materialised once because the array is enumerated several times below; without it
            // every row would be remapped for each trace.
            var values = f.Rows.Values.Select(RowToStatMapper).ToArray();
            // all
            var allPoints = Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Select(x => x.MeanAbundance), values.Select(x => x.MeanR), null, null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Select(x => x.ProtName)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // filter candidates
            var candidatePoints = Chart.withTraceInfo(FSharpOption<string>.Some("candidatesNoStabw"), null, null, null, null, null).Invoke(
                Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Where(x => x.IsCandidate).Select(x => x.MeanAbundance), values.Where(x => x.IsCandidate).Select(x => x.MeanR), FSharpOption<string>.Some("points"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Where(x => x.IsCandidate).Select(x => x.ProtName)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            // filter highlight
            var highlightedPoints = Chart.withTraceInfo(FSharpOption<string>.Some("candidates Reci"), null, null, null, null, null).Invoke(
                Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Where(x => highlightList.Contains(x.ProtName)).Select(x => x.MeanAbundance), values.Where(x => highlightList.Contains(x.ProtName)).Select(x => x.MeanR), FSharpOption<string>.Some("points"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Where(x => highlightList.Contains(x.ProtName)).Select(x => x.ProtName)), FSharpOption<StyleParam.TextPosition>.Some(StyleParam.TextPosition.TopRight), null, null, null, null, null, null, null, null, null, null, null, null, null, null));

            // Axis styling wraps the combined chart. The long runs of nulls leave every other axis
            // option at the library default.
            var chart = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(Mean intensity)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(bait)-log2(control)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                    Chart.combine(new[] { allPoints, candidatePoints, highlightedPoints })));

            return chart;
        }
        /// <summary>
        /// Unlike plotMA and plotHisto, this method is generic in the row key, so frames keyed by
        /// something other than strings also work. x is MeanR and y is -log10(qValue). A q-value of
        /// 0 gives positive infinity, which is replaced by 4 so the point stays on the axis. For
        /// example, q = 0.01 gives 2 and q = 0 gives 4. A NaN q stays NaN because NaN never equals
        /// infinity.
        /// </summary>
        public static GenericChart plotVulcano<a>(FSharpList<string> highlightList, Frame<a, string> f)
        {
            // retrieve data
            // Materialised once for the same reason as in plotMA.
            var values = f.Rows.Values.Select(RowToStatWithQMapper).ToArray();
            // all
            var allPoints = Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Select(x => x.MeanR), values.Select(x => -Math.Log10(x.QVal)).Select(x => (x == double.PositiveInfinity) ? 4 : x), null, null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Select(x => x.ProtName)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // filter candidates
            var candidatePoints = Chart.withTraceInfo(FSharpOption<string>.Some("candidatesNoStabw"), null, null, null, null, null).Invoke(
                Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Where(x => x.IsCandidate).Select(x => x.MeanR), values.Where(x => x.IsCandidate).Select(x => -Math.Log10(x.QVal)).Select(x => (x == double.PositiveInfinity) ? 4 : x), FSharpOption<string>.Some("points"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Where(x => x.IsCandidate).Select(x => x.ProtName)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            // filter highlight
            var highlightedPoints = Chart.withTraceInfo(FSharpOption<string>.Some("candidates Reci"), null, null, null, null, null).Invoke(
                Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(values.Where(x => highlightList.Contains(x.ProtName)).Select(x => x.MeanR), values.Where(x => highlightList.Contains(x.ProtName)).Select(x => -Math.Log10(x.QVal)).Select(x => (x == double.PositiveInfinity) ? 4 : x), FSharpOption<string>.Some("points"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(values.Where(x => highlightList.Contains(x.ProtName)).Select(x => x.ProtName)), FSharpOption<StyleParam.TextPosition>.Some(StyleParam.TextPosition.TopRight), null, null, null, null, null, null, null, null, null, null, null, null, null, null));

            var chart = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(Mean intensity)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(bait)-log2(control)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                    Chart.combine(new[] { allPoints, candidatePoints, highlightedPoints })));
            return chart;
        }
        /// <summary>
        /// Bins MeanR values and draws the counts as columns. Only the ratio is used, which is why
        /// the row mapper that skips the name is enough here.
        /// </summary>
        public static GenericChart plotHisto(Frame<string, string> f)
        {
            // retrieve data
            var values = f.Rows.Values.Select(RowToStatNoNameMapper).ToArray();
            // frequency
            var frequencies = values.Select(x => x.MeanR).Where(x => !double.IsNaN(x)).ToArray();
            // NaN ratios are dropped first so missing MeanR values do not reach the bandwidth
            // estimate or the binning. nrd0 derives a bin width from the data, and
            // Frequency.create groups the values with that width. The result is a map from bin
            // value to count, as the double and int type arguments of the Column call below show.
            var freq = FSharp.Stats.Distributions.Frequency.create(FSharp.Stats.Distributions.Bandwidth.nrd0(frequencies), frequencies);
            // An F# Map enumerates in ascending key order, so the columns come out ordered along
            // the x axis.
            var chart = Plotly.NET.Chart2D_Bar.Chart.Column<double, int, IConvertible, IConvertible, IConvertible>(MapModule.ToSeq(freq), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // Only the x axis gets a title. The y axis holds the counts and keeps its default
            // styling.
            return Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2(bait)-log2(control)"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(chart);
        }

        /// <summary>
        /// One protein's summary as the charts read it.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        internal sealed class ProteinStat<a, b, c, d, e>
        {
            /// <summary>
            /// Read from the IsCandidate column. This flag alone decides membership of the
            /// candidate trace.
            /// </summary>
            internal readonly a isCandidate;
            internal readonly b meanAbundance;
            /// <summary>
            /// Log-ratio that becomes the y value of the MA plot, the x value of the volcano plot
            /// and the histogram's data. It is NaN when the column is absent.
            /// </summary>
            internal readonly c meanR;
            internal readonly d protName;
            /// <summary>
            /// Filled by the mappers but not read by any chart here.
            /// </summary>
            internal readonly e stDevR;
            internal ProteinStat(a isCandidate, b meanAbundance, c meanR, d protName, e stDevR)
            {
                this.isCandidate = isCandidate;
                this.meanAbundance = meanAbundance;
                this.meanR = meanR;
                this.protName = protName;
                this.stDevR = stDevR;
            }
            /// <summary>
            /// The index in each CompilationMapping attribute matches the constructor parameter
            /// order, which F# reflection uses as the record's field order. Keep indices and
            /// constructor aligned when adding a field.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public a IsCandidate => isCandidate;
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public b MeanAbundance => meanAbundance;
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public c MeanR => meanR;
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public d ProtName => protName;
            [CompilationMapping(SourceConstructFlags.Field, 4)]
            public e StDevR => stDevR;
        }

        /// <summary>
        /// ProteinStat with the q-value, for the volcano plot.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        internal sealed class ProteinStatWithQ<a, b, c, d, e, f>
        {
            internal readonly a isCandidate;
            internal readonly b meanAbundance;
            internal readonly c meanR;
            internal readonly d protName;
            /// <summary>
            /// Filled from the lowercase "qValue" column, and NaN when that column is missing.
            /// plotVulcano turns it into -log10(q).
            /// </summary>
            internal readonly e qVal;
            internal readonly f stDevR;
            internal ProteinStatWithQ(a isCandidate, b meanAbundance, c meanR, d protName, e qVal, f stDevR)
            {
                this.isCandidate = isCandidate;
                this.meanAbundance = meanAbundance;
                this.meanR = meanR;
                this.protName = protName;
                this.qVal = qVal;
                this.stDevR = stDevR;
            }
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public a IsCandidate => isCandidate;
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public b MeanAbundance => meanAbundance;
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public c MeanR => meanR;
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public d ProtName => protName;
            /// <summary>
            /// QVal takes index 4 and StDevR moves to 5, matching this type's constructor order
            /// rather than ProteinStat's.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)]
            public e QVal => qVal;
            [CompilationMapping(SourceConstructFlags.Field, 5)]
            public f StDevR => stDevR;
        }

        /// <summary>
        /// Looks up each value by column name. IsCandidate is read without a fallback value, unlike
        /// the other columns, which default to NaN or an empty string.
        /// </summary>
        private static ProteinStat<bool, double, double, string, double> RowToStatMapper(ObjectSeries<string> s)
        {
            return new ProteinStat<bool, double, double, string, double>(
                s.GetAs<bool>("IsCandidate"),
                s.GetAs<double>("MeanAbundance", double.NaN),
                s.GetAs<double>("MeanR", double.NaN),
                s.GetAs<string>("ProtName", ""),
                s.GetAs<double>("StDevR", double.NaN));
        }

        /// <summary>
        /// Same columns as RowToStatMapper plus "qValue". Note the column name is spelled
        /// differently from the QVal property.
        /// </summary>
        private static ProteinStatWithQ<bool, double, double, string, double, double> RowToStatWithQMapper(ObjectSeries<string> s)
        {
            return new ProteinStatWithQ<bool, double, double, string, double, double>(
                s.GetAs<bool>("IsCandidate"),
                s.GetAs<double>("MeanAbundance", double.NaN),
                s.GetAs<double>("MeanR", double.NaN),
                s.GetAs<string>("ProtName", ""),
                s.GetAs<double>("qValue", double.NaN),
                s.GetAs<double>("StDevR", double.NaN));
        }

        /// <summary>
        /// Never reads the ProtName column and stores an empty string instead. Only plotHisto uses
        /// this mapper, and it needs MeanR alone.
        /// </summary>
        private static ProteinStat<bool, double, double, string, double> RowToStatNoNameMapper(ObjectSeries<string> s)
        {
            return new ProteinStat<bool, double, double, string, double>(
                s.GetAs<bool>("IsCandidate"),
                s.GetAs<double>("MeanAbundance", double.NaN),
                s.GetAs<double>("MeanR", double.NaN),
                "",
                s.GetAs<double>("StDevR", double.NaN));
        }
    }
}

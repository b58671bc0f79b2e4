/*
 * Draws a SAM result as one Plotly scatter chart of observed scores against expected scores. It
 * splits res.AveragePermutations by position among the negative, non-significant and positive
 * items. It then overlays reference lines for the bisector, the delta margins and the two cut
 * levels, and labels both axes. UpperCutFunc is a small F# function object that supplies the
 * constant upper-cut values to ArrayModule.Initialize.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Plotly.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using static FSharp.Stats.Testing.SAM;

namespace App
{
    /// <summary>
    /// This module contains methods for the visualisation of SAM results.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class SamPlotting
    {
        /// <summary>
        /// Observed against expected scores (AveragePermutations) for the negative, non-significant
        /// and positive items, with the bisector, the two delta margins and flat lines at UpperCut
        /// and LowerCut.
        /// </summary>
        public static GenericChart createSAMChart(SAMResult res)
        {
            double[] expected = res.AveragePermutations;
            int nNeg = res.NegSigBioitem.Length;
            int nPos = res.PosSigBioitem.Length;
            // The first nNeg expected scores pair with the negative items and the last nPos with
            // the positive ones. For example, with 10 expected scores, nNeg = 2 and nPos = 3,
            // negatives get indices 0–1 and positives get indices 7–9.
            double[] expectedNeg = expected.Take(nNeg).ToArray();
            // Math.Max clamps the skip count to zero, so when nPos exceeds the array length all
            // expected scores are taken.
            double[] expectedPos = expected.Skip(Math.Max(0, expected.Length - nPos)).ToArray();
            // The middle slice is what is left between the two ends, indices 2–6 in the example
            // above. If nNeg + nPos exceeds the length, the count clamps to zero and the slice is
            // empty.
            double[] expectedNonSig = expected.Skip(nNeg).Take(Math.Max(0, expected.Length - nNeg - nPos)).ToArray();
            // Observed values are cut to the length of the expected slice, so both coordinate
            // sequences can be no longer than the expected slice.
            double[] observedNonSig = res.NonSigBioitem.Select(x => x.Statistics).Take(expectedNonSig.Length).ToArray();
            // The smallest and largest expected scores give the x range of the straight lines. An
            // empty array yields [0, 0].
            double[] ends = new double[] { expected.DefaultIfEmpty(0.0).Min(), expected.DefaultIfEmpty(0.0).Max() };
            // The nulls fill the optional F# parameters. The ID sequence is passed as hover or
            // point text.
            GenericChart negChart = Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(expectedNeg, res.NegSigBioitem.Select(x => x.Statistics), FSharpOption<string>.Some("negative significant"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(res.NegSigBioitem.Select(x => x.ID)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            GenericChart nonSigChart = Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(expectedNonSig, observedNonSig, FSharpOption<string>.Some("not significant"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(res.NonSigBioitem.Select(x => x.ID)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            GenericChart posChart = Plotly.NET.Chart2D_Scatter.Chart.Point<double, double, string>(expectedPos, res.PosSigBioitem.Select(x => x.Statistics), FSharpOption<string>.Some("positive significant"), null, null, null, null, FSharpOption<IEnumerable<string>>.Some(res.PosSigBioitem.Select(x => x.ID)), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // Plotting ends against itself draws the line y = x from (min, min) to (max, max).
            GenericChart bisector = Plotly.NET.Chart2D_Scatter.Chart.Line<double, double, string>(ends, ends, null, FSharpOption<string>.Some("expected = observed"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // The margin lines run parallel to the bisector, shifted up or down by res.Delta. With
            // ends [-2, 3] and Delta 0.5, the upper line runs from (-2, -1.5) to (3, 3.5).
            GenericChart upperDelta = Plotly.NET.Chart2D_Scatter.Chart.Line<double, double, string>(ends, ends.Select(x => x + res.Delta), null, FSharpOption<string>.Some("+ delta"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            GenericChart lowerDelta = Plotly.NET.Chart2D_Scatter.Chart.Line<double, double, string>(ends, ends.Select(x => x - res.Delta), null, FSharpOption<string>.Some("- delta"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // UpperCutFunc ignores its index, so this builds an array of res.UpperCut with one
            // entry per expected score, giving a flat line.
            GenericChart upperCut = Plotly.NET.Chart2D_Scatter.Chart.Line<double, double, string>(expected, ArrayModule.Initialize(expected.Length, new UpperCutFunc(res)), null, FSharpOption<string>.Some("upper cut"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // The lower cut uses a LINQ projection instead of a function object, with the same
            // effect: every point sits at res.LowerCut.
            GenericChart lowerCut = Plotly.NET.Chart2D_Scatter.Chart.Line<double, double, string>(expected, expected.Select(x => res.LowerCut), null, FSharpOption<string>.Some("lower cut"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            // All eight traces are combined first, then the x-axis title is applied, and that
            // result is passed to the y-axis styling.
            return Chart.withYAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("observed score"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("expected score"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(
                    Chart.combine(new[] { negChart, nonSigChart, posChart, bisector, upperDelta, lowerDelta, upperCut, lowerCut })));
        }

        /// <summary>
        /// An F# function object of type int to double that holds the SAM result it reads from.
        /// </summary>
        [Serializable]
        internal sealed class UpperCutFunc : FSharpFunc<int, double>
        {
            public SAMResult res;
            internal UpperCutFunc(SAMResult res)
            {
                this.res = res;
            }
            /// <summary>
            /// Returns res.UpperCut for every index x.
            /// </summary>
            public override double Invoke(int x)
            {
                return res.UpperCut;
            }
        }
    }
}

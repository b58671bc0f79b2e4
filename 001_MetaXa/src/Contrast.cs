using System;
using System.Collections.Generic;
using Deedle;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class MetaXaCore
    {

        public static partial class Contrast
        {
            /// <summary>
            /// Keeps only the two-element subsets of the power set, so n groups give n*(n-1)/2
            /// pairs, e.g. 4 groups give 6 pairs; fewer than two groups give an empty list.
            /// </summary>
            static FSharpList<FSharpList<a>> pairwiseCombinations<a>(FSharpList<a> data)
            {
                // Pair order follows powerSetOf, which sets which group is "first" and therefore
                // the sign or direction of the operation.
                return Microsoft.FSharp.Collections.ListModule.Filter(FuncConvert.FromFunc<FSharpList<a>, bool>(x => x.Length == 2), FSharpAux.List.powerSetOf(data));
            }

            /// <summary>
            /// Missing values become NaN rather than being dropped, so every column keeps its full
            /// length and positions stay aligned across samples.
            /// </summary>
            static double[] valuesOf(Deedle.Series<Tuple<string, string>, double> column)
            {
                return ArrayModule.OfSeq(SeqModule.Map(FuncConvert.FromFunc<FSharpOption<double>, double>(x => x != null ? x.Value : double.NaN), Deedle.SeriesModule.GetAllValues(column)));
            }

            /// <summary>
            /// Expects exactly two items; items[0] is passed as the first argument to operation and
            /// items[1] as the second, so swapping them changes asymmetric results such as
            /// differences.
            /// </summary>
            static Tuple<string, double> contrastPair(string nameOfOperation, FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, FSharpList<Tuple<string, double[]>> items)
            {
                Tuple<string, double[]> first = items[0];
                Tuple<string, double[]> second = items[1];
                // The result name has the form op_A_vs_B, e.g. "diff_ctrl_vs_heat", and becomes a
                // column key, so distinct group names are needed to keep keys unique.
                return new Tuple<string, double>(nameOfOperation + "_" + first.Item1 + "_vs_" + second.Item1, operation.Invoke(first.Item2).Invoke(second.Item2));
            }

            /// <summary>
            /// Produces one row per column of the grouped frame and one column per pairwise group
            /// contrast, under the names built in contrastPair.
            /// </summary>
            public static Deedle.Frame<string, string> computeColumnWiseGroupedByFactorLevels(string nameOfOperation, FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                Deedle.Series<string, Deedle.Series<string, double>> contrasts = Deedle.SeriesModule.Map(
                    FuncConvert.FromFunc<string, Deedle.Series<Tuple<string, string>, double>, Deedle.Series<string, double>>((columnKey, column) => contrastColumn(nameOfOperation, operation, columnKey, column)),
                    Deedle.FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped));
                return Deedle.FrameUtils.fromRows<string, string, Deedle.Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, contrasts);
            }

            static FSharpFunc<Tuple<id, double[]>[], Tuple<id, Tuple<id, double>[]>[]> correlationsOf<id>(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> corrFunction)
            {
                return FuncConvert.FromFunc<Tuple<id, double[]>[], Tuple<id, Tuple<id, double>[]>[]>(items => correlateAll(corrFunction, items));
            }

            /// <summary>
            /// Returns a lazy sequence with one frame per column, so the operation runs only when
            /// the result is enumerated.
            /// </summary>
            public static IEnumerable<Deedle.Frame<string, string>> computeMatrixColumnWiseGroupedByFactorLevels(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                return SeqModule.Map(
                    FuncConvert.FromFunc<Tuple<string, Deedle.Series<Tuple<string, string>, double>>, Deedle.Frame<string, string>>(column => contrastMatrix(operation, column)),
                    Deedle.SeriesModule.GetObservations(Deedle.FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped)));
            }
        }
    }
}

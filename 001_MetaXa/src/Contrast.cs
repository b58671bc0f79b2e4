/*
 * Compares the groups of a grouped frame column by column, where each row key is a (group, sample)
 * pair. For every column, groupsOf splits the values by group, with missing values becoming NaN.
 * The groups are then compared in one of two ways. In the first, every unordered pair of groups
 * goes to a caller-supplied two-argument operation, giving one value per pair, and all columns
 * together make one frame with a row per input column. In the second, every group is run against
 * every group, giving one square frame per column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            /// Keeps only the two-element subsets of the power set, so n groups give n(n-1)/2
            /// pairs: groups A, B, C give three pairs, and one group or none gives no pairs.
            /// </summary>
            static FSharpList<FSharpList<a>> pairwiseCombinations<a>(FSharpList<a> data)
            {
                return Microsoft.FSharp.Collections.ListModule.Filter(FuncConvert.FromFunc<FSharpList<a>, bool>(x => x.Length == 2), FSharpAux.List.powerSetOf(data));
            }

            /// <summary>
            /// Keys are dropped. A missing value becomes NaN rather than being skipped, so the
            /// operation gets one value per row and has to cope with NaN itself.
            /// </summary>
            static double[] valuesOf(Deedle.Series<Tuple<string, string>, double> column)
            {
                return ArrayModule.OfSeq(SeqModule.Map(FuncConvert.FromFunc<FSharpOption<double>, double>(x => x != null ? x.Value : double.NaN), Deedle.Series.GetAllValues(column)));
            }

            /// <summary>
            /// Uses only the first two items. Operation "tTest" on groups "ctrl" then "heat" gives
            /// the name "tTest_ctrl_vs_heat", with value operation(ctrl values)(heat values).
            /// </summary>
            static Tuple<string, double> contrastPair(string nameOfOperation, FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, FSharpList<Tuple<string, double[]>> items)
            {
                Tuple<string, double[]> first = items[0];
                Tuple<string, double[]> second = items[1];
                return new Tuple<string, double>(nameOfOperation + "_" + first.Item1 + "_vs_" + second.Item1, operation.Invoke(first.Item2).Invoke(second.Item2));
            }

            /// <summary>
            /// The column's values grouped by the group part of the row key, groups in row order.
            /// </summary>
            static Tuple<string, double[]>[] groupsOf(Deedle.Series<Tuple<string, string>, double> column)
            {
                // Distinct keeps each group's first appearance, so keys (B,s1), (A,s2), (B,s3)
                // give groups B then A.
                string[] groups = ArrayModule.Distinct(ArrayModule.Map(FuncConvert.FromFunc<Tuple<string, string>, string>(k => k.Item1), ArrayModule.OfSeq(column.Keys)));
                // Each group filters the whole column again, so the cost grows with groups times
                // rows. Values keep row order inside a group.
                return ArrayModule.Map(FuncConvert.FromFunc<string, Tuple<string, double[]>>(g => new Tuple<string, double[]>(g, valuesOf(Deedle.Series.FilterAll(FuncConvert.FromFunc<Tuple<string, string>, FSharpOption<double>, bool>((k, v) => string.Equals(k.Item1, g)), column)))), groups);
            }

            /// <summary>
            /// One value per pair of groups of one column, named as in contrastPair.
            /// </summary>
            static Deedle.Series<string, double> contrastColumn(string nameOfOperation, FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, string columnKey, Deedle.Series<Tuple<string, string>, double> column)
            {
                // With fewer than two groups there are no pairs, and the column yields an empty
                // series.
                FSharpList<Tuple<string, double>> contrasts = ListModule.Map(FuncConvert.FromFunc<FSharpList<Tuple<string, double[]>>, Tuple<string, double>>(pair => contrastPair(nameOfOperation, operation, pair)), pairwiseCombinations(ListModule.OfArray(groupsOf(column))));
                return new Deedle.Series<string, double>(contrasts.Select(c => c.Item1), contrasts.Select(c => c.Item2));
            }

            /// <summary>
            /// Every item against every item, in item order.
            /// </summary>
            static Tuple<id, Tuple<id, double>[]>[] correlateAll<id>(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> corrFunction, Tuple<id, double[]>[] items)
            {
                // For n items this gives n rows of n values, including each item against itself
                // and both orders of every pair, so corrFunction runs n² times and a non-symmetric
                // function gives a non-symmetric result.
                return ArrayModule.Map(FuncConvert.FromFunc<Tuple<id, double[]>, Tuple<id, Tuple<id, double>[]>>(a => new Tuple<id, Tuple<id, double>[]>(a.Item1, ArrayModule.Map(FuncConvert.FromFunc<Tuple<id, double[]>, Tuple<id, double>>(b => new Tuple<id, double>(b.Item1, corrFunction.Invoke(a.Item2).Invoke(b.Item2))), items))), items);
            }

            /// <summary>
            /// One column's groups against each other: a row and a column per group.
            /// </summary>
            static Deedle.Frame<string, string> contrastMatrix(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, Tuple<string, Deedle.Series<Tuple<string, string>, double>> column)
            {
                Tuple<string, Tuple<string, double>[]>[] correlations = correlationsOf<string>(operation).Invoke(groupsOf(column.Item2));
                // Row r and column c of the frame hold operation applied to group r's values and
                // then group c's.
                Deedle.Series<string, Deedle.Series<string, double>> rows = new Deedle.Series<string, Deedle.Series<string, double>>(correlations.Select(r => r.Item1), correlations.Select(r => new Deedle.Series<string, double>(r.Item2.Select(c => c.Item1), r.Item2.Select(c => c.Item2))));
                return Deedle.FrameUtils.fromRows<string, string, Deedle.Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, rows);
            }

            /// <summary>
            /// Result rows are keyed by the input column keys and columns by contrast name: column
            /// "geneX" with groups A, B, C gives row "geneX" with three contrast columns.
            /// </summary>
            public static Deedle.Frame<string, string> computeColumnWiseGroupedByFactorLevels(string nameOfOperation, FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                Deedle.Series<string, Deedle.Series<string, double>> contrasts = Deedle.Series.Map(
                    FuncConvert.FromFunc<string, Deedle.Series<Tuple<string, string>, double>, Deedle.Series<string, double>>((columnKey, column) => contrastColumn(nameOfOperation, operation, columnKey, column)),
                    Deedle.FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped));
                // fromRows unions the contrast names of all rows into columns and leaves a name
                // that a row lacks as missing.
                return Deedle.FrameUtils.fromRows<string, string, Deedle.Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, contrasts);
            }

            /// <summary>
            /// Wraps correlateAll as a function value that takes the item array later.
            /// </summary>
            static FSharpFunc<Tuple<id, double[]>[], Tuple<id, Tuple<id, double>[]>[]> correlationsOf<id>(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> corrFunction)
            {
                return FuncConvert.FromFunc<Tuple<id, double[]>[], Tuple<id, Tuple<id, double>[]>[]>(items => correlateAll(corrFunction, items));
            }

            /// <summary>
            /// The sequence is lazy. Frames are built, one per column in column order, each time it
            /// is enumerated, and they don't carry the column key.
            /// </summary>
            public static IEnumerable<Deedle.Frame<string, string>> computeMatrixColumnWiseGroupedByFactorLevels(FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                return SeqModule.Map(
                    FuncConvert.FromFunc<Tuple<string, Deedle.Series<Tuple<string, string>, double>>, Deedle.Frame<string, string>>(column => contrastMatrix(operation, column)),
                    Deedle.Series.GetObservations(Deedle.FrameModule.GetColumns<Tuple<string, string>, string, double>(grouped)));
            }
        }
    }
}

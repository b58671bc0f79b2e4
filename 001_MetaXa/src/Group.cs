/*
 * Gives each row of a column-data table a group made from its factor-level values and orders the
 * rows, then uses that grouping to reorder a data table. groupAndSortByFactorLevels builds (group,
 * sample) keys through a caller function. It sorts rows within each group and then across the
 * frame by caller-supplied integer ranks, and keeps only the factor columns.
 * groupRowsByGroupedFactors then takes the matching data rows by sample, in the grouped order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class MetaXaCore
    {
        public static class Group
        {
            public static Deedle.Frame<Tuple<string, string>, string> groupAndSortByFactorLevels(FSharpFunc<Deedle.ObjectSeries<string>, int> innerGroupSorting, FSharpFunc<Deedle.ObjectSeries<string>, int> outerGroupSorting, IEnumerable<string> colDataFactorCols, FSharpFunc<IEnumerable<string>, string> fileNameOfFactorLevels, Deedle.Frame<string, string> columnData)
            {
                // The row's factor values are read as strings in colDataFactorCols order and
                // passed to fileNameOfFactorLevels. Its result becomes the group part of the key,
                // so if it returns "heat_2h" for row "S1", the key is ("heat_2h", "S1").
                Deedle.Frame<Tuple<string, string>, string> grouped = Deedle.FrameModule.GroupRowsUsing(FuncConvert.FromFunc<string, Deedle.ObjectSeries<string>, string>((k, s) => fileNameOfFactorLevels.Invoke(SeqModule.Map(FuncConvert.FromFunc<string, string>(ck => s.GetAs<string>(ck)), colDataFactorCols))), columnData);

                // Nest gives one sub-frame per group keyed by sample. Each is sorted, and Unnest
                // puts the group part back on the keys.
                Deedle.Frame<Tuple<string, string>, string> innerSorted = Deedle.FrameModule.Unnest(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.Frame<string, string>, Deedle.Frame<string, string>>((k, f) =>
                {
                    // SortBy is stable, so rows with equal inner rank keep their earlier order.
                    Tuple<string, Deedle.ObjectSeries<string>>[] rows = ArrayModule.OfSeq(SeqModule.SortBy(FuncConvert.FromFunc<Tuple<string, Deedle.ObjectSeries<string>>, int>(row => innerGroupSorting.Invoke(row.Item2)), Deedle.Series.GetObservations(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.ObjectSeries<string>, Deedle.ObjectSeries<string>>((rowKey, s) => s), f.Rows))));
                    return Deedle.FrameUtils.fromRows<string, string, Deedle.ObjectSeries<string>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, new Deedle.Series<string, Deedle.ObjectSeries<string>>(rows.Select(r => r.Item1), rows.Select(r => r.Item2)));
                }), Deedle.FrameModule.Nest(grouped)));

                // This sort runs over all rows at once, by each row's own rank. Groups therefore
                // stay together only when outerGroupSorting ranks every row of a group the same,
                // and ties keep the inner order.
                Tuple<Tuple<string, string>, Deedle.ObjectSeries<string>>[] sortedRows = ArrayModule.OfSeq(SeqModule.SortBy(FuncConvert.FromFunc<Tuple<Tuple<string, string>, Deedle.ObjectSeries<string>>, int>(row => outerGroupSorting.Invoke(row.Item2)), Deedle.Series.GetObservations(Deedle.Series.Map(FuncConvert.FromFunc<Tuple<string, string>, Deedle.ObjectSeries<string>, Deedle.ObjectSeries<string>>((k, s) => s), innerSorted.Rows))));
                Deedle.Frame<Tuple<string, string>, string> sorted = Deedle.FrameUtils.fromRows<Tuple<string, string>, string, Deedle.ObjectSeries<string>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, new Deedle.Series<Tuple<string, string>, Deedle.ObjectSeries<string>>(sortedRows.Select(r => r.Item1), sortedRows.Select(r => r.Item2)));
                return sorted.Columns[colDataFactorCols];
            }

            public static Deedle.Frame<Tuple<string, string>, string> groupRowsByGroupedFactors(Deedle.Frame<Tuple<string, string>, string> colDataGroupedByFactorLevels, Deedle.Frame<string, string> data)
            {
                Deedle.Series<Tuple<string, string>, Deedle.Series<string, object>> rows = Deedle.Series.Map(FuncConvert.FromFunc<Tuple<string, string>, Deedle.ObjectSeries<string>, Deedle.Series<string, object>>((k, s) =>
                {
                    string sampleKey = k.Item2;
                    // Only the sample part is looked up, so a sample listed under two groups is
                    // copied into both.
                    Deedle.OptionalValue<Deedle.Series<string, object>> row = data.TryGetRow<object>(sampleKey);
                    return row.Value;
                }), colDataGroupedByFactorLevels.Rows);
                return Deedle.FrameUtils.fromRows<Tuple<string, string>, string, Deedle.Series<string, object>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, rows);
            }
        }
    }
}

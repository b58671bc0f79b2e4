/*
 * Splits a data frame into one sub-frame per group. Each row takes its group from the first
 * (group, sample) key whose sample matches the row key.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class MetaXaCore
    {
        public static class Split
        {

            public static IEnumerable<Tuple<string, Deedle.Frame<string, string>>> splitByGroupedFactors(Deedle.Frame<Tuple<string, string>, string> colDataGroupedByFactorLevels, Deedle.Frame<string, string> data)
            {
                // This search is linear per row, and Find throws KeyNotFoundException for a row
                // whose key matches no sample.
                return Deedle.Series.GetObservations(Deedle.FrameModule.Nest(Deedle.FrameModule.GroupRowsUsing(FuncConvert.FromFunc<string, Deedle.ObjectSeries<string>, string>((k, s) => Microsoft.FSharp.Collections.SeqModule.Find(FuncConvert.FromFunc<Tuple<string, string>, bool>(x => string.Equals(x.Item2, k)), colDataGroupedByFactorLevels.RowKeys).Item1), data)));
            }
        }
    }
}

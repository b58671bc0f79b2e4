using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class MetaXaCore
    {
        public static class Fold
        {
            //Apply level works only with the first section of a tuple. Thus, we need to collapse the inner levels into a single column at each outer level. 
            //While putting the information in an inner level the information in a collapsed level is duplicated; here we do the reverse.
            public static Deedle.Frame<a, c> foldGroupedFactorLevels<a, b, c>(Deedle.Frame<Tuple<a, b>, c> columnDataGrouped)
            {
                // Every row sharing an outer key collapses to its first value, which assumes the
                // values repeated inside one group are identical.
                return Deedle.FrameModule.ApplyLevel<Tuple<a, b>, a, object, c>(FuncConvert.FromFunc<Tuple<a, b>, a>(key => key.Item1), FuncConvert.FromFunc<Deedle.Series<Tuple<a, b>, object>, object>(s => s.GetAt(0)), columnDataGrouped);
            }

            /// <summary>
            /// Returns one row per group and one column per input column, each cell being operation
            /// applied to that group's values in that column.
            /// </summary>
            public static Deedle.Frame<string, string> foldColWiseGroupedByFactorLevels(FSharpFunc<IEnumerable<double>, double> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                Deedle.Series<string, Deedle.Series<string, double>> folded = Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.Frame<string, string>, Deedle.Series<string, double>>((newKey, data) =>
                {
                    // Transposing turns each data column into a row, so the operation sees all
                    // samples of one group for a single column.
                    Deedle.Frame<string, string> transposed = Deedle.FrameModule.Transpose(data);
                    Tuple<IEnumerable<string>, IEnumerable<IEnumerable<FSharpOption<double>>>> rows = FSharpAux.Seq.unzip(Deedle.Series.GetObservations(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.ObjectSeries<string>, IEnumerable<FSharpOption<double>>>((k, s) => Deedle.Series.GetAllValues(s.As<double>())), transposed.Rows)));
                    // Missing values reach the operation as NaN, so the operation decides whether
                    // NaN propagates or is ignored.
                    double[] values = ArrayModule.OfSeq(SeqModule.Map(operation, SeqModule.Map(FuncConvert.FromFunc<IEnumerable<FSharpOption<double>>, IEnumerable<double>>(x => SeqModule.Map(FuncConvert.FromFunc<FSharpOption<double>, double>(v => v != null ? v.Value : double.NaN), x)), rows.Item2)));
                    return new Deedle.Series<string, double>(rows.Item1, values);
                }), Deedle.FrameModule.Nest(grouped));
                // Columns are built per group and then transposed, leaving groups as rows.
                return Deedle.FrameModule.Transpose(Deedle.FrameUtils.fromColumns<string, string, Deedle.Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, folded));
            }
        }
    }
}

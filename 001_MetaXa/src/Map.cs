/*
 * Applies a caller-supplied transform to each group's data separately and rejoins the groups into
 * one frame keyed by sample. Both methods nest the (group, sample)-keyed frame by group, read
 * values as doubles with missing ones as NaN, transform, unnest, and drop the group part of each
 * key. The column-wise method transforms one column of a group at a time. The matrix method passes
 * a group's whole rows-by-columns block as one matrix.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace MetaXa
{
    public static partial class MetaXaCore
    {
        public static class Map
        {

            //each group is nested into a sub frame with level 1.
            public static Deedle.Frame<string, string> mapColWiseGroupedByFactorLevels(FSharpFunc<IEnumerable<double>, IEnumerable<double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                // Once the group part is gone, row keys are distinct only if no sample sits in
                // more than one group.
                return Deedle.FrameModule.SelectRowKeys(FuncConvert.FromFunc<Tuple<string, string>, string>(key => key.Item2), Deedle.FrameModule.Unnest(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.Frame<string, string>, Deedle.Frame<string, string>>((newKey, data) =>
                {
                    Deedle.Series<string, Deedle.Series<string, double>> columns = Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.Series<string, double>, Deedle.Series<string, double>>((geneId, d) =>
                    {
                        Tuple<IEnumerable<string>, IEnumerable<FSharpOption<double>>> tuple = FSharpAux.Seq.unzip(Deedle.Series.GetAllObservations(d));
                        IEnumerable<FSharpOption<double>> values = tuple.Item2;
                        IEnumerable<string> keys = tuple.Item1;
                        // Samples s1 and s2 with values 1 and missing give [1, NaN]. The output is
                        // paired back with the sample keys by position, so the operation must
                        // return one value per input, in order.
                        IEnumerable<double> transformed = operation.Invoke(SeqModule.Map(FuncConvert.FromFunc<FSharpOption<double>, double>(x => x != null ? x.Value : double.NaN), values));
                        return new Deedle.Series<string, double>(keys, transformed);
                    }), Deedle.FrameModule.GetColumns<string, string, double>(data));
                    return Deedle.FrameUtils.fromColumns<string, string, Deedle.Series<string, double>>(Deedle.Indices.Linear.LinearIndexBuilder.Instance, Deedle.Vectors.ArrayVector.ArrayVectorBuilder.Instance, columns);
                }), Deedle.FrameModule.Nest(grouped))));
            }


            public static Deedle.Frame<string, string> mapMatrixTransformGroupedByFactorLevels(FSharpFunc<FSharp.Stats.Matrix<double>, FSharp.Stats.Matrix<double>> operation, Deedle.Frame<Tuple<string, string>, string> grouped)
            {
                return Deedle.FrameModule.SelectRowKeys(FuncConvert.FromFunc<Tuple<string, string>, string>(key => key.Item2), Deedle.FrameModule.Unnest(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.Frame<string, string>, Deedle.Frame<string, string>>((newKey, data) =>
                {
                    // Each row becomes doubles in column order, giving one matrix row per sample
                    // and one matrix column per frame column.
                    Tuple<IEnumerable<string>, IEnumerable<IEnumerable<double>>> rows = FSharpAux.Seq.unzip(Deedle.Series.GetObservations(Deedle.Series.Map(FuncConvert.FromFunc<string, Deedle.ObjectSeries<string>, IEnumerable<double>>((k, s) => SeqModule.Map(FuncConvert.FromFunc<FSharpOption<double>, double>(x => x != null ? x.Value : double.NaN), Deedle.Series.GetAllValues(s.As<double>()))), data.Rows)));
                    double[][] jagged = ArrayModule.Map(FuncConvert.FromFunc<IEnumerable<double>, double[]>(row => ArrayModule.OfSeq(row)), ArrayModule.OfSeq(rows.Item2));
                    FSharp.Stats.Matrix<double> transformed = operation.Invoke(FSharp.Stats.MatrixModule.ofJaggedArray(jagged));
                    Deedle.Frame<int, int> values = Deedle.Frame.FromArray2D(FSharp.Stats.MatrixModule.Generic.toArray2D(transformed));
                    // Row and column keys are reattached by position, so the transform must keep
                    // the matrix shape for each key to land on its own value.
                    Deedle.Frame<string, int> indexed = Deedle.FrameModule.IndexRowsWith(data.RowKeys, values);
                    return Deedle.FrameModule.IndexColumnsWith(data.ColumnKeys, indexed);
                }), Deedle.FrameModule.Nest(grouped))));
            }
        }
    }
}

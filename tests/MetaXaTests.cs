/*
 * Tests MetaXa's grouping pipeline and statistics on six samples, checking results against numbers
 * worked by hand. Design lists the samples out of order. GroupedDesign ranks groups by treatment
 * (ctrl before heat) and the samples inside each group by replicate. Grouped keys two gene columns
 * by (group, sample), and the map, fold, split, contrast, imputation and testing tests build on it
 * or on the design alone. Difference is the shared contrast: the first group's mean minus the
 * second's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Deedle;
using MetaXa;
using Microsoft.FSharp.Core;
using Xunit;
using Stats = MetaXa.Stats;

public class MetaXaTests
{
    /// <summary>
    /// This is the row order of the unsorted design and data frames, and every data column lists
    /// its values in this order.
    /// </summary>
    static readonly string[] Samples = { "S1", "S2", "S3", "S4", "S5", "S6" };

    // Design listed heat first, replicates shuffled, so the sorting has work to do.
    static Frame<string, string> Design()
    {
        var design = new FrameBuilder.Columns<string, string>();
        design.Add("Treatment", new Series<string, string>(Samples, new[] { "heat", "ctrl", "heat", "ctrl", "heat", "ctrl" }));
        design.Add("Rep", new Series<string, string>(Samples, new[] { "2", "3", "1", "1", "3", "2" }));
        return design.Frame;
    }

    /// <summary>
    /// Each tuple becomes one gene column, with values given in Samples order.
    /// </summary>
    static Frame<string, string> Data(params (string, double[])[] genes)
    {
        var columns = new FrameBuilder.Columns<string, string>();
        foreach (var (name, values) in genes) columns.Add(name, new Series<string, double>(Samples, values));
        return columns.Frame;
    }

    /// <summary>
    /// The first function ranks samples inside a group, the second ranks the groups, and only
    /// Treatment forms the label.
    /// </summary>
    static Frame<Tuple<string, string>, string> GroupedDesign() =>
        MetaXaCore.Group.groupAndSortByFactorLevels(
            FuncConvert.FromFunc<ObjectSeries<string>, int>(s => int.Parse(s.GetAs<string>("Rep"))),
            FuncConvert.FromFunc<ObjectSeries<string>, int>(s => s.GetAs<string>("Treatment") == "ctrl" ? 0 : 1),
            new[] { "Treatment" },
            FuncConvert.FromFunc<IEnumerable<string>, string>(levels => string.Join("_", levels)),
            Design());

    // ctrl samples S2, S4, S6 hold 1, 2, 3; heat samples S1, S3, S5 hold 10, 11, 12.
    static Frame<Tuple<string, string>, string> Grouped() =>
        MetaXaCore.Group.groupRowsByGroupedFactors(GroupedDesign(), Data(
            ("G1", new[] { 11.0, 3.0, 10.0, 1.0, 12.0, 2.0 }),
            ("G2", new[] { 5.0, 5.0, 5.0, 5.0, 5.0, 5.0 })));

    /// <summary>
    /// Curried: the first group's values come first, and the result is mean(first) − mean(second).
    /// </summary>
    static FSharpFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>> Difference =
        FuncConvert.FromFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>>(a => FuncConvert.FromFunc<IEnumerable<double>, double>(b => a.Average() - b.Average()));

    [Fact]
    public void Groups_by_factor_levels_and_sorts_inside_and_across_groups()
    {
        var grouped = Grouped();
        // ctrl holds S4, S6, S2 with replicates 1, 2, 3, and heat holds S3, S1, S5 with replicates
        // 1, 2, 3.
        Assert.Equal(new[] { ("ctrl", "S4"), ("ctrl", "S6"), ("ctrl", "S2"), ("heat", "S3"), ("heat", "S1"), ("heat", "S5") },
            grouped.RowKeys.Select(k => (k.Item1, k.Item2)));
        Assert.Equal(new[] { 1.0, 2.0, 3.0, 10.0, 11.0, 12.0 }, grouped.GetColumn<double>("G1").Values);
        // The grouped design keeps only the named factor Treatment, so Rep drops out.
        Assert.Equal(new[] { "Treatment" }, GroupedDesign().ColumnKeys);
    }

    [Fact]
    public void A_grouped_sample_with_no_data_row_fails()
    {
        // S6 is removed while the design still lists it. Grouping and Print both run inside the
        // lambda, so a failure at either point passes.
        var data = Data(("G1", new[] { 1.0, 2.0, 3.0, 4.0, 5.0, 6.0 })).Rows[new[] { "S1", "S2", "S3", "S4", "S5" }];
        Assert.ThrowsAny<Exception>(() => MetaXaCore.Group.groupRowsByGroupedFactors(GroupedDesign(), data).Print());
    }

    [Fact]
    public void Maps_each_group_column_on_its_own()
    {
        var centred = MetaXaCore.Map.mapColWiseGroupedByFactorLevels(
            FuncConvert.FromFunc<IEnumerable<double>, IEnumerable<double>>(xs => { double m = xs.Average(); return xs.Select(x => x - m).ToArray(); }), Grouped());
        // The mapped frame is keyed by sample alone, without the group part, in grouped order.
        Assert.Equal(new[] { "S4", "S6", "S2", "S3", "S1", "S5" }, centred.RowKeys);
        // Each group is centred on its own mean: ctrl 1, 2, 3 (mean 2) and heat 10, 11, 12 (mean
        // 11) both become −1, 0, 1.
        Assert.Equal(new[] { -1.0, 0.0, 1.0, -1.0, 0.0, 1.0 }, centred.GetColumn<double>("G1").Values);

        var doubled = MetaXaCore.Map.mapMatrixTransformGroupedByFactorLevels(
            FuncConvert.FromFunc<FSharp.Stats.Matrix<double>, FSharp.Stats.Matrix<double>>(m =>
            {
                // The matrix is copied to a 2D array, each entry doubled, and a matrix rebuilt
                // from jagged rows.
                double[,] a = FSharp.Stats.MatrixModule.Generic.toArray2D(m);
                return FSharp.Stats.MatrixModule.ofJaggedArray(Enumerable.Range(0, a.GetLength(0)).Select(i => Enumerable.Range(0, a.GetLength(1)).Select(j => 2.0 * a[i, j]).ToArray()).ToArray());
            }), Grouped());
        Assert.Equal(new[] { 2.0, 4.0, 6.0, 20.0, 22.0, 24.0 }, doubled.GetColumn<double>("G1").Values);
        // G2 is 5 everywhere, so it doubles to 10 in the heat group too.
        Assert.Equal(10.0, doubled.GetColumn<double>("G2")["S5"]);
    }

    [Fact]
    public void Folds_each_group_to_one_row()
    {
        var means = MetaXaCore.Fold.foldColWiseGroupedByFactorLevels(FuncConvert.FromFunc<IEnumerable<double>, double>(xs => xs.Average()), Grouped());
        Assert.Equal(new[] { "ctrl", "heat" }, means.RowKeys);
        // The group means of G1 are (1+2+3)/3 = 2 and (10+11+12)/3 = 11.
        Assert.Equal(new[] { 2.0, 11.0 }, means.GetColumn<double>("G1").Values);
        var levels = MetaXaCore.Fold.foldGroupedFactorLevels(GroupedDesign());
        Assert.Equal(new[] { "ctrl", "heat" }, levels.GetColumn<string>("Treatment").Values);
    }

    [Fact]
    public void Splits_data_rows_by_group()
    {
        var parts = MetaXaCore.Split.splitByGroupedFactors(GroupedDesign(), Data(("G1", new[] { 1.0, 2.0, 3.0, 4.0, 5.0, 6.0 }))).ToArray();
        // Parts follow the order in which groups first appear in the unsorted design (S1 is heat),
        // not the sorted order. Their rows keep data order.
        Assert.Equal(new[] { "heat", "ctrl" }, parts.Select(p => p.Item1));
        Assert.Equal(new[] { "S1", "S3", "S5" }, parts[0].Item2.RowKeys);
        Assert.Equal(new[] { "S2", "S4", "S6" }, parts[1].Item2.RowKeys);
    }

    [Fact]
    public void Contrasts_name_the_first_group_first_and_subtract_in_that_order()
    {
        var contrasts = MetaXaCore.Contrast.computeColumnWiseGroupedByFactorLevels("diff", Difference, Grouped());
        // Each column is named prefix_first_vs_second, and the rows become the gene columns.
        Assert.Equal(new[] { "diff_ctrl_vs_heat" }, contrasts.ColumnKeys);
        Assert.Equal(new[] { "G1", "G2" }, contrasts.RowKeys);
        // For G1 the contrast is 2 − 11 = −9. G2 is constant, giving 0.
        Assert.Equal(new[] { -9.0, 0.0 }, contrasts.GetColumn<double>("diff_ctrl_vs_heat").Values);

        var matrix = MetaXaCore.Contrast.computeMatrixColumnWiseGroupedByFactorLevels(Difference, Grouped()).First();
        Assert.Equal(new[] { "ctrl", "heat" }, matrix.RowKeys);
        // An entry at row r and column c is the contrast of r against c, so ctrl versus heat is
        // −9, the reverse is 9 and the diagonal is 0.
        Assert.Equal(-9.0, matrix.GetColumn<double>("heat")["ctrl"]);
        Assert.Equal(9.0, matrix.GetColumn<double>("ctrl")["heat"]);
        Assert.Equal(0.0, matrix.GetColumn<double>("ctrl")["ctrl"]);
    }

    [Fact]
    public void Three_groups_give_three_pairs_in_group_order()
    {
        var design = new FrameBuilder.Columns<string, string>();
        design.Add("T", new Series<string, string>(Samples, new[] { "a", "a", "b", "b", "c", "c" }));
        // Both rank functions return 0, so the sort has no rank to apply.
        var groupedDesign = MetaXaCore.Group.groupAndSortByFactorLevels(
            FuncConvert.FromFunc<ObjectSeries<string>, int>(s => 0), FuncConvert.FromFunc<ObjectSeries<string>, int>(s => 0),
            new[] { "T" }, FuncConvert.FromFunc<IEnumerable<string>, string>(l => string.Join("_", l)), design.Frame);
        var grouped = MetaXaCore.Group.groupRowsByGroupedFactors(groupedDesign, Data(("G1", new[] { 1.0, 1.0, 2.0, 2.0, 4.0, 4.0 })));
        var contrasts = MetaXaCore.Contrast.computeColumnWiseGroupedByFactorLevels("diff", Difference, grouped);
        // Every pair of groups i before j is taken in group order, so three groups give three
        // pairs.
        Assert.Equal(new[] { "diff_a_vs_b", "diff_a_vs_c", "diff_b_vs_c" }, contrasts.ColumnKeys);
        // The group means are a = 1, b = 2 and c = 4, giving 1 − 2, 1 − 4 and 2 − 4.
        Assert.Equal(new[] { -1.0, -3.0, -2.0 }, contrasts.Rows["G1"].As<double>().Values);
    }

    [Fact]
    public void Samples_every_value_with_the_learned_spread_and_drops_spread_outliers_from_the_fit()
    {
        // Eight columns with moderate spread and one with a far larger one.
        var columns = new FrameBuilder.Columns<string, string>();
        // G0 to G7 are copies of one profile scaled by 1.0 to 1.7, so they share one CV.
        for (int g = 0; g < 8; g++)
            columns.Add("G" + g, new Series<string, double>(Samples, new[] { 11.0, 3.0, 10.0, 1.0, 12.0, 2.0 }.Select(x => x * (1.0 + 0.1 * g)).ToArray()));
        // The heat values 1000, 10 and 2000 give this column a CV far above the others.
        columns.Add("Wide", new Series<string, double>(Samples, new[] { 1000.0, 3.0, 10.0, 1.0, 2000.0, 2.0 }));
        var grouped = MetaXaCore.Group.groupRowsByGroupedFactors(GroupedDesign(), columns.Frame);
        var seen = new List<Tuple<double, double>>();
        // learn records the pairs it is fitted on and returns the identity, so the spread equals
        // the value it is looked up at.
        var learn = FuncConvert.FromFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<double, double>>(pairs => { seen.AddRange(pairs); return FuncConvert.FromFunc<double, double>(x => x); });
        var sample = FuncConvert.FromFunc<double, double, double>((mu, sigma) => mu + sigma);

        // Both passes must behave the same, with a quantile and without one.
        foreach (var quantile in new[] { FSharpOption<double>.Some(0.1), null })
        {
            seen.Clear();
            var imputed = Stats.Imputation.SimpleSampling.computeColumnWiseUsing(sample, 3, quantile, learn, grouped);
            // There is one pair per column for the nine columns, minus Wide.
            Assert.Equal(8, seen.Count);
            // Pairs arrive sorted by their first item, the log2 mean.
            Assert.Equal(seen.Select(p => p.Item1).OrderBy(x => x), seen.Select(p => p.Item1));
            // G0 has the smallest scale, so it comes first: its mean is 39/6 = 6.5 and log2 6.5 ≈
            // 2.70.
            Assert.Equal(Math.Log((1 + 2 + 3 + 10 + 11 + 12) / 6.0, 2.0), seen[0].Item1, 10);
            // The learned spread is looked up at log2 of each value t, so t is drawn with spread log2 t.
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 10.0, 11.0, 12.0 }.Select(t => t + Math.Log(t, 2.0)), imputed.GetColumn<double>("G0").Values);
            // Wide was left out of the fit but is still drawn with the learned spread.
            Assert.Equal(1000.0 + Math.Log(1000.0, 2.0), imputed.GetColumn<double>("Wide")["S1"]);
        }
    }

    [Fact]
    public void Median_of_ratios_removes_known_size_factors()
    {
        // S2 is S1 sequenced twice as deep, S3 half as deep.
        var profile = new[] { 10.0, 20.0, 40.0, 80.0 };
        double[] size = { 1.0, 2.0, 0.5 };
        var rows = new[] { "S1", "S2", "S3" };
        var columns = new FrameBuilder.Columns<string, string>();
        for (int g = 0; g < profile.Length; g++)
            columns.Add("G" + g, new Series<string, double>(rows, size.Select(s => s * profile[g]).ToArray()));
        // The per-gene geometric mean is the profile times ∛(1·2·0.5) = 1, so S2's ratios are all
        // 2, their median is 2 and S2 is divided by 2. S3 is divided by 0.5, which recovers the
        // profile in every row.
        var normalized = Stats.Normalization.Global.MedianOfRatios.medianOfRatiosWide(columns.Frame);
        foreach (var g in new[] { "G0", "G1", "G2", "G3" })
        {
            var values = normalized.GetColumn<double>(g).Values.ToArray();
            Assert.Equal(values[0], values[1], 10);
            Assert.Equal(values[0], values[2], 10);
        }
        Assert.Equal(10.0, normalized.GetColumn<double>("G0")["S1"], 10);
    }

    [Fact]
    public void Post_hoc_tests_separate_different_groups_from_equal_ones()
    {
        // The first contrast compares the two near-equal groups, and the second compares group 1
        // with the far higher group 3.
        double[][] contrasts = { new[] { 1.0, -1.0, 0.0 }, new[] { 1.0, 0.0, -1.0 } };
        double[][] data = { new[] { 10.0, 11.0, 12.0, 10.5 }, new[] { 10.2, 11.1, 11.8, 10.6 }, new[] { 30.0, 31.0, 32.0, 30.5 } };
        foreach (var test in new Func<double[][], double[][], double[]>[] { Stats.Testing.AcrossLevels.OneWayAnova.hays, Stats.Testing.AcrossLevels.OneWayAnova.tukey })
        {
            double[] p = test(contrasts, data);
            Assert.Equal(2, p.Length);
            Assert.True(p[0] > 0.5, "equal groups: " + p[0]);
            Assert.True(p[1] < 0.001, "different groups: " + p[1]);
        }
        // With three groups Tukey corrects for the range, so it is less significant than Hays.
        Assert.True(Stats.Testing.AcrossLevels.OneWayAnova.tukey(contrasts, data)[0] > Stats.Testing.AcrossLevels.OneWayAnova.hays(contrasts, data)[0]);
    }

    [Fact]
    public void Compute_column_wise_names_each_pair_and_tests_each_column()
    {
        // Column names come from the group labels, and each gene column gets its own p-value.
        var result = Stats.Testing.AcrossLevels.OneWayAnova.computeColumnWise(
            FuncConvert.FromFunc<double[][], double[][], double[]>(Stats.Testing.AcrossLevels.OneWayAnova.hays), Grouped());
        Assert.Equal(new[] { "PostHoc_ctrl_Vs_heat" }, result.ColumnKeys);
        // The G1 groups 1, 2, 3 and 10, 11, 12 do not overlap, so the p-value is tiny.
        Assert.True(result.GetColumn<double>("PostHoc_ctrl_Vs_heat")["G1"] < 0.001);
    }
}

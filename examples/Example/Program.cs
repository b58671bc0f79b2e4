/*
 * Calls each MetaXa function once on a tiny in-memory data set and prints the result. A design
 * frame (sample rows, factor columns) is grouped by treatment and then used to key the data
 * frame's sample rows by group. The grouped frame feeds the map, fold, contrast, imputation and
 * testing calls, while split and median-of-ratios take the ungrouped data. Every function argument
 * is built as an FSharpFunc with FuncConvert.FromFunc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Deedle;
using Microsoft.FSharp.Core;
using MetaXa;
using Stats = MetaXa.Stats;

// A small design: six samples in two treatment groups, three replicates each, four genes.
string[] samples = { "S1", "S2", "S3", "S4", "S5", "S6" };
// Design rows are keyed by sample name and its columns by factor. The frame holds the columns
// added here.
var design = new FrameBuilder.Columns<string, string>();
design.Add("Treatment", new Series<string, string>(samples, new[] { "ctrl", "ctrl", "ctrl", "heat", "heat", "heat" }));
design.Add("Rep", new Series<string, string>(samples, new[] { "1", "2", "3", "1", "2", "3" }));
Frame<string, string> columnData = design.Frame;

// The data uses the same sample keys as row keys. Grouping matches data rows to design rows by
// sample, so every design sample needs a data row.
var genes = new FrameBuilder.Columns<string, string>();
genes.Add("G1", new Series<string, double>(samples, new[] { 10.0, 11.0, 12.0, 30.0, 31.0, 33.0 }));
genes.Add("G2", new Series<string, double>(samples, new[] { 20.0, 22.0, 21.0, 20.0, 23.0, 21.0 }));
genes.Add("G3", new Series<string, double>(samples, new[] { 5.0, 6.0, 5.5, 15.0, 14.0, 16.0 }));
genes.Add("G4", new Series<string, double>(samples, new[] { 40.0, 42.0, 41.0, 39.0, 43.0, 40.0 }));
Frame<string, string> data = genes.Frame;

// Group
var byRep = FuncConvert.FromFunc<ObjectSeries<string>, int>(s => int.Parse(s.GetAs<string>("Rep")));
// byRep orders samples inside a group by replicate, and int.Parse throws on a Rep that is not a
// number. byTreatment ranks the groups, ctrl as 0 ahead of heat as 1.
var byTreatment = FuncConvert.FromFunc<ObjectSeries<string>, int>(s => s.GetAs<string>("Treatment") == "ctrl" ? 0 : 1);
// Joins the levels of the listed factors into a group label. With only Treatment listed, the
// labels are just "ctrl" and "heat".
var joinLevels = FuncConvert.FromFunc<IEnumerable<string>, string>(levels => string.Join("_", levels));
var groupedDesign = MetaXaCore.Group.groupAndSortByFactorLevels(byRep, byTreatment, new[] { "Treatment" }, joinLevels, columnData);
// The result's rows are keyed by (group label, sample) pairs, in the sorted group order.
var grouped = MetaXaCore.Group.groupRowsByGroupedFactors(groupedDesign, data);
Console.WriteLine("groupAndSortByFactorLevels / groupRowsByGroupedFactors:");
grouped.Print();

// Map
var centre = FuncConvert.FromFunc<IEnumerable<double>, IEnumerable<double>>(xs => { double m = xs.Average(); return xs.Select(x => x - m).ToArray(); });
// centre subtracts each group's mean, so ctrl G1 values 10, 11, 12 (mean 11) become -1, 0, 1.
Console.WriteLine("mapColWiseGroupedByFactorLevels (centred per group):");
MetaXaCore.Map.mapColWiseGroupedByFactorLevels(centre, grouped).Print();
Console.WriteLine("mapMatrixTransformGroupedByFactorLevels (identity):");
// An identity transform, so this prints the grouped values unchanged.
MetaXaCore.Map.mapMatrixTransformGroupedByFactorLevels(FuncConvert.FromFunc<FSharp.Stats.Matrix<double>, FSharp.Stats.Matrix<double>>(m => m), grouped).Print();

// Fold
Console.WriteLine("foldGroupedFactorLevels:");
MetaXaCore.Fold.foldGroupedFactorLevels(groupedDesign).Print();
Console.WriteLine("foldColWiseGroupedByFactorLevels (mean):");
// Folds each group to one row. G1 gives 11 for ctrl and 31.33 for heat ((30+31+33)/3).
MetaXaCore.Fold.foldColWiseGroupedByFactorLevels(FuncConvert.FromFunc<IEnumerable<double>, double>(xs => xs.Average()), grouped).Print();

// Split
Console.WriteLine("splitByGroupedFactors:");
// Each part pairs a group label with the data rows of that group.
foreach (var part in MetaXaCore.Split.splitByGroupedFactors(groupedDesign, data))
    Console.WriteLine(part.Item1 + ": " + string.Join(", ", part.Item2.RowKeys));

// Contrast
var difference = FuncConvert.FromFunc<IEnumerable<double>, FSharpFunc<IEnumerable<double>, double>>(a => FuncConvert.FromFunc<IEnumerable<double>, double>(b => a.Average() - b.Average()));
// difference takes the first group's values, then the second's. For G1 that is 11 − 31.33 =
// −20.33.
Console.WriteLine("computeColumnWiseGroupedByFactorLevels:");
MetaXaCore.Contrast.computeColumnWiseGroupedByFactorLevels("diff", difference, grouped).Print();
Console.WriteLine("computeMatrixColumnWiseGroupedByFactorLevels (first column):");
// First() prints only the first frame of the returned sequence.
MetaXaCore.Contrast.computeMatrixColumnWiseGroupedByFactorLevels(difference, grouped).First().Print();

// Imputation: a normal draw around each value, spread from the mean CV.
var sample = FuncConvert.FromFunc<double, double, double>((mu, sigma) => FSharp.Stats.Distributions.Continuous.Normal.Sample(mu, sigma));
// learn ignores each pair's first value and averages the second ones, giving 0 when there are
// none. The returned spread function is a constant.
var learn = FuncConvert.FromFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<double, double>>(pairs => { double cv = pairs.Select(p => p.Item2).DefaultIfEmpty(0.0).Average(); return FuncConvert.FromFunc<double, double>(x => cv); });
Console.WriteLine("computeColumnWiseUsing:");
// Arguments are the sampler, the minimum count 2, the quantile 0.1, the learner and the grouped
// data.
Stats.Imputation.SimpleSampling.computeColumnWiseUsing(sample, 2, FSharpOption<double>.Some(0.1), learn, grouped).Print();

// Normalization
Console.WriteLine("medianOfRatiosWide:");
// Divides each sample row by its median-of-ratios size factor.
Stats.Normalization.Global.MedianOfRatios.medianOfRatiosWide(data).Print();

// Testing
double[][] contrasts = { new[] { 1.0, -1.0 } };
// One contrast row weights group 1 by +1 and group 2 by −1, and each call returns one p-value per
// contrast row.
double[][] groups = { new[] { 10.0, 11.0, 12.0 }, new[] { 30.0, 31.0, 33.0 } };
Console.WriteLine("hays: " + string.Join(", ", Stats.Testing.AcrossLevels.OneWayAnova.hays(contrasts, groups)));
Console.WriteLine("tukey: " + string.Join(", ", Stats.Testing.AcrossLevels.OneWayAnova.tukey(contrasts, groups)));
// Turns the method group into a curried FSharpFunc so computeColumnWise can apply it to each gene
// column.
var tukey = FuncConvert.FromFunc<double[][], double[][], double[]>(Stats.Testing.AcrossLevels.OneWayAnova.tukey);
Console.WriteLine("computeColumnWise:");
Stats.Testing.AcrossLevels.OneWayAnova.computeColumnWise(tukey, grouped).Print();

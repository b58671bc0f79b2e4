/*
 * Runs an annotation and differential-abundance pipeline from the command line. Main parses the
 * arguments, reads an ARC investigation and a mapping table, and writes an annotated copy of the
 * input table. It reads that copy back with the intensity columns as floats and groups the final
 * sample nodes by their biological replicate group. Each group other than "control" then goes
 * through RunAnalysis against all control samples: per-side median-of-ratios, grouped imputation
 * with a log2 transform, optional quantile normalization, a SAM test and per-protein statistics,
 * with charts, a TSV and the arguments written to a per-group folder. The small FSharpFunc
 * subclasses are the per-value, per-row and per-group functions these library calls take, and
 * SelectMiddlePair with its helpers supplies the median estimator passed to imputation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Quotations;
using Microsoft.FSharp.Reflection;
using Argu;
using ISADotNet;
using ISADotNet.QueryModel;

using Deedle;

using FSharp.Stats;
using FSharp.Stats.Testing;

using Plotly.NET;
using App.Arguments;
using static MetaXa.MetaXaCore.Group;

public static partial class Program {
  /// <summary>
  /// Reads the node's "biological replicate" value from ValuesOf with the "Growth" option and
  /// returns it as text. Only the first matching value is used, and Head throws when there is none.
  /// The value must be the Parameter case (Tag 0); any other case throws. BioRepLabelMapper calls
  /// this for every bait and control sample, so each one needs the value as a process parameter.
  /// </summary>
  internal static string GetBioRepValue(ISADotNet.QueryModel.QInvestigation qi, QNode fN) {
    ISAValue biorep = qi.ValuesOf(fN, FSharpOption<string>.Some("Growth")).WithName("biological replicate").Values.Head;
    switch (biorep.Tag) {
        case 0: {
            ISAValue.Parameter parameter = ((ISAValue.Parameter)biorep);
            ProcessParameterValue processpar = parameter.Item;
            return processpar.Value.Value.AsString;
        }
       default:
            throw new Exception("no biorep please add");
    }
    }

  /// <summary>
  /// Same lookup for "biological replicate group", but here the value must be the Characteristic
  /// case (Tag 1). Main groups the final nodes by this string and treats the group named "control"
  /// as the reference set. Every last node therefore needs this characteristic, or Main stops
  /// before any analysis runs.
  /// </summary>
  internal static string GetBioRepGroup(ISADotNet.QueryModel.QInvestigation qi, QNode fN) {
    ISAValue biorepgroup = qi.ValuesOf(fN, FSharpOption<string>.Some("Growth")).WithName("biological replicate group").Values.Head;
    switch (biorepgroup.Tag) {
        case 1: {
            ISAValue.Characteristic characteristic = ((ISAValue.Characteristic)biorepgroup);
            MaterialAttributeValue biorepvalue = characteristic.Item;
            return biorepvalue.Value.Value.AsString;
        }
       default:
            throw new Exception("no biorep please add");
    }
    }

internal static void SwapItems(int left, int right, double[] items) {
  double tempItem = items[left];
  items[left] = items[right];
  items[right] = tempItem;
}
/// <summary>
/// Returns the largest of curr and input[index..rightIndex], both ends inclusive, and returns curr
/// unchanged when the range is empty. A NaN element never replaces curr because any comparison with
/// NaN is false.
/// </summary>
internal static double FindMaxInRange(double curr, int index, int rightIndex, double[] input) {
  while (index <= rightIndex) {
    double val = input[index];
    if (curr < val)
      curr = val;
    index = index + 1;
  }
  return curr;
}
/// <summary>
/// Partitions items[j..right-1] around pivot, which the caller has already moved to items[right]. i
/// marks the end of the block of values &lt;= pivot, and each qualifying value is swapped to i+1.
/// Returns that end index, or ~j as soon as a NaN is met. Example: [3,1,4,2] with pivot 2, i = -1,
/// j = 0: only 1 qualifies and is swapped to index 0, so the result is 0 and the array becomes
/// [1,3,4,2].
/// </summary>
internal static int PartitionAroundPivot(double[] items, int right, double pivot, int i, int j) {
  while (j < right) {
    double a = items[j];

    /* if isnan test, a != a is faster */
    if (a != a) {
      // ~j equals -(j+1), so it is negative for any j >= 0; setting j to right ends the scan at
      // once.
      i = ~j;
      j = right;
    } else {
      /* compare to pivot */
      if (a <= pivot) {
        i = i + 1;
        SwapItems(i, j, items);
        j = j + 1;
      } else {
        j = j + 1;
      }
    }
  }
  return i;
}
/// <summary>
/// Quickselect for position k = n/2. It partitions items[left..right] around a random pivot, then
/// keeps only the side that still holds k, until the pivot lands exactly at k. items is reordered
/// in place, which is why MedianOfMidpointsFunction passes a copy. For odd length the middle value
/// is returned twice, so averaging the pair gives the median in both cases. Example: [5,1,3] with k
/// = 1 ends on 3 and gives (3,3).
/// </summary>
internal static Tuple<double, double> SelectMiddlePair(double[] items, int left, int right, int k) {
  while (true) {
    // Picks the pivot position as left plus the generator's value modulo the length of the current
    // range.
    int startIndex = left + (FSharp.Stats.Random.rndgen.NextInt() % (right - left + 1));
    int index;
    {
      double pivot = items[startIndex];
      /* if isnan(pivot) then exit */
      if (pivot != pivot) {
        // A NaN pivot yields a negative index, which ends the search below.
        index = ~startIndex;
      } else {
        /* swap pivot to last */
        SwapItems(startIndex, right, items);
        // Starting i at left - 1 means the <= block begins empty. A result below -1 is taken as
        // the NaN marker from PartitionAroundPivot.
        int pivotPosition = PartitionAroundPivot(items, right, pivot, left - 1, left);
        if (pivotPosition < -1) {
          index = pivotPosition;
        } else {
          /* swap pivot back */
          SwapItems(pivotPosition + 1, right, items);
          // After the swap the pivot sits at its final sorted position: everything left of it is
          // <= pivot and everything right of it is larger.
          index = pivotPosition + 1;
        }
      }
    }
    // A negative index means a NaN was met. index < k means the k-th value lies right of the
    // pivot; otherwise it lies at or left of it.
    if (index < 0) {
      break;
    } else if (index < k) {
      left = index + 1;
    } else {
      // index >= k already holds here, so this branch means index equals k.
      if (index <= k) {
      /* Found */
        if (items.Length % 2 == 0) {
          // For even n, k = n/2 selects the upper middle value, and every element left of index is
          // no larger. The lower middle is therefore the maximum of items[0..index-1]. For example,
          // [4,1,3,2] with k = 2 settles on 3 at index 2 with {1,2} to its left, giving the pair
          // (2,3). index is at least 1 here, so index - 1 is in range.
          double curr = items[index - 1];
          return new Tuple<double, double>(FindMaxInRange(curr, 0, index - 1, items), items[index]);
        } else {
          double m = items[index];
          return new Tuple<double, double>(m, m);
        }
      }

      // k lies left of the pivot, so the search continues in items[left..index-1].
      right = index - 1;
    }
  }
  // Reached only through the NaN break: both items are NaN, and a NaN median propagates to the
  // caller.
  return new Tuple<double, double>(double.NaN, double.NaN);
}
/// <summary>
/// Returns the shared MedianOfMidpointsFunction instance for T; RunAnalysis passes it to both
/// imputation calls.
/// </summary>
internal static FSharpFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<T, double>> GetMedianEstimator<T>() {
  return MedianOfMidpointsFunction<T>.Instance;
}
/// <summary>
/// Mean of the values still left in the enumerator, added to a running count n and sum acc. With no
/// values at all (n = 0) it returns NaN.
/// </summary>
internal static double ComputeMeanOfSequence(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    // Any NaN value makes acc, and so the result, NaN, because NaN plus any number is NaN.
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Same running mean as ComputeMeanOfSequence. BaitControlMeanMapper uses that one for the bait
/// columns and this one for the control columns.
/// </summary>
internal static double ComputeAverageOfSequence(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Same running mean; BaitControlMaxMeanMapper uses it for the bait columns.
/// </summary>
internal static double ComputeMeanOfValues(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Same running mean; BaitControlMaxMeanMapper uses it for the control columns.
/// </summary>
internal static double ComputeAverageOfValues(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Same running mean; BaitMeanMapper uses it for the bait columns.
/// </summary>
internal static double ComputeMeanOfItems(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Same running mean; ControlMeanMapper uses it for the control columns.
/// </summary>
internal static double ComputeAverageOfItems(IEnumerator<double> e, int n, double acc) {
  while (e.MoveNext()) {
    n = n + 1;
    acc = acc + e.Current;
  }
  if (n > 0) {
    return acc / n;
  } else {
    return double.NaN;
  }
}
/// <summary>
/// Compares one bait group against all control samples and writes the results under
/// runID/baitGroup. The stages run in a fixed order because each one consumes the previous frame:
/// per-side normalization, grouped imputation and log2, optional quantile normalization, SAM
/// testing, per-protein statistics, then output. allDataForAnalysis supplies the annotation columns
/// and protein names, and dataForAnalysis supplies the float intensities.
/// </summary>
internal static void RunAnalysis(string[] args, string runID, double fdr, bool performNorm, QInvestigation qi, Frame<string, string> allDataForAnalysis, Frame<string, string> dataForAnalysis, QNode[] allControlSamples, string baitGroup, QNode[] allBaitSamples) {
  Console.WriteLine("Start Analysis: " + baitGroup + " vs Control");
  QNode[][] sampleGroups = new QNode[][] { allBaitSamples, allControlSamples };
  QNode[] allSamples = ArrayModule.Concat<QNode>(sampleGroups);
  // Sample columns are found by appending " Intensity" to each node name, so the input table must
  // use exactly that pattern.
  string[] allColsOfIBait = allBaitSamples.Select(x => x.Name + " Intensity").ToArray();
  string[] allColsOfIControl = allControlSamples.Select(x => x.Name + " Intensity").ToArray();
  string[] columnsForAnalysis = ArrayModule.Concat<string>(new string[][] { allColsOfIBait, allColsOfIControl });
  Frame<string, string> baitAndControlData = dataForAnalysis.Columns[columnsForAnalysis];
  Console.WriteLine("Normalize Data");
  // Bait and control are normalized separately. Each side is transposed first so that samples
  // become rows. Each call returns the normalized frame plus three charts, which are combined per
  // stage into the three Norm charts saved later.
  Tuple<Frame<string, string>, GenericChart, GenericChart, GenericChart> baitNormalization = App.MetaxaTemp.Global.MedianOfRatios.medianOfRatiosWide(FrameModule.Transpose<string, string>(baitAndControlData.Columns[allColsOfIBait]));
  Tuple<Frame<string, string>, GenericChart, GenericChart, GenericChart> controlNormalization = App.MetaxaTemp.Global.MedianOfRatios.medianOfRatiosWide(FrameModule.Transpose<string, string>(baitAndControlData.Columns[allColsOfIControl]));
  // The two normalized sides are merged back into one frame; later steps pick bait and control out
  // of it again by column label.
  Frame<string, string> medianNormedData = FrameModule.Merge<string, string>(baitNormalization.Item1, controlNormalization.Item1);
  GenericChart before = Chart.combine(FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Bait"), null, null, null, null, null).Invoke(baitNormalization.Item2), FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Control"), null, null, null, null, null).Invoke(controlNormalization.Item2), FSharpList<GenericChart>.Empty)));
  GenericChart correctionGC = Chart.combine(FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Bait"), null, null, null, null, null).Invoke(baitNormalization.Item3), FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Control"), null, null, null, null, null).Invoke(controlNormalization.Item3), FSharpList<GenericChart>.Empty)));
  GenericChart after = Chart.combine(FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Bait"), null, null, null, null, null).Invoke(baitNormalization.Item4), FSharpList<GenericChart>.Cons(Chart.withTraceInfo(FSharpOption<string>.Some("Control"), null, null, null, null, null).Invoke(controlNormalization.Item4), FSharpList<GenericChart>.Empty)));
  Console.WriteLine("Impute Data");
  // Builds the factor table, keyed by sample column label, holding each sample's replicate group
  // and replicate value for the grouping step.
  Tuple<string, string>[] bioRepGroups = ArrayModule.Map<QNode, Tuple<string, string>>(new IntensityLabelMapper(qi), allSamples);
  Tuple<string, string>[] bioReps = ArrayModule.Map<QNode, Tuple<string, string>>(new BioRepLabelMapper(qi), allSamples);
  FrameBuilder.Columns<string, string> factorColumns = new FrameBuilder.Columns<string, string>();
  factorColumns.Add("BioRepGroup", new Series<string, string>(bioRepGroups.Select(x => x.Item1), bioRepGroups.Select(x => x.Item2)));
  factorColumns.Add("biological replicate", new Series<string, string>(bioReps.Select(x => x.Item1), bioReps.Select(x => x.Item2)));
  Frame<string, string> factorFrame = factorColumns.Frame;
  /* Grouping */
  FSharpFunc<ObjectSeries<string>, int> bioRepIndex = BioRepToIntConverter.Instance;
  // The bait group is ranked 0 and every other group 1. Together with the replicate read as int,
  // these are the two keys passed to groupAndSortByFactorLevels.
  FSharpFunc<ObjectSeries<string>, int> baitGroupIndex = new BaitGroupIndexer(baitGroup);
  FSharpFunc<IEnumerable<string>, string> factorJoiner = UnderscoreJoiner.Instance;
  IEnumerable<string> factorNames = FSharpList<string>.Cons("BioRepGroup", FSharpList<string>.Empty);
  // Groups the sample labels by these factors, then arranges the normalized data by those groups.
  // The filters below treat the second item of each resulting row key as the sample column label.
  Frame<Tuple<string, string>, string> groupedFactors = groupAndSortByFactorLevels(bioRepIndex, baitGroupIndex, factorNames, factorJoiner, factorFrame);
  Frame<Tuple<string, string>, string> groupedFrame = groupRowsByGroupedFactors(groupedFactors, medianNormedData);
  // Imputation runs separately on the bait rows and the control rows, each with its own normal
  // sampler and the median estimator. The log2 transform is applied to the imputed result, so
  // sampling happens on the normalized intensity scale.
  Frame<string, string> imputedBait = FrameModule.MapValues<double, double, string, string>(Log2Mapper.Instance, App.MetaxaTemp.Imputation.SimpleSampling.computeColumnWiseUsing(NormalSamplerBait.Instance, 3, FSharpOption<double>.Some(0.01), GetMedianEstimator<double>(), FrameModule.WhereRows<Tuple<string, string>, string>(new BaitSampleFilter(allColsOfIBait), groupedFrame)));
  Frame<string, string> imputedControl = FrameModule.MapValues<double, double, string, string>(Log2ValueMapper.Instance, App.MetaxaTemp.Imputation.SimpleSampling.computeColumnWiseUsing(NormalSamplerControl.Instance, 3, FSharpOption<double>.Some(0.01), GetMedianEstimator<double>(), FrameModule.WhereRows<Tuple<string, string>, string>(new ControlSampleFilter(allColsOfIControl), groupedFrame)));
  Frame<string, string> imputedData = FrameModule.Merge<string, string>(imputedBait, imputedControl);
  // Transposing back gives one row per protein and one column per sample label, the layout that
  // the row mappers and histograms below rely on.
  Frame<string, string> transposed = imputedData.Transpose();
  string[] preImputationLabels = ArrayModule.OfSeq<string>(baitAndControlData.ColumnKeys);
  // Builds one histogram per sample column of log2 raw intensities, taken before normalization and
  // imputation. mapiCols passes the column index that picks each trace's label.
  RowVector<GenericChart> preImputationHistograms = MatrixModule.Generic.mapiCols<double, GenericChart>(new ColumnHistogramMapper(preImputationLabels), MatrixModule.ofJaggedArray(FrameModule.MapValues<double, double, string, string>(Log2AbundanceMapper.Instance, baitAndControlData).ToJaggedArray<double>()));
  GenericChart combinedPre = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2 Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(preImputationHistograms));
  string[] imputedLabels = ArrayModule.OfSeq<string>(transposed.ColumnKeys);
  // Same per-column histograms, built on the imputed log2 values.
  RowVector<GenericChart> imputedHistograms = MatrixModule.Generic.mapiCols<double, GenericChart>(new RawHistogramMapper(imputedLabels), MatrixModule.ofJaggedArray(transposed.ToJaggedArray<double>()));
  GenericChart combinedAfter = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2 Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(imputedHistograms));
  Console.WriteLine("perform Quantile Normalization:" + (performNorm ? "true" : "false"));
  Frame<string, string> normalizedData;
  if (performNorm) {
    // Quantile normalization works on a plain matrix, so the frame keys are lost. FromArray2D
    // gives integer keys, and the original row and column keys are restored by position. This
    // relies on the matrix keeping the frame's row and column order.
    double[,] arrayofArrays = MatrixModule.Generic.toArray2D<double>(FSharp.Stats.Signal.Normalization.quantile(MatrixModule.ofJaggedArray(transposed.ToJaggedArray<double>())));
    Frame<int, int> indexedByPosition = Deedle.Frame.FromArray2D<double>(arrayofArrays);
    Frame<string, int> indexedByRow = FrameModule.IndexRowsWith<string, int, int>(transposed.RowKeys, indexedByPosition);
    normalizedData = FrameModule.IndexColumnsWith<string, string, int>(transposed.ColumnKeys, indexedByRow);
  } else {
    // Without the flag the imputed data passes through unchanged, so the two QuantilNorm charts
    // show the same values.
    normalizedData = transposed;
  }
  string[] preNormLabels = ArrayModule.OfSeq<string>(normalizedData.ColumnKeys);
  // The data comes from transposed but the labels come from normalizedData; both frames have the
  // same column keys in the same order, so the labels still match.
  RowVector<GenericChart> preNormHistograms = MatrixModule.Generic.mapiCols<double, GenericChart>(new SampleHistogramMapper(preNormLabels), MatrixModule.ofJaggedArray(transposed.ToJaggedArray<double>()));
  GenericChart quantilePreNorm = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2 Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(preNormHistograms));
  string[] afterNormLabels = ArrayModule.OfSeq<string>(normalizedData.ColumnKeys);
  RowVector<GenericChart> afterNormHistograms = MatrixModule.Generic.mapiCols<double, GenericChart>(new NormalizedHistogramMapper(afterNormLabels), MatrixModule.ofJaggedArray(normalizedData.ToJaggedArray<double>()));
  GenericChart quantileAfterNorm = Chart.withXAxisStyle<IConvertible, IConvertible, IConvertible>(FSharpOption<string>.Some("log2 Abundance"), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Invoke(Chart.combine(afterNormHistograms));
  Console.WriteLine("Perform Testing");
  // For each protein row this gives the bait values and the control values, in column-list order.
  // Unzip splits them, and each half is zipped with RowKeys, which relies on Series.Map keeping
  // the same row order.
  Tuple<double[][], double[][]> testValues = ArrayModule.Unzip<double[], double[]>(ArrayModule.OfSeq<Tuple<double[], double[]>>(Series.Map<string, ObjectSeries<string>, Tuple<double[], double[]>>(new SampleTestingMapper(allColsOfIBait, allColsOfIControl), normalizedData.Rows).Values));
  double[][] controlValues = testValues.Item2;
  double[][] baitValues = testValues.Item1;
  string[] rowKeys = SeqModule.ToArray<string>(normalizedData.RowKeys);
  Tuple<string, double[]>[] zippedBait = ArrayModule.Zip<string, double[]>(rowKeys, baitValues);
  Tuple<string, double[]>[] zippedControl = ArrayModule.Zip<string, double[]>(rowKeys, controlValues);
  // Control is passed before bait. The fixed seed makes this Random instance produce the same
  // sequence on every run.
  SAM.SAMResult SAMresult = SAM.twoClassUnpaired(100, fdr, zippedControl, zippedBait, new System.Random(1234));
  Console.WriteLine("Compute Summary Statistics");
  // Missing counts come from baitAndControlData, so they count values that were NaN before
  // imputation. This includes the non-positive intensities turned into NaN in Main.
  Series<string, int> missingIBait = Series.Map<string, ObjectSeries<string>, int>(new BaitNaNCounter(allColsOfIBait), baitAndControlData.Columns[allColsOfIBait].Rows);
  Series<string, int> missingIControl = Series.Map<string, ObjectSeries<string>, int>(new ControlNaNCounter(allColsOfIControl), baitAndControlData.Columns[allColsOfIControl].Rows);
  // These statistics are computed on normalizedData, which is on the log2 scale. Example: bait
  // [10,12] and control [8,8] give a fold change of 11 - 8 = 3 and a larger mean of 11.
  Series<string, double> log2FoldChange = Series.Map<string, ObjectSeries<string>, double>(new BaitControlMeanMapper(allColsOfIBait, allColsOfIControl), normalizedData.Rows);
  Series<string, double> maxMeanAbundance = Series.Map<string, ObjectSeries<string>, double>(new BaitControlMaxMeanMapper(allColsOfIBait, allColsOfIControl), normalizedData.Rows);
  Series<string, double> meanAbundanceBait = Series.Map<string, ObjectSeries<string>, double>(new BaitMeanMapper(allColsOfIBait), normalizedData.Rows);
  Series<string, double> meanAbundanceControl = Series.Map<string, ObjectSeries<string>, double>(new ControlMeanMapper(allColsOfIControl), normalizedData.Rows);
  // stdDev works per column, so transposing first makes each protein a column and yields one
  // standard deviation per protein.
  Series<string, double> bioitSD = Deedle.Stats.stdDev<string, string>(FrameModule.Transpose<string, string>(normalizedData.Columns[allColsOfIBait]));
  Series<string, double> mobitSD = Deedle.Stats.stdDev<string, string>(FrameModule.Transpose<string, string>(normalizedData.Columns[allColsOfIControl]));
  // Every SAM item from the positive, negative and non-significant sets is keyed by its ID. A
  // protein is a candidate when its q-value is below the same fdr that was passed to SAM.
  SAM.SAM[] allSamItems = ArrayModule.Concat<SAM.SAM>(new SAM.SAM[][] { SAMresult.PosSigBioitem, SAMresult.NegSigBioitem, SAMresult.NonSigBioitem });
  Series<string, double> qValues = new Series<string, double>(allSamItems.Select(x => x.ID), allSamItems.Select(x => x.QValue));
  Series<string, bool> candidates = new Series<string, bool>(allSamItems.Select(x => x.ID), allSamItems.Select(x => x.QValue < fdr));
  // shortResult, with ProtName added, becomes plotData for the histogram, MA and volcano charts.
  // complete, built below, holds more statistics under longer names for the TSV.
  Frame<string, string> shortResult = FrameModule.AddColumn<string, string, bool>("IsCandidate", candidates, FrameModule.AddColumn<string, string, int>("missingValuesControl", missingIControl, FrameModule.AddColumn<string, string, int>("missingValuesCondition", missingIBait, FrameModule.AddColumn<string, string, double>("qValue", qValues, FrameModule.AddColumn<string, string, double>("StDevR", bioitSD, FrameModule.AddColumn<string, string, double>("MeanAbundance", maxMeanAbundance, FrameModule.AddColumn<string, string, double>("MeanR", log2FoldChange, normalizedData)))))));
  Frame<string, string> plotData = FrameModule.AddColumn<string, string, string>("ProtName", Series.Map<string, ObjectSeries<string>, string>(ProteinNameMerger.Instance, allDataForAnalysis.Rows), shortResult);
  Frame<string, string> complete = FrameModule.AddColumn<string, string, bool>("IsSignificant", candidates, FrameModule.AddColumn<string, string, int>("MissingValues_Control", missingIControl, FrameModule.AddColumn<string, string, int>("MissingValues_Bait", missingIBait, FrameModule.AddColumn<string, string, double>("qValue", qValues, FrameModule.AddColumn<string, string, double>("StDev_Control", mobitSD, FrameModule.AddColumn<string, string, double>("MeanLog2Abundance_Control", meanAbundanceControl, FrameModule.AddColumn<string, string, double>("StDev_Bait", bioitSD, FrameModule.AddColumn<string, string, double>("MeanLog2Abundance_Bait", meanAbundanceBait, FrameModule.AddColumn<string, string, double>("MaxMeanLog2Abundance", maxMeanAbundance, FrameModule.AddColumn<string, string, double>("log2FC_Bait_Minus_Control", log2FoldChange, normalizedData))))))))));
  FSharpList<string> annotationColumns = FSharpList<string>.Cons("Synonym", FSharpList<string>.Cons("MapMan", FSharpList<string>.Cons("MapManDescription", FSharpList<string>.Cons("GO", FSharpList<string>.Cons("GODescription", FSharpList<string>.Cons("Localization", FSharpList<string>.Cons("Synonym_Phytozome_61", FSharpList<string>.Cons("GeneName_Phytozome_61", FSharpList<string>.Cons("Description_Phytozome_61", FSharpList<string>.Empty)))))))));
  // Picks the annotation columns that Main's annotation step wrote. The outer join with exact key
  // matching keeps proteins found in only one of the two frames, leaving missing values in the
  // other frame's columns.
  Frame<string, string> annotation = allDataForAnalysis.Columns[annotationColumns];
  /* here the frame of new columns gets put together with the annotation frame */
  Frame<string, string> completeAnnotated = complete.Join(annotation, JoinKind.Outer, Lookup.Exact);
  // Each bait group gets its own folder under the run directory; CreateDirectory does nothing when
  // the folder already exists.
  string folderOutput = Path.Combine(new string[] { runID, baitGroup });
  Directory.CreateDirectory(folderOutput);
  GenericChart beforePlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(before);
  Chart.saveHtml(folderOutput + "/1_Norm_PreNormGlobalAbundanceChart.html", null).Invoke(beforePlot);
  GenericChart correctionGCplot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(correctionGC);
  Chart.saveHtml(folderOutput + "/2_Norm_CorrectionfactorChart.html", null).Invoke(correctionGCplot);
  GenericChart afterPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(after);
  Chart.saveHtml(folderOutput + "/3_Norm_AfterNormGlobalAbundanceChart.html", null).Invoke(afterPlot);
  GenericChart combinedPrePlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(combinedPre);
  Chart.saveHtml(folderOutput + "/4_Imputation_preImpChart.html", null).Invoke(combinedPrePlot);
  GenericChart combinedAfterPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(combinedAfter);
  Chart.saveHtml(folderOutput + "/5_Imputation_afterImpChart.html", null).Invoke(combinedAfterPlot);
  GenericChart quantilePreNormPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(quantilePreNorm);
  Chart.saveHtml(folderOutput + "/6_QuantilNorm_PreNormChart.html", null).Invoke(quantilePreNormPlot);
  GenericChart quantileAfterNormPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(quantileAfterNorm);
  Chart.saveHtml(folderOutput + "/7_QuantilNorm_AfterNormChart.html", null).Invoke(quantileAfterNormPlot);
  GenericChart sam = App.SamPlotting.createSAMChart(SAMresult);
  GenericChart samPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(sam);
  Chart.saveHtml(folderOutput + "/8_Testing_SAM.html", null).Invoke(samPlot);
  GenericChart histogram = App.Plotting.plotHisto(plotData);
  GenericChart histogramPlot = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(histogram);
  Chart.saveHtml(folderOutput + "/9_Testing_DifferencesHistogram.html", null).Invoke(histogramPlot);
  GenericChart maPlot = App.Plotting.plotMA(FSharpList<string>.Empty, plotData);
  GenericChart maPlotStyled = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(maPlot);
  Chart.saveHtml(folderOutput + "/10_Testing_MAPlot.html", null).Invoke(maPlotStyled);
  GenericChart volcanoPlot = App.Plotting.plotVulcano<string>(FSharpList<string>.Empty, plotData);
  GenericChart volcanoPlotStyled = Chart.withTemplate(ChartTemplates.lightMirrored).Invoke(volcanoPlot);
  Chart.saveHtml(folderOutput + "/11_Testing_VulcanoPlot.html", null).Invoke(volcanoPlotStyled);
  // The row key column is written with the header "Protein", whatever identifierColumnHeader was
  // set to.
  completeAnnotated.SaveCsv(folderOutput + "/Analysis_complete.tsv", true, new string[] { "Protein" }, '\t', null);
  // The raw arguments are saved beside the results to record what the run was given.
  File.WriteAllLines(folderOutput + "/params.txt", args);
  Console.WriteLine("Finished Analysis! results can be found at:" + folderOutput);
}
/// <summary>
/// Argu identifies an argument that takes a value by a quotation of its union case constructor.
/// This builds fun value -&gt; Case value by reflection from the case name. First throws if
/// WorkflowArgs has no case with that name, and the case must take exactly one string field.
/// </summary>
private static FSharpExpr<FSharpFunc<string, WorkflowArgs>> ArgumentWithValue(string caseName) {
  UnionCaseInfo caseInfo = FSharpType.GetUnionCases(typeof(WorkflowArgs), null).First(x => x.Name == caseName);
  FSharpVar value = new FSharpVar("value", typeof(string), null);
  FSharpExpr body = FSharpExpr.NewUnionCase(caseInfo, FSharpList<FSharpExpr>.Cons(FSharpExpr.Var(value), FSharpList<FSharpExpr>.Empty));
  return FSharpExpr.Cast<FSharpFunc<string, WorkflowArgs>>(FSharpExpr.Lambda(value, body));
}
/// <summary>
/// Builds the quotation of a field-less union case, which is the form Argu takes for flag
/// arguments.
/// </summary>
private static FSharpExpr<WorkflowArgs> ArgumentFlag(string caseName) {
  UnionCaseInfo caseInfo = FSharpType.GetUnionCases(typeof(WorkflowArgs), null).First(x => x.Name == caseName);
  return FSharpExpr.Cast<WorkflowArgs>(FSharpExpr.NewUnionCase(caseInfo, FSharpList<FSharpExpr>.Empty));
}
public static int Main(string[] args) {
  // The start-up banner prints from StartupBanner's type initializer, run here once.
  System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Startup.StartupBanner).TypeHandle);
  // The first argument is the program name used in Argu's usage text.
  ArgumentParser<WorkflowArgs> parser = new ArgumentParser<WorkflowArgs>(FSharpOption<string>.Some("annotateChlamy.fsx"), null, null, null, null);
  // Echoes the raw arguments with F# %A formatting before they are parsed.
  PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string[], Unit>>(Console.Out, new PrintfFormat<FSharpFunc<string[], Unit>, TextWriter, Unit, Unit, string[]>("%A")).Invoke(args);
  ParseResults<WorkflowArgs> results = parser.ParseCommandLine(FSharpOption<string[]>.Some(args), null, null, null);
  // These four values are read with GetResult. The options below use TryGetResult and fall back to
  // defaults.
  string inputPath = results.GetResult<string>(ArgumentWithValue("InputPath"), null, null);
  string arcPath = results.GetResult<string>(ArgumentWithValue("ArcPath"), null, null);
  // The RunID value serves as the working directory, and every output goes under it.
  string workDir = results.GetResult<string>(ArgumentWithValue("RunID"), null, null);
  string mappingFilePath = results.GetResult<string>(ArgumentWithValue("MappingFilePath"), null, null);
  /* Override default/optional repo stuff if parameters are supplied */
  FSharpOption<string> identifierColumnHeaderItem = results.TryGetResult<string>(ArgumentWithValue("IdentifierColumnHeader"), null);
  string identifierColumnHeader;
  if (identifierColumnHeaderItem != null) {
    identifierColumnHeader = identifierColumnHeaderItem.Value;
  } else {
    identifierColumnHeader = "Protein";
  }
  FSharpOption<string> fdrStringOption = results.TryGetResult<string>(ArgumentWithValue("FDR"), null);
  double fdr;
  if (fdrStringOption != null) {
    string fdrString = fdrStringOption.Value;
    // Underscores are removed and the text is parsed with the invariant culture, so "0_05" and
    // "5e-2" both give 0.05.
    fdr = double.Parse(fdrString == null ? null : fdrString.Replace("_", ""), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
  } else {
    fdr = 0.01;
  }
  // The flag takes no value; its presence alone switches quantile normalization on.
  bool performNorm = results.TryGetResult(ArgumentFlag("PerformNormalization"), null) != null;
  /* Prepare Output */
  Directory.CreateDirectory(workDir);
  /* Read ARC */
  QInvestigation qinvestigation = QInvestigation.fromInvestigation(arcIO.NET.Investigation.fromArcFolder(arcPath));
  // The last nodes of the investigation's process sequence are the samples whose intensity columns
  // get analysed.
  QNode[] lastNodes = ArrayModule.OfSeq<QNode>(((QProcessSequence)qinvestigation).LastNodes);
  /* Annotate Data */
  Frame<string, string> mappingTable = App.Annotate.Mapping.readMapping(mappingFilePath, "\t", "Identifier");
  Console.WriteLine(mappingTable.Format(15, 15, 15, 15, false, false));
  string annotatedPath = workDir + "/AnnotatedResult.tsv";
  // Writes the annotated table to AnnotatedResult.tsv, with ProteinIdNormalizer as the identifier
  // transform. RunAnalysis later reads the listed columns back as annotation.
  App.Annotate.Data.annotateAndWriteData(mappingTable, inputPath, "\t", identifierColumnHeader, ProteinIdNormalizer.Instance, new string[] { "Synonym", "MapMan", "MapManDescription", "GO", "GODescription", "Localization", "Synonym_Phytozome_61", "GeneName_Phytozome_61", "Description_Phytozome_61" }, ";", "|", annotatedPath);
  Console.WriteLine("Finished Annotation");
  // The annotated file is read three times. This first read uses inferred types and feeds
  // annotation and names. The second read only supplies column keys, and the third forces the
  // intensity columns to float through a schema.
  Frame<string, string> annotatedData = Deedle.Frame.ReadCsv(annotatedPath, hasHeaders: true, separators: "\t").IndexRows<string>(identifierColumnHeader, false);
  /* note, that this requires the data to have this exact naming pattern */
  string concatenatedString = string.Join(",", SeqModule.Map<string, string>(FloatSuffixFormatter.Instance, SeqModule.Filter<string>(IntensityColumnPredicate.Instance, Deedle.Frame.ReadCsv(annotatedPath, hasHeaders: true, separators: "\t").ColumnKeys)));
  // Non-positive intensities become NaN here, so from then on they count as missing values.
  Frame<string, string> dataForAnalysis = FrameModule.MapValues<double, double, string, string>(PositiveOrNaNMapper.Instance, Deedle.Frame.ReadCsv(annotatedPath, hasHeaders: true, schema: concatenatedString, separators: "\t").IndexRows<string>(identifierColumnHeader, false));
  FSharpFunc<Tuple<QNode, string>, string> groupSelector = TupleItem2Selector.Instance;
  Tuple<QNode, string>[] nodesWithGroup = new Tuple<QNode, string>[lastNodes.Length];
  // Pairs each last node with its replicate group; GetBioRepGroup throws for any node without one.
  for (int i = 0; i < nodesWithGroup.Length; i++) {
    QNode qnode = lastNodes[i];
    nodesWithGroup[i] = new Tuple<QNode, string>(qnode, GetBioRepGroup(qinvestigation, qnode));
  }
  // GroupBy yields one entry per distinct group name, so at most one entry is named "control".
  Tuple<string, Tuple<QNode, string>[]>[] groupedNodes = ArrayModule.GroupBy<Tuple<QNode, string>, string>(groupSelector, nodesWithGroup);
  BaitGroupSamples<string, QNode[]>[] allGroups = new BaitGroupSamples<string, QNode[]>[groupedNodes.Length];
  for (int j = 0; j < allGroups.Length; j++) {
    Tuple<string, Tuple<QNode, string>[]> group = groupedNodes[j];
    Tuple<QNode, string>[] members = group.Item2;
    QNode[] groupNodes = new QNode[members.Length];
    for (int i = 0; i < groupNodes.Length; i++) {
      groupNodes[i] = members[i].Item1;
    }
    allGroups[j] = new BaitGroupSamples<string, QNode[]>(group.Item1, groupNodes);
  }
  // The group named exactly "control" (case-sensitive) is the reference; every other group is a
  // bait group.
  BaitGroupSamples<string, QNode[]>[] baitGroups = ArrayModule.Filter<BaitGroupSamples<string, QNode[]>>(NotControlGroupFilter.Instance, allGroups);
  BaitGroupSamples<string, QNode[]>[] controlGroups = ArrayModule.Filter<BaitGroupSamples<string, QNode[]>>(ControlGroupFilter.Instance, allGroups);
  QNode[][] controlNodeGroups = new QNode[controlGroups.Length][];
  for (int i = 0; i < controlNodeGroups.Length; i++) {
    controlNodeGroups[i] = controlGroups[i].QNodes;
  }
  // With no control group this array is empty, and each analysis then gets no control samples.
  QNode[] controlSamples = ArrayModule.Concat<QNode>(controlNodeGroups);
  // Each bait group is analysed separately against the same control samples and writes to its own
  // folder.
  for (int i = 0; i < baitGroups.Length; i++) {
    BaitGroupSamples<string, QNode[]> baitGroup = baitGroups[i];
    RunAnalysis(args, workDir, fdr, performNorm, qinvestigation, annotatedData, dataForAnalysis, controlSamples, baitGroup.BaitGroup, baitGroup.QNodes);
  }
  Console.WriteLine("Done!");
  return 0;
}

  /// <summary>
  /// Keeps the part of an identifier before the first ".p" or ".t". For example "abc.t1.2" gives
  /// "abc", and an identifier with neither is returned whole.
  /// </summary>
  internal sealed class ProteinIdNormalizer : FSharpFunc<string, string> {
    internal ProteinIdNormalizer() {
    }
    public override string Invoke(string id) {
      return id.Split(new string[] { ".p", ".t" }, StringSplitOptions.None)[0];
    }
    internal static readonly ProteinIdNormalizer Instance = new ProteinIdNormalizer();
  }

  /// <summary>
  /// Maps a sample node to its intensity column label and its replicate group, which form the first
  /// column of the factor table.
  /// </summary>
  internal sealed class IntensityLabelMapper : FSharpFunc<QNode, Tuple<string, string>> {
    public QInvestigation Investigation;
    internal IntensityLabelMapper(QInvestigation investigation) {
      this.Investigation = investigation;
    }
    public override Tuple<string, string> Invoke(QNode x) {
      return new Tuple<string, string>(x.Name + " Intensity", GetBioRepGroup(Investigation, x));
    }
  }

  /// <summary>
  /// Like IntensityLabelMapper, but pairs the label with the biological replicate value and uses an
  /// empty string when that value is null.
  /// </summary>
  internal sealed class BioRepLabelMapper : FSharpFunc<QNode, Tuple<string, string>> {
    public QInvestigation Investigation;
    internal BioRepLabelMapper(QInvestigation investigation) {
      this.Investigation = investigation;
    }
    public override Tuple<string, string> Invoke(QNode x) {
      string label = x.Name + " Intensity";
      string bioRep = GetBioRepValue(Investigation, x);
      return new Tuple<string, string>(label, bioRep == null ? "" : bioRep);
    }
  }

  /// <summary>
  /// Takes the value out of each pair handed to the median estimator.
  /// </summary>
  internal sealed class SecondItemSelector : FSharpFunc<Tuple<double, double>, double> {
    internal SecondItemSelector() {
    }
    public override double Invoke(Tuple<double, double> tuple) {
      return tuple.Item2;
    }
    internal static readonly SecondItemSelector Instance = new SecondItemSelector();
  }

  /// <summary>
  /// Ignores its argument and returns the stored value; MedianOfMidpointsFunction wraps its median
  /// in it.
  /// </summary>
  internal sealed class ConstantFunction<T> : FSharpFunc<T, double> {
    public double Value;
    internal ConstantFunction(double value) {
      this.Value = value;
    }
    public override double Invoke(T x) {
      return Value;
    }
  }

  /// <summary>
  /// Median estimator: takes the second item of every pair, finds the median of a copy with
  /// SelectMiddlePair and returns it as a constant function. For even length the two middle values
  /// are averaged, so [4,1,3,2] gives (2 + 3) / 2 = 2.5. Empty input gives NaN.
  /// </summary>
  internal sealed class MedianOfMidpointsFunction<T> : FSharpFunc<IEnumerable<Tuple<double, double>>, FSharpFunc<T, double>> {
    internal MedianOfMidpointsFunction() {
    }
    public override FSharpFunc<T, double> Invoke(IEnumerable<Tuple<double, double>> data) {
      double[] asArray = SeqModule.ToArray<double>(SeqModule.Map<Tuple<double, double>, double>(SecondItemSelector.Instance, data));
      double median;
      if (asArray.Length > 0) {
        double[] input = ArrayModule.Copy<double>(asArray);
        Tuple<double, double> tuple = SelectMiddlePair(input, 0, input.Length - 1, input.Length / 2);
        median = (tuple.Item1 + tuple.Item2) / 2.0;
      } else {
        median = double.NaN;
      }
      return new ConstantFunction<T>(median);
    }
    internal static readonly MedianOfMidpointsFunction<T> Instance = new MedianOfMidpointsFunction<T>();
  }

  /// <summary>
  /// Reads a factor row's "biological replicate" value as int for ordering, so that value has to
  /// convert to an integer.
  /// </summary>
  internal sealed class BioRepToIntConverter : FSharpFunc<ObjectSeries<string>, int> {
    internal BioRepToIntConverter() {
    }
    public override int Invoke(ObjectSeries<string> s) {
      return s.GetAs<int>("biological replicate");
    }
    internal static readonly BioRepToIntConverter Instance = new BioRepToIntConverter();
  }

  /// <summary>
  /// Ranks a factor row 0 when its "BioRepGroup" equals the bait group (ordinal, case-sensitive)
  /// and 1 otherwise.
  /// </summary>
  internal sealed class BaitGroupIndexer : FSharpFunc<ObjectSeries<string>, int> {
    public string baitGroup;
    internal BaitGroupIndexer(string baitGroup) {
      this.baitGroup = baitGroup;
    }
    public override int Invoke(ObjectSeries<string> s) {
      string group = s.GetAs<string>("BioRepGroup");
      if (string.Equals(group, baitGroup)) {
        return 0;
      }
      return 1;
    }
  }

  /// <summary>
  /// Joins factor level names with underscores, so ["a", "b"] gives "a_b".
  /// </summary>
  internal sealed class UnderscoreJoiner : FSharpFunc<IEnumerable<string>, string> {
    internal UnderscoreJoiner() {
    }
    public override string Invoke(IEnumerable<string> strings) {
      return string.Join("_", strings);
    }
    internal static readonly UnderscoreJoiner Instance = new UnderscoreJoiner();
  }

  /// <summary>
  /// log2 applied after bait imputation. NaN stays NaN, 0 gives negative infinity and negatives
  /// give NaN.
  /// </summary>
  internal sealed class Log2Mapper : FSharpFunc<double, double> {
    internal Log2Mapper() {
    }
    public override double Invoke(double x) {
      return System.Math.Log(x, 2.0);
    }
    internal static readonly Log2Mapper Instance = new Log2Mapper();
  }

  /// <summary>
  /// Draws one value from a normal distribution with mean mu and standard deviation sigma; it is
  /// the sampler for bait imputation.
  /// </summary>
  internal sealed class NormalSamplerBait : OptimizedClosures.FSharpFunc<double, double, double> {
    internal NormalSamplerBait() {
    }
    public override double Invoke(double mu, double sigma) {
      return FSharp.Stats.Distributions.Continuous.Normal.Sample(mu, sigma);
    }
    internal static readonly NormalSamplerBait Instance = new NormalSamplerBait();
  }

  /// <summary>
  /// Keeps the grouped rows whose key's second item is a bait column label; the row values
  /// themselves are not examined.
  /// </summary>
  internal sealed class BaitSampleFilter : OptimizedClosures.FSharpFunc<Tuple<string, string>, ObjectSeries<string>, bool> {
    public string[] allColsOfIBait;
    internal BaitSampleFilter(string[] allColsOfIBait) {
      this.allColsOfIBait = allColsOfIBait;
    }
    public override bool Invoke(Tuple<string, string> k, ObjectSeries<string> s) {
      return allColsOfIBait.Contains(k.Item2);
    }
  }

  /// <summary>
  /// Same log2 as Log2Mapper, applied to the control imputation result.
  /// </summary>
  internal sealed class Log2ValueMapper : FSharpFunc<double, double> {
    internal Log2ValueMapper() {
    }
    public override double Invoke(double x) {
      return System.Math.Log(x, 2.0);
    }
    internal static readonly Log2ValueMapper Instance = new Log2ValueMapper();
  }

  /// <summary>
  /// Same normal sampler, used for control imputation.
  /// </summary>
  internal sealed class NormalSamplerControl : OptimizedClosures.FSharpFunc<double, double, double> {
    internal NormalSamplerControl() {
    }
    public override double Invoke(double mu, double sigma) {
      return FSharp.Stats.Distributions.Continuous.Normal.Sample(mu, sigma);
    }
    internal static readonly NormalSamplerControl Instance = new NormalSamplerControl();
  }

  /// <summary>
  /// Keeps the grouped rows whose key's second item is a control column label.
  /// </summary>
  internal sealed class ControlSampleFilter : OptimizedClosures.FSharpFunc<Tuple<string, string>, ObjectSeries<string>, bool> {
    public string[] allColsOfIControl;
    internal ControlSampleFilter(string[] allColsOfIControl) {
      this.allColsOfIControl = allColsOfIControl;
    }
    public override bool Invoke(Tuple<string, string> k, ObjectSeries<string> s) {
      return allColsOfIControl.Contains(k.Item2);
    }
  }

  /// <summary>
  /// Builds one histogram trace for matrix column i, named Labels[i]. Labels must therefore list
  /// the frame's column keys in matrix column order.
  /// </summary>
  internal sealed class ColumnHistogramMapper : OptimizedClosures.FSharpFunc<int, FSharp.Stats.Vector<double>, GenericChart> {
    public string[] Labels;
    internal ColumnHistogramMapper(string[] labels) {
      this.Labels = labels;
    }
    public override GenericChart Invoke(int i, FSharp.Stats.Vector<double> c) {
      GenericChart histogram = Plotly.NET.Chart2D_Histogram.Chart.Histogram<double, IConvertible, IConvertible>(FSharpOption<IEnumerable<double>>.Some(c), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
      return Chart.withTraceInfo(FSharpOption<string>.Some(Labels[i]), null, null, null, null, null).Invoke(histogram);
    }
  }

  /// <summary>
  /// log2 of the raw intensities, used for the pre-imputation histograms.
  /// </summary>
  internal sealed class Log2AbundanceMapper : FSharpFunc<double, double> {
    internal Log2AbundanceMapper() {
    }
    public override double Invoke(double x) {
      return System.Math.Log(x, 2.0);
    }
    internal static readonly Log2AbundanceMapper Instance = new Log2AbundanceMapper();
  }

  /// <summary>
  /// Same per-column histogram builder, used for the imputed values.
  /// </summary>
  internal sealed class RawHistogramMapper : OptimizedClosures.FSharpFunc<int, FSharp.Stats.Vector<double>, GenericChart> {
    public string[] Labels;
    internal RawHistogramMapper(string[] labels) {
      this.Labels = labels;
    }
    public override GenericChart Invoke(int i, FSharp.Stats.Vector<double> c) {
      GenericChart histogram = Plotly.NET.Chart2D_Histogram.Chart.Histogram<double, IConvertible, IConvertible>(FSharpOption<IEnumerable<double>>.Some(c), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
      return Chart.withTraceInfo(FSharpOption<string>.Some(Labels[i]), null, null, null, null, null).Invoke(histogram);
    }
  }

  /// <summary>
  /// Same per-column histogram builder, used for the data before quantile normalization.
  /// </summary>
  internal sealed class SampleHistogramMapper : OptimizedClosures.FSharpFunc<int, FSharp.Stats.Vector<double>, GenericChart> {
    public string[] Labels;
    internal SampleHistogramMapper(string[] labels) {
      this.Labels = labels;
    }
    public override GenericChart Invoke(int i, FSharp.Stats.Vector<double> c) {
      GenericChart histogram = Plotly.NET.Chart2D_Histogram.Chart.Histogram<double, IConvertible, IConvertible>(FSharpOption<IEnumerable<double>>.Some(c), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
      return Chart.withTraceInfo(FSharpOption<string>.Some(Labels[i]), null, null, null, null, null).Invoke(histogram);
    }
  }

  /// <summary>
  /// Same per-column histogram builder, used for the data after quantile normalization.
  /// </summary>
  internal sealed class NormalizedHistogramMapper : OptimizedClosures.FSharpFunc<int, FSharp.Stats.Vector<double>, GenericChart> {
    public string[] Labels;
    internal NormalizedHistogramMapper(string[] labels) {
      this.Labels = labels;
    }
    public override GenericChart Invoke(int i, FSharp.Stats.Vector<double> c) {
      GenericChart histogram = Plotly.NET.Chart2D_Histogram.Chart.Histogram<double, IConvertible, IConvertible>(FSharpOption<IEnumerable<double>>.Some(c), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
      return Chart.withTraceInfo(FSharpOption<string>.Some(Labels[i]), null, null, null, null, null).Invoke(histogram);
    }
  }

  /// <summary>
  /// Splits one protein row into its bait values and its control values, each read by label in list
  /// order. Unlike the NaN counters, it passes no default value to GetAs.
  /// </summary>
  internal sealed class SampleTestingMapper : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, Tuple<double[], double[]>> {
    public string[] allColsOfIBait;
    public string[] allColsOfIControl;
    internal SampleTestingMapper(string[] allColsOfIBait, string[] allColsOfIControl) {
      this.allColsOfIBait = allColsOfIBait;
      this.allColsOfIControl = allColsOfIControl;
    }
    public override Tuple<double[], double[]> Invoke(string k, ObjectSeries<string> s) {
      double[] baitValues = new double[allColsOfIBait.Length];
      for (int i = 0; i < baitValues.Length; i++) {
        baitValues[i] = s.GetAs<double>(allColsOfIBait[i]);
      }
      double[] controlValues = new double[allColsOfIControl.Length];
      for (int i = 0; i < controlValues.Length; i++) {
        controlValues[i] = s.GetAs<double>(allColsOfIControl[i]);
      }
      return new Tuple<double[], double[]>(baitValues, ArrayModule.Concat<double>(new double[][] { controlValues }));
    }
  }

  /// <summary>
  /// True only for NaN, because double.Equals treats NaN as equal to itself, whereas == would
  /// return false.
  /// </summary>
  internal sealed class NaNPredicate : FSharpFunc<double, bool> {
    internal NaNPredicate() {
    }
    public override bool Invoke(double x) {
      return double.NaN.Equals(x);
    }
    internal static readonly NaNPredicate Instance = new NaNPredicate();
  }

  /// <summary>
  /// Counts the NaN values across a row's bait columns, reading a missing value as NaN; for example
  /// [5, NaN, NaN] gives 2.
  /// </summary>
  internal sealed class BaitNaNCounter : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, int> {
    public string[] allColsOfIBait;
    internal BaitNaNCounter(string[] allColsOfIBait) {
      this.allColsOfIBait = allColsOfIBait;
    }
    public override int Invoke(string k, ObjectSeries<string> s) {
      double[] values = new double[allColsOfIBait.Length];
      for (int i = 0; i < values.Length; i++) {
        values[i] = s.GetAs<double>(allColsOfIBait[i], double.NaN);
      }
      return ArrayModule.Filter<double>(NaNPredicate.Instance, values).Length;
    }
  }

  /// <summary>
  /// Same NaN test, used by ControlNaNCounter.
  /// </summary>
  internal sealed class NaNPredicateAlt : FSharpFunc<double, bool> {
    internal NaNPredicateAlt() {
    }
    public override bool Invoke(double x) {
      return double.NaN.Equals(x);
    }
    internal static readonly NaNPredicateAlt Instance = new NaNPredicateAlt();
  }

  /// <summary>
  /// Counts the NaN values across a row's control columns in the same way.
  /// </summary>
  internal sealed class ControlNaNCounter : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, int> {
    public string[] allColsOfIControl;
    internal ControlNaNCounter(string[] allColsOfIControl) {
      this.allColsOfIControl = allColsOfIControl;
    }
    public override int Invoke(string k, ObjectSeries<string> s) {
      double[] values = new double[allColsOfIControl.Length];
      for (int i = 0; i < values.Length; i++) {
        values[i] = s.GetAs<double>(allColsOfIControl[i], double.NaN);
      }
      return ArrayModule.Filter<double>(NaNPredicateAlt.Instance, values).Length;
    }
  }

  /// <summary>
  /// Reads one column of the captured row as a double, giving NaN when the value is missing, which
  /// then turns the mean NaN.
  /// </summary>
  internal sealed class SeriesValueGetter1 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter1(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  /// <summary>
  /// Same lookup, used for the control side of the fold change.
  /// </summary>
  internal sealed class SeriesValueGetter2 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter2(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  internal sealed partial class BaitControlMeanMapper : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, double> {
    public string[] allColsOfIBait;
    public string[] allColsOfIControl;
    internal BaitControlMeanMapper(string[] allColsOfIBait, string[] allColsOfIControl) {
      this.allColsOfIBait = allColsOfIBait;
      this.allColsOfIControl = allColsOfIControl;
    }
    /// <summary>
    /// The log2 fold change: the mean of the bait columns minus the mean of the control columns.
    /// </summary>
    public override double Invoke(string k, ObjectSeries<string> s) {
      // A NaN or missing value in any bait column makes baitMean NaN, and the difference with it.
      double baitMean = ComputeMeanOfSequence(SeqModule.Map<string, double>(new SeriesValueGetter1(s), allColsOfIBait).GetEnumerator(), 0, 0.0);
      double controlMean = ComputeAverageOfSequence(SeqModule.Map<string, double>(new SeriesValueGetter2(s), allColsOfIControl).GetEnumerator(), 0, 0.0);
      return baitMean - controlMean;
    }
  }

  /// <summary>
  /// Same lookup, used for the bait side of the larger mean.
  /// </summary>
  internal sealed class SeriesValueGetter3 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter3(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  /// <summary>
  /// Same lookup, used for the control side of the larger mean.
  /// </summary>
  internal sealed class SeriesValueGetter4 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter4(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  internal sealed partial class BaitControlMaxMeanMapper : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, double> {
    public string[] allColsOfIBait;
    public string[] allColsOfIControl;
    internal BaitControlMaxMeanMapper(string[] allColsOfIBait, string[] allColsOfIControl) {
      this.allColsOfIBait = allColsOfIBait;
      this.allColsOfIControl = allColsOfIControl;
    }
    /// <summary>
    /// The larger of the bait mean and the control mean.
    /// </summary>
    public override double Invoke(string k, ObjectSeries<string> s) {
      double baitMean = ComputeMeanOfValues(SeqModule.Map<string, double>(new SeriesValueGetter3(s), allColsOfIBait).GetEnumerator(), 0, 0.0);
      double controlMean = ComputeAverageOfValues(SeqModule.Map<string, double>(new SeriesValueGetter4(s), allColsOfIControl).GetEnumerator(), 0, 0.0);
      // Math.Max returns NaN when either mean is NaN.
      return Math.Max(baitMean, controlMean);
    }
  }

  /// <summary>
  /// Same lookup, used for the bait mean column.
  /// </summary>
  internal sealed class SeriesValueGetter5 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter5(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  internal sealed partial class BaitMeanMapper : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, double> {
    public string[] allColsOfIBait;
    internal BaitMeanMapper(string[] allColsOfIBait) {
      this.allColsOfIBait = allColsOfIBait;
    }
    public override double Invoke(string k, ObjectSeries<string> s) {
      return ComputeMeanOfItems(SeqModule.Map<string, double>(new SeriesValueGetter5(s), allColsOfIBait).GetEnumerator(), 0, 0.0);
    }
  }

  /// <summary>
  /// Same lookup, used for the control mean column.
  /// </summary>
  internal sealed class SeriesValueGetter6 : FSharpFunc<string, double> {
    public ObjectSeries<string> Series;
    internal SeriesValueGetter6(ObjectSeries<string> series) {
      this.Series = series;
    }
    public override double Invoke(string x) {
      return Series.GetAs<double>(x, double.NaN);
    }
  }

  internal sealed partial class ControlMeanMapper : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, double> {
    public string[] allColsOfIControl;
    internal ControlMeanMapper(string[] allColsOfIControl) {
      this.allColsOfIControl = allColsOfIControl;
    }
    public override double Invoke(string k, ObjectSeries<string> s) {
      return ComputeAverageOfItems(SeqModule.Map<string, double>(new SeriesValueGetter6(s), allColsOfIControl).GetEnumerator(), 0, 0.0);
    }
  }

  /// <summary>
  /// Drops empty strings from the split name list.
  /// </summary>
  internal sealed class NonEmptyStringPredicate : FSharpFunc<string, bool> {
    internal NonEmptyStringPredicate() {
    }
    public override bool Invoke(string x) {
      return !string.Equals(x, "");
    }
    internal static readonly NonEmptyStringPredicate Instance = new NonEmptyStringPredicate();
  }

  /// <summary>
  /// Builds the ProtName label: synonym, gene name and row key are joined, "|" is treated as a
  /// second separator, duplicates are removed keeping the first occurrence, and empty parts are
  /// dropped. Example: synonym "A|B", gene name "B" and key "K" give "A;B;K". A missing field
  /// defaults to "" and disappears.
  /// </summary>
  internal sealed class ProteinNameMerger : OptimizedClosures.FSharpFunc<string, ObjectSeries<string>, string> {
    internal ProteinNameMerger() {
    }
    public override string Invoke(string k, ObjectSeries<string> s) {
      string[] names = new string[] { s.GetAs<string>("Synonym_Phytozome_61", ""), s.GetAs<string>("GeneName_Phytozome_61", ""), k };
      string joined = string.Join(";", names);
      string[] distinctNames = ArrayModule.Filter<string>(NonEmptyStringPredicate.Instance, ArrayModule.Distinct<string>(joined.Replace('|', ';').Split(';', StringSplitOptions.None)));
      return string.Join(";", distinctNames);
    }
    internal static readonly ProteinNameMerger Instance = new ProteinNameMerger();
  }

  /// <summary>
  /// Appends "=float" to a column name, giving the per-column form used in the schema string.
  /// </summary>
  internal sealed class FloatSuffixFormatter : FSharpFunc<string, string> {
    internal FloatSuffixFormatter() {
    }
    public override string Invoke(string x) {
      return x + "=float";
    }
    internal static readonly FloatSuffixFormatter Instance = new FloatSuffixFormatter();
  }

  /// <summary>
  /// Selects the columns whose header contains "Intensity" (case-sensitive).
  /// </summary>
  internal sealed class IntensityColumnPredicate : FSharpFunc<string, bool> {
    internal IntensityColumnPredicate() {
    }
    public override bool Invoke(string x) {
      return x.Contains("Intensity");
    }
    internal static readonly IntensityColumnPredicate Instance = new IntensityColumnPredicate();
  }

  /// <summary>
  /// Keeps positive values and maps zero, negatives and NaN to NaN, so 5 stays 5 and 0 becomes NaN.
  /// </summary>
  internal sealed class PositiveOrNaNMapper : FSharpFunc<double, double> {
    internal PositiveOrNaNMapper() {
    }
    public override double Invoke(double x) {
      if (x > 0.0) {
        return x;
      }
      return double.NaN;
    }
    internal static readonly PositiveOrNaNMapper Instance = new PositiveOrNaNMapper();
  }

  /// <summary>
  /// GroupBy key: the replicate group string of a (node, group) pair.
  /// </summary>
  internal sealed class TupleItem2Selector : FSharpFunc<Tuple<QNode, string>, string> {
    internal TupleItem2Selector() {
    }
    public override string Invoke(Tuple<QNode, string> tuple) {
      return tuple.Item2;
    }
    internal static readonly TupleItem2Selector Instance = new TupleItem2Selector();
  }

  /// <summary>
  /// A sample group of the ARC: its name and its final sample nodes.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  internal sealed class BaitGroupSamples<a, b> {
    internal readonly a baitGroup;
    internal readonly b qNodes;
    internal BaitGroupSamples(a baitGroup, b qNodes) {
      this.baitGroup = baitGroup;
      this.qNodes = qNodes;
    }
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public a BaitGroup => baitGroup;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public b QNodes => qNodes;
  }

  /// <summary>
  /// True for every group except the one named exactly "control".
  /// </summary>
  internal sealed class NotControlGroupFilter : FSharpFunc<BaitGroupSamples<string, QNode[]>, bool> {
    internal NotControlGroupFilter() {
    }
    public override bool Invoke(BaitGroupSamples<string, QNode[]> x) {
      return !string.Equals(x.BaitGroup, "control");
    }
    internal static readonly NotControlGroupFilter Instance = new NotControlGroupFilter();
  }

  /// <summary>
  /// True only for the group named exactly "control", the complement of NotControlGroupFilter.
  /// </summary>
  internal sealed class ControlGroupFilter : FSharpFunc<BaitGroupSamples<string, QNode[]>, bool> {
    internal ControlGroupFilter() {
    }
    public override bool Invoke(BaitGroupSamples<string, QNode[]> x) {
      return string.Equals(x.BaitGroup, "control");
    }
    internal static readonly ControlGroupFilter Instance = new ControlGroupFilter();
  }
}

/*
 * Tests the App end to end through Program.Main, and also calls its annotation, ARC-reading and
 * imputation helpers directly. RunMain swaps Console.Out for a StringWriter, so a test can check
 * Main's return code and progress messages. Each end-to-end run writes into a fresh temporary
 * folder from NewRunId, and ReadResult loads the bait1 result table keyed by protein id. Fixtures
 * come from a data folder beside the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using Deedle;
using ISADotNet.QueryModel;
using Microsoft.FSharp.Core;
using Xunit;

// Main writes to the console and the output folders, so these tests run one after another.
[Collection("App")]
public class AppTests
{
    /// <summary>
    /// For example, DataPath("arc") gives the "arc" entry inside the "data" folder under the test
    /// assembly's base directory.
    /// </summary>
    static string DataPath(params string[] parts) => Path.Combine(new[] { AppContext.BaseDirectory, "data" }.Concat(parts).ToArray());

    /// <summary>
    /// The finally block restores the old writer even when Main throws, so later tests do not write
    /// into this StringWriter. The exception itself still reaches the caller, which the
    /// missing-argument test depends on.
    /// </summary>
    static (int, string) RunMain(params string[] args)
    {
        TextWriter original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (Program.Main(args), output.ToString()); }
        finally { Console.SetOut(original); }
    }

    /// <summary>
    /// Supplies the four mandatory options as eight strings and appends any extra ones after them,
    /// which is why params.txt holds extras from its ninth line on.
    /// </summary>
    static string[] StartArgs(string runId, params string[] more) =>
        new[] { "--inputpath", DataPath("proteins.tsv"), "--arcpath", DataPath("arc"), "--runid", runId, "--mappingfilepath", DataPath("mapping.tsv") }.Concat(more).ToArray();

    /// <summary>
    /// The result of a run is read from bait1/Analysis_complete.tsv inside the run folder, with
    /// rows indexed by the Protein column.
    /// </summary>
    static Frame<string, string> ReadResult(string runId) =>
        Frame.ReadCsv(Path.Combine(runId, "bait1", "Analysis_complete.tsv"), hasHeaders: true, separators: "\t").IndexRows<string>("Protein", false);

    /// <summary>
    /// Sorting removes row order and six-decimal formatting absorbs tiny float differences. Two
    /// samples compare equal exactly when they hold the same distribution of values.
    /// </summary>
    static string[] SortedColumn(Frame<string, string> f, string column) =>
        f.GetColumn<double>(column).Values.OrderBy(x => x).Select(x => x.ToString("F6")).ToArray();

    /// <summary>
    /// A new GUID per call gives each run its own folder, so runs cannot read each other's files.
    /// </summary>
    static string NewRunId() => Path.Combine(Path.GetTempPath(), "app-test-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void The_workflow_annotates_tests_and_writes_every_file()
    {
        string runId = NewRunId();
        string[] args = StartArgs(runId);
        var (code, output) = RunMain(args);
        Assert.Equal(0, code);
        foreach (var step in new[] { "Finished Annotation", "Start Analysis: bait1 vs Control", "Normalize Data", "Impute Data", "perform Quantile Normalization:false", "Perform Testing", "Compute Summary Statistics", "Done!" })
            Assert.Contains(step, output);

        string[] annotated = File.ReadAllLines(Path.Combine(runId, "AnnotatedResult.tsv"));
        // The header must end with the last annotation column, followed by a fixed number of data
        // lines.
        Assert.EndsWith("Description_Phytozome_61", annotated[0]);
        Assert.Equal(41, annotated.Length);

        string folder = Path.Combine(runId, "bait1");
        Assert.Equal(11, Directory.GetFiles(folder, "*.html").Length);
        Assert.Contains("positive significant", File.ReadAllText(Path.Combine(folder, "8_Testing_SAM.html")));
        // params.txt must repeat the arguments one per line, in the order they were given.
        Assert.Equal(args, File.ReadAllLines(Path.Combine(folder, "params.txt")));

        var result = ReadResult(runId);
        // At the default FDR the four proteins raised in the bait are significant, an unchanged one is not.
        foreach (var raised in new[] { "P003", "P012", "P021", "P030" })
            Assert.True(result.GetColumn<bool>("IsSignificant")[raised]);
        Assert.False(result.GetColumn<bool>("IsSignificant")["P001"]);
        // A log2 fold change between 2.5 and 3.5 means the bait is roughly 5.7 to 11.3 times the
        // control.
        double fc = result.GetColumn<double>("log2FC_Bait_Minus_Control")["P003"];
        Assert.InRange(fc, 2.5, 3.5);
        // The fold change must equal the difference of the two mean log2 abundances to ten decimal
        // places.
        Assert.Equal(result.GetColumn<double>("MeanLog2Abundance_Bait")["P003"] - result.GetColumn<double>("MeanLog2Abundance_Control")["P003"], fc, 10);
        Assert.Equal(result.GetColumn<double>("MeanLog2Abundance_Bait")["P003"], result.GetColumn<double>("MaxMeanLog2Abundance")["P003"]);
        // P008 must have exactly one missing bait value.
        Assert.Equal(1, result.GetColumn<int>("MissingValues_Bait")["P008"]);
        Assert.Equal("SYN3", result.GetColumn<string>("Synonym")["P003"]);
        // Imputation filled every gap, and without --performnormalization the samples keep their own distributions.
        Assert.False(double.IsNaN(result.GetColumn<double>("B2 Intensity")["P008"]));
        // Without normalization, the sorted values of a bait sample and a control sample differ.
        Assert.NotEqual(SortedColumn(result, "B1 Intensity"), SortedColumn(result, "C1 Intensity"));
    }

    [Fact]
    public void Performnormalization_equalizes_the_samples_and_fdr_0_calls_nothing()
    {
        string runId = NewRunId();
        var (code, output) = RunMain(StartArgs(runId, "--performnormalization", "--fdr", "0"));
        Assert.Equal(0, code);
        Assert.Contains("perform Quantile Normalization:true", output);
        var result = ReadResult(runId);
        // Quantile normalization gives every sample the same sorted values, so B1 and C3 match.
        Assert.Equal(SortedColumn(result, "B1 Intensity"), SortedColumn(result, "C3 Intensity"));
        // Significant means a q-value below the FDR, so the raised proteins called at the default are not.
        Assert.DoesNotContain(true, result.GetColumn<bool>("IsSignificant").Values);
        // The eight mandatory strings come first, so Skip(8) leaves exactly the extra options in
        // the order they were passed.
        Assert.Equal(new[] { "--performnormalization", "--fdr", "0" }, File.ReadAllLines(Path.Combine(runId, "bait1", "params.txt")).Skip(8));
    }

    [Fact]
    public void A_missing_mandatory_argument_stops_with_Argus_message()
    {
        // Several mandatory options are missing here, but the assertion checks only that the
        // message names --arcpath.
        var error = Assert.ThrowsAny<Exception>(() => RunMain("--inputpath", DataPath("proteins.tsv")));
        Assert.Contains("missing argument '--arcpath'", error.Message);
    }

    [Fact]
    public void Annotation_cuts_and_splits_ids_joins_values_and_warns_for_unknown_ids()
    {
        string outputPath = Path.GetTempFileName();
        // Arguments are the mapping path, its column separator and the key column.
        var mapping = App.Annotate.Mapping.readMapping(DataPath("mapping.tsv"), "\t", "Identifier");
        string[] annotations = { "Synonym", "GODescription", "Synonym_Phytozome_61" };
        TextWriter original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // After the normalizer come the annotation columns, the identifier separator ";", the
        // annotation separator "|" and the output path.
        try { App.Annotate.Data.annotateAndWriteData(mapping, DataPath("proteins.tsv"), "\t", "Protein", Program.ProteinIdNormalizer.Instance, annotations, ";", "|", outputPath); }
        finally { Console.SetOut(original); }

        // Keys each row by its first field and keeps the fields after the first seven, which are
        // the three annotation columns.
        var rows = File.ReadAllLines(outputPath).Select(l => l.Split('\t')).ToDictionary(r => r[0], r => r.Skip(7).ToArray());
        // The normalizer lets "P005.t1" match its mapping entry while the row keeps its original
        // id, and no warning is written.
        Assert.Equal(new[] { "SYN5", "binding", "S5a|S5b" }, rows["P005.t1"]);
        // "P010;P011" is split on ";" and each id is looked up in turn. Results are joined with
        // ";" in id order, so an empty value for P011 leaves a trailing ";".
        Assert.Equal(new[] { "SYN10;SYN11", "binding;binding", "S10a|S10b;" }, rows["P010;P011"]);
        Assert.Equal(new[] { "SYN3", "binding|catalytic activity", "" }, rows["P003"]);
        // An id missing from the mapping gets one empty field per annotation, plus the console
        // warning.
        Assert.Equal(new[] { "", "", "" }, rows["P040"]);
        Assert.Contains("Warning: The following id could not be found within mapping file: P040", output.ToString());
        Assert.DoesNotContain("P005.t1", output.ToString());
    }

    [Fact]
    public void The_column_separator_must_differ_from_the_inner_separators()
    {
        var mapping = App.Annotate.Mapping.readMapping(DataPath("mapping.tsv"), "\t", "Identifier");
        // With ";" as the column separator it clashes with the identifier separator; the second
        // call does the same with "|" and the annotation separator.
        var ids = Assert.Throws<Exception>(() => App.Annotate.Data.annotateAndWriteData(mapping, DataPath("proteins.tsv"), ";", "Protein", Program.ProteinIdNormalizer.Instance, new[] { "Synonym" }, ";", "|", Path.GetTempFileName()));
        Assert.Contains("identifier separator", ids.Message);
        var values = Assert.Throws<Exception>(() => App.Annotate.Data.annotateAndWriteData(mapping, DataPath("proteins.tsv"), "|", "Protein", Program.ProteinIdNormalizer.Instance, new[] { "Synonym" }, ";", "|", Path.GetTempFileName()));
        Assert.Contains("annotation separator", values.Message);
    }

    [Fact]
    public void The_arc_gives_the_final_samples_with_their_groups_and_replicates()
    {
        // LastNodes are the final samples of the ARC's process chains.
        var qi = QInvestigation.fromInvestigation(arcIO.NET.Investigation.fromArcFolder(DataPath("arc")));
        var nodes = qi.LastNodes.ToArray();
        Assert.Equal(new[] { "B1", "B2", "B3", "C1", "C2", "C3" }, nodes.Select(n => n.Name));
        // The group name matches the bait1 output folder that the end-to-end tests read.
        Assert.Equal(new[] { "bait1", "bait1", "bait1", "control", "control", "control" }, nodes.Select(n => Program.GetBioRepGroup(qi, n)));
        Assert.Equal(new[] { "1", "2", "3", "1", "2", "3" }, nodes.Select(n => Program.GetBioRepValue(qi, n)));
    }

    [Fact]
    public void Imputation_draws_gaps_around_the_low_mean_or_the_series_mean_with_the_cv_spread()
    {
        var sample = FuncConvert.FromFunc<double, double, double>((mu, sigma) => mu + sigma);
        var halfCv = FuncConvert.FromFunc<double, double>(mean => 0.5);
        double[] values = { 1.0, double.NaN, 3.0 };
        // Only NaN entries are replaced, by sample(mu, sigma) with sigma = CV × mu. Given 10, mu =
        // 10 and sigma = 0.5 × 10 = 5, so the gap becomes 15. Without a value, mu is the mean of 1
        // and 3, which is 2, and sigma = 1, so the gap becomes 3.
        Assert.Equal(new[] { 1.0, 15.0, 3.0 }, App.MetaxaTemp.Imputation.SimpleSampling.ImputeSeries(sample, halfCv, FSharpOption<double>.Some(10.0), values));
        Assert.Equal(new[] { 1.0, 3.0, 3.0 }, App.MetaxaTemp.Imputation.SimpleSampling.ImputeSeries(sample, halfCv, null, values));

        // Mean and CV need MinCount values that are not NaN.
        var series = new Series<string, double>(new[] { "a", "b", "c" }, values);
        // Values 1 and 3 give mean 2 and sample standard deviation √2, so the CV is √2/2. With a
        // minimum count of 3, two valid values yield NaN.
        Assert.Equal(2.0, App.MetaxaTemp.Imputation.SimpleSampling.CreateMeanEstimator<string>(2).Invoke(series));
        Assert.Equal(Math.Sqrt(2.0) / 2.0, App.MetaxaTemp.Imputation.SimpleSampling.CreateCvEstimator<string>(2).Invoke(series), 10);
        Assert.True(double.IsNaN(App.MetaxaTemp.Imputation.SimpleSampling.CreateMeanEstimator<string>(3).Invoke(series)));
        Assert.True(double.IsNaN(App.MetaxaTemp.Imputation.SimpleSampling.CreateCvEstimator<string>(3).Invoke(series)));
    }
}

/*
 * Adds annotation columns to a delimited text table. The input is read line by line and split on a
 * column separator, and the identifier column is found in the header row. Each data row's
 * identifier is looked up in a mapping frame built by readMapping. An identifier cell may hold
 * several identifiers: they are split, passed through truncateID and matched to mapping rows, and
 * their values are joined back with the identifier and annotation separators. The resulting lines,
 * with the annotation names appended to the header, are written to the output path.
 */
using System;
using System.Linq;
using System.IO;
using Plotly.NET;
using Microsoft.FSharp.Core;
using FSharp.Stats.Testing;
using Deedle;



namespace App
{
    public static class Annotate
    {
        /// <summary>
        /// Maps the words "tab" and "tabulator" to a tab character; any other string, including a
        /// literal separator such as ",", is used as is.
        /// </summary>
        public static string getSeparator(string str) {
            switch (str) { case "tab": { return "\t"; } case "tabulator": { return "\t"; } default: return str; }
        }

        internal static Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> WriterLineFormat => global::Startup.StartupBanner.BannerFormat;

        public static class Data{
            /// <summary>
            /// Each line is split on the whole separator string with empty fields kept, so "a,,b"
            /// with "," gives three cells; quoting is not interpreted, and row 0 is taken as the
            /// header.
            /// </summary>
            public static string[][] getDataFrame(string columnSeparator, string inputPath) => File.ReadAllLines(inputPath).Select(_ => _.Split(new string[] { columnSeparator }, StringSplitOptions.None)).ToArray();
            /// <summary>
            /// Finds the first header cell that is ordinally equal, case included, to columnHeader;
            /// when none matches, failwithf raises an exception with "ColumnHeader ... not found."
            /// instead of returning an index.
            /// </summary>
            public static int getColIndex(string[][] dataFrame, string columnHeader) => Microsoft.FSharp.Collections.ArrayModule.TryFindIndex<string>(new ColumnHeaderMatcher(columnHeader), dataFrame[0]) switch { var res when res != null => res.Value, _ => Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThenFail<FSharpFunc<string, int>,int>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, int>, Microsoft.FSharp.Core.Unit, string, int, string>("ColumnHeader %s not found.")).Invoke(columnHeader) };
            /// <summary>
            /// Appends the annotation names to the existing header cells, joined with the column
            /// separator.
            /// </summary>
            public static string getHeader(string[][] dataFrame, string columnSeparator, string[] annotationHeader) => String.Join(columnSeparator, dataFrame[0].Concat(annotationHeader));
            public static string[] getAnnotatedLines(Frame<string,string> annotationFrame, string inputPath, string columnSeparator, string columnHeader, string[] annotations, string multipleIdentifierSeparator, FSharpFunc<string, string> truncateID, string multipleAnnotationSeparator) {
                var dataFrame = getDataFrame(columnSeparator,inputPath);
                var colIndex = getColIndex(dataFrame, columnHeader);
                var header = String.Join(columnSeparator, dataFrame[0].Concat(annotations));
                // Every data row keeps its original cells and gains exactly one cell per
                // annotation, so the body stays aligned with the extended header.
                string[] body = dataFrame.Skip(1).Select((x, i) => { 
                        // Double quotes are stripped so that a quoted identifier can still match
                        // the mapping keys.
                        var identifier = x[colIndex].Replace("\"","");
                        string[] newAnnotationRow; 
                        // An empty identifier skips the lookup and yields annotations.Length empty
                        // cells.
                        if (string.Equals(identifier, "")) { newAnnotationRow = new string[annotations.Length].Select(_ => "").ToArray(); }
                        else { newAnnotationRow = Mapping.getAnnotationRow(annotationFrame, annotations, multipleIdentifierSeparator, multipleAnnotationSeparator, truncateID, identifier); }; 
                    return String.Join(columnSeparator, x.Concat(newAnnotationRow));
                }).ToArray();
                return new string[] { header }.Concat(body).ToArray();
            }
            public static void annotateAndWriteData(Frame<string,string> annotationFrame, string inputPath, string columnSeparator, string columnHeader, FSharpFunc<string, string> truncateID, string[] annotations, string multipleIdentifierSeparator, string multipleAnnotationSeparator, string outputPath) {
                // Both checks run before any file is read: if either separator equaled the column
                // separator, joined identifiers or annotations would split into extra columns in
                // the output.
                if (string.Equals(columnSeparator, multipleIdentifierSeparator)) { throw new Exception("WARNING: Column separator is equal to identifier separator"); }
                if (string.Equals(columnSeparator, multipleAnnotationSeparator)) { throw new Exception("WARNING: Column separator is equal to annotation separator"); }
                File.WriteAllLines(
                    outputPath,
                    getAnnotatedLines(annotationFrame, inputPath, columnSeparator, columnHeader, annotations, multipleIdentifierSeparator, truncateID, multipleAnnotationSeparator)
                );
            }

            internal sealed class ColumnHeaderMatcher : FSharpFunc<string, bool> {
                public string columnHeader;

                internal ColumnHeaderMatcher(string columnHeader) {
                    this.columnHeader = columnHeader;
                }

                public override bool Invoke(string x) => string.Equals(x, columnHeader);
            }
        }
        
        
        public static class Mapping{
            /// <summary>
            /// The mapping table indexed by its identifier column, every cell read as text, so an
            /// empty cell stays an empty string.
            /// </summary>
            public static Frame<string, string> readMapping(string path, string separator, string identifierColumn) {
                var table = Data.getDataFrame(separator, path);
                var idIndex = Data.getColIndex(table, identifierColumn);
                // Rows whose cells are all empty, such as a trailing blank line, are dropped
                // before the keys are taken.
                var body = table.Skip(1).Where(x => !x.All(string.IsNullOrEmpty)).ToArray();
                var ids = body.Select(x => x[idIndex]).ToArray();
                var columns = new FrameBuilder.Columns<string, string>();
                for (int i = 0; i < table[0].Length; i++) {
                    // Copies the loop index so each column's lambda reads its own column.
                    var col = i;
                    // Each non-identifier column becomes a series keyed by identifier; rows
                    // shorter than the header are padded with empty strings.
                    if (col != idIndex) { columns.Add(table[0][col], new Series<string, string>(ids, body.Select(x => col < x.Length ? x[col] : "").ToArray())); }
                }
                return columns.Frame;
            }
            public static string[][] getAnnotationsFromIdentifier(Frame<string, string> frame, string[] annotationHeader, string multipleIdentifierSeparator, string multipleAnnotationSeparator, FSharpFunc<string, string> truncateID, string identifier) {
                 // For example, "P1,P2" with separator "," gives ["P1","P2"].
                 var splittedNames = identifier.Split(new string[]{ multipleIdentifierSeparator }, StringSplitOptions.None);

                // Array.choose keeps only identifiers whose truncated form is a row key. Missing
                // ones are dropped after a warning, so the result may be shorter than
                // splittedNames.
                var annotationSeries =
                    Microsoft.FSharp.Collections.ArrayModule.Choose<string, Series<string, string>>(
                                new IdentifierRowLookup(frame, truncateID),
                                splittedNames
                    );
                // The result is indexed first by annotation, then by found identifier. Each cell
                // is split on ';' and rejoined with multipleAnnotationSeparator, so "x;y" with "|"
                // becomes "x|y".
                return annotationHeader.Select(annotation => annotationSeries.Select(check=>check.Get(annotation).Split(';')).ToArray().Select(x=>String.Join(multipleAnnotationSeparator,x)).ToArray()).ToArray();

            }   
            /// <summary>
            /// Joins each annotation's per-identifier values with the identifier separator. For
            /// "P1,P2" with annotation cells "x;y" and "z" and annotation separator "|", the cell
            /// is "x|y,z". If no identifier is found, every cell is empty.
            /// </summary>
            public static string[] getAnnotationRow(Frame<string, string> frame, string[] annotationHeader, string multipleIdentifierSeparator, string multipleAnnotationSeparator, FSharpFunc<string, string> truncateID, string identifier) => getAnnotationsFromIdentifier(frame, annotationHeader, multipleIdentifierSeparator, multipleAnnotationSeparator, truncateID, identifier).Select(x => String.Join(multipleIdentifierSeparator, x)).ToArray();

            /// <summary>
            /// Lookup function for Array.choose that applies truncateID before searching the
            /// frame's row keys.
            /// </summary>
            internal sealed class IdentifierRowLookup : FSharpFunc<string, FSharpOption<Series<string, string>>> {
                public Frame<string, string> frame;
                public FSharpFunc<string, string> truncateID;

                internal IdentifierRowLookup(Frame<string, string> frame, FSharpFunc<string, string> truncateID) {
                    this.frame = frame;
                    this.truncateID = truncateID;
                }

                public override FSharpOption<Series<string, string>> Invoke(string ident) {
                    var truncatedId = truncateID.Invoke(ident); 
                    var res = frame.TryGetRow<string>(truncatedId);
                    if (res.HasValue){
                        return FSharpOption<Series<string, string>>.Some(res.Value);
                    } else
                    {
                        var fprintfFormat = new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, Microsoft.FSharp.Core.Unit>, TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, string>("Warning: The following id could not be found within mapping file: %s");
                        var printWarning = Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Microsoft.FSharp.Core.Unit>>(Console.Out, fprintfFormat);
                        printWarning.Invoke(truncatedId);
                        // A null option is F#'s None, so Array.choose discards this identifier.
                        return null;
                    }
                }
            }

        }
    }
}

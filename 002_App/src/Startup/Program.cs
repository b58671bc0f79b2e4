/*
 * Builds a fixed banner message as an F# printf format and writes a formatted line to the console
 * when the type is first initialized.
 */
namespace Startup
{
    internal static class StartupBanner
    {
        /// <summary>
        /// Holds the banner text as a printf format whose Unit type arguments mean printing takes
        /// no values.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit> BannerFormat;
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static int LineCount;

        /// <summary>
        /// Runs once, before the first access to any StartupBanner static member, so the output
        /// appears only when the type is first used.
        /// </summary>
        static StartupBanner()
        {
            BannerFormat = new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.Unit, global::System.IO.TextWriter, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>("=====\nCheck if dotnet sdk reference can be rechanged to latest: https://stackoverflow.com/a/65934809 \n=====");
            // Prints through App.Annotate.WriterLineFormat, which is BannerFormat.
            global::Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<global::Microsoft.FSharp.Core.Unit>(global::System.Console.Out, global::App.Annotate.WriterLineFormat);
        }
    }
}

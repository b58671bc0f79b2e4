/*
 * Wraps a SAM result's upper cut as a constant F# function of an int.
 */
using Microsoft.FSharp.Core;
using FSharp.Stats.Testing;
using Plotly.NET;
using Plotly.NET.TraceObjects;
using Plotly.NET.LayoutObjects;



namespace App
{
    public static partial class SamPlotting
    {
        internal sealed class UpperCutSelector : FSharpFunc<int, double>
        {
            public SAM.SAMResult res;

            internal UpperCutSelector(SAM.SAMResult res) {
                this.res = res;
            }

            /// <summary>
            /// The argument is ignored; every input yields res.UpperCut.
            /// </summary>
            public override double Invoke(int x) => res.UpperCut;
        }

    }


}

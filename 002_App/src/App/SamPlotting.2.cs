using Microsoft.FSharp.Core;
using System;
using static FSharp.Stats.Testing.SAM;

namespace App
{
    /// <summary>
    /// This module contains methods for the visualisation of SAM results.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class SamPlotting
    {
        [Serializable]
        internal sealed class UpperCutFunc : FSharpFunc<int, double>
        {
            public SAMResult res;
            internal UpperCutFunc(SAMResult res)
            {
                this.res = res;
            }
            /// <summary>
            /// The argument is ignored, so every position maps to the same upper cut and draws a
            /// flat threshold line.
            /// </summary>
            public override double Invoke(int x)
            {
                return res.UpperCut;
            }
        }
    }
}

/*
 * Models the workflow's command-line options for Argu as a closed set of cases, each identified by
 * an integer tag. The six string-valued options are nested subclasses that keep their text in
 * Item, while the PerformNormalization flag carries no value and is served by one shared instance.
 * Usage turns a case's tag into the help text Argu prints. Code can tell a parsed case apart by
 * Tag or by its nested type, then read Item for its value.
 */
using System;
using Argu;
using Microsoft.FSharp.Core;

namespace App.Arguments
{
    /// <summary>
    /// The command-line arguments of the workflow.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class WorkflowArgs : IArgParserTemplate
    {
        /// <summary>
        /// Tag values run 0 to 6 in declaration order and match the case index in each
        /// CompilationMapping attribute. Adding an option therefore takes a new constant, a
        /// factory, a subclass and a Usage entry that all agree.
        /// </summary>
        public static class Tags
        {
            public const int InputPath = 0;
            public const int ArcPath = 1;
            public const int RunID = 2;
            public const int MappingFilePath = 3;
            public const int IdentifierColumnHeader = 4;
            public const int FDR = 5;
            public const int PerformNormalization = 6;
        }

        /// <summary>
        /// Set once by the constructor and never changed, so an instance's case is fixed for its
        /// lifetime.
        /// </summary>
        internal readonly int _tag;

        /// <summary>
        /// The flag case has no payload, so every use shares this one object, which the
        /// PerformNormalization property returns.
        /// </summary>
        internal static readonly WorkflowArgs _unique_PerformNormalization = new WorkflowArgs(Tags.PerformNormalization);

        /// <summary>
        /// The constructor is internal, so only the nested case types and the shared flag instance
        /// can create values. That keeps the set of cases closed to other assemblies.
        /// </summary>
        internal WorkflowArgs(int tag)
        {
            _tag = tag;
        }

        public int Tag => _tag;

        /// <summary>
        /// Each factory wraps its string without any check, so null or empty text reaches Item
        /// unchanged.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static WorkflowArgs NewInputPath(string item) => new InputPath(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static WorkflowArgs NewArcPath(string item) => new ArcPath(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static WorkflowArgs NewRunID(string item) => new RunID(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static WorkflowArgs NewMappingFilePath(string item) => new MappingFilePath(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        public static WorkflowArgs NewIdentifierColumnHeader(string item) => new IdentifierColumnHeader(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        public static WorkflowArgs NewFDR(string item) => new FDR(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
        public static WorkflowArgs PerformNormalization => _unique_PerformNormalization;

        public string Usage
        {
            get
            {
                // Every case from 0 to 5 has its own branch. The default branch serves
                // PerformNormalization, and it would also serve any tag outside that range.
                switch (Tag)
                {
                    case Tags.InputPath: return "path of the protein intensity table";
                    case Tags.ArcPath: return "path of the ARC folder with the sample design";
                    case Tags.RunID: return "output folder of this run";
                    case Tags.MappingFilePath: return "path of the mapping table (tab-separated, key column Identifier)";
                    case Tags.IdentifierColumnHeader: return "identifier column of the input table (default: Protein)";
                    // The FDR case keeps its value as raw text such as "0.01". Nothing here
                    // converts it to a number.
                    case Tags.FDR: return "false discovery rate of the SAM test (default: 0.01)";
                    default: return "perform quantile normalization after imputation";
                }
            }
        }

        /// <summary>
        /// Each case type passes its own tag to the base constructor and exposes its argument
        /// read-only through Item. The first number in its Field attribute is the case index.
        /// </summary>
        [Serializable]
        public class InputPath : WorkflowArgs
        {
            internal readonly string item;
            internal InputPath(string item) : base(Tags.InputPath) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public string Item => item;
        }

        [Serializable]
        public class ArcPath : WorkflowArgs
        {
            internal readonly string item;
            internal ArcPath(string item) : base(Tags.ArcPath) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public string Item => item;
        }

        [Serializable]
        public class RunID : WorkflowArgs
        {
            internal readonly string item;
            internal RunID(string item) : base(Tags.RunID) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            public string Item => item;
        }

        [Serializable]
        public class MappingFilePath : WorkflowArgs
        {
            internal readonly string item;
            internal MappingFilePath(string item) : base(Tags.MappingFilePath) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            public string Item => item;
        }

        [Serializable]
        public class IdentifierColumnHeader : WorkflowArgs
        {
            internal readonly string item;
            internal IdentifierColumnHeader(string item) : base(Tags.IdentifierColumnHeader) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            public string Item => item;
        }

        [Serializable]
        public class FDR : WorkflowArgs
        {
            internal readonly string item;
            internal FDR(string item) : base(Tags.FDR) { this.item = item; }
            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            public string Item => item;
        }
    }
}

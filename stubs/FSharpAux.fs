// Stand-in for FSharpAux (not served by any registry): only the members MetaXa calls.
namespace FSharpAux

[<RequireQualifiedAccess>]
module List =
    /// Every subset of the list; each subset keeps the input order, so [a;b;c] gives [a;b], [a;c], [b;c] among others.
    let rec powerSetOf (data: 'a list) : 'a list list =
        match data with
        | [] -> [ [] ]
        | x :: rest ->
            let subsets = powerSetOf rest
            (Microsoft.FSharp.Collections.List.map (fun s -> x :: s) subsets) @ subsets

[<RequireQualifiedAccess>]
module Seq =
    /// A sequence of pairs to a pair of sequences, both in input order.
    let unzip (data: seq<'a * 'b>) : seq<'a> * seq<'b> =
        let items = Microsoft.FSharp.Collections.Seq.toArray data
        Microsoft.FSharp.Collections.Array.map fst items :> seq<'a>, Microsoft.FSharp.Collections.Array.map snd items :> seq<'b>

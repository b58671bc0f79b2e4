// Stand-in for ISADotNet and its QueryModel (not served by any registry): only the members the
// program calls. An investigation is the list of processes read from the annotation tables.
namespace ISADotNet

/// A cell's value.
type Value =
    | Name of string
    member this.AsString = match this with Name text -> text

type ProcessParameterValue = { Category: string; Value: Value option }

type MaterialAttributeValue = { Category: string; Value: Value option }

type ISAValue =
    | Parameter of ProcessParameterValue
    | Characteristic of MaterialAttributeValue
    member this.Category =
        match this with
        | Parameter p -> p.Category
        | Characteristic c -> c.Category

/// One row of an annotation table: its protocol, input and output, the characteristics of its
/// input and its parameter values, in column order.
type Process = { Protocol: string; Input: string; Output: string; Values: ISAValue list }

type Investigation = { Processes: Process list }

namespace ISADotNet.QueryModel

open ISADotNet

type QNode(name: string) =
    member this.Name = name
    override this.ToString() = name

type QValueCollection(values: ISAValue list) =
    member this.Values = values
    /// The values whose category is exactly name.
    member this.WithName(name: string) = QValueCollection(values |> List.filter (fun v -> v.Category = name))

type QProcessSequence(processes: Process list) =
    member this.Processes = processes

    /// The nodes that are some process's output and no process's input.
    member this.LastNodes : QNode list =
        let inputs = processes |> List.map (fun p -> p.Input) |> Set.ofList
        processes |> List.map (fun p -> p.Output) |> List.distinct |> List.filter (inputs.Contains >> not) |> List.map QNode

    /// The values of every process of the protocol in the node's history: the processes whose
    /// output is the node, then back through their inputs.
    member this.ValuesOf(node: QNode, protocolName: string option) : QValueCollection =
        let rec history (names: string list) (visited: Set<string>) =
            match names with
            | [] -> []
            | name :: rest when visited.Contains name -> history rest visited
            | name :: rest ->
                let producing = processes |> List.filter (fun p -> p.Output = name)
                producing @ history (rest @ (producing |> List.map (fun p -> p.Input))) (visited.Add name)
        history [ node.Name ] Set.empty
        |> List.filter (fun p -> protocolName |> Option.forall ((=) p.Protocol))
        |> List.collect (fun p -> p.Values)
        |> QValueCollection

type QInvestigation(processes: Process list) =
    inherit QProcessSequence(processes)
    static member fromInvestigation(investigation: Investigation) = QInvestigation(investigation.Processes)

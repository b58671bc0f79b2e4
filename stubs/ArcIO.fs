// Stand-in for arcIO.NET (not served by any registry): reads the annotation tables of an ARC
// folder (assays/*/isa.assay.xlsx, studies/*/isa.study.xlsx) through DocumentFormat.OpenXml.
namespace arcIO.NET

open System.IO
open System.Text.RegularExpressions
open DocumentFormat.OpenXml.Packaging
open DocumentFormat.OpenXml.Spreadsheet
open ISADotNet

module Investigation =

    /// The column index of a cell reference such as "C7" (A = 0).
    let private columnIndex (reference: string) =
        reference |> Seq.takeWhile System.Char.IsLetter |> Seq.fold (fun acc c -> acc * 26 + int (System.Char.ToUpper c) - int 'A' + 1) 0 |> fun i -> i - 1

    /// Every sheet of the workbook as its name and rows of cell texts.
    let private readSheets (path: string) =
        use document = SpreadsheetDocument.Open(path, false)
        let workbook = document.WorkbookPart
        let shared =
            match workbook.SharedStringTablePart with
            | null -> [||]
            | part -> part.SharedStringTable.Elements<SharedStringItem>() |> Seq.map (fun item -> item.InnerText) |> Array.ofSeq
        let text (cell: Cell) =
            if cell.DataType <> null && cell.DataType.Value = CellValues.SharedString then shared.[int cell.CellValue.Text]
            elif cell.DataType <> null && cell.DataType.Value = CellValues.InlineString then (if cell.InlineString = null then "" else cell.InlineString.InnerText)
            elif cell.CellValue <> null then cell.CellValue.Text
            else ""
        [ for sheet in workbook.Workbook.Descendants<Sheet>() do
            let part = workbook.GetPartById(sheet.Id.Value) :?> WorksheetPart
            let rows =
                [ for row in part.Worksheet.Descendants<Row>() do
                    let cells = row.Elements<Cell>() |> Seq.map (fun c -> columnIndex c.CellReference.Value, text c) |> Array.ofSeq
                    let width = if cells.Length = 0 then 0 else (cells |> Array.map fst |> Array.max) + 1
                    let values = Array.create width ""
                    for (i, t) in cells do values.[i] <- t
                    values ]
            sheet.Name.Value, rows ]

    let private characteristic = Regex(@"^Characteristics? \[(.+)\]$")
    let private parameter = Regex(@"^Parameter \[(.+)\]$")

    /// The processes of one annotation table; a sheet without Source Name and Sample Name is none.
    let private processesOf (sheetName: string) (rows: string[] list) =
        match rows with
        | header :: body when Array.contains "Source Name" header && Array.contains "Sample Name" header ->
            let cell (row: string[]) i = if i < row.Length then row.[i] else ""
            let input = Array.findIndex ((=) "Source Name") header
            let output = Array.findIndex ((=) "Sample Name") header
            let protocol = Array.tryFindIndex ((=) "Protocol REF") header
            body
            |> List.filter (fun row -> cell row input <> "" || cell row output <> "")
            |> List.map (fun row ->
                let values =
                    header
                    |> Array.mapi (fun i h ->
                        let m = characteristic.Match h
                        if m.Success then Some (Characteristic { Category = m.Groups.[1].Value; Value = Some (Name (cell row i)) })
                        else
                            let p = parameter.Match h
                            if p.Success then Some (Parameter { Category = p.Groups.[1].Value; Value = Some (Name (cell row i)) })
                            else None)
                    |> Array.choose id
                    |> List.ofArray
                let protocolName =
                    match protocol with
                    | Some i when cell row i <> "" -> cell row i
                    | _ -> sheetName
                { Protocol = protocolName; Input = cell row input; Output = cell row output; Values = values })
        | _ -> []

    /// Reads every annotation-table sheet of the assays and studies of the ARC at path.
    let fromArcFolder (path: string) : ISADotNet.Investigation =
        if not (Directory.Exists path) then failwithf "ARC folder not found: %s" path
        let files folder name =
            let dir = Path.Combine(path, folder)
            if Directory.Exists dir then Directory.GetDirectories dir |> Array.sort |> Array.map (fun d -> Path.Combine(d, name)) |> Array.filter File.Exists else [||]
        let processes =
            Array.append (files "studies" "isa.study.xlsx") (files "assays" "isa.assay.xlsx")
            |> Array.toList
            |> List.collect (fun file -> readSheets file |> List.collect (fun (name, rows) -> processesOf name rows))
        { Processes = processes }

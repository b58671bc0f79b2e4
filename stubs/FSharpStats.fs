// Stand-in for FSharp.Stats (not served by any registry): only the members MetaXa and the program call.
// Distributions, special functions and integration are handed on to MathNet.Numerics.
namespace FSharp.Stats

open System
open System.Collections
open System.Collections.Generic

/// A column or row of a matrix, enumerable as its values.
type Vector<'T>(values: 'T[]) =
    interface IEnumerable<'T> with
        member this.GetEnumerator() : IEnumerator<'T> = (values :> IEnumerable<'T>).GetEnumerator()
    interface IEnumerable with
        member this.GetEnumerator() : IEnumerator = values.GetEnumerator()

/// A row of results, one per matrix column, enumerable as its values.
type RowVector<'T>(values: 'T[]) =
    interface IEnumerable<'T> with
        member this.GetEnumerator() : IEnumerator<'T> = (values :> IEnumerable<'T>).GetEnumerator()
    interface IEnumerable with
        member this.GetEnumerator() : IEnumerator = values.GetEnumerator()

/// A dense matrix.
type Matrix<'T>(values: 'T[,]) =
    member this.Values = values
    member this.NumRows = Array2D.length1 values
    member this.NumCols = Array2D.length2 values

[<CompilationRepresentation(CompilationRepresentationFlags.ModuleSuffix)>]
module Matrix =
    /// Rows of equal length to a matrix.
    let ofJaggedArray (rows: float[][]) : Matrix<float> =
        let nCols = if rows.Length = 0 then 0 else rows.[0].Length
        Matrix(Array2D.init rows.Length nCols (fun i j -> rows.[i].[j]))

    module Generic =
        let toArray2D (m: Matrix<'T>) : 'T[,] = Array2D.copy m.Values

        let internal column (m: Matrix<'T>) j = Array.init m.NumRows (fun i -> m.Values.[i, j])

        /// f applied to each column with its index.
        let mapiCols (f: int -> Vector<'T> -> 'U) (m: Matrix<'T>) : RowVector<'U> =
            RowVector(Array.init m.NumCols (fun j -> f j (Vector(column m j))))

module Random =
    type IRandom =
        /// A non-negative int.
        abstract NextInt: unit -> int

    /// The shared generator.
    let rndgen: IRandom =
        { new IRandom with
            member this.NextInt() = System.Random.Shared.Next() }

module Quantile =
    /// Quantile q of data with h = (n + 1/3)q + 1/3 and linear interpolation between the
    /// floor(h)-th and the next smallest value.
    let compute (q: float) (data: float[]) : float =
        let n = data.Length
        let h = (float n + 1.0 / 3.0) * q + 1.0 / 3.0
        let a = int (floor h)
        if q = 0.0 || a <= 0 then
            if Array.exists Double.IsNaN data then nan else Array.min data
        elif q = 1.0 || a >= n then
            if Array.exists Double.IsNaN data then nan else Array.max data
        else
            let sorted = Array.sort data
            let lower = sorted.[a - 1]
            lower + (h - float a) * (sorted.[a] - lower)

module Signal =
    module Normalization =
        /// Quantile normalization of the columns: each value becomes the mean, across columns,
        /// of the values of its rank in its column.
        let quantile (m: Matrix<float>) : Matrix<float> =
            let columns = Array.init m.NumCols (Matrix.Generic.column m)
            let orders = columns |> Array.map (fun c -> Array.init c.Length id |> Array.sortBy (fun i -> c.[i]))
            let rankMeans =
                Array.init m.NumRows (fun r -> Array.init m.NumCols (fun j -> columns.[j].[orders.[j].[r]]) |> Array.average)
            let result = Array2D.zeroCreate m.NumRows m.NumCols
            orders |> Array.iteri (fun j order -> order |> Array.iteri (fun r i -> result.[i, j] <- rankMeans.[r]))
            Matrix(result)

module Distributions =
    module Continuous =
        type Normal =
            /// One draw from a normal distribution.
            static member Sample(mu: float, sigma: float) : float =
                MathNet.Numerics.Distributions.Normal.Sample(mu, sigma)

    module Bandwidth =
        /// Silverman's rule of thumb: 0.9 min(sd, IQR/1.34) n^(-1/5).
        let nrd0 (data: float[]) : float =
            let sd = MathNet.Numerics.Statistics.Statistics.StandardDeviation data
            let iqr = Quantile.compute 0.75 data - Quantile.compute 0.25 data
            0.9 * min sd (iqr / 1.34) * Math.Pow(float data.Length, -0.2)

    module Frequency =
        /// Counts per bin of width bandwidth, keyed by the bin's lower edge.
        let create (bandwidth: float) (data: float[]) : Map<float, int> =
            data |> Array.countBy (fun x -> floor (x / bandwidth) * bandwidth) |> Map.ofArray

namespace FSharp.Stats.Testing

open System
open FSharp.Stats

module Outliers =
    type OutlierBorders = { Lower: float; Upper: float }

    /// Tukey's fences: Q1 - k IQR and Q3 + k IQR.
    let tukey (k: float) (data: float[]) : OutlierBorders =
        let q1 = Quantile.compute 0.25 data
        let q3 = Quantile.compute 0.75 data
        { Lower = q1 - k * (q3 - q1); Upper = q3 + k * (q3 - q1) }

module PostHoc =
    type Contrast = { Significance: float }

    let private withinGroups (contrasts: float[][]) (data: float[][]) =
        let means = data |> Array.map Array.average
        let n = data |> Array.sumBy (fun g -> float g.Length)
        let dfWithin = n - float data.Length
        let ssWithin = data |> Array.sumBy (fun g -> let m = Array.average g in g |> Array.sumBy (fun x -> (x - m) ** 2.0))
        let estimates = contrasts |> Array.map (fun c -> Array.map2 (*) c means |> Array.sum)
        estimates, ssWithin / dfWithin, dfWithin

    /// Hays: F = L^2 / sum(c_i^2 / n_i) / MS_within on (1, N - k) degrees of freedom.
    let hays (contrasts: float[][]) (data: float[][]) : Contrast[] =
        let estimates, msWithin, dfWithin = withinGroups contrasts data
        Array.map2 (fun (c: float[]) l ->
            let ss = l * l / (Array.map2 (fun ci (g: float[]) -> ci * ci / float g.Length) c data |> Array.sum)
            let f = ss / msWithin
            { Significance = 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(1.0, dfWithin, f) }) contrasts estimates

    /// P(range of k standard normals < w).
    let private rangeCdf (k: float) (w: float) =
        if w <= 0.0 then 0.0 else
        let inner z =
            let d = MathNet.Numerics.Distributions.Normal.CDF(0.0, 1.0, z) - MathNet.Numerics.Distributions.Normal.CDF(0.0, 1.0, z - w)
            MathNet.Numerics.Distributions.Normal.PDF(0.0, 1.0, z) * (if d <= 0.0 then 0.0 else d ** (k - 1.0))
        k * MathNet.Numerics.Integrate.GaussLegendre(Func<float, float>(inner), -8.0, 8.0 + w, 128)

    /// CDF of the studentized range for k groups and df degrees of freedom, integrating the
    /// range distribution over the density of s = sqrt(chi2_df / df).
    let private studentizedRangeCdf (k: float) (df: float) (q: float) =
        let logConst = (df / 2.0) * log df - MathNet.Numerics.SpecialFunctions.GammaLn(df / 2.0) - (df / 2.0 - 1.0) * log 2.0
        let density s = if s <= 0.0 then 0.0 else exp (logConst + (df - 1.0) * log s - df * s * s / 2.0)
        let upper = 1.0 + 10.0 / sqrt df
        MathNet.Numerics.Integrate.GaussLegendre(Func<float, float>(fun s -> density s * rangeCdf k (q * s)), 0.0, upper, 128)

    /// Tukey-Kramer HSD: q = |L| / sqrt(sum(|c_i| MS_within / n_i) / 2).
    let tukeyHSD (contrasts: float[][]) (data: float[][]) : Contrast[] =
        let estimates, msWithin, dfWithin = withinGroups contrasts data
        Array.map2 (fun (c: float[]) l ->
            let se = sqrt ((Array.map2 (fun ci (g: float[]) -> abs ci * msWithin / float g.Length) c data |> Array.sum) / 2.0)
            let q = abs l / se
            { Significance = 1.0 - studentizedRangeCdf (float data.Length) dfWithin q }) contrasts estimates

/// SAM (significance analysis of microarrays) for two unpaired classes.
module SAM =
    type SAM = { ID: string; RelDiff: float; Si: float; Statistics: float; QValue: float }

    type SAMResult =
        { S0: float
          Pi0: float
          Delta: float
          UpperCut: float
          LowerCut: float
          PosSigBioitem: SAM[]
          NegSigBioitem: SAM[]
          NonSigBioitem: SAM[]
          /// The expected scores in ascending order, paired with NegSig, NonSig, PosSig.
          AveragePermutations: float[] }

    /// Difference of the class means (second minus first) and the pooled standard error.
    let private relDiffAndSi (x1: float[]) (x2: float[]) =
        let n1, n2 = float x1.Length, float x2.Length
        let m1, m2 = Array.average x1, Array.average x2
        let ss = (x1 |> Array.sumBy (fun x -> (x - m1) ** 2.0)) + (x2 |> Array.sumBy (fun x -> (x - m2) ** 2.0))
        m2 - m1, sqrt ((1.0 / n1 + 1.0 / n2) * ss / (n1 + n2 - 2.0))

    /// Count of the values of an ascending array that are at least t.
    let private countAtLeast (sorted: float[]) t =
        let mutable lo, hi = 0, sorted.Length
        while lo < hi do
            let mid = (lo + hi) / 2
            if sorted.[mid] < t then lo <- mid + 1 else hi <- mid
        sorted.Length - lo

    /// d = (mean2 - mean1) / (s + s0), s0 the median of the positive s; iterations permutations of the sample
    /// labels drawn from rnd give the expected scores, pi0 and a q-value for every item.
    let twoClassUnpaired (iterations: int) (fdr: float) (data1: (string * float[])[]) (data2: (string * float[])[]) (rnd: System.Random) : SAMResult =
        let ids = data1 |> Array.map fst
        let rows = Array.map2 (fun (_, a: float[]) (_, b: float[]) -> Array.append a b) data1 data2
        let n1 = (snd data1.[0]).Length
        let observedRS = Array.map2 (fun (_, a) (_, b) -> relDiffAndSi a b) data1 data2
        let s0 = observedRS |> Array.map snd |> Array.filter (fun s -> s > 0.0) |> Array.sort |> fun s -> if s.Length = 0 then 0.0 else (s.[(s.Length - 1) / 2] + s.[s.Length / 2]) / 2.0
        let score (r, s) = r / (s + s0)
        let observed = observedRS |> Array.map score
        let finite = observed |> Array.filter (System.Double.IsNaN >> not)
        let m = finite.Length
        let permuted =
            Array.init iterations (fun _ ->
                let order = Array.init rows.[0].Length id
                for i in order.Length - 1 .. -1 .. 1 do
                    let j = rnd.Next(i + 1)
                    let t = order.[i]
                    order.[i] <- order.[j]
                    order.[j] <- t
                rows
                |> Array.map (fun row -> score (relDiffAndSi (Array.init n1 (fun i -> row.[order.[i]])) (Array.init (row.Length - n1) (fun i -> row.[order.[n1 + i]]))))
                |> Array.filter (System.Double.IsNaN >> not)
                |> Array.sort)
        let expected = Array.init m (fun i -> permuted |> Array.averageBy (fun p -> if i < p.Length then p.[i] else nan))
        let pooled = permuted |> Array.concat |> Array.sort
        let q25, q75 = FSharp.Stats.Quantile.compute 0.25 pooled, FSharp.Stats.Quantile.compute 0.75 pooled
        let pi0 = min 1.0 (float (finite |> Array.filter (fun d -> d >= q25 && d <= q75) |> Array.length) / (0.5 * float m))
        let permutedAbs = permuted |> Array.map (Array.map abs >> Array.sort)
        let observedAbs = finite |> Array.map abs |> Array.sort
        // falsely called at t: the median over the permutations of the count of |d| at or beyond t.
        let fdrAt t = min 1.0 (pi0 * FSharp.Stats.Quantile.compute 0.5 (permutedAbs |> Array.map (fun p -> float (countAtLeast p t))) / float (countAtLeast observedAbs t))
        // q-value: the smallest FDR of any threshold at or below the item's |d|.
        let qOfAbs = observedAbs |> Array.map fdrAt |> Array.scan min 1.0 |> Array.tail
        let qOf d = if System.Double.IsNaN d then nan else qOfAbs.[System.Array.BinarySearch(observedAbs, abs d) |> fun i -> if i < 0 then ~~~i else i]
        let items =
            Array.init ids.Length (fun i -> { ID = ids.[i]; RelDiff = fst observedRS.[i]; Si = snd observedRS.[i]; Statistics = observed.[i]; QValue = qOf observed.[i] })
            |> Array.partition (fun x -> not (System.Double.IsNaN x.Statistics))
            |> fun (scored, unscored) -> Array.append (Array.sortBy (fun x -> x.Statistics) scored) unscored
        let significant x = x.QValue < fdr
        let pos = items |> Array.filter (fun x -> significant x && x.Statistics > 0.0)
        let neg = items |> Array.filter (fun x -> significant x && x.Statistics < 0.0)
        let nonSig = items |> Array.filter (significant >> not)
        let sortedFinite = Array.sort finite
        let gaps = Array.map2 (fun d e -> abs (d - e)) sortedFinite expected
        let sigGaps = gaps |> Array.indexed |> Array.filter (fun (i, _) -> i < neg.Length || i >= m - pos.Length) |> Array.map snd
        { S0 = s0
          Pi0 = pi0
          Delta = (if sigGaps.Length > 0 then Array.min sigGaps elif m > 0 then Array.max gaps else 0.0)
          UpperCut = (if pos.Length > 0 then pos.[0].Statistics elif m > 0 then Array.max finite else 0.0)
          LowerCut = (if neg.Length > 0 then neg.[neg.Length - 1].Statistics elif m > 0 then Array.min finite else 0.0)
          PosSigBioitem = pos
          NegSigBioitem = neg
          NonSigBioitem = nonSig
          AveragePermutations = expected }

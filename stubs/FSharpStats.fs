// Stand-in for FSharp.Stats (not served by any registry): only the members MetaXa and the program call.
// Distributions, special functions and integration are handed on to MathNet.Numerics.
namespace FSharp.Stats

open System
open System.Collections
open System.Collections.Generic

/// A column or row of a matrix, enumerable as its values.
type Vector<'T>(values: 'T[]) =
    member this.Values = values
    interface IEnumerable<'T> with
        member this.GetEnumerator() : IEnumerator<'T> = (values :> IEnumerable<'T>).GetEnumerator()
    interface IEnumerable with
        member this.GetEnumerator() : IEnumerator = values.GetEnumerator()

/// A row of results, one per matrix column, enumerable as its values.
type RowVector<'T>(values: 'T[]) =
    member this.Values = values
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
    type Contrast = { L: float; Statistic: float; Significance: float }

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
            { L = l; Statistic = f; Significance = 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(1.0, dfWithin, f) }) contrasts estimates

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
            { L = l; Statistic = q; Significance = 1.0 - studentizedRangeCdf (float data.Length) dfWithin q }) contrasts estimates

using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Bloco de estacas pelo modelo de bielas (NBR 6118:2014, 22.7; Blévot). Só os blocos de <b>duas
/// a quatro</b> estacas. As estacas ficam a um espaçamento de <b>três diâmetros</b> (o usual em
/// fundação profunda), o pilar no centro, e a borda de <see cref="Borda"/> além da face da estaca
/// externa. A biela sai a ap/4 do centro do pilar para o centro da estaca, e a armadura é o
/// tirante computado pelo equilíbrio no nó (22.7.3–22.7.4). O fendilhamento sob o pilar (21.2) e
/// o dimensionamento da armadura do detalhe usual (pele, suspensão) <b>não</b> são feitos aqui.
/// </summary>
public static class BlocoSobreEstacas
{
    /// <summary>Borda do bloco além da face da estaca mais externa [m].</summary>
    public const double Borda = 0.15;

    /// <summary>
    /// Posições das estacas em <b>(x, y)</b> [m] com a origem no centro do pilar (2, 3 e 4 estacas;
    /// para outro número, uma estaca única no centro).
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Posicoes(int n, double s) => n switch
    {
        2 => [(-s / 2, 0), (s / 2, 0)],
        3 => [(-s / 2, -s / (2 * Math.Sqrt(3))), (s / 2, -s / (2 * Math.Sqrt(3))), (0, s / Math.Sqrt(3))],
        4 => [(-s / 2, -s / 2), (s / 2, -s / 2), (-s / 2, s / 2), (s / 2, s / 2)],
        _ => [(0, 0)],
    };

    /// <summary>
    /// Reações [kN] nas estacas para a carga normal e o momento (eixo x): N/n + M·x/Σx².
    /// </summary>
    public static IReadOnlyList<double> Reacoes(int n, double s, double normal, double momento)
    {
        // Only the x coordinate enters the moment term, so the moment is taken about the y axis;
        // for a single central pile the sum is zero and the moment is dropped, leaving N/n.
        var pos = Posicoes(n, s);
        var soma = pos.Sum(p => p.X * p.X);
        // With two piles at s = 0.9 m, N = 1000 and M = 90: Σx² = 0.405, so the reactions are 500
        // ∓ 100 kN.
        return [.. pos.Select(p => normal / n + (soma > 1e-12 ? momento * p.X / soma : 0))];
    }

    /// <summary>
    /// Dimensiona o bloco para as combinações (Nd e Md na base do pilar) e dá a armadura de tração
    /// do menor bloco que passa nas verificações. As verificações: o bloco rígido (22.7.1 e
    /// 22.6.1), a inclinação da biela de 45° a 60° (22.7.3), o nó de compressão sob o pilar (22.3.2),
    /// o nó sobre a estaca (22.3.2) e o tirante (22.3.3).
    /// </summary>
    /// <param name="n">Número de estacas (2 a 4).</param>
    /// <param name="diametro">Diâmetro da estaca [m].</param>
    /// <param name="ap">Lado do pilar na direção x [m].</param>
    /// <param name="bp">Lado do pilar na direção y [m].</param>
    /// <param name="combinacoes">(Nd, Md) na base do pilar [kN, kN·m].</param>
    /// <param name="espacamento">Espaçamento entre o eixo das estacas [m]; 3 diâmetros, o usual.</param>
    public static (BlocoDimensionado Bloco, ResultadoDaVerificacao Resultado) Dimensionar(
        int n, double diametro, double ap, double bp,
        IReadOnlyList<(double Nd, double Md)> combinacoes,
        ConcreteGrade concreto, RebarGrade aco, double? espacamento = null)
    {
        // A null spacing means three pile diameters, so a 0.30 m pile gives s = 0.90 m.
        var s = espacamento ?? 3 * diametro;
        var pos = Posicoes(n, s);
        var minX = pos.Min(p => p.X); var maxX = pos.Max(p => p.X);
        var minY = pos.Min(p => p.Y); var maxY = pos.Max(p => p.Y);
        // The cap is never narrower than the column plus an edge on each side, even when the piles
        // sit closer than the column width.
        var comprimento = Math.Max(maxX - minX + diametro + 2 * Borda, ap + 2 * Borda);
        var largura = Math.Max(maxY - minY + diametro + 2 * Borda, bp + 2 * Borda);

        // Resistência do concreto nos nós (22.3.2)
        var fcd = concreto.Fcd; var redutorZona = 1.0 - Unidades.ParaMPa(concreto.Fck) / 250;
        var fcd1 = 0.85 * redutorZona * fcd; var fcd3 = 0.72 * redutorZona * fcd;
        var ae = Math.PI * diametro * diametro / 4;
        var apArea = ap * bp;
        // The lever arm runs from the farthest pile to the strut origin at ap/4 from the column
        // centre; with two piles, s = 0.9 and ap = 0.3, raio = 0.45 and braco = 0.45·(1 − 0.3/1.8)
        // = 0.375 m.
        var raio = pos.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));
        var braco = raio * (1 - ap / (2 * s));
        // This divides the tie force among the sides of the cap: 1 for two piles, √3 for three, √2
        // for four.
        var divisor = n switch { 2 => 1.0, 3 => Math.Sqrt(3), _ => Math.Sqrt(2) };
        // An empty combination list gives zero loads, so the cap comes out at its minimum depth.
        var ndMax = combinacoes.Select(c => c.Nd).DefaultIfEmpty(0).Max();
        // The largest pile reaction over all combinations governs both the pile node and the tie.
        var rdMax = combinacoes.SelectMany(c => Reacoes(n, s, c.Nd, c.Md)).DefaultIfEmpty(0).Max();

        double rigido = Math.Max(comprimento - ap, largura - bp) / 3; // 22.7.1 e 22.6.1: h ≥ (a − ap)/3
        (BlocoDimensionado, ResultadoDaVerificacao) Verificar(double altura)
        {
            // Altura útil: 10 cm abaixo do topo do bloco
            var d = altura - 0.10; var theta = Math.Atan2(d, braco);
            var sen2 = Math.Sin(theta) * Math.Sin(theta);
            var tracao = rdMax * braco / d / divisor; var areaNecessaria = tracao / aco.Fyd; // 22.7.4.1.1
            // If no bar arrangement of up to 12 bars is found, twelve 25 mm bars are reported; the
            // tie check then shows whether they are enough.
            var (bitola, quantidade) = RebarSize.Escolher(areaNecessaria, 2, 12, 10) ?? (new RebarSize(25), 12);
            var resultado = new ResultadoDaVerificacao
            {
                Peca = $"Bloco sobre {n} estacas",
                Perfil = $"{comprimento*100:0}×{largura*100:0}×{altura*100:0} cm",
            };
            resultado.Acrescentar("Bloco rígido", "NBR 6118:2014, 22.7.1 e 22.6.1", rigido, altura, "m",
                $"h ≥ (a − ap)/3 = {rigido*100:0.#} cm");
            resultado.Acrescentar("Inclinação da biela", "NBR 6118:2014, 22.7.3", 45,
                theta * 180 / Math.PI, "°", $"θ = arctg(d/braço) = arctg({d*100:0}/{braco*100:0.#}) = {theta*180/Math.PI:0.#}° (de 45° a 60°)");
            // Only the 45° lower bound enters the pass or fail check; going over 60° just adds a
            // warning.
            if (theta * 180 / Math.PI > 60 + 1e-9)
                resultado.Avisos.Add($"A biela passou de 60° ({theta*180/Math.PI:0.#}°): o bloco ficou alto para o espaçamento.");
            resultado.Acrescentar("Nó sob o pilar (CCC)", "NBR 6118:2014, 22.3.2", ndMax / (apArea * sen2), fcd1, "kN/m²",
                $"Nd/(Ap·sen²θ) = {Unidades.ParaMPa(ndMax / (apArea*sen2)):0.##} MPa ≤ fcd1 = 0,85·αv2·fcd = {Unidades.ParaMPa(fcd1):0.##} MPa");
            resultado.Acrescentar("Nó sobre a estaca (CCT)", "NBR 6118:2014, 22.3.2", rdMax / (ae * sen2), fcd3, "kN/m²",
                $"Rd/(Ae·sen²θ) = {Unidades.ParaMPa(rdMax / (ae*sen2)):0.##} MPa ≤ fcd3 = 0,72·αv2·fcd = {Unidades.ParaMPa(fcd3):0.##} MPa");
            resultado.Acrescentar("Tirante", "NBR 6118:2014, 22.3.3", areaNecessaria, quantidade * bitola.Area, "m²",
                $"Rd,máx = {rdMax:0.#} kN; braço {braco*100:0.#} cm; T = Rd·braço/d" 
                + (n > 2 ? $" ÷ {divisor:0.###}" : "") + $" = {tracao:0.#} kN " 
                + $"→ As = {Unidades.ParaCm2(areaNecessaria):0.##} cm² = {quantidade} {bitola} em cada lado (mais de 85% nas faixas das estacas, 22.7.4.1.1)");
            return (new BlocoDimensionado(n, s, comprimento, largura, altura, d, theta*180/Math.PI, tracao, areaNecessaria, bitola, quantidade),
                resultado);
        }

        // The starting height covers both rigidity and a 45° strut (d ≥ lever arm), rounded up to
        // 5 cm with a 0.40 m floor; for example, 0.375 + 0.10 = 0.475 becomes 0.50 m.
        var h = Math.Max(0.4, Math.Ceiling(Math.Max(rigido, braco + 0.10) * 20 - 1e-9) / 20); // múltiplo de 5 cm, 40 cm no mínimo
        var (bloco, resultadoFinal) = Verificar(h);
        // The height grows in 5 cm steps up to 2 m; if nothing passes by then, the last failing
        // result is returned.
        while (!resultadoFinal.Passa && h < 2 - 1e-9)
            (bloco, resultadoFinal) = Verificar(h = Math.Round(h + 0.05, 2));
        resultadoFinal.Avisos.Add($"{n} estacas ø{diametro*100:0} cm a {s*100:0} cm (3 diâmetros, o usual); borda de {Borda*100:0} cm além da "
            + "face da estaca. O modelo de bielas é o de Blévot (biela a ap/4 do centro); o fendilhamento sob o pilar (21.2) e as armaduras de pele e de suspensão seguem o detalhe usual — não dimensionados aqui.");
        return (bloco, resultadoFinal);
    }
}

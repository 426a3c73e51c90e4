using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Consolo curto da viga de rolamento, por modelo de biela-tirante.</summary>
public sealed record ConsoloDimensionado(double LarguraM, double AlturaM, double BracoM, double AlturaUtilM,
    double TiranteKn, double AreaDoTiranteM2, RebarSize Bitola, int Barras)
{
    /// <summary>a/d: ≤ 0,5 consolo muito curto, ≤ 1 consolo curto; acima disso é uma viga em balanço.</summary>
    public double RazaoAD => BracoM / AlturaUtilM;
    /// <summary>
    /// Limits are inclusive: a/d = 0.5 counts as very short and a/d = 1 as short.
    /// </summary>
    public string Tipo => RazaoAD <= 0.5 ? "muito curto" : RazaoAD <= 1 ? "curto" : "longo (viga em balanço)";
}

public static class Consolo
{
    /// <summary>Hd mínimo: 0,2 da reação vertical do apoio.</summary>
    public const double FracaoHorizontalMinima = 0.2;

    /// <summary>
    /// Consolo curto: Rst = Fd·a/z, As = Rst/fyd, biela pelo fcd2 = 0,6·αv2·fcd. A altura sobe em passos
    /// de 5 cm a partir de 30 cm até caber.
    /// Hd mínimo é 0,2·Fd; a transversal da ponte entra por igual no tirante.
    /// </summary>
    public static (ConsoloDimensionado Consolo, ResultadoDaVerificacao Resultado)
        Dimensionar(double larguraM, double braco, double fd, double hd, ConcreteGrade concreto, RebarGrade aco,
            double cobrimentoM = 0.035, string nome = "Consolo da viga de rolamento")
    {
        const double bitolaMinimaMm = 10;   // barras do tirante de ao menos 10 mm
        // Example: with an arm of 0.25 m and 0.035 m cover, 0.25/0.9 + 0.035 = 0.3128, which
        // rounds up to 0.35 m. The −1e-9 stops an exact multiple of 5 cm from being pushed up a
        // step by rounding error.
        double altura = Math.Max(0.30, Math.Ceiling((braco / 0.9 + cobrimentoM) / 0.05 - 1e-9) * 0.05);
        // Hd de cálculo é a maior das componentes horizontais: a transversal da ponte e 20 % de Fd, em módulo.
        double hdUsado = Math.Max(Math.Abs(hd), FracaoHorizontalMinima * fd);
        // fcd2 = 0,6·αv2·fcd, αv2 = 1 − fck[MPa]/250 — função da classe do concreto, menor que fcd.
        double fcd2 = 0.6 * (1 - Unidades.ParaMPa(concreto.Fck) / 250) * concreto.Fcd;

        (ConsoloDimensionado Consolo, ResultadoDaVerificacao Resultado) Tentar(double altura)
        {
            // The arm is floored at 5 cm so that a load right at the face still gives a finite
            // strut angle.
            double d = altura - cobrimentoM, z = 0.9 * d, a = Math.Max(braco, 0.05);
            double rst = fd * a / z + hdUsado, area = rst / aco.Fyd;
            double theta = Math.Atan2(z, a);                      // ângulo da biela com o tirante
            double biela = fd / Math.Sin(theta);
            double b = FracaoHorizontalMinima * d;                // banda de 0,2·d na cabeça da biela
            // The 1e-12 only guards against division by zero when the width is zero.
            double tensao = biela / (larguraM * b * Math.Sin(theta) + 1e-12);

            // If no layout fits between 2 and 10 bars, the method falls back to 10 bars of 20 mm.
            // The tie check then compares the required area against that fallback.
            var (bitola, barras) = RebarSize.Escolher(area, 2, 10, bitolaMinimaMm) ?? (new RebarSize(20), 10);

            var consolo = new ConsoloDimensionado(larguraM, altura, a, d, rst, area, bitola, barras);
            var r = new ResultadoDaVerificacao { Peca = nome, Perfil = $"{larguraM * 100:0}×{altura * 100:0} cm" };
            r.Acrescentar("Relação a/d", "NBR 9062:2017, 7.3", consolo.RazaoAD, 1.0, "—",
                $"a = {a * 100:0.#} cm, d = {d * 100:0.#} cm — consolo {consolo.Tipo}");
            r.Acrescentar("Biela comprimida", "NBR 6118:2014, 22.3.2", tensao, fcd2, "kN/m²",
                $"θ = {theta * 180 / Math.PI:0.#}°; biela = Fd/sen θ = {biela:0.#} kN em 0,2·d; " +
                $"σ = {Unidades.ParaMPa(tensao):0.##} MPa ≤ fcd2 = 0,60·αv2·fcd = {Unidades.ParaMPa(fcd2):0.##} MPa",
                () => new MemoriaDeCalculo()
                    .Passo("z", "0,9·d", "0,9·" + MemoriaDeCalculo.G(d * 100), MemoriaDeCalculo.G(z * 100) + " cm")
                    .Passo("θ", "arctg(z/a)", $"arctg({MemoriaDeCalculo.G(z * 100)}/{MemoriaDeCalculo.G(a * 100)})",
                        MemoriaDeCalculo.G(theta * 180 / Math.PI) + "°")
                    .Passo("Rcd", "Fd/sen θ", MemoriaDeCalculo.G(fd) + "/sen " + MemoriaDeCalculo.G(theta * 180 / Math.PI) + "°",
                        MemoriaDeCalculo.G(biela) + " kN")
                    .Passo("σcd", "Rcd/(b·0,2·d·sen θ)", "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(tensao)) + " kN/cm²")
                    .Passo("fcd2", "0,60·(1 − fck/250)·fcd", "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fcd2)) + " kN/cm²")
                    .Passos);
            r.Acrescentar("Tirante", "NBR 6118:2014, 22.3 (bielas e tirantes)", area, bitola.Area * barras, "m²",
                $"Rst = Fd·a/z + Hd = {fd:0.#}·{a:0.###}/{z:0.###} + {hdUsado:0.#} = {rst:0.#} kN; " +
                $"As = Rst/fyd = {Unidades.ParaCm2(area):0.##} cm² → {barras} {bitola}",
                () => new MemoriaDeCalculo()
                    .Passo("Hd", "máx(transversal, 0,2·Fd)",
                        $"máx({MemoriaDeCalculo.G(Math.Abs(hd))}; 0,2·{MemoriaDeCalculo.G(fd)})", MemoriaDeCalculo.G(hdUsado) + " kN")
                    .Passo("Rst", "Fd·a/z + Hd",
                        $"{MemoriaDeCalculo.G(fd)}·{MemoriaDeCalculo.G(a * 100)}/{MemoriaDeCalculo.G(z * 100)} + {MemoriaDeCalculo.G(hdUsado)}",
                        MemoriaDeCalculo.G(rst) + " kN")
                    .Passo("As", "Rst/fyd", MemoriaDeCalculo.G(rst) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(aco.Fyd)),
                        MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(area)) + " cm²")
                    .Passos);
            return (consolo, r);
        }

        // Começa na altura mínima (múltipla de 5 cm, ≥ 30) e cresce até passar ou chegar a 1,20 m.
        var (item, resultado) = Tentar(altura);
        // The loop stops at 1.20 m even if the checks still fail, so the caller must read Passa on
        // the result.
        while (!resultado.Passa && altura < 1.2 - 1e-9)
        {
            // Rounding to two decimals keeps the height on exact 5 cm steps despite floating-point
            // drift.
            altura = Math.Round(altura + 0.05, 2);
            (item, resultado) = Tentar(altura);
        }
        resultado.Avisos.Add(
            $"Força horizontal de cálculo de {hdUsado:0.#} kN (a maior entre a transversal da ponte e " +
            $"{FracaoHorizontalMinima:P0} da vertical). O consolo tem a largura do pilar e o tirante, barras de " +
            $"{bitolaMinimaMm:0} mm ou mais; a armadura " +
            "de costura, a ancoragem do tirante (laço ou barra soldada) e o aparelho de apoio não são dimensionados aqui.");
        return (item, resultado);
    }
}

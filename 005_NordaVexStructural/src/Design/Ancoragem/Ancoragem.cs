using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Structural.Design.Ancoragem;


// ===================================================================================
//  Pegada da peça apoiada
// -----------------------------------------------------------------------------------
//  A peça carrega a sua pegada: as paredes em que apoia na chapa. As distâncias de um
//  ponto da chapa passam a ser medidas à junta real, e não ao centro da chapa.
// ===================================================================================

/// <summary>
/// A <b>pegada da peça apoiada</b> — as paredes em que a peça se apoia, em milímetros em
/// relação ao centro da chapa.
/// </summary>
/// <remarks>
/// <para>
/// Uma peça é um <b>conjunto de retângulos</b>: um perfil I tem três (duas mesas e uma
/// alma), um perfil U três, um tubo retangular quatro. Um tubo redondo é um anel. Com um
/// retângulo só, a leitura é a do retângulo cheio da peça.
/// </para>
/// </remarks>
public sealed class PegadaDaPeca {
    /// <summary>As paredes em que a peça ASSENTA, por ordem — o retângulo de cada uma.</summary>
    public IReadOnlyList<ParedeDaPeca> Paredes { get; }

    /// <summary>
    /// A <b>área de apoio em anel</b> da peça, em relação ao centro da chapa: centro
    /// <c>x, y</c>, raio exterior <c>R</c> e espessura <c>W</c>. <c>null</c> quando a peça
    /// não é um tubo redondo.
    /// </summary>
    public (double X, double Y, double R, double W)? Anel { get; }

    /// <summary>A designação da peça, para o relatório.</summary>
    public string Descricao { get; }

    private PegadaDaPeca(IReadOnlyList<ParedeDaPeca> paredes,
                         (double, double, double, double)? anel, string descricao) {
        Paredes = paredes;
        Anel    = anel;
        Descricao = descricao;
    }

    /// <summary>
    /// A pegada da peça — uma <b>parede</b> ou mais por peça conhecida, na posição dela. Uma
    /// chapa sem peça não tem pegada (<c>null</c>). Um tubo retangular é quatro paredes;
    /// uma secção em I, três.
    /// </summary>
    /// <param name="c">A chapa.</param>
    /// <param name="inserto">O inserto — uma cantoneira tem pegada própria, à parte do
    /// desenho da peça.</param>
    public static PegadaDaPeca Da(ChapaDaAncoragem c, InsertoEmbutido inserto) {
        // The angle footprint comes from the plate alone and is checked before TemPeca, so it
        // applies even when the plate has no piece.
        if (inserto is { Cantoneira: true }) {
            // Cantoneira — a pegada é o calcanhar: a aba exposta, ao longo da borda +y da
            // chapa, com a espessura da chapa.
            double at = c.Espessura;
            return new PegadaDaPeca(new[] {
                new ParedeDaPeca(-c.Largura / 2, c.Altura / 2 - at, c.Largura / 2, c.Altura / 2)
            }, null, "o calcanhar da cantoneira (a aba exposta, na borda +y)");
        }
        if (!c.TemPeca) {
            return null;
        }
        double wPeca = c.PecaLargura;
        double hPeca = c.PecaAltura;

        // A peça tem as duas dimensões — largura (x) e altura (y).
        double espessura = c.PecaEspessuraMesa;
        // A zero web thickness falls back to the flange thickness, so sections given only one wall
        // thickness still get a web of width.
        double alma = c.PecaEspessuraAlma > 1e-9 ? c.PecaEspessuraAlma : espessura;

        // Sem espessura de parede, a peça lê-se como retângulo cheio.
        FormaDaPeca forma = c.FormaDaPeca;
        // A wall section with no wall thickness would yield zero-width rectangles, so it is read
        // as the full rectangle instead.
        if (forma != FormaDaPeca.Retangular && espessura <= 1e-9) {
            forma = FormaDaPeca.Retangular;
        }
        List<ParedeDaPeca> retangulos = new();
        switch (forma) {
            case FormaDaPeca.PerfilI: {
                // Duas MESAS e uma ALMA — o mesmo recorte no IPE, no HEB e no IPN; o que os
                // distingue é a proporção dos retângulos.
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, +hPeca / 2 - espessura, wPeca / 2, +hPeca / 2));
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, -hPeca / 2, wPeca / 2, -hPeca / 2 + espessura));
                retangulos.Add(new ParedeDaPeca(-alma / 2, -hPeca / 2 + espessura, +alma / 2, +hPeca / 2 - espessura));
                forma = FormaDaPeca.PerfilI;
                break;
            }
            case FormaDaPeca.PerfilU: {
                // A COSTA (alma) em toda a altura, e o TOPO e a BASE (mesas) a partir dela.
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, -hPeca / 2, -wPeca / 2 + alma, +hPeca / 2));
                retangulos.Add(new ParedeDaPeca(-wPeca / 2 + alma, +hPeca / 2 - espessura, +wPeca / 2, +hPeca / 2));
                retangulos.Add(new ParedeDaPeca(-wPeca / 2 + alma, -hPeca / 2, +wPeca / 2, -hPeca / 2 + espessura));
                forma = FormaDaPeca.PerfilU;
                break;
            }
            case FormaDaPeca.TuboRetangular: {
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, +hPeca / 2 - espessura, +wPeca / 2, +hPeca / 2));
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, -hPeca / 2, +wPeca / 2, -hPeca / 2 + espessura));
                // The side walls run only between the top and bottom walls, so no corner is
                // covered twice.
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, -hPeca / 2 + espessura, -wPeca / 2 + espessura, +hPeca / 2 - espessura));
                retangulos.Add(new ParedeDaPeca(+wPeca / 2 - espessura, -hPeca / 2 + espessura, +wPeca / 2, +hPeca / 2 - espessura));
                forma = FormaDaPeca.TuboRetangular;
                break;
            }
            case FormaDaPeca.TuboRedondo: {
                // A round tube has no rectangles; its centre is already at the piece position, so
                // it skips the shift and rotation applied below.
                return new PegadaDaPeca(System.Array.Empty<ParedeDaPeca>(),
                    (c.PecaX, c.PecaY, wPeca / 2, espessura),
                    $"tubo ø{wPeca * 1000:0} × {espessura * 1000:0.#} mm");
            }
            default:
                retangulos.Add(new ParedeDaPeca(-wPeca / 2, -hPeca / 2, +wPeca / 2, +hPeca / 2));
                forma = FormaDaPeca.Retangular;
                break;
        }
        string desenho = forma == FormaDaPeca.Retangular
            ? $"peça {wPeca * 1000:0} × {hPeca * 1000:0} mm (retângulo cheio)"
            : forma == FormaDaPeca.TuboRetangular
                ? $"tubo {wPeca * 1000:0} × {hPeca * 1000:0} × {espessura * 1000:0.#} mm"
                : forma == FormaDaPeca.PerfilI
                    ? $"perfil I {wPeca * 1000:0} × {hPeca * 1000:0} (mesas {espessura * 1000:0.#}, alma {alma * 1000:0.#} mm)"
                    : $"perfil U {hPeca * 1000:0} × {wPeca * 1000:0} (mesas {espessura * 1000:0.#}, alma {alma * 1000:0.#} mm)";

        List<ParedeDaPeca> paredes = retangulos.Select(p => {
            // Girada, cada retângulo roda 90° em torno do centro da peça antes de ser
            // deslocado para a posição dela.
            if (c.PecaGirada90) { p = new ParedeDaPeca(-p.Y1, +p.X0, -p.Y0, +p.X1); }
            return new ParedeDaPeca(p.X0 + c.PecaX, p.Y0 + c.PecaY, p.X1 + c.PecaX, p.Y1 + c.PecaY);
        }).ToList();
        return new PegadaDaPeca(paredes, null, desenho);
    }

    /// <summary>A distância (Chebyshev) de um ponto à pegada — a menor entre as paredes e o
    /// anel; zero dentro da pegada.</summary>
    public double DistanciaQuadrada(double x, double y) {
        // With no walls and no ring the result stays positive infinity, so every plate point then
        // lies outside any distance.
        double melhor = double.PositiveInfinity;
        foreach (ParedeDaPeca p in Paredes) {
            // Per axis the gap is zero between the bounds and positive outside them; this relies
            // on X0 ≤ X1 and Y0 ≤ Y1 in every wall.
            double dx = Math.Max(Math.Max(p.X0 - x, 0), x - p.X1);
            double dy = Math.Max(Math.Max(p.Y0 - y, 0), y - p.Y1);
            melhor = Math.Min(melhor, Math.Max(dx, dy));
        }
        if (Anel.HasValue) {
            melhor = Math.Min(melhor, DistanciaAoAnel(Anel.Value, x, y));
        }
        return melhor;
    }

    /// <summary>A distância EUCLIDIANA de um ponto à PEGADA — e não a de Chebyshev
    /// (<c>DistanciaQuadrada</c>).</summary>
    public double Distancia(double x, double y) {
        double melhor = double.PositiveInfinity;
        foreach (ParedeDaPeca p in Paredes) {
            double dx = Math.Max(Math.Max(p.X0 - x, 0), x - p.X1);
            double dy = Math.Max(Math.Max(p.Y0 - y, 0), y - p.Y1);
            melhor = Math.Min(melhor, Math.Sqrt(dx * dx + dy * dy));
        }
        if (Anel.HasValue) {
            melhor = Math.Min(melhor, DistanciaAoAnel(Anel.Value, x, y));
        }
        return melhor;
    }

    /// <summary>Distância radial de um ponto a um anel (coroa circular, não disco): zero
    /// dentro da coroa, e fora dela a distância à face mais próxima.</summary>
    private static double DistanciaAoAnel((double X, double Y, double R, double W) a, double x, double y) {
        double r      = Math.Sqrt((x - a.X) * (x - a.X) + (y - a.Y) * (y - a.Y));
        // The ring's mid-radius is R − W/2, so the wall spans R−W to R; subtracting W/2 from the
        // distance to the mid-radius gives zero across the whole wall. Example: R = 0.10, W =
        // 0.01, point at r = 0.12 gives |0.12 − 0.095| − 0.005 = 0.02.
        double radial = Math.Abs(r - (a.R - a.W / 2)) - a.W / 2;
        return Math.Max(0, radial);
    }

    /// <summary>A ÁREA EFETIVA da chapa — a parte dela que está a <c>c</c> ou menos da
    /// pegada (distância de Chebyshev), integrada numa malha de <c>malha</c> × <c>malha</c>
    /// células.</summary>
    public double AreaEfetiva(ChapaDaAncoragem chapa, double c, int malha = 200) {
        double passoX = chapa.Largura / malha;
        double passoY = chapa.Altura / malha;
        int celulas = 0;
        for (int i = 0; i < malha; i++) {
            for (int k = 0; k < malha; k++) {
                double x = -chapa.Largura / 2 + (i + 0.5) * passoX;
                double y = -chapa.Altura / 2 + (k + 0.5) * passoY;
                // The tolerance lets cells whose distance equals c within rounding count as
                // inside, so c = 0 still counts the cells that fall in the footprint itself.
                if (DistanciaQuadrada(x, y) <= c + 1e-12) {
                    celulas++;
                }
            }
        }
        // The area is counted in whole cells, so its resolution is one cell area; with a 0.4 × 0.4
        // plate and a grid of 200 each cell is 0.002 × 0.002 = 4e-6.
        return celulas * passoX * passoY;
    }

    /// <summary>O MAIOR BALANÇO da chapa — a maior distância (Chebyshev) de um ponto da
    /// chapa à peça, lida numa grelha de 81 × 81 pontos.</summary>
    public double MaiorBalanco(ChapaDaAncoragem chapa) {
        const int malha = 80;
        // Starting from zero means a plate wholly covered by the footprint gives an overhang of
        // zero.
        double maior = 0;
        // The grid includes both edges (i from 0 to 80), so the plate corners, where the overhang
        // is usually largest, are always sampled.
        for (int i = 0; i <= malha; i++) {
            for (int k = 0; k <= malha; k++) {
                maior = Math.Max(maior, DistanciaQuadrada(-chapa.Largura / 2 + i * chapa.Largura / malha,
                  -chapa.Altura  / 2 + k * chapa.Altura  / malha));
            }
        }
        return maior;
    }

    /// <summary>A resistência de contacto do betão a partir de <c>fck</c>.</summary>
    public static double ResistenciaDeContato(double fck) => fck / 1.9599999999999997;

    /// <summary>A largura adicional de apoio que a chapa de espessura <c>t</c> e tensão de
    /// cedência <c>fy</c> consegue mobilizar por flexão, para a resistência de contacto
    /// <c>fjd</c>; zero quando não há resistência de contacto.</summary>
    public static double LarguraAdicional(double t, double fy, double fjd) {
        // The negated test also returns zero when fjd is NaN. Example: t = 0.02, fy = 275, fjd =
        // 20 gives 0.02·√(275/66) ≈ 0.0408.
        return !(fjd > 0) ? 0 : t * Math.Sqrt(fy / (3 * fjd * 1.10));
    }
}

/// <summary>Um ponto de uma tabela de valores: o <c>fck</c> em MPa e os valores de tração
/// e de corte.</summary>
public sealed record PontoDaTabela(double FckMPa, double Tracao, double Corte);

/// <summary>Uma das faixas da tabela: o intervalo de <c>fck</c>, uma nota e os seus
/// pontos.</summary>
public sealed record FaixaDaTabela(double FckDe, double FckAte, string Nota,
    IReadOnlyList<PontoDaTabela> Pontos);

/// <summary>
/// Um ponto de um fator: a distância, e o fator que lhe corresponde.
/// </summary>
public sealed record PontoDeFator(double Distancia, double Fator);

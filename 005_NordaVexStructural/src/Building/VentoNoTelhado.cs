using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Loads;

namespace NordaVex.Structural.Building;

/// <summary>O vento sobre o telhado de duas águas: a componente horizontal no vento perpendicular à cumeeira, a maior sucção líquida nas águas e a descrição do cálculo.</summary>
public sealed record VentoNoTelhado(
    TelhadoDeDuasAguas Telhado,
    double ForcaHorizontalKn,
    double SuccaoMaximaKnM2,
    string Descricao);

/// <summary>O vento no telhado lido do modelo, pelos coeficientes de pressão externos da NBR 6123: a sua componente horizontal, somada ao último nível, e a maior sucção
/// líquida nas águas. A sua fixação — telhas e madeiramento — é cálculo de projeto à parte.</summary>
public static class VentoNoTelhadoDaResidencia
{
    /// <summary>A edição da norma de onde saem os coeficientes do telhado.</summary>
    public const string Edicao = "NBR 6123:2023, telhados de duas águas (coeficientes de pressão externos)";

    /// <summary>Identificar, no modelo, o telhado de duas águas (polígono com água, de quatro lados alinhados aos eixos): o seu eixo, o vão e o comprimento em
    /// planta e a cota do beiral, ou <c>null</c> e o aviso quando não o há ou a sua geometria não é a de duas águas simétricas.</summary>
    public static TelhadoDeDuasAguas? Detectar(BuildingModel modelo, double metrosPorUnidade, out string? aviso)
    {
        aviso = null;
        var coberturas = modelo.Elementos.OfType<AreaElement>()
            .Where(a => a.Tipo.Especie == ElementKind.Cobertura && a.TemAgua).ToList();
        // A model with no sloped roof returns null with no warning, since there is simply no roof
        // wind to add.
        if (coberturas.Count == 0) return null;
        if (coberturas.Count > 1)
        {
            aviso = "Há mais de um telhado com água: o vento sobre o telhado não entra (a tabela da norma é para um telhado de duas águas).";
            return null;
        }
        var cobertura = coberturas[0];
        if (cobertura.Contorno.Count != 4 || cobertura.Furos.Count > 0)
        {
            aviso = "O telhado não é um retângulo: o vento sobre o telhado não entra (a tabela da norma é para duas águas em planta retangular).";
            return null;
        }

        // Points are scaled to metres first, so the 1e-3 tolerances below mean 1 mm whatever the
        // model unit is.
        var c = cobertura.Contorno.Select(p => new Point2(p.X * metrosPorUnidade, p.Y * metrosPorUnidade)).ToList();
        var alinhado_aos_eixos = true;
        for (var i = 0; i < 4; i++)
        {
            var (atual, proximo) = (c[i], c[(i + 1) % 4]);
            // Every side must be horizontal or vertical within 1 mm; a single skewed side rejects
            // the whole roof.
            alinhado_aos_eixos &= Math.Abs(atual.X - proximo.X) < 1e-3 || Math.Abs(atual.Y - proximo.Y) < 1e-3;
        }
        if (!alinhado_aos_eixos)
        {
            aviso = "O telhado não está alinhado aos eixos: o vento sobre o telhado não entra.";
            return null;
        }
        var p = cobertura.InclinacoesEfetivas();
        // Exactly one pair of opposite edges (0 and 2, or 1 and 3) must slope, the other pair must
        // be flat, and the two slopes must match within 1e-6.
        if (!((p[0] > 1e-6 && p[2] > 1e-6 && p[1] <= 1e-6 && p[3] <= 1e-6) || (p[1] > 1e-6 && p[3] > 1e-6 && p[0] <= 1e-6 && p[2] <= 1e-6))
            || Math.Abs(p[p[0] > 1e-6 ? 0 : 1] - p[p[0] > 1e-6 ? 2 : 3]) > 1e-6)
        {
            aviso = "O telhado não é de duas águas simétricas (duas arestas opostas com a mesma inclinação e as outras sem): o vento sobre o telhado não entra.";
            return null;
        }

        // Com a aresta inclinada na direção X do modelo, o eixo é X, com o vão na Y; na direção Y, é Y, com o vão na X.
        var g = p[0] > 1e-6 ? 0 : 1;
        // Points a and b span the first sloped edge, whose length is taken as the roof length.
        // Point d lies on the opposite edge, so the a–d offset across the ridge is the span.
        var (a, b, d) = (c[g], c[(g + 1) % 4], c[(g + 2) % 4]);
        var eixoX = Math.Abs(a.Y - b.Y) < 1e-3;
        var comprimento = a.DistanceTo(b);
        var vao = eixoX ? Math.Abs(a.Y - d.Y) : Math.Abs(a.X - d.X);
        var pavimento = modelo.Pavimentos.FirstOrDefault(l => string.Equals(l.Nome, cobertura.Pavimento, StringComparison.OrdinalIgnoreCase));
        // A missing floor level or any plan dimension under 1 m gives null and a warning rather
        // than a roof with degenerate geometry.
        if (pavimento is null || comprimento < 1 || vao < 1)
        {
            aviso = "Não foi possível ler a geometria do telhado: o vento sobre o telhado não entra.";
            return null;
        }
        return new TelhadoDeDuasAguas(
            EixoDaCumeeira: eixoX ? 'X' : 'Y',
            VaoM: vao,
            ComprimentoM: comprimento,
            CotaDoBeiralM: pavimento.CotaM + pavimento.PeDireitoM + cobertura.DesnivelM,
            InclinacaoPercentual: p[g]);
    }

    /// <summary>O vento sobre o telhado pela NBR 6123: a componente horizontal das pressões nas águas com o vento perpendicular à cumeeira (somada ao último nível quando
    /// positiva; contra o vento, quando o telhado baixo é sugado no barlavento, não é descontada do pórtico) e a maior sucção líquida nas águas em todos os casos de vento.</summary>
    public static VentoNoTelhado? Calcular(TelhadoDeDuasAguas telhado, DadosDoVentoDaResidencia vento, double cotaDoPeM, out string? aviso)
    {
        aviso = null;
        try
        {
            // O telhado lido como um galpão de duas águas com o mesmo vão, comprimento e inclinação, e o pé direito do pé ao beiral (no mínimo 2 m).
            var galpao = new ProjetoDeGalpao
            {
                LarguraM = telhado.VaoM, ComprimentoM = telhado.ComprimentoM,
                PeDireitoM = Math.Max(telhado.CotaDoBeiralM - cotaDoPeM, 2d),
                Aguas = 2, InclinacaoPercentual = telhado.InclinacaoPercentual,
                Vento = vento.Vento,
            };
            var ventoDoGalpao = VentoDoGalpao.Montar(galpao, galpao.GeometriaDaTesoura);
            // This throws InvalidOperationException when no DaEsquerda case exists. The catch
            // below turns that into a warning.
            var perpendicular = ventoDoGalpao.Casos.First(c => c.Direcao == DirecaoDoVento.DaEsquerda);
            var aguas = ventoDoGalpao.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura).ToList();
            if (aguas.Count == 0)
            {
                aviso = "A norma não deu coeficientes para este telhado: o vento sobre o telhado não entra.";
                return null;
            }

            // A componente horizontal de cada água: a pressão normal vezes a área em planta vezes a tangente da inclinação, com o sinal do lado para onde a água sobe.
            var forcaHorizontal = 0d;
            foreach (var agua in aguas)
            {
                var projecao = agua.XFim - agua.XInicio;
                var tangente = Math.Tan(agua.InclinacaoGraus * Math.PI / 180d);
                // For example, a pressure of 0.5 kN/m², Cpe of -0.8, a 5 m projection, a 10 m
                // length and a tangent of 0.3 give 0.5 × -0.8 × 5 × 10 × 0.3 = -6 kN. The sign
                // flips when the slope rises to the left.
                forcaHorizontal += (agua.SobeParaADireita ? 1 : -1) * ventoDoGalpao.Pressao * ventoDoGalpao.Cpe(agua, perpendicular) * projecao * telhado.ComprimentoM * tangente;
            }

            // A maior sucção líquida (externa menos interna) nas águas, em todos os casos de vento.
            var succao = 0d;
            foreach (var caso in ventoDoGalpao.Casos)
            {
                foreach (var agua in aguas)
                    succao = Math.Min(succao, ventoDoGalpao.Pressao * (ventoDoGalpao.Cpe(agua, caso) - caso.Cpi));
            }

            var descricao = string.Concat(
                $"Telhado de duas águas ({telhado.VaoM:0.##} × {telhado.ComprimentoM:0.##} m, {telhado.InclinacaoPercentual:0.#} %, beiral a {galpao.PeDireitoM:0.##} m): componente horizontal de {forcaHorizontal:0.0} kN no vento perpendicular à cumeeira, ",
                forcaHorizontal > 0d ? "somada ao último nível; " : "contra o vento (o telhado baixo é sugado no barlavento) e NÃO descontada do pórtico, que ficaria aliviado; ",
                $"sucção líquida máxima de {-succao:0.00} kN/m² na água (a fixação da telha e do madeiramento é de projeto à parte).");
            // Suction is stored as a positive magnitude, while the horizontal force keeps its
            // sign.
            return new VentoNoTelhado(telhado, forcaHorizontal, -succao, descricao);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // Only argument, state and missing-key errors become a warning; any other exception
            // propagates to the caller.
            aviso = "O vento sobre o telhado não pôde ser calculado (" + ex.Message + ").";
            return null;
        }
    }
}

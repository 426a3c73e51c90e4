using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>Levantamento de quantidades do modelo — quantity take-off (QTO).</summary>
/// <remarks>
/// Percorre os <see cref="BuildingElement"/> do modelo e aplica as regras de
/// medição do tipo (espec. técnica §4.6): comprimento da parede e da laje no
/// eixo, área do forro e do piso, quantidade de esquadrias, comprimento de
/// eletrodutos. A descrição do item é o nome da camada do tipo, para que o
/// QTO se encaixe no acumulador existente de quantidades.
/// </remarks>
public static class ModelTakeoff
{
    /// <summary>Quantidades de todo o modelo, ou de um pavimento quando informado — incluindo as esquadrias.</summary>
    public static List<QuantityItem> Levantar(BuildingModel modelo, DrawingUnit unidade,
        Level? pavimento = null)
    {
        // With no level given, every element in the model is measured; otherwise only the elements
        // of that level are.
        var alvos = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
        return Levantar(modelo, alvos, unidade, comVaos: true);
    }

    /// <summary>Quantidades de um único elemento; os vãos de uma parede entram apenas quando pedidos.</summary>
    public static List<QuantityItem> LevantarElemento(BuildingModel modelo, BuildingElement elemento,
        DrawingUnit unidade, bool comVaos = false)
        => Levantar(modelo, new[] { elemento }, unidade, comVaos);

    private static List<QuantityItem> Levantar(BuildingModel modelo, IEnumerable<BuildingElement> alvos,
        DrawingUnit unidade, bool comVaos)
    {
        double metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(unidade);
        var acumulado = new Dictionary<(string Composicao, string Descricao, QuantityUnit Unidade), (double Quantidade, int Pecas)>();

        void Somar(MeasureLayer camada, double quantidade)
        {
            // Non-positive, NaN or infinite quantities are dropped before they reach the key, so a
            // layer whose rule does not apply to the element (a result of 0) neither creates an
            // item nor raises the piece count.
            if (quantidade <= 0 || double.IsNaN(quantidade) || double.IsInfinity(quantidade)) return;
            // Items merge only when composition, description and unit all match; "m2" and "m²" map
            // to the same unit and so fall into one item.
            var chave = (camada.ComposicaoId, camada.Descricao, Unidade(camada.Unidade));
            // The piece count grows by one per accepted call, not by quantity: two walls sharing a
            // layer give Pecas = 2 whatever their areas.
            var (q, n) = acumulado.TryGetValue(chave, out var atual) ? atual : (0, 0);
            acumulado[chave] = (q + quantidade, n + 1);
        }

        foreach (var elemento in alvos)
        {
            // The ceiling height is looked up once per element, and only walls and columns use it.
            double pe = PeDireitoDe(modelo, elemento);
            switch (elemento)
            {
                // A wall's openings are measured through the wall only when comVaos is set;
                // whole-model take-offs pass true, single-element take-offs default to false so
                // the wall alone is reported.
                case WallElement parede: Medir(modelo, parede, pe, metrosPorUnidade, Somar); if (comVaos) foreach (var vao in parede.Vaos) Medir(vao, Somar); break;
                case ColumnElement pilar: Medir(pilar, pe, Somar); break;
                case BeamElement viga: Medir(viga, metrosPorUnidade, Somar); break;
                case StairElement escada: Medir(escada, StairBuilder.Calcular(modelo, escada, metrosPorUnidade), Somar); break;
                case OpeningElement vao: Medir(vao, Somar); break;
                case AreaElement area: Medir(area, metrosPorUnidade, Somar); break;
                case TrussElement tesoura: Medir(tesoura, metrosPorUnidade, Somar); break;
                case PurlinElement terca: Medir(terca, metrosPorUnidade, Somar); break;
                case PileElement estaca: Medir(estaca, Somar); break;
                case DeviceElement ponto: Medir(ponto, Somar); break;
                case NetworkElement rede: Medir(rede, metrosPorUnidade, Somar); break;
            }
        }
        // Items are ordered by group and then description, both compared ordinally and ignoring
        // case, so the numeric prefix of the group name sets the budget order.
        return acumulado
            .Select(par => new QuantityItem(GrupoDe(par.Key.Composicao, modelo), par.Key.Descricao, par.Key.Unidade,
                                            par.Value.Quantidade, par.Value.Pecas) { ComposicaoId = par.Key.Composicao })
            .OrderBy(i => i.Grupo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Descricao, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Mede uma parede pelas camadas do tipo (espec. técnica §4.6).</summary>
    private static void Medir(BuildingModel modelo, WallElement parede, double peDireitoM,
        double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        double comprimentoM = parede.Comprimento * metrosPorUnidade;
        double espessuraM = parede.Tipo.EspessuraM;
        // Com o pavimento conhecido, a área bruta vem do perfil vinculado da parede.
        double areaBrutaM2 = modelo.PavimentoDe(parede) is { } pavimento
            ? VinculosDaParede.Perfil(modelo, parede, pavimento, metrosPorUnidade).AreaBrutaM2(metrosPorUnidade)
            : comprimentoM * parede.AlturaEfetivaM(peDireitoM);
        double areaVaosM2 = parede.Vaos.Sum(v => v.AreaM2);
        // Openings are subtracted from the gross area and the result is clamped at zero, so
        // openings larger than the wall yield no quantity rather than a negative one. Example: 12
        // m² gross minus 2 × 1.5 m² openings gives 9 m² net.
        double areaLiquidaM2 = Math.Max(0, areaBrutaM2 - areaVaosM2);
        foreach (var camada in parede.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.AreaLiquida => areaLiquidaM2 * camada.Coef,
                MeasureRule.AreaDeFace => areaLiquidaM2 * camada.Coef,
                MeasureRule.Volume => areaLiquidaM2 * espessuraM * camada.Coef,
                MeasureRule.Comprimento => comprimentoM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede um vão pelas camadas do tipo (espec. técnica §4.6).</summary>
    private static void Medir(OpeningElement vao, Action<MeasureLayer, double> somar)
    {
        double larguraM = vao.LarguraEfetivaM;
        double areaM2 = vao.AreaM2;
        foreach (var camada in vao.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.AreaLiquida or MeasureRule.AreaDeFace => areaM2 * camada.Coef,
                // Verga e peitoril: o vão somado à folga de apoio de cada lado.
                MeasureRule.Comprimento => (larguraM + 2 * vao.Tipo.FolgaDeApoioM) * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede um pilar pelas camadas do tipo (seção × altura efetiva).</summary>
    private static void Medir(ColumnElement pilar, double peDireitoM, Action<MeasureLayer, double> somar)
    {
        double espessuraM = pilar.Tipo.EspessuraM;
        // A width of zero or less falls back to the thickness, treating the section as square; the
        // same rule applies to beams and purlins.
        double larguraM = pilar.Tipo.LarguraM > 0 ? pilar.Tipo.LarguraM : espessuraM;
        double alturaM = pilar.AlturaEfetivaM(peDireitoM);
        foreach (var camada in pilar.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Volume => espessuraM * larguraM * alturaM * camada.Coef,
                MeasureRule.Comprimento => alturaM * camada.Coef,
                MeasureRule.AreaDeFace => 2 * (espessuraM + larguraM) * alturaM * camada.Coef,
                MeasureRule.AreaLiquida => espessuraM * larguraM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede uma viga pelas camadas do tipo (§4.6): seção × comprimento no eixo, a face da viga formada e a contagem.</summary>
    private static void Medir(BeamElement viga, double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        double comprimentoM = viga.Comprimento * metrosPorUnidade;
        double espessuraM = viga.Tipo.EspessuraM;
        double larguraM = viga.Tipo.LarguraM > 0 ? viga.Tipo.LarguraM : espessuraM;
        foreach (var camada in viga.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Volume => espessuraM * larguraM * comprimentoM * camada.Coef,
                MeasureRule.Comprimento => comprimentoM * camada.Coef,
                MeasureRule.AreaDeFace => 2 * (espessuraM + larguraM) * comprimentoM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede a escada pelas camadas do tipo (§4.6) — volume, forma inclinada e degraus —, sobre a geometria já calculada.</summary>
    private static void Medir(StairElement escada, GeometriaDaEscada g, Action<MeasureLayer, double> somar)
    {
        foreach (var camada in escada.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Volume => g.VolumeM3 * camada.Coef,
                MeasureRule.AreaLiquida or MeasureRule.AreaDeFace => g.AreaInclinadaM2 * camada.Coef,
                MeasureRule.Comprimento => g.ComprimentoInclinadoM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede uma área (laje, cobertura) pelas camadas do tipo (§4.6): área em planta, área inclinada pela pendente, perímetro e cumeeira.</summary>
    private static void Medir(AreaElement elemento, double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        // The plan area is in drawing units squared, so the conversion factor is applied twice.
        double areaM2 = elemento.AreaEmPlanta * metrosPorUnidade * metrosPorUnidade;
        double areaInclinadaM2 = areaM2 * elemento.FatorDeInclinacao;
        double perimetroM = GeometryUtils.PolygonPerimeter(elemento.Contorno) * metrosPorUnidade;
        // The ridge is measured only for outlines with at least three vertices that have a slope;
        // otherwise it is zero and the Cumeeira rule adds nothing.
        double cumeeiraM = elemento.TemAgua && elemento.Contorno.Count >= 3
            ? RoofBuilder.ComprimentoDaCumeeira(elemento.Contorno, elemento.InclinacoesEfetivas()) * metrosPorUnidade
            : 0;
        foreach (var camada in elemento.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.AreaLiquida or MeasureRule.AreaDeFace => areaInclinadaM2 * camada.Coef,
                MeasureRule.Volume => areaM2 * elemento.Tipo.EspessuraM * camada.Coef,
                MeasureRule.Comprimento => perimetroM * camada.Coef,
                MeasureRule.Cumeeira => cumeeiraM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede uma tesoura pelas camadas do tipo (§4.6): comprimento das barras; o peso em massa.</summary>
    private static void Medir(TrussElement tesoura, double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        // As barras medem-se pela geometria da tesoura; cada barra pesa pelo perfil do seu grupo.
        TrussGeometry g = tesoura.Geometria(metrosPorUnidade);
        double comprimentoM = g.ComprimentoTotal;
        double massaKgM = tesoura.Tipo.MassaLinearKgM;
        // Each bar takes the linear mass of its group's profile when one exists, otherwise the
        // type's mass. Example: a 2.5 m bar at 4 kg/m weighs 10 kg.
        double pesoKg = g.Barras.Sum(b => g.Comprimento(b) * (tesoura.PerfilDo(b.GrupoEfetivo)?.MassaKgM ?? massaKgM));
        foreach (var camada in tesoura.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Contagem => camada.Coef,
                MeasureRule.Comprimento => comprimentoM * camada.Coef,
                MeasureRule.Peso => pesoKg * camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede uma terça/caibro pelas camadas do tipo.</summary>
    private static void Medir(PurlinElement terca, double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        double comprimentoM = terca.Comprimento * metrosPorUnidade;
        double espessuraM = terca.Tipo.EspessuraM;
        double larguraM = terca.Tipo.LarguraM > 0 ? terca.Tipo.LarguraM : espessuraM;
        foreach (var camada in terca.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Comprimento => comprimentoM * camada.Coef,
                MeasureRule.Volume => espessuraM * larguraM * comprimentoM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                MeasureRule.Peso => comprimentoM * terca.Tipo.MassaLinearKgM * camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede uma estaca: a barra em comprimento, o volume e a área de face do fuste são computados; a contagem, por peça.</summary>
    private static void Medir(PileElement estaca, Action<MeasureLayer, double> somar)
    {
        double profundidadeM = estaca.ProfundidadeM;
        double diametroM = estaca.DiametroM;
        foreach (var camada in estaca.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Volume => estaca.VolumeM3 * camada.Coef,
                MeasureRule.Comprimento => profundidadeM * camada.Coef,
                MeasureRule.AreaDeFace => Math.PI * diametroM * profundidadeM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
    }

    /// <summary>Mede um ponto: a contagem de peças de cada camada do tipo.</summary>
    private static void Medir(DeviceElement ponto, Action<MeasureLayer, double> somar)
    {
        foreach (var camada in ponto.Tipo.Camadas)
            somar(camada, camada.Regra == MeasureRule.Contagem ? camada.Coef : 0);
    }

    /// <summary>Mede uma rede pelas camadas do tipo — caminhamento, contagem e condutores lançados (espec. técnica §4.6).</summary>
    private static void Medir(NetworkElement rede, double metrosPorUnidade, Action<MeasureLayer, double> somar)
    {
        double comprimentoM = rede.Comprimento * metrosPorUnidade;
        foreach (var camada in rede.Tipo.Camadas)
        {
            double qtd = camada.Regra switch
            {
                MeasureRule.Comprimento => comprimentoM * camada.Coef,
                MeasureRule.Contagem => camada.Coef,
                _ => 0
            };
            somar(camada, qtd);
        }
        // Cada condutor lançado é uma camada do seu calibre, com o comprimento da rede e a contagem, como no quadro de resumo.
        foreach (var condutor in rede.Condutores)
        {
            // Conductor sections with no matching cable layer are skipped rather than reported.
            MeasureLayer? camada = InstallationCompositions.CamadaDeCabo(condutor.SecaoMm2);
            if (camada != null)
                somar(camada, comprimentoM * condutor.Quantidade);
        }
    }

    /// <summary>Pé-direito do pavimento do elemento, com o padrão de 2,80 m quando não casa.</summary>
    private static double PeDireitoDe(BuildingModel modelo, BuildingElement e)
        => modelo.Pavimentos.FirstOrDefault(p =>
            string.Equals(p.Nome, e.Pavimento, StringComparison.OrdinalIgnoreCase))?.PeDireitoM ?? 2.8;

    /// <summary>Grupo do orçamento para a composição que criou o item: deduzido do tipo que a referencia.</summary>
    private static string GrupoDe(string? composicaoId, BuildingModel modelo)
    {
        // The first type in the catalogue whose layers use the composition decides the group, so a
        // composition shared by types of different kinds takes the group of whichever type is
        // found first.
        foreach (var tipo in modelo.Tipos.Values)
            if (tipo.Camadas.Any(c => c.ComposicaoId == composicaoId))
                return Nome(tipo.Especie);
        // Redes trazem as composições no próprio lançamento, sem estar no catálogo de tipos.
        return InstallationCompositions.Buscar(composicaoId) != null
            ? Nome(ElementKind.Rede)
            : "Outros";
    }

    /// <summary>Nome de exibição do grupo do orçamento de uma espécie.</summary>
    private static string Nome(ElementKind especie) => especie switch
    {
        ElementKind.Fundacao or ElementKind.Estaca => "1 Fundação",
        ElementKind.Pilar or ElementKind.Viga or ElementKind.Laje or ElementKind.Escada => "2 Estrutura",
        ElementKind.Parede => "3 Vedação e revestimento",
        ElementKind.Cobertura or ElementKind.Tesoura or ElementKind.Terca => "4 Cobertura",
        ElementKind.Esquadria => "5 Esquadrias",
        ElementKind.Ponto or ElementKind.Rede => "6 Instalações",
        _ => "7 Pisos e acabamentos"
    };

    /// <summary>
    /// Only "m", "m2"/"m²" and "m3"/"m³" are recognised; any other abbreviation, such as "kg", is
    /// reported as a unit count.
    /// </summary>
    private static QuantityUnit Unidade(string sigla) => sigla switch
    {
        "m" => QuantityUnit.Metro,
        "m2" or "m²" => QuantityUnit.MetroQuadrado,
        "m3" or "m³" => QuantityUnit.MetroCubico,
        _ => QuantityUnit.Unidade
    };
}

/*
 * Builds an itemised cost estimate for an already-designed shed from its calculated results and a
 * cost table. Calcular reads the material list twice: grouped by steel category it prices material
 * by mass, and grouped by piece type it adds fabrication on that same mass. It then appends
 * painting, transport, erection, anchor bolts and bracing, followed by precast concrete,
 * foundation and roofing items, each added only when the matching optional result or project
 * setting is present. AreaDeCobertura, TelhaDoProjeto, TemCumeeira and VolumeDoCalice supply the
 * quantities and choices for those items, and the returned budget passes the BDI percentage
 * through without applying it.
 */
using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using static NordaVex.Structural.Building.GalpaoEstrutural;
using NordaVex.Structural.Design.Concrete;
using static NordaVex.Structural.Design.Concrete.Nbr9062Precast;
using NordaVex.Structural.Fabricacao;

namespace NordaVex.Structural.Custos;

/// <summary>O cálculo do custo, item por item.</summary>
public static class Orcamento
{
    /// <summary>
    /// These four strings are the group labels passed as the first argument of every item that
    /// Calcular builds.
    /// </summary>
    private const string Estrutura = "Estrutura metálica";
    private const string PreMoldado = "Pilares pré-moldados";
    private const string Fundacao = "Fundação";
    private const string Cobertura = "Cobertura";

    /// <summary>Calcula os itens a partir do galpão já dimensionado.</summary>
    public static OrcamentoDoGalpao Calcular(GalpaoCalculado c, TabelaDeCustos t)
    {
        var p = c.Projeto;
        var itens = new List<ItemDeCusto>();
        var portico = p.NumeroDePorticos;
        var pilares = p.NumeroDePilares;
        var massaComTransporte = 0.0; // todo o aço da lista, menos os chumbadores

        // Each category with non-negligible mass becomes one material line priced by mass, and
        // that mass also goes into the transport total.
        foreach (var g in c.ListaDeMaterial.GroupBy(i => i.Categoria))
        {
            var massa = g.Sum(i => i.MassaTotal);
            // The 1e-9 threshold drops categories whose summed mass is effectively zero, so no
            // zero-quantity line appears. Anchor bolts are left out here because they are priced
            // per unit further down.
            if (massa <= 1e-9 || g.Key == CategoriaDoAco.Chumbador) continue; // o chumbador não é aço estrutural
            massaComTransporte += massa;
            // Connection plates share the welded-steel price. Any category not listed, including
            // Estimativa, falls to the last arm and uses the rolled-steel price.
            var (item, preco) = g.Key switch
            {
                CategoriaDoAco.Dobrado => ("Aço dobrado", t.AcoDobrado),
                CategoriaDoAco.DobradoEnrijecido => ("Aço dobrado enrijecido", t.AcoDobradoEnrijecido),
                CategoriaDoAco.Laminado => ("Aço laminado", t.AcoLaminado),
                CategoriaDoAco.Soldado => ("Aço soldado (chapa)", t.AcoSoldado),
                CategoriaDoAco.Tubular => ("Aço tubular", t.AcoTubular),
                CategoriaDoAco.BarraRedonda => ("Barra redonda (linhas de corrente)", t.BarraRedonda),
                CategoriaDoAco.ChapaDeLigacao => ("Chapas das ligações", t.AcoSoldado),
                CategoriaDoAco.Parafuso => ("Parafusos das ligações", t.Parafusos),
                _ => ("Ligações, chapas e parafusos (estimativa)", t.AcoLaminado), // Ligacao
            };
            // Round bar, plate, bolt and estimate lines keep the bare label. The other categories
            // append a comma-separated, lowercase list of the distinct Peca names in the group.
            var detalhe = g.Key is CategoriaDoAco.BarraRedonda or CategoriaDoAco.ChapaDeLigacao
                or CategoriaDoAco.Parafuso or CategoriaDoAco.Estimativa ? item
                : item + " — " + string.Join(", ", g.Select(i => i.Peca).Distinct()).ToLowerInvariant();
            itens.Add(new(Estrutura, detalhe, massa, preco));
        }

        // This second pass adds fabrication on top of the material line, so the same mass is
        // priced once as steel and once as fabrication. Connections reuse the truss fabrication
        // price.
        foreach (var g in c.ListaDeMaterial.GroupBy(i => i.TipoDePeca))
        {
            Preco? preco = g.Key switch
            {
                TipoDePeca.Tesoura => t.FabricacaoDeTesoura,
                TipoDePeca.VigaDeAlmaCheia => t.FabricacaoDeAlmaCheia,
                TipoDePeca.PilarMetalico => t.FabricacaoDePilarMetalico,
                TipoDePeca.Terca => t.FabricacaoDeTerca,
                TipoDePeca.Ligacoes => t.FabricacaoDeTesoura,
                _ => null,
            };
            var massa = g.Sum(i => i.MassaTotal);
            // Piece types with no mapped price are skipped, as are those with zero mass or a price
            // whose Valor is zero or negative. The table can therefore turn a fabrication line off
            // by setting its value to zero.
            if (preco is null || massa <= 1e-9 || preco.Valor <= 0) continue;
            // Only Ligacoes reaches the default label, because every other unmapped type was
            // already skipped by its null price.
            var detalhe = g.Key switch
            {
                TipoDePeca.Tesoura => "Fabricação das tesouras",
                TipoDePeca.VigaDeAlmaCheia => "Fabricação das vigas de alma cheia",
                TipoDePeca.PilarMetalico => "Fabricação dos pilares metálicos",
                TipoDePeca.Terca => "Fabricação das terças",
                _ => "Fabricação das ligações",
            };
            itens.Add(new(Estrutura, detalhe, massa, preco));
        }

        // Painting is priced by painted area in m², not by mass.
        if (c.AreaDePinturaM2 > 1e-9)
        {
            itens.Add(new(Estrutura, "Pintura (primer + acabamento)", c.AreaDePinturaM2, t.Pintura));
        }
        if (massaComTransporte > 1e-9)
        {
            itens.Add(new(Estrutura, "Transporte da estrutura metálica", massaComTransporte, t.Transporte));
        }

        // Frame erection is counted per frame. The trailing string is the item's price code.
        itens.Add(new(Estrutura, p.AlmaCheia ? "Montagem dos pórticos de alma cheia" : "Montagem das tesouras", portico, t.MontagemDePortico, "EM09"));
        // The sloped roof area is computed once and reused for purlin erection, bracing and the
        // roofing itself.
        var areaCobertura = AreaDeCobertura(c);
        itens.Add(new(Estrutura, "Montagem das terças e linhas de corrente (terçamento)", areaCobertura, t.MontagemDeTerca));
        // Precast columns are installed in the concrete block below at the same InstalacaoDePilar
        // price.
        if (p.TipoDePilar == TipoDePilar.Metalico)
            itens.Add(new(Estrutura, "Montagem dos pilares metálicos", pilares, t.InstalacaoDePilar, "pit2"));
        // A positive count from the connection design wins. Otherwise the count is 2 per precast
        // column and 4 per any other column, so 10 columns give 20 or 40.
        var chumbadores = c.Ligacoes?.Chumbadores is { } n && n > 0
            ? n                                                 // o desenho das ligações já os conta
            : p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? 2 * pilares : 4 * pilares;
        itens.Add(new(Estrutura, "Chumbadores", chumbadores, t.Chumbador, "EM19"));
        itens.Add(new(Estrutura, "Contraventamento (estimativa por área — não dimensionado)", areaCobertura, t.Contraventamento, "EM18"));

        // Pilares pré-moldados cobram o volume, embutimento no cálice incluso.
        if (p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            // Without socket data the embedment is zero, so volume covers only the height above
            // ground. Example: 10 columns of 0.30×0.40 m, 6 m high, 0.6 m embedded give
            // 10·0.12·6.6 = 7.92 m³.
            var embutimento = c.DadosDoCalice?.Embutimento ?? 0;
            var volume = pilares * p.PilarBM * p.PilarHM * (p.AlturaDoPilarM + embutimento);
            itens.Add(new(PreMoldado, $"Pilares {p.PilarBM*100:0}×{p.PilarHM*100:0} cm ({pilares} un, com o embutimento no cálice)", volume, t.PilarPreMoldado, "pit0"));
            itens.Add(new(PreMoldado, "Instalação dos pilares", pilares, t.InstalacaoDePilar, "pit2"));
            if (c.DadosDoCalice is { } calice)
            {
                // The per-socket volume is multiplied by the column count, with the wall thickness
                // passed through FormaDoCalice.ParedeDeFabrica.
                var volumeDoCalice = pilares * VolumeDoCalice(p.PilarBM, p.PilarHM, calice.Embutimento,
                    FormaDoCalice.ParedeDeFabrica(calice.EspessuraDaParede));
                itens.Add(new(Fundacao, "Cálices (paredes e fundo, estimativa pelo embutimento)", volumeDoCalice, t.ConcretoDoCalice, "BLOCO-CONC-USIN"));
            }
        }
        if (c.Placa is { } placa)
        {
            // Wall area is perimeter times ceiling height plus the parapet along the two long
            // sides. Example: 40×20 m, 6 m high, 1 m parapet gives 720 + 80 = 800 m². Multiplied
            // by panel thickness, this volume is priced at the precast column rate.
            var area = 2 * (p.ComprimentoM + p.LarguraM) * p.PeDireitoM + 2 * p.ComprimentoM * (p.Platibanda?.AlturaM ?? 0);
            itens.Add(new(PreMoldado, $"Placas de fechamento de {placa.Espessura*100:0} cm ({area:0} m² de parede; pelo m³ do pilar)", area * placa.Espessura, t.PilarPreMoldado, "pit0"));
        }
        if (c.Mezanino is { } mez)
        {
            var areaMezanino = mez.AreaM2(p.ComprimentoM);
            // Section area divided by section width gives the slab's equivalent thickness, so
            // volume is floor area times that thickness.
            var volumeLaje = areaMezanino * mez.Laje.Secao.Area / mez.Laje.Secao.Largura;
            itens.Add(new(PreMoldado, $"Laje do mezanino: {mez.Laje.Nome} ({areaMezanino:0} m²; pelo m³ do pilar, sem a cordoalha)", volumeLaje, t.PilarPreMoldado, "pit0"));
            itens.Add(new(PreMoldado, $"Vigas do mezanino {mez.Viga.Nome} ({mez.Vigas} un; pelo m³ do pilar{(mez.Viga.Protendida ? ", sem a cordoalha" : "")})", mez.Vigas * mez.Viga.Volume, t.PilarPreMoldado, "pit0"));
            // Mezzanine column height is taken as the floor level CotaDoPisoM.
            itens.Add(new(PreMoldado, $"Pilares do mezanino {mez.Pilar.B*100:0}×{mez.Pilar.H*100:0} cm ({mez.Pilares} un; pelo m³ do pilar)", mez.Pilares * mez.Pilar.B * mez.Pilar.H * mez.Dados.CotaDoPisoM, t.PilarPreMoldado, "pit0"));
            // The cast-in-place topping is added only for a positive thickness and is priced at
            // the socket concrete rate.
            if (mez.Dados.CapaM > 0)
                itens.Add(new(PreMoldado, $"Capa do mezanino de {mez.Dados.CapaM*100:0} cm, moldada no lugar (pelo m³ do concreto do cálice)", areaMezanino * mez.Dados.CapaM, t.ConcretoDoCalice, "C5833222"));
        }
        if (c.VigaDeRolamento?.Concreto is { } vr)
        {
            // The count assumes two runway beams per bay. The concrete volume is computed over
            // twice the shed length.
            var vigas = 2 * p.NumeroDeBaias;
            itens.Add(new(PreMoldado, $"Vigas de rolamento {vr.LarguraM*100:0}×{vr.AlturaM*100:0} cm ({vigas} un; pelo m³ do pilar)", vr.Volume(2 * p.ComprimentoM), t.PilarPreMoldado, "pit0"));
            itens.Add(new(PreMoldado, "Instalação das vigas de rolamento", vigas, t.InstalacaoDePilar, "pit2"));
        }
        // Fundação: com sondagem, estaca pelo SPT, por estaca — concreto, perfuração e bloco —;
        // sem, estaca padrão do projeto.
        if (c.Fundacao is { } fundacao)
        {
            // Piles are counted per column, and concrete volume is count × circular area × length.
            // Drilling is priced per metre, and there is one block per column.
            var estacas = pilares * fundacao.Estacas;
            var aEstaca = Math.PI * fundacao.Diametro * fundacao.Diametro / 4;
            itens.Add(new(Fundacao, $"Estacas {EstacaPeloSpt.Nome(fundacao.Tipo)} ø{fundacao.Diametro*100:0} cm × {fundacao.Comprimento:0} m ({estacas} un, pela sondagem) — concreto", estacas * aEstaca * fundacao.Comprimento, t.ConcretoDaEstaca, "pit1"));
            itens.Add(new(Fundacao, "Perfuração das estacas", estacas * fundacao.Comprimento, t.PerfuracaoDeEstaca, "C5833222"));
            itens.Add(new(Fundacao, $"Blocos sobre {fundacao.Estacas} estacas, {fundacao.Bloco.Comprimento*100:0}×{fundacao.Bloco.Largura*100:0}×{fundacao.Bloco.Altura*100:0} cm ({pilares} un)", pilares * fundacao.Bloco.Volume, t.ConcretoDoCalice, "BLOCO-CONC-USIN"));
        }
        else if (p.ComEstacas)
        {
            // Here estacas holds a concrete volume, not a count: one pile per column with the
            // project's default diameter and depth.
            var estacas = pilares * (Math.PI * p.DiametroDaEstacaM * p.DiametroDaEstacaM / 4) * p.ProfundidadeDaEstacaM;
            itens.Add(new(Fundacao, $"Estacas ø{p.DiametroDaEstacaM*100:0} cm × {p.ProfundidadeDaEstacaM:0.##} m ({pilares} un) — concreto", estacas, t.ConcretoDaEstaca, "pit1"));
            itens.Add(new(Fundacao, "Perfuração das estacas", pilares * p.ProfundidadeDaEstacaM, t.PerfuracaoDeEstaca, "C5833222"));
        }

        // Roofing is priced by the same sloped area used for the purlins.
        var (telha, precoTelha, codigoTelha) = TelhaDoProjeto(p, t);
        itens.Add(new(Cobertura, telha + " (área inclinada)", areaCobertura, precoTelha, codigoTelha));
        // The ridge is priced per metre of shed length.
        if (TemCumeeira(p))
            itens.Add(new(Cobertura, "Cumeeira", p.ComprimentoM, t.Cumeeira, "CO04"));

        // Shed area is plan area, width × length.
        return new OrcamentoDoGalpao
        {
            Itens = itens,
            AreaDoGalpaoM2 = p.LarguraM * p.ComprimentoM,
            MassaDeAcoKg = c.MassaDeAco,
            BdiPercentual = t.BdiPercentual,
        };
    }

    /// <summary>Área de cobertura dos dois lados, a partir do próprio corte das faces.</summary>
    public static double AreaDeCobertura(GalpaoCalculado c)
    {
        // Summing the lengths of the bars in every roof face of the wind model gives the sloped
        // width of the cross-section on both sides. That width is then multiplied by the length.
        var modelo = c.Modelo;
        var area = modelo.Vento.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura)
            .Sum(f => f.Barras.Sum(b => modelo.Geometria.Comprimento(modelo.Geometria.Barras[b])));
        // With no roof faces found, the width is sloped from the inclination instead: 20 m at 10%
        // gives 20·√1.01 ≈ 20.10 m.
        if (area <= 1e-9)
            area = c.Projeto.LarguraM * Math.Sqrt(1 + Math.Pow(c.Projeto.InclinacaoPercentual / 100, 2));
        return area * c.Projeto.ComprimentoM;
    }

    /// <summary>Cumeeira só nas duas águas, de alma cheia ou com uma das formas de tesoura que a levam.</summary>
    private static bool TemCumeeira(ProjetoDeGalpao p) =>
        p.Aguas == 2 && (p.AlmaCheia || p.Tesoura.Forma is FormaDaTesoura.Triangular or FormaDaTesoura.Trapezoidal);

    /// <summary>
    /// A telha do projeto, a partir do seu peso (kN/m²): cerâmica a partir de 0,85, fibrocimento
    /// a partir de 0,16, sanduíche a partir de 0,08 e metálica abaixo disso.
    /// </summary>
    public static (string Nome, Preco Preco, string Codigo) TelhaDoProjeto(ProjetoDeGalpao p, TabelaDeCustos t)
    {
        // The thresholds below apply to this reduced load. Example: a roof load of 0.25 becomes
        // 0.20 and selects fibre-cement.
        var telhaKnM2 = p.PesoDaCoberturaKnM2 - 0.05; // cobertura menos terças e contraventamento
        if (telhaKnM2 >= 0.85) return ("Telha cerâmica com madeiramento", t.TelhaCeramica, "94446");
        if (telhaKnM2 >= 0.16) return ("Telha de fibrocimento", t.TelhaFibrocimento, "");
        if (telhaKnM2 >= 0.08) return ("Telha sanduíche EPS", t.TelhaSanduiche, "CO03");
        return ("Telha metálica", t.TelhaMetalica, "CO01");
    }

    /// <summary>
    /// O concreto do cálice: as paredes de espessura <paramref name="parede"/> em volta da abertura
    /// (o pilar com 50 mm de folga de cada lado), na altura de <paramref name="embutimento"/>, mais
    /// um fundo de 200 mm do tamanho do cálice.
    /// </summary>
    public static double VolumeDoCalice(double b, double h, double embutimento, double parede)
    {
        // The 0.100 m term is the 50 mm gap on each side of the column.
        var aberturaB = b + 0.100;
        var aberturaH = h + 0.100;
        var externoB = aberturaB + 2 * parede;
        var externoH = aberturaH + 2 * parede;
        // Wall ring area times embedment, plus a 0.2 m base over the outer footprint. Example: b =
        // h = 0.40, wall 0.15, embedment 0.8 give (0.64 − 0.25)·0.8 + 0.64·0.2 = 0.312 + 0.128 =
        // 0.44 m³.
        return (externoB * externoH - aberturaB * aberturaH) * embutimento + externoB * externoH * 0.200;
    }
}

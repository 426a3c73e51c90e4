namespace NordaVex.Core.Building;

using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

/// <summary>Monta galpões no modelo e desenha a locação dos seus eixos.</summary>
public static class GalpaoBuilder
{
    /// <summary>
    /// Monta o galpão "por cima" do <paramref name="pavimento"/>: os elementos entram nele, que ganha o pé-direito pedido, e os pilares recebem a altura do apoio das tesouras.
    /// </summary>
    public static GalpaoResultado Montar(BuildingModel modelo, Level pavimento, Point2 origem, DrawingUnit unidade, GalpaoParametros p)
    {
        double metro = MeasurementUnits.MetrosPorUnidade(unidade);
        double porMetro = 1.0 / metro;
        pavimento.PeDireitoM = p.PeDireitoM;

        // If the requested column section is not in the catalogue, this falls back to the 20×30
        // precast column.
        ElementType tipoPilar = ElementTypeCatalog.Buscar($"PIL-PRE-{p.SecaoDoPilar.ToUpperInvariant()}")
                                ?? ElementTypeCatalog.Buscar("PIL-PRE-20X30");
        TrussParameters parametros = p.ParametrosDaTesoura;
        TrussGeometry geometria = p.GeometriaDaTesoura;
        // A custom truss always overrides the solid-web form, even when the form says AlmaCheia.
        bool almaCheia = parametros.Forma == FormaDaTesoura.AlmaCheia && p.TesouraPersonalizada is null;
        ElementType ElementoDaTesoura(double vaoM)
            => (almaCheia ? ElementTypeCatalog.PorticoDeAlmaCheia : ElementTypeCatalog.TesouraParaVao(vaoM)).ComPerfilDeAco(p.PerfilDaTesoura, p.MassaDaTesouraKgM);
        var terca = ElementTypeCatalog.Buscar("TER-MET-C").ComPerfilDeAco(p.PerfilDaTerca, p.MassaDaTercaKgM);
        ElementType estaca = ElementTypeCatalog.Buscar("EST-D50");
        ElementType tipoTelha = TipoDaTelha(p.Telha);
        ElementType tipoPiso = ElementTypeCatalog.Buscar("PIS-IND");

        // Os vãos e os alinhamentos estão em metros por convenção do código; o que o projeto pediu está na unidade do desenho.
        IReadOnlyList<double> vaos = p.VaosEfetivos;
        IReadOnlyList<double> alinhamentos = p.AlinhamentosM;
        var criados = new List<BuildingElement>();

        // Geminado: cada tesoura tem o seu, na sua altura e aberta no seu vão.
        TrussGeometry[] geometriaDe = p.Geminado ? vaos.Select(p.GeometriaDoVao).ToArray() : new[] { geometria };
        TrussParameters[] parametrosDe = p.Geminado ? vaos.Select(p.ParametrosDoVao).ToArray() : new[] { parametros };
        // Without twin spans, a single type is chosen for the whole width. With twin spans, each
        // truss picks its own by span below.
        ElementType tipoDaTesoura = ElementoDaTesoura(p.Geminado ? vaos[0] : p.LarguraM);

        double comprimento = p.ComprimentoM * porMetro;
        double largura = p.LarguraM * porMetro;
        double passo = p.EspacamentoRealM * porMetro;

        // Fundação em estacas: blocos sobre o eixo dos pilares, estacas tiradas da sondagem.
        Level fundacao = null;
        ElementType tipoDoBloco = null, tipoDaEstaca = null;
        if (p.ComEstacas && p.Fundacao is { } fundacao0)
        {
            // O bloco assenta com a face de cima no nível do pavimento.
            fundacao = modelo.GarantirPavimento("Fundação", pavimento.CotaM - fundacao0.BlocoAlturaM, fundacao0.BlocoAlturaM);
            int nEstacas = fundacao0.EstacasM.Count;
            tipoDoBloco = new ElementType
            {
                Id = $"BLOCO-{nEstacas}E-{fundacao0.BlocoComprimentoM * 100:0}X{fundacao0.BlocoLarguraM * 100:0}X{fundacao0.BlocoAlturaM * 100:0}",
                Nome = $"Bloco sobre {nEstacas} estacas {fundacao0.BlocoComprimentoM * 100:0}×{fundacao0.BlocoLarguraM * 100:0}×{fundacao0.BlocoAlturaM * 100:0} cm",
                Especie = ElementKind.Fundacao,
                EspessuraM = fundacao0.BlocoAlturaM,
            };
            tipoDaEstaca = new ElementType
            {
                // O comprimento entra na chave: a lista de materiais conta por tipo, e estaca de outro comprimento é outro material.
                Id = $"EST-D{fundacao0.DiametroM * 100:0}-L{fundacao0.ComprimentoDaEstacaM:0.##}",
                Nome = $"Estaca Ø{fundacao0.DiametroM * 100:0} cm × {fundacao0.ComprimentoDaEstacaM:0.##} m (pela sondagem)",
                Especie = ElementKind.Estaca,
                EspessuraM = fundacao0.DiametroM,
                AlturaM = fundacao0.ComprimentoDaEstacaM,
            };
            // The generic pile's layers are copied, so the per-survey pile type keeps the same
            // material composition.
            foreach (var camada in estaca.Camadas) tipoDaEstaca.Camadas.Add(camada);
        }

        // Every element passes through here. It gets the shed's storey, is added to the model and
        // is counted in the result, so any later storey change has to come after this call.
        T Novo<T>(T elemento) where T : BuildingElement { elemento.Pavimento = pavimento.Nome; modelo.Acrescentar(elemento); criados.Add(elemento); return elemento; }

        for (int pi = 0; pi < p.NumeroDePorticos; pi++)
        {
            double x = origem.X + pi * passo;  // distância ao longo da construção

            // Pilares de cada alinhamento.
            for (int al = 0; al < alinhamentos.Count; al++)
            {
                double y = origem.Y + alinhamentos[al] * porMetro;
                // Nos pilares de perímetro a platibanda entra na altura; nos intermediários vale o maior apoio dos dois vãos vizinhos.
                bool dePerimetro = al == 0 || al == alinhamentos.Count - 1;
                // Alignment al lies between span al-1 and span al. The first alignment takes the
                // start support (0) of the first span, and the last takes the end support (1) of
                // the last span. This, and the truss loop reading alinhamentos[iv + 1], require
                // exactly one more alignment than spans.
                double apoio = al == 0 ? geometriaDe[0].AlturaDoApoio(0)
                             : al == alinhamentos.Count - 1 ? geometriaDe[^1].AlturaDoApoio(1)
                             : Math.Max(geometriaDe[al - 1].AlturaDoApoio(1), geometriaDe[al].AlturaDoApoio(0));
                if (dePerimetro) apoio += p.PlatibandaM;

                Novo(new ColumnElement
                {
                    Tipo = tipoPilar,
                    Centro = new Point2(x, y),
                    Rotacao = Math.PI / 2,
                    // Sem apoio acima do pé-direito o campo fica 0: o pilar segue o pé-direito do pavimento.
                    AlturaM = apoio > 1e-6 ? p.PeDireitoM + apoio : 0,
                });

                // Estacas sob o bloco do eixo: as da sondagem ou, na falta, as de 50 cm genéricas.
                if (p.ComEstacas && fundacao != null && p.Fundacao is { } f)
                {
                    var bloco = Novo(new AreaElement { Tipo = tipoDoBloco, DesnivelM = f.BlocoAlturaM });
                    // Novo has just set the building storey. The block is then moved to the
                    // foundation storey, so this assignment must come after Novo.
                    bloco.Pavimento = fundacao.Nome;
                    // The block length runs across the shed (Y) and its width runs along it (X).
                    double mL = f.BlocoLarguraM / 2 * porMetro, mC = f.BlocoComprimentoM / 2 * porMetro;
                    bloco.Contorno.AddRange(new[] { new Point2(x - mL, y - mC), new Point2(x + mL, y - mC),
                                                   new Point2(x + mL, y + mC), new Point2(x - mL, y + mC) });
                    foreach (var (d, a) in f.EstacasM)
                    {
                        // O primeiro deslocamento corre na lateral (Y), o segundo ao longo do galpão (X).
                        var novaEstaca = Novo(new PileElement { Tipo = tipoDaEstaca, Centro = new Point2(x + a * porMetro, y + d * porMetro) });
                        // Same order as the block: it is moved to the foundation storey after Novo
                        // has set the storey.
                        novaEstaca.Pavimento = fundacao.Nome;
                    }
                }
                else if (p.ComEstacas)
                {
                    Novo(new PileElement { Tipo = estaca, Centro = new Point2(x, y) });
                }
            }

            // Tesouras nos apoios.
            for (int iv = 0; iv < vaos.Count; iv++)
            {
                Novo(new TrussElement
                {
                    Tipo = p.Geminado ? ElementoDaTesoura(vaos[iv]) : tipoDaTesoura,
                    Inicio = new Point2(x, origem.Y + alinhamentos[iv] * porMetro),
                    Fim = new Point2(x, origem.Y + alinhamentos[iv + 1] * porMetro),
                    Parametros = parametrosDe[iv],
                    Personalizada = p.TesouraPersonalizada,
                    Perfis = p.PerfisDaTesoura,
                });
            }
        }

        // Altura máxima de cada tesoura: a da geometria ou, sem ela, a calculada pelo vão.
        double altura(TrussGeometry g, int perfil)
            => g.EhVazia ? TrussBuilder.AlturaMaxima(vaos[perfil], p.Aguas, p.InclinacaoPercentual, parametrosDe[perfil].AlturaNoApoioM) : g.MaxY;

        // Terças: nos pontos de terça de cada tesoura, uma vez só por posição e cota.
        var deltas = new HashSet<(long X, long Y)>();
        for (int iv = 0; iv < vaos.Count; iv++)
            foreach (var pt in geometriaDe[iv].PontosDeTerca())
            {
                // pt.X is measured in metres from the span's own alignment, not from the shed
                // origin.
                double y = origem.Y + (alinhamentos[iv] + pt.X) * porMetro;   // a terça corta a tesoura no ponto certo da sua água
                // Arredondado ao milímetro: terças repetidas entre vãos vizinhos entram uma vez só.
                if (!deltas.Add(((long)Math.Round(y * metro * 1000), (long)Math.Round(pt.Y * 1000))))
                    continue;
                Novo(new PurlinElement
                {
                    Tipo = terca,
                    Inicio = new Point2(origem.X, y),
                    Fim = new Point2(origem.X + comprimento, y),
                    CotaM = p.PeDireitoM + pt.Y,
                });
            }

        // Cobertura: os planos de telha de cada vão.
        var a0 = new Point2(origem.X, origem.Y);
        var a1 = new Point2(origem.X + comprimento, origem.Y);
        var a2 = new Point2(origem.X + comprimento, origem.Y + largura);
        var a3 = new Point2(origem.X, origem.Y + largura);
        var coberturas = new List<AreaElement>();
        for (int iv = 0; iv < vaos.Count; iv++)
            coberturas.AddRange(Coberturas(p.Geminado ? p.ComUmVao(vaos[iv]) : p, parametrosDe[iv], geometriaDe[iv], new Point2(origem.X, origem.Y + alinhamentos[iv] * porMetro), comprimento, porMetro, tipoTelha));
        foreach (var cobertura in coberturas) Novo(cobertura);

        // Puxado: a água que cai para fora do galpão, toda no mesmo desnível, num pilar só de fora.
        double areaDoPuxado = 0;
        if (p.Puxado is { } puxado)
            areaDoPuxado = MontarPuxado(p, puxado, origem, comprimento, largura, passo, porMetro, metro, tipoPilar, estaca, tipoTelha, Novo);

        // Piso industrial no pavimento térreo (espessura de catálogo).
        if (p.ComPisoIndustrial)
        {
            var piso = new AreaElement { Tipo = tipoPiso };
            piso.Contorno.AddRange(new[] { a0, a1, a2, a3 });
            Novo(piso);
        }

        // The plan area comes from the parameters in metres, so it does not include the lean-to.
        double areaEmPlanta = p.LarguraM * p.ComprimentoM;
        var resultado = new GalpaoResultado
        {
            Parametros = p,
            Porticos = p.NumeroDePorticos,
            Pilares = criados.OfType<ColumnElement>().Count(),
            Estacas = criados.OfType<PileElement>().Count(),
            Tesouras = criados.OfType<TrussElement>().Count(),
            Tercas = criados.OfType<PurlinElement>().Count(),
            AreaEmPlantaM2 = areaEmPlanta,
            AreaDeCoberturaM2 = coberturas.Sum(c => c.AreaEmPlanta * metro * metro * c.FatorDeInclinacao) + areaDoPuxado,
            CumeeiraM = coberturas.Sum(c => c.TemAgua && c.Contorno.Count >= 3
                ? RoofBuilder.ComprimentoDaCumeeira(c.Contorno, c.InclinacoesEfetivas()) * metro : 0),
            AlturaDaCumeeiraM = p.PeDireitoM + geometriaDe.Select(altura).Max(),
            TipoDaTesoura = tipoDaTesoura,
            TipoDoPilar = tipoPilar,
        };
        resultado.Elementos.AddRange(criados);
        return resultado;
    }

    /// <summary>
    /// Monta o puxado: uma fila de pilares de fora (com estacas, se houver) e a água que desce até eles. Devolve a área de telha em m².
    /// </summary>
    static double MontarPuxado(
        GalpaoParametros p, PuxadoDoGalpaoParametros puxado,
        Point2 origem, double comprimento, double largura, double passo,
        double metrosPorUnidade, double metrosPorMetro,
        ElementType tipoPilar, ElementType tipoEstaca, ElementType tipoTelha,
        Func<BuildingElement, BuildingElement> novo)
    {
        // Side 1 puts the lean-to beyond the far edge (origin Y + width). Any other value puts it
        // before the origin edge, growing toward negative Y.
        bool deBaixo = puxado.Lado == 1;
        double borda = deBaixo ? origem.Y + largura : origem.Y;          // onde a água de cima termina
        double fundo = deBaixo ? borda + puxado.LarguraM * metrosPorUnidade
                             : borda - puxado.LarguraM * metrosPorUnidade; // onde o puxado termina, lá embaixo

        for (int pi = 0; pi < p.NumeroDePorticos; pi++)
        {
            double x = origem.X + pi * passo;
            novo(new ColumnElement
            {
                Tipo = tipoPilar,
                Centro = new Point2(x, fundo),
                Rotacao = Math.PI / 2,
                AlturaM = puxado.AlturaDoPilarDeForaM,
            });
            if (p.ComEstacas) novo(new PileElement { Tipo = tipoEstaca, Centro = new Point2(x, fundo) });
        }

        var telha = new AreaElement
        {
            Tipo = tipoTelha,
            InclinacaoPercentual = puxado.InclinacaoPercentual,
            DesnivelM = puxado.AlturaDoPilarDeForaM - p.PeDireitoM,
        };
        if (deBaixo)
        {
            telha.Contorno.AddRange(new[] { new Point2(origem.X, borda), new Point2(origem.X + comprimento, borda),
                                            new Point2(origem.X + comprimento, fundo), new Point2(origem.X, fundo) });
            // A inclinação vai na aresta do lado de fora, a do pilar de fora.
            telha.InclinacoesPorAresta.AddRange(new[] { 0, 0, puxado.InclinacaoPercentual, 0 });
        }
        else
        {
            telha.Contorno.AddRange(new[] { new Point2(origem.X, fundo), new Point2(origem.X + comprimento, fundo),
                                            new Point2(origem.X + comprimento, borda), new Point2(origem.X, borda) });
            // Here the contour starts at fundo, so the outer edge is edge 0.
            telha.InclinacoesPorAresta.AddRange(new[] { puxado.InclinacaoPercentual, 0, 0, 0 });
        }
        novo(telha);

        // Área de telha em m².
        return telha.AreaEmPlanta * metrosPorMetro * metrosPorMetro * telha.FatorDeInclinacao;
    }

    /// <summary>
    /// Passa tesouras, terças e telhas do galpão para um pavimento de cobertura no topo do <paramref name="terreo"/>; as terças descontam o pé-direito da cota.
    /// </summary>
    public static Level SepararACobertura(BuildingModel modelo, GalpaoResultado feito, Level terreo)
    {
        double peDireito = terreo.PeDireitoM;
        // The roof storey starts at the top of the ground storey and has zero height of its own.
        Level cobertura = modelo.GarantirPavimento("Cobertura", terreo.CotaM + peDireito, 0);
        foreach (var elemento in feito.Elementos)
        {
            switch (elemento)
            {
                case TrussElement:
                    elemento.Pavimento = cobertura.Nome;
                    break;
                case PurlinElement terca:
                    terca.Pavimento = cobertura.Nome;
                    // The purlin level was stored as storey height plus truss height. Once the
                    // purlin moves to the new storey, it keeps only the height above the supports.
                    terca.CotaM -= peDireito;
                    break;
                case AreaElement area:
                    // Only areas of kind Cobertura move. Foundation blocks and the floor stay
                    // where they are.
                    if (area.Tipo.Especie == ElementKind.Cobertura) area.Pavimento = cobertura.Nome;
                    break;
            }
        }
        return cobertura;
    }

    /// <summary>
    /// Os planos de telha de um vão: uma placa só nas formas simples, ou um plano por trecho de telha da geometria da tesoura.
    /// </summary>
    internal static List<AreaElement> Coberturas(GalpaoParametros p, TrussParameters parametros, TrussGeometry geometria, Point2 origem, double comprimento, double metrosPorUnidade, ElementType tipoTelha)
    {
        var planos = new List<AreaElement>();
        // A negative eave is treated as no eave.
        double beiral = Math.Max(0, parametros.BeiralM);

        // Formas simples: uma placa só cobrindo o vão inteiro, com o beiral dos dois lados.
        if (!(p.TesouraPersonalizada is not null || parametros.Forma is FormaDaTesoura.Shed or FormaDaTesoura.Lanternim or FormaDaTesoura.Arco))
        {
            double inclinacao = parametros.Forma is FormaDaTesoura.Plana ? 0 : p.InclinacaoPercentual / 100;
            double lateral = p.LarguraM * metrosPorUnidade;
            double avanco = beiral * metrosPorUnidade;
            var envolvendo = new List<Point2> { new(origem.X, origem.Y - avanco), new(origem.X + comprimento, origem.Y - avanco),
                                                new(origem.X + comprimento, origem.Y + lateral + avanco), new(origem.X, origem.Y + lateral + avanco) };
            double alturaNoApoio = parametros.Forma switch { FormaDaTesoura.Plana or FormaDaTesoura.BanzosParalelos => parametros.AlturaDaTrelicaM,
                                                             FormaDaTesoura.Triangular or FormaDaTesoura.AlmaCheia => 0,
                                                             _ => parametros.AlturaNoApoioM };
            var plano = new AreaElement { Tipo = tipoTelha, InclinacaoPercentual = inclinacao * 100,
                                          DesnivelM = alturaNoApoio - inclinacao * beiral };
            plano.Contorno.AddRange(envolvendo);
            // Edges 0 and 2 are the two long sides, at the eave lines. Edges 1 and 3 are the gable
            // ends and stay flat.
            plano.InclinacoesPorAresta.AddRange(p.Aguas >= 2 ? new[] { inclinacao * 100, 0, inclinacao * 100, 0 }   // uma de cada água do galpão
                                                             : new[] { inclinacao * 100, 0, 0, 0 });                // uma água só
            planos.Add(plano);
            return planos;
        }

        foreach (var (a, b) in TrechosDeTelha(geometria))
        {
            double longeX = Math.Min(a.X, b.X), pertoX = Math.Max(a.X, b.X);
            // A zero-width stretch would give a zero-area plane and a division by zero in the
            // slope.
            if (pertoX - longeX < 1e-6) continue;                                 // trecho vertical: sem plano
            double pertoY = Math.Min(a.Y, b.Y);
            double inclinacao = Math.Abs(b.Y - a.Y) / (pertoX - longeX);
            // When X and Y grow together, the low point of the stretch is at longeX. That is the
            // first contour edge, so the slope goes on edge 0. Otherwise it goes on edge 2.
            bool rampaDescendo = (a.X < b.X) == (a.Y < b.Y);

            // O plano parte do ponto mais baixo do trecho e sobe com a inclinação dele.
            var plano = new AreaElement { Tipo = tipoTelha, InclinacaoPercentual = inclinacao * 100, DesnivelM = pertoY };
            plano.Contorno.AddRange(new[]
            {
                new Point2(origem.X, origem.Y + longeX * metrosPorUnidade),
                new Point2(origem.X + comprimento, origem.Y + longeX * metrosPorUnidade),
                new Point2(origem.X + comprimento, origem.Y + pertoX * metrosPorUnidade),
                new Point2(origem.X, origem.Y + pertoX * metrosPorUnidade),
            });
            // A inclinação vai na aresta do lado baixo do trecho.
            plano.InclinacoesPorAresta.AddRange(rampaDescendo ? new[] { inclinacao * 100, 0, 0, 0 } : new[] { 0, 0, inclinacao * 100, 0 });
            planos.Add(plano);
        }

        return planos;
    }

    /// <summary>
    /// Os trechos contínuos de telha de uma tesoura: as barras de envoltória (cordas e vigas), encadeadas enquanto seguem a mesma inclinação.
    /// </summary>
    internal static List<(Point2 De, Point2 Para)> TrechosDeTelha(TrussGeometry g)
    {
        var barras = g.Barras
            .Where(b => b.Envoltoria && b.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga)
            .Select(b => { var pa = g.Nos[b.A]; var pb = g.Nos[b.B]; return pa.X <= pb.X ? (De: pa, Para: pb) : (De: pb, Para: pa); })
            .Where(t => t.Para.X - t.De.X > 1e-6)
            .OrderBy(t => t.De.X).ThenBy(t => t.De.Y).ToList();   // da esquerda para a direita
        var trechos = new List<(Point2 De, Point2 Para)>();
        var usados = new bool[barras.Count];
        for (int i0 = 0; i0 < barras.Count; i0++)
        {
            if (usados[i0]) continue;
            usados[i0] = true;
            var (de, para) = barras[i0];
            double inclinacao = (para.Y - de.Y) / (para.X - de.X);
            bool cresceu = true;
            // A stretch only grows forward, from its current end point. The scan repeats until
            // nothing more is added, because a following bar may come earlier in the sorted list
            // than the piece that reaches it.
            while (cresceu)                                       // o trecho engole as barras seguintes que continuam na mesma inclinação
            {
                cresceu = false;
                for (int i = 0; i < barras.Count; i++)
                {
                    if (usados[i] || barras[i].De.DistanceTo(para) > 1e-6) continue;
                    double inclinacaoDaBarra = (barras[i].Para.Y - barras[i].De.Y) / (barras[i].Para.X - barras[i].De.X);
                    // Slopes are compared as angles through Atan, so a steep slope and a gentle
                    // one get the same 0.5° tolerance. For example, slopes 0.100 and 0.105 differ
                    // by about 0.28° and are chained into one stretch.
                    if (Math.Abs(Math.Atan(inclinacaoDaBarra) - Math.Atan(inclinacao)) > Math.PI / 180 / 2) continue;   // tolerância de 0,5°
                    para = barras[i].Para;
                    usados[i] = true;
                    cresceu = true;
                }
            }
            trechos.Add((de, para));
        }
        return trechos;
    }

    static ElementType TipoDaTelha(TelhaDoGalpao? telha) => telha switch
    {
        TelhaDoGalpao.Eps => ElementTypeCatalog.Buscar("COB-MET-EPS"),
        TelhaDoGalpao.Ceramica => ElementTypeCatalog.Buscar("COB-CER"),
        _ => ElementTypeCatalog.Buscar("COB-MET"),
    };

    /// <summary>
    /// Cotas e linhas de eixo do galpão: uma linha por pórtico (com bolha numerada) e uma linha por alinhamento (com bolha em letra), com cotas encadeadas nos dois sentidos.
    /// </summary>
    /// <param name="origem">O mesmo ponto que foi para <see cref="Montar"/>.</param>
    public static List<Entity> Locacao(
        Document documento, Point2 origem, GalpaoParametros p, DrawingUnit unidade, double alturaDoTexto,
        DimensionStyle estilo = null)
    {
        var saida = new List<Entity>();
        double porMetro = 1.0 / MeasurementUnits.MetrosPorUnidade(unidade);
        double comprimento = p.ComprimentoM * porMetro;        // sentido X (pórticos): cotas de linha
        double largura = p.LarguraM * porMetro;                // sentido Y (tesouras): cotas de alinhamento
        double passo = p.EspacamentoRealM * porMetro;

        IReadOnlyList<double> alinhamentos = p.AlinhamentosM;

        Layer eixos = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-EIXO");
        Layer texto = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-TEXTO");
        Layer cotas = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-COTA");
        // The bubbles sit at least four text heights away, or 8% of the width if that is larger.
        // For example, width 2000 with text height 25 gives max(100, 160) = 160.
        double recuo = Math.Max(alturaDoTexto * 4, largura * 0.08);  // distância das bolhas até a construção
        double raio = alturaDoTexto * 1.1;

        // Eixos dos pórticos, de uma borda à outra, com bolhas numeradas.
        var cotasEntrePaineis = new List<Point2>();
        for (int pi = 0; pi < p.NumeroDePorticos; pi++)
        {
            double x = origem.X + pi * passo;
            cotasEntrePaineis.Add(new Point2(x, origem.Y));

            saida.Add(Linha(eixos, new Point2(x, origem.Y - recuo), new Point2(x, origem.Y + largura + recuo)));
            Bolha(saida, eixos, texto, new Point2(x, origem.Y + largura + recuo + raio), raio, $"{pi + 1}", alturaDoTexto);
        }

        // Alinhamentos das tesouras no sentido do comprimento, com bolhas em letras.
        for (int i = 0; i < alinhamentos.Count; i++)
        {
            double y = origem.Y + alinhamentos[i] * porMetro;
            saida.Add(Linha(eixos, new Point2(origem.X - recuo, y), new Point2(origem.X + comprimento + recuo, y)));
            // Alignments are lettered from 'A' upward, in the order of the list.
            Bolha(saida, eixos, texto, new Point2(origem.X - recuo - raio, y), raio, ((char)('A' + i)).ToString(), alturaDoTexto);
        }

        // Cotas encadeadas: pilares ao longo do eixo dos pórticos e alinhamentos ao longo do eixo das tesouras.
        saida.AddRange(AutoDimensionBuilder.Encadear(cotasEntrePaineis, 0,
            new Point2(origem.X, origem.Y - recuo - alturaDoTexto * 3), cotas, alturaDoTexto, estilo));
        saida.AddRange(AutoDimensionBuilder.Encadear(
            alinhamentos.Select(a => new Point2(origem.X, origem.Y + a * porMetro)).ToList(), Math.PI / 2,
            new Point2(origem.X - recuo - alturaDoTexto * 3, origem.Y), cotas, alturaDoTexto, estilo, false));
        return saida;
    }

    static void Bolha(List<Entity> saida, Layer camada, Layer doTexto, Point2 centro, double raio, string rotulo, double alturaDoTexto)
    {
        saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = centro, Radius = raio });
        // Aproximação de centralização: letras e dígitos têm largura próxima de 0,6 da altura.
        saida.Add(new TextEntity { Layer = doTexto, Color = doTexto.Color, Position = new Point2(centro.X - alturaDoTexto * 0.3 * rotulo.Length, centro.Y - alturaDoTexto / 2), Height = alturaDoTexto, Value = rotulo });
    }

    static LineEntity Linha(Layer camada, Point2 a, Point2 b)
        => new() { Layer = camada, Color = camada.Color, Start = a, End = b };
}

/*
 * Turns a structural calculation result into a drawn reinforcement sheet, plan labels and detail
 * tables, and runs the NBR 5410 minimum electrical forecast for named rooms. The drawing command
 * stacks beam and ground-beam blocks downward from a picked corner, then a row of columns and a
 * row of footings, and swaps the result into the reinforcement layer as one command. Labels and
 * tables share the P/V/L marks taken from list position, so plan and tables agree. The electrical
 * path checks for named rooms, converts their area and perimeter to metres, counts devices already
 * placed on the current floor, shows the report and then adds the missing points in a single model
 * change.
 */
using System.Globalization;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Dialogs;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Desenha a armação da estrutura calculada (comando PRANCHAARMACAO) a partir do canto
    /// que o usuário indica: vigas e baldrames um abaixo do outro, depois os pilares e as
    /// sapatas em fileiras. O desenho anterior da camada de armação é substituído.
    /// </summary>
    private void DesenharArmacaoDaEstrutura()
    {
        ExecutarComandoInterativo("PRANCHAARMACAO", async ctx =>
        {
            // A null calculation ends the command with an empty message, before any prompt and
            // without touching the drawing.
            var r = CalcularParaSaidas("PRANCHAARMACAO");
            if (r is null) return "";
            var concreto = r.Concreto;
            if (concreto is null) return "PRANCHAARMACAO: o cálculo não trouxe o concreto adotado.";

            var pedido = await ctx.GetPointAsync(
                new PointPromptOptions("PRANCHAARMACAO: canto superior esquerdo do desenho"));
            // Any status other than OK, such as a cancelled pick, ends the command with nothing
            // drawn.
            if (pedido.Status != PromptStatus.OK) return "";

            double altura = AlturaDeAnotacao();
            var metros = MetrosPorUnidadeDoDesenho;
            string fonte = _session.Document.TextStyles.Current;
            var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, CamadaDaArmacao);
            // The old pieces are gathered before the new ones are built, so the replacement swaps
            // exactly the previous contents of the reinforcement layer.
            var antigas = _session.Document.ModelEntities
                .Where(e => e.Layer.Name == CamadaDaArmacao).ToList();

            var novas = new List<Entity>();
            var x = pedido.Point.X;
            var y = pedido.Point.Y;
            const double folga = 2;
            // Spacings are written in metres and divided by metres-per-unit to get drawing units;
            // with a drawing in centimetres (metros = 0.01) the 2 m gap becomes 200 units.
            double folgaEmMetros = folga / metros;
            int vigas = 0, baldrames = 0, pilares = 0, sapatas = 0;

            foreach (var viga in r.Vigas)
            {
                // Each block sits 1.2 m below the cursor, and the cursor then drops by the block
                // height plus 1.2 m plus the 2 m gap; with metros = 1 and a block 0.8 high, y
                // falls by 4.0.
                var bloco = ArmacaoDesenhada.Viga(MarcaDaViga(r, viga),
                    viga.ComprimentoTotalM, viga.Vaos, viga.Bw, viga.H,
                    viga.AsPositivaCm2, viga.AsNegativaCm2, viga.AswCm2PorM,
                    concreto, new Point2(x, y - 1.2 / metros), camada, metros, altura, fonte);
                EstamparBloco(bloco, novas);
                y -= bloco.Altura + 1.2 / metros + folgaEmMetros;
                vigas++;
            }
            for (int b = 0; b < r.Baldrames.Count; b++)
            {
                var baldrame = r.Baldrames[b];
                // Ground beams are marked B1, B2… by position, and the span count is supports
                // minus one but never below one, so 4 supports give 3 spans and 0 or 1 support
                // still give one span.
                var bloco = ArmacaoDesenhada.Viga($"B{b + 1}",
                    baldrame.ComprimentoM, Math.Max(baldrame.Apoios - 1, 1), baldrame.Bw, baldrame.H,
                    baldrame.AsPositivaCm2, baldrame.AsNegativaCm2, baldrame.AswCm2PorM,
                    concreto, new Point2(x, y - 1.2 / metros), camada, metros, altura, fonte);
                EstamparBloco(bloco, novas);
                y -= bloco.Altura + 1.2 / metros + folgaEmMetros;
                baldrames++;
            }
            double xPilares = x;
            double maior = 0;
            foreach (var pilar in r.Pilares)
            {
                // The drawn section uses DimXM/DimYM when positive and falls back to B and H
                // otherwise.
                double dxm = pilar.DimXM > 0 ? pilar.DimXM : pilar.B;
                double dym = pilar.DimYM > 0 ? pilar.DimYM : pilar.H;
                double diametro = DetalhamentoDeAco.DiametroDaBitola(pilar.Bitola);
                var bloco = ArmacaoDesenhada.Pilar(MarcaDoPilar(r, pilar), dxm, dym,
                    pilar.Barras, diametro,
                    DetalhamentoDeAco.EspacamentoDosEstribosDoPilar(pilar.B, pilar.H, diametro),
                    new Point2(xPilares, y - 1 / metros), camada, metros, altura, fonte);
                EstamparBloco(bloco, novas);
                // Columns go left to right in one row, each advancing by its block width but at
                // least 3 m, while the tallest block sets the row height.
                xPilares += Math.Max(bloco.Largura, 3.0 / metros);
                maior = Math.Max(maior, bloco.Altura);
                pilares++;
            }
            // The cursor moves below the column row only when at least one column was drawn, so an
            // empty row leaves no blank band.
            if (pilares > 0) y -= maior + 1 / metros + folgaEmMetros;

            double xSapatas = x;
            maior = 0;
            foreach (var sapata in r.Sapatas)
            {
                var s = sapata.Sapata;
                if (s is null) continue;  // A solução não passou — nada a detalhar.
                // The footing is matched to its column by name; without a match the footing's own
                // column name is the label and a 0.20 × 0.20 m section is assumed.
                var pilar = r.Pilares.FirstOrDefault(p => p.Nome == sapata.Pilar);
                var bloco = ArmacaoDesenhada.Sapata(pilar is null ? sapata.Pilar : MarcaDoPilar(r, pilar),
                    s, pilar?.B ?? 0.20, pilar?.H ?? 0.20,
                    new Point2(xSapatas, y - 1 / metros), camada, metros, altura, fonte);
                EstamparBloco(bloco, novas);
                // Footings get an extra 1 m between blocks on top of the 3 m minimum width, unlike
                // the columns.
                xSapatas += Math.Max(bloco.Largura, 3.0 / metros) + 1 / metros;
                maior = Math.Max(maior, bloco.Altura);
                sapatas++;
            }

            // Returning here, before the replacement, keeps the previous drawing when there is
            // nothing to detail.
            if (vigas + baldrames + pilares + sapatas == 0)
                return "PRANCHAARMACAO: não há nada calculado para detalhar.";

            // Trocar as peças antigas pelas novas numa entrada só.
            _session.Run(new ReplaceEntitiesCommand(antigas, novas, "Armação da estrutura"));

            // The counts come from the loops, so footings skipped for a missing solution are not
            // included.
            return $"Armação desenhada: {vigas} viga(s), {baldrames} baldrame(s), {pilares} pilar(es) " +
                   $"e {sapatas} sapata(s). " +
                   "Cobrimento de 3 cm (hipótese); o detalhamento de obra manda. Responsabilidade técnica de quem assina.";
        });
    }

    /// <summary>A marca do pilar na prancha, a mesma do quadro (P1, P2…).</summary>
    internal static string MarcaDoPilar(ResultadoDaResidencia r, PilarCalculado p) =>
        "P" + (r.Pilares.ToList().IndexOf(p) + 1);

    /// <summary>A marca da viga na prancha, a mesma do quadro (V1, V2…).</summary>
    internal static string MarcaDaViga(ResultadoDaResidencia r, VigaCalculada v) =>
        "V" + (r.Vigas.ToList().IndexOf(v) + 1);

    /// <summary>A marca da laje na prancha, a mesma do quadro (L1, L2…).</summary>
    internal static string MarcaDaLaje(ResultadoDaResidencia r, LajeLancada l) =>
        "L" + (r.Lajes.ToList().IndexOf(l) + 1);

    /// <summary>
    /// As marcas de pilar, de viga e de laje do pavimento, com a seção de cada um,
    /// para legendar a planta da estrutura.
    /// </summary>
    internal System.Collections.Generic.List<(string Texto, Point2 Ponto)> MarcasDaEstrutura(
        ResultadoDaResidencia r, string pavimento, double metros, double altura)
    {
        // Column positions are used as drawing coordinates directly, while beam endpoints are in
        // metres and are divided by metres-per-unit; the tables confirm this by multiplying column
        // positions by metros to print metres.
        var marcas = new System.Collections.Generic.List<(string, Point2)>();
        // Only elements of the given floor are labelled; column labels sit one text height up and
        // to the right of the column position.
        foreach (var pilar in r.Pilares.Where(p => p.Pavimento == pavimento))
            marcas.Add(($"{MarcaDoPilar(r, pilar)} {pilar.B * 100:0}×{pilar.H * 100:0}"
                    .Replace('.', ','),
                new Point2(pilar.Posicao.X + altura, pilar.Posicao.Y + altura)));
        foreach (var viga in r.Vigas.Where(v => v.Pavimento == pavimento))
        {
            var a = viga.A; var b = viga.B;
            // The beam label goes at the midpoint of its ends, raised 0.6 text heights; ends (0,0)
            // and (4,0) m with metros = 0.01 give (200, 0.6·altura).
            marcas.Add(($"{MarcaDaViga(r, viga)} {viga.Bw * 100:0}×{viga.H * 100:0}"
                    .Replace('.', ','),
                new Point2((a.X + b.X) / 2 / metros, (a.Y + b.Y) / 2 / metros + altura * 0.6)));
        }
        // A laje vai no meio do painel, com o tipo e a altura.
        foreach (var laje in r.Lajes.Where(
                     l => l.Elemento.Pavimento == pavimento && l.Calculada))
        {
            // The slab label uses the plain average of the outline vertices, which matches the
            // panel centre for rectangles but not for every irregular outline.
            var c = laje.Elemento.Contorno.Average(p => p.X);
            var d = laje.Elemento.Contorno.Average(p => p.Y);
            // A truss slab shows the truss name and total height in cm; any other calculated slab
            // shows the thickness from its result.
            var quadro = laje.Trelicada is { } t
                ? $"{t.Tipo.Trelica.Nome} h={t.Tipo.AlturaTotalM * 100:0}"
                : $"h={laje.Resultado.H * 100:0}";
            marcas.Add(($"{MarcaDaLaje(r, laje)} {quadro}".Replace('.', ','), new Point2(c, d)));
        }
        return marcas;
    }

    /// <summary>
    /// Os quadros do detalhamento: pilares, vigas, lajes, baldrames (quando há) e o aço
    /// por bitola, cada um como uma tabela.
    /// </summary>
    internal static System.Collections.Generic.List<(string Titulo, TableSpec Quadro)> QuadrosDaEstrutura(
        ResultadoDaResidencia r, double altura, double metros)
    {
        // The pt-BR culture gives decimal commas only where it is passed to ToString; the
        // interpolated strings and the x/y columns use the current culture.
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var quadros = new System.Collections.Generic.List<(string, TableSpec)>();

        // Um quadro por tipo de elemento calculado.
        quadros.Add(Tabela("QUADRO DE PILARES", altura,
            new[] { "Marca", "Pav.", "Seção (cm)", "Armadura", "Nd (kN)", "x (m)", "y (m)", "Sapata (cm)" },
            r.Pilares.Select(p => new[]
            {
                MarcaDoPilar(r, p), p.Pavimento, $"{p.B * 100:0.#}×{p.H * 100:0.#}",
                $"{p.Barras}×Ø{DetalhamentoDeAco.DiametroDaBitola(p.Bitola):0.#}",
                p.NdKn.ToString("0.#", br), (p.Posicao.X * metros).ToString("0.0"), (p.Posicao.Y * metros).ToString("0.0"),
                r.Sapatas.FirstOrDefault(s => s.Pilar == p.Nome) is { } sapata ? $"{sapata.Sapata.A * 100:0}×{sapata.Sapata.B * 100:0}" : "-",
            }).ToList()));

        // The result column reads "ok" when the beam passes, otherwise its first warning, or "não
        // passa" when there are no warnings.
        var linhasV = r.Vigas.Select(v => new[]
        {
            MarcaDaViga(r, v), v.Pavimento, $"{v.Bw * 100:0.#}×{v.H * 100:0.#}",
            v.ComprimentoTotalM.ToString("0.0", br), v.Vaos.ToString(),
            $"{v.AsPositivaCm2:0.0} / {v.AsNegativaCm2:0.0}",
            v.AswCm2PorM > 0 ? v.AswCm2PorM.ToString("0.0", br) : "-", v.Passa ? "ok" : v.Avisos.FirstOrDefault() ?? "não passa",
        }).ToList();
        quadros.Add(Tabela("QUADRO DE VIGAS", altura,
            new[] { "Marca", "Pav.", "Seção (cm)", "Compr. (m)", "Vãos", "As+ / As− (cm²)", "Asw (cm²/m)", "Resultado" },
            linhasV));

        // Only calculated slabs are listed; a slab with a solid-slab result shows its positive
        // reinforcement in both directions, any other shows "treliçada", and a missing result
        // prints a deflection of 0.0 mm.
        quadros.Add(Tabela("QUADRO DE LAJES", altura,
            new[] { "Marca", "Vãos (m)", "Tipo", "Armadura", "Flecha (mm)" },
            r.Lajes.Where(l => l.Calculada).Select(l => new[]
            {
                MarcaDaLaje(r, l), $"{l.Lx.ToString("0.00", br)} × {l.Ly.ToString("0.00", br)}", l.Elemento.Tipo.Nome,
                l.Resultado is { } maciça ? $"{maciça.PositivaX} / {maciça.PositivaY}" : "treliçada",
                ((l.Resultado?.FlechaTotalM ?? 0) * 1000).ToString("0.0", br),
            }).ToList()));

        // The ground-beam table is added only when there are ground beams, so the list of tables
        // varies in length.
        if (r.Baldrames.Count > 0)
            quadros.Add(Tabela("QUADRO DE BALDRAMES", altura,
                new[] { "Trecho", "Compr. (m)", "Seção (cm)", "Apoios", "As+ / As− (cm²)", "Asw (cm²/m)" },
                r.Baldrames.Select((b, i) => new[]
                {
                    $"B{i + 1}", b.ComprimentoM.ToString("0.0", br), $"{b.Bw * 100:0.#}×{b.H * 100:0.#}",
                    b.Apoios.ToString(), $"{b.AsPositivaCm2:0.0} / {b.AsNegativaCm2:0.0}",
                    b.AswCm2PorM > 0 ? b.AswCm2PorM.ToString("0.0", br) : "-",
                }).ToList()));

        // O aço por bitola fecha o lote, com a massa total.
        var aco = r.Aco;
        // Without steel totals the steel table is left out. Bar count is the length over 12 m
        // rounded up, so 130.5 m gives 11 bars, and a TOTAL row with the overall mass closes the
        // table.
        if (aco is not null)
            quadros.Add(Tabela("TABELA DE AÇO POR BITOLA", altura,
                new[] { "Bitola", "Aço", "Comprimento (m)", "Massa (kg)", "Composição ERP" },
                aco.PorBitola().Select(b => new[]
                {
                    $"Ø{b.DiametroMm:0.#}", b.Aco, b.ComprimentoM.ToString("0.0", br),
                    b.MassaKg.ToString("0.0", br), $"{Math.Ceiling(b.ComprimentoM / 12):0} barras de 12 m",
                })
                .Append(new[] { "TOTAL", "", "", aco.MassaTotalKg.ToString("0.0", br), "" })
                .ToList()));

        return quadros;
    }

    /// <summary>Um quadro do detalhamento: título, cabeçalho e linhas, larguras pelo texto.</summary>
    private static (string, TableSpec) Tabela(
        string titulo, double altura, string[] cabecalho, System.Collections.Generic.List<string[]> linhas)
    {
        // Row height is 2.2 times the text height, which leaves space above and below each line of
        // text.
        var quadro = new TableSpec { AlturaDoTexto = altura, AlturaDaLinha = altura * 2.2 };
        quadro.Cabecalho.AddRange(cabecalho);
        foreach (var linha in linhas) quadro.Linhas.Add(linha.ToList());
        for (int c = 0; c < cabecalho.Length; c++)
        {
            // Each column fits the longest text among its header and cells; a row shorter than the
            // header counts as zero for the missing columns, and an empty table sizes by the
            // header alone.
            int caracteres = Math.Max(cabecalho[c].Length,
                linhas.Count == 0 ? 0 : linhas.Max(l => c < l.Length ? l[c].Length : 0));
            // Width is 0.75 text heights per character plus 1.2 text heights of margin; with
            // altura 0.2 and 10 characters that is 1.5 + 0.24 = 1.74.
            quadro.Larguras.Add(altura * 0.75 * caracteres + altura * 1.2);
        }
        return (titulo, quadro);
    }
    /// <summary>
    /// Pairs each named room with its forecast input, converting area and perimeter from the last
    /// used unit to m² and m; rooms with an empty name are left out.
    /// </summary>
    private System.Collections.Generic.List<(Room Sala, AmbienteParaPrevisao Ambiente)> AmbientesNomeados()
    {
        var lista = new System.Collections.Generic.List<(Room, AmbienteParaPrevisao)>();
        foreach (var sala in _ambientes.Where(a => a.Nome.Length > 0))
        {
            double area = MeasurementUnits.ParaMetrosQuadrados(sala.Area, _ultimaUnidade);
            double perimetro = MeasurementUnits.ParaMetros(sala.Perimetro, _ultimaUnidade);
            lista.Add((sala, new AmbienteParaPrevisao(sala.Nome, area, perimetro)));
        }

        return lista;
    }

    /// <summary>
    /// Quantas das tomadas e luzes que já estão no ambiente são de uso geral.
    /// Tomada de ar-condicionado ou de forno não entra na conta da NBR: ela é específica.
    /// </summary>
    private (int Luzes, int Tomadas) LancadosNoAmbiente(string nome)
    {
        // Filtrado pelo pavimento atual: acréscimo de outro pavimento não
        // conta no ambiente homônimo daqui.
        var pavimentoAtual = Modelo.PavimentoAtual.Nome;
        // The floor name is compared ordinally and the room name with current-culture rules, both
        // ignoring case, so "Sala" and "sala" count as the same room.
        var noAmbiente = Modelo.Elementos.OfType<DeviceElement>()
            .Where(d =>
                string.Equals(d.Pavimento, pavimentoAtual, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Ambiente, nome, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // A device counts only when its symbol is in the light set or the general-use outlet set;
        // symbols in neither set, such as dedicated outlets, are not counted.
        int luzes = noAmbiente.Count(d => SimbolosDeLuz.Contains(d.Tipo.Simbolo));
        int tomadas = noAmbiente.Count(d => SimbolosDeTomadaDeUsoGeral.Contains(d.Tipo.Simbolo));
        return (luzes, tomadas);
    }

    /// <summary>Procura um tipo de elemento: primeiro entre os que o projeto criou, depois no catálogo.</summary>
    private ElementType? TipoPorId(string id) =>
        BibliotecaDeTipos.Todos(Modelo).FirstOrDefault(t => t.Id == id) ?? ElementTypeCatalog.Buscar(id);

    /// <summary>
    /// Confere a pré-condição de um comando que precisa de ambiente desenhado e nomeado:
    /// registra o motivo e devolve false quando não dá para agir.
    /// </summary>
    private bool TemAmbientes(string comando)
    {
        // When modelling is not allowed, false is returned at once; the rooms are not checked.
        if (!PodeModelar()) return false;
        // At least one room with a non-empty name is required; otherwise the reason and the way to
        // name rooms are logged.
        if (_ambientes.Count(a => a.Nome.Length > 0) == 0)
        {
            Registrar($"{comando}: não há ambientes com nome. Rode AMBIENTES (opção Todos) e dê um nome a cada cômodo.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Calcula a previsão da NBR 5410 e, se o usuário quiser, lança a luz e as tomadas que
    /// faltam. O relatório sai antes de qualquer alteração: lançar é reversível (Ctrl+Z),
    /// ir embora deixa tudo como estava.
    /// </summary>
    private void MostrarPrevisaoEletrica()
    {
        if (!TemAmbientes("PREVISÃO ELÉTRICA")) return;

        var ambientes = AmbientesNomeados();
        // The counting method is passed as a callback so the forecast compares the minimum with
        // what is already placed on the current floor.
        var previsao = PrevisaoEletrica.Prever(ambientes.Select(a => a.Ambiente), LancadosNoAmbiente);
        int faltando = previsao.Sum(p => p.TomadasFaltam);
        int luzesFaltando = previsao.Count(p => p.FaltaLuz);

        // In line mode only a one-line summary is logged; no dialog opens and nothing is placed.
        if (RodandoLinhas)
        {
            Registrar($"Previsão elétrica: {previsao.Count} ambiente(s), faltam {faltando} tomada(s) e {luzesFaltando} ponto(s) de luz.");
            return;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("PREVISÃO DE CARGA — NBR 5410:2004, 9.5.2");
        sb.AppendLine();
        foreach (var p in previsao)
        {
            sb.AppendLine($"{p.Nome} — {p.AreaM2:0.0} m², perímetro {p.PerimetroM:0.0} m");
            sb.AppendLine($"   iluminação {p.IluminacaoVA:0} VA — {(p.FaltaLuz ? "FALTA o ponto de luz" : $"{p.LuzesLancadas} lançado(s)")}");
            sb.AppendLine($"   tomadas: mínimo {p.TomadasMinimas} ({p.TomadasVA:0} VA) — {p.TomadasLancadas} lançada(s)" +
                          (p.TomadasFaltam > 0 ? $", FALTAM {p.TomadasFaltam}" : ", completo"));
        }
        sb.AppendLine();
        sb.AppendLine($"TOTAL: {previsao.Sum(p => p.IluminacaoVA):0} VA de iluminação e {previsao.Sum(p => p.TomadasVA):0} VA de tomadas de uso geral.");
        sb.AppendLine();
        sb.AppendLine("É a previsão MÍNIMA da norma para habitação. Tomadas de uso específico (chuveiro, ar-condicionado, forno) são lançadas à parte, com a potência do aparelho. Os ambientes são classificados pelo nome (banheiro, cozinha/serviço, varanda, sala/dormitório); nome que o programa não reconhece cai na regra geral.");

        Dialogos.Relatorio(this, "Previsão de carga", sb.ToString(), TomDoAviso.Informacao, false, "Continuar", "Cancelar");

        // With nothing missing, the flow stops after the report and the model is unchanged.
        if (faltando + luzesFaltando == 0) return;
        // Declining the confirmation also leaves the model as it was; only "Lançar" goes on to
        // place points.
        if (!Dialogos.Confirmar(this,
                $"Lançar os {luzesFaltando} ponto(s) de luz e as {faltando} tomada(s) que faltam?\n\n" +
                "As posições são uma sugestão (luz no centro, tomadas em distâncias iguais ao longo " +
                "das paredes): mova-as depois. Um Ctrl+Z desfaz tudo.",
                "Previsão de carga", "Lançar", "Só o relatório", false))
            return;

        // The same room list used for the forecast is passed on, so each forecast entry can find
        // its room outline by name.
        int lancados = LancarPrevisao(ambientes, previsao);
        Registrar($"Previsão elétrica: {lancados} ponto(s) lançado(s). Mova-os para onde o projeto pede.");
    }

    /// <summary>Lança, numa única alteração do modelo, a luz e as tomadas que cada ambiente acusou faltando.</summary>
    private int LancarPrevisao(
        System.Collections.Generic.List<(Room, AmbienteParaPrevisao)> ambientes,
        System.Collections.Generic.IReadOnlyList<PrevisaoDoAmbiente> previsao)
    {
        // Types are looked up first among the project's own types and then in the catalog; if any
        // of the three is missing, the method returns 0 before making any change.
        var luz = TipoPorId("ELE-LUZ-TETO");
        var tomadaBaixa = TipoPorId("ELE-TOM-B");
        var tomadaMedia = TipoPorId("ELE-TOM-M");
        if (luz is null || tomadaBaixa is null || tomadaMedia is null)
        {
            Registrar("Previsão elétrica: os tipos de luz e tomada do catálogo não foram achados.");
            return 0;
        }

        // The result is drawing units per metre, so a centimetre drawing gives 100 and 0.30 m
        // becomes 30 units.
        double metro = 1.0 / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        int total = 0;

        // All additions go through one model change, so a single undo removes every light and
        // outlet placed here.
        AlterarModelo("Previsão elétrica", () =>
        {
            foreach (var p in previsao)
            {
                // The room is found by name; when two rooms share a name, the first one in the
                // list receives the points.
                var sala = ambientes.First(a => a.Item2.Nome == p.Nome).Item1;

                // The light goes at a point inside the room, mounted at the type's height and
                // linked to the current circuit.
                if (p.FaltaLuz)
                {
                    Modelo.Acrescentar(new DeviceElement
                    {
                        Tipo = luz,
                        Posicao = PontoDentro(sala),
                        AlturaDeMontagemM = luz.AlturaM,
                        CircuitoId = _circuitoAtual,
                        Ambiente = p.Nome,
                    });
                    total++;
                }

                if (p.TomadasFaltam > 0)
                {
                    // Kitchens, service areas and bathrooms get the mid-height outlet, over the
                    // counter; the other room types get the low one.
                    var tipo = p.Tipo is AmbienteDeHabitacao.CozinhaCopaServicoLavanderia or AmbienteDeHabitacao.Banheiro
                        ? tomadaMedia : tomadaBaixa;
                    // The two distances, 0.08 m and 0.30 m, are converted to drawing units before
                    // being passed with the room outline and the missing count.
                    foreach (var (posicao, rotacao) in PrevisaoEletrica.PontosDeTomada(
                                 sala.Contorno, p.TomadasFaltam, 0.08 * metro, 0.30 * metro))
                    {
                        Modelo.Acrescentar(new DeviceElement
                        {
                            Tipo = tipo,
                            Posicao = posicao,
                            Rotacao = rotacao,
                            AlturaDeMontagemM = tipo.AlturaM,
                            CircuitoId = _circuitoAtual,
                            Ambiente = p.Nome,
                        });
                        total++;
                    }
                }
            }
        });

        // The total counts lights plus the outlet positions actually returned, which is the number
        // placed rather than the number forecast as missing.
        return total;
    }
}

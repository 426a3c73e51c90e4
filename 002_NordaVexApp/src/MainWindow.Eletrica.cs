/*
 * Runs the electrical side of the project from the main window: a lumen-method lighting study that
 * can place ceiling lights in a grid, a suggested conduit layout that can be added to the model,
 * one-line and multi-line panel diagrams, the utility demand of the unit, and the choice of how
 * wiring is installed. Each study reads the current model and the session fields `_ultimaUnidade`,
 * `_instalacaoEletrica` and `_entradaDeEnergia`, shows a report, and then changes the model only
 * after a confirmation, inside one `AlterarModelo` or one `AddEntitiesCommand`. When
 * `RodandoLinhas` is true, the dialogs are skipped and only a summary line is logged. The diagrams
 * size the circuits with the installation method chosen in `EscolherFormaDeInstalarEletrica`, so
 * changing that choice changes the next diagram.
 */
using System.Linq;
using System.Text;
using NordaVex.App.Dialogs;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.Core.Output;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    // ========================= Elétrica do projeto =========================

    /// <summary>
    /// Um ponto dentro do cômodo: o centro, ou, se o centro cai fora (cômodo em L ou
    /// recortado), o ponto de uma grade 25 × 25 sobre a caixa do cômodo mais perto dele.
    /// </summary>
    private static Point2 PontoDentro(NordaVex.Core.Quantities.Room sala)
    {
        // If the centre is inside the room, it is returned at once and the grid search is skipped.
        if (sala.Contem(sala.Centro)) return sala.Centro;
        // The grid covers the bounding box of the contour, not the room itself, so some grid
        // points fall outside and are skipped.
        var caixa = BoundingBox.Vazia;
        foreach (var p in sala.Contorno) caixa.Incluir(p);
        Point2? melhor = null;
        var melhorDist = double.MaxValue;
        for (var i = 0; i <= 24; i++)
            for (var j = 0; j <= 24; j++)
            {
                // i and j run from 0 to 24 inclusive, so both edges of the box are sampled; for a
                // 6 m wide box the step is 0.25 m.
                var q = new Point2(caixa.MinX + (caixa.MaxX - caixa.MinX) * i / 24.0,
                                   caixa.MinY + (caixa.MaxY - caixa.MinY) * j / 24.0);
                if (!sala.Contem(q)) continue;
                var d = q.DistanceTo(sala.Centro);
                if (d < melhorDist) { melhorDist = d; melhor = q; }
            }
        // If no grid point lies inside the room, which can happen with a very thin room, the
        // centre is returned even though it is outside.
        return melhor ?? sala.Centro;
    }

    private void MostrarLuminotecnico()
    {
        // Nothing runs unless the model has rooms; the string only labels the message.
        if (!TemAmbientes("LUMINOTÉCNICO")) return;

        // Pergunta 1: o que a luminária faz e quanto ela consome. O programa não sabe
        // disso: não tem o catálogo dos fabricantes — por isso a pergunta é aberta.
        var dados = RodandoLinhas
            ? new[] { 1600.0, 15, 0.6, 0.8 }
            : PromptDialog.PerguntarNumeros(this, "Luminotécnico — método dos lúmens",
                ("Fluxo luminoso de cada luminária (lm):", 1600, 1),
                ("Potência de cada luminária (W):", 15, 0.1),
                ("Fator de utilização u (do fabricante):", 0.6, 0.05),
                ("Fator de manutenção d:", 0.8, 0.05));
        // Cancelling the number dialog ends the command with no change.
        if (dados is null) return;
        var fluxo = dados[0];
        var potencia = dados[1];
        // Both factors are capped at 1, so an entry of 1.2 is used as 1.0.
        var u = Math.Min(dados[2], 1.0);
        var d = Math.Min(dados[3], 1.0);

        var peDireito = Modelo.PavimentoAtual.PeDireitoM;
        // The useful height is the ceiling height minus 0.80 m, with a floor of 0.5 m: 2.70 m
        // gives 1.90 m, and 1.10 m gives 0.5 m.
        var alturaUtil = Math.Max(0.5, peDireito - 0.8);   // o plano de trabalho é a 0,80 m

        var linhas = new List<(string amb, RequisitoDeIluminacao req, ProjetoDeIluminacao proj,
            Room sala, int jaLancadas)>();
        foreach (var (sala, prev) in AmbientesNomeados())
        {
            // Rooms with zero or negative area are left out of the report and out of the
            // placement.
            if (prev.AreaM2 <= 0) continue;
            // Ambiente que a ABNT não traz, residencial: luminária para casa leva esse
            // nível. Não é "a norma", e a célula do requisito diz isso.
            var requisito = Luminotecnico.Requisito(prev.Nome)
                ?? new RequisitoDeIluminacao(prev.Nome,
                       PrevisaoEletrica.IluminanciaResidencialDeReferenciaLux(prev.Nome), 0, 0,
                       "Iluminância residencial de referência do programa (a NBR ISO/CIE 8995-1 não traz ambiente residencial): ajuste ao projeto.");
            // O lado maior da caixa do cômodo vai para metros; o outro lado sai da área,
            // que já é em metros quadrados.
            var caixa = BoundingBox.Vazia;
            foreach (var p in sala.Contorno) caixa.Incluir(p);
            var largura = MeasurementUnits.ParaMetros(Math.Max(caixa.MaxX - caixa.MinX, caixa.MaxY - caixa.MinY), _ultimaUnidade);
            // Dividing the area by the long side gives the short side of a rectangle with the same
            // area: 12 m² over 4 m gives 3 m. This value is passed as the second dimension.
            var perimetro = prev.AreaM2 / Math.Max(largura, 1e-9);
            var projeto = Luminotecnico.Projetar(requisito, largura, perimetro, alturaUtil, fluxo, potencia, u, d);
            // The number of lights already drawn in the room is kept, so that placement later
            // skips rooms that already have enough.
            linhas.Add((prev.Nome, requisito, projeto, sala, LancadosNoAmbiente(prev.Nome).Luzes));
        }
        // In batch mode only the totals are logged; no report is shown and no light is placed.
        if (RodandoLinhas)
        {
            Registrar($"Luminotécnico: {linhas.Count} ambiente(s), {linhas.Sum(l => l.proj.Luminarias)} luminária(s) no total.");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"LUMINOTÉCNICO — método dos lúmens (luminária de {fluxo:0} lm, {potencia:0.#} W; u = {u:0.00}, d = {d:0.00}; altura útil {alturaUtil:0.00} m)");
        sb.AppendLine();
        foreach (var l in linhas)
        {
            sb.AppendLine($"{l.amb} — {l.req.EmLux:0} lux exigidos");
            sb.AppendLine($"   K = {l.proj.IndiceDoLocal:0.00}; {l.proj.Luminarias} luminária(s) em "
                          + $"{l.proj.Colunas} × {l.proj.Linhas}, {l.proj.PotenciaInstaladaW:0} W, dá {l.proj.EmReal:0} lux "
                          + $"— {l.jaLancadas} lançada(s) no desenho");
        }
        sb.AppendLine();
        sb.AppendLine($"TOTAL: {linhas.Sum(l => l.proj.Luminarias)} luminárias, {linhas.Sum(l => l.proj.PotenciaInstaladaW):0} W.");
        sb.AppendLine();
        // Warnings repeated across rooms are shown once, and at most six appear.
        foreach (var a in linhas.SelectMany(l => l.proj.Avisos).Distinct().Take(6)) sb.AppendLine("• " + a);

        Dialogos.Relatorio(this, "Luminotécnico", sb.ToString(),
            TomDoAviso.Informacao);
        // The placement prompt appears only if at least one room is short of lights and asks for
        // more than zero.
        if (linhas.Where(l => l.jaLancadas < l.proj.Luminarias).Sum(l => l.proj.Luminarias) == 0) return;

        if (!Dialogos.Confirmar(this,
                "Lançar as luminárias em grade nos ambientes que ainda não têm o suficiente?\n\n"
                + "As posições são a grade do método dos lúmens; em cômodo que não é retangular, "
                + "as que caem fora são descartadas. Um Ctrl+Z desfaz tudo.",
                titulo: "Luminotécnico", sim: "Lançar", nao: "Só o relatório")) return;

        // If the ceiling-light type cannot be found, the command stops after the confirmation
        // without placing anything.
        var luz = TipoPorId("ELE-LUZ-TETO");
        if (luz is null) return;
        // This is drawing units per metre: for a drawing in centimetres, 0.01 m per unit gives
        // 100. Sizes are divided by it for `Posicoes` and positions are multiplied by it on the
        // way back.
        var metro = 1 / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        var total = 0;
        // Every light in every short room is added inside this single `AlterarModelo` call. The
        // confirmation text tells the user that one Ctrl+Z removes all of them.
        AlterarModelo("Luminotécnico", () =>
        {
            foreach (var l in linhas.Where(l => l.jaLancadas < l.proj.Luminarias))
            {
                var caixa = BoundingBox.Vazia;
                foreach (var p in l.sala.Contorno) caixa.Incluir(p);
                // A grade segue o lado maior: a fila de luminárias vai pelo lado comprido.
                var maiorHorizontal = caixa.MaxX - caixa.MinX >= caixa.MaxY - caixa.MinY;
                // The long side of the box is used as the column direction and the short side as
                // the row direction, whichever axis each lies on.
                var larguraU = maiorHorizontal ? caixa.MaxX - caixa.MinX : caixa.MaxY - caixa.MinY;
                var comprimentoU = maiorHorizontal ? caixa.MaxY - caixa.MinY : caixa.MaxX - caixa.MinX;
                foreach (var (colU, linhaV) in Luminotecnico.Posicoes(l.proj.Colunas, l.proj.Linhas, larguraU / metro, comprimentoU / metro))
                {
                    // When the long side is vertical, the grid coordinates are swapped so that
                    // columns run along Y.
                    var ponto = maiorHorizontal
                        ? new Point2(caixa.MinX + colU * metro, caixa.MinY + linhaV * metro)
                        : new Point2(caixa.MinX + linhaV * metro, caixa.MinY + colU * metro);
                    // Os cantos da grade ficam a meio passo da parede: grade de ambiente não
                    // retangular cairia fora da sala. Só lança o que está dentro.
                    if (!l.sala.Contem(ponto)) continue;
                    // Each light takes its mounting height from its type, goes on the current
                    // circuit and is tagged with the room name.
                    Modelo.Acrescentar(new DeviceElement
                    {
                        Tipo = luz, Posicao = ponto, AlturaDeMontagemM = luz.AlturaM,
                        CircuitoId = _circuitoAtual, Ambiente = l.amb
                    });
                    total++;
                }
            }
        });
        Registrar($"Luminotécnico: {total} luminária(s) lançada(s) em grade.");
    }
    private void SugerirEletrodutos()
    {
        // The command does nothing unless modelling is allowed.
        if (!PodeModelar()) return;
        var sugestao = EletrodutosSugeridos.Propor(Modelo);
        if (sugestao.Trechos.Count == 0)
        {
            // With no segments, the first warning from the proposal is shown as the reason.
            Registrar("SUGERIR ELETRODUTOS: " + sugestao.Avisos[0]);
            return;
        }

        // Here the factor is metres per drawing unit, the inverse of the one used in the lighting
        // placement, so lengths are multiplied to get metres.
        var metro = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        var totalM = sugestao.Trechos.Sum(t => Comprimento(t.Caminho)) * metro;
        // In batch mode the report and the confirmation are skipped, and the conduits are placed
        // directly.
        if (!RodandoLinhas)
        {
            var sb = new StringBuilder();
            sb.AppendLine("TRAÇADO SUGERIDO DOS ELETRODUTOS");
            sb.AppendLine();
            foreach (var t in sugestao.Trechos)
                sb.AppendLine($"{t.Circuito.Etiqueta} — {t.Circuito.Nome}: {t.Pontos} ponto(s), {Comprimento(t.Caminho) * metro:0.0} m");
            sb.AppendLine();
            sb.AppendLine($"TOTAL: {totalM:0.0} m em {sugestao.Trechos.Count} circuito(s).");
            sb.AppendLine();
            foreach (var a in sugestao.Avisos) sb.AppendLine("• " + a);

            Dialogos.Relatorio(this, "Eletrodutos sugeridos", sb.ToString(),
                TomDoAviso.Informacao);
            if (!Dialogos.Confirmar(this,
                    $"Lançar os {sugestao.Trechos.Count} eletroduto(s) sugerido(s)?\n\n"
                    + "Eles entram no modelo como qualquer eletroduto "
                    + "(dá para mover, apagar e refazer). Um Ctrl+Z desfaz tudo.",
                    titulo: "Eletrodutos sugeridos", sim: "Lançar", nao: "Só o relatório")) return;
        }

        var tipo = TipoDeRede("FLEX-ELETRICA");
        AlterarModelo("Eletrodutos sugeridos", () =>
        {
            foreach (var t in sugestao.Trechos)
            {
                // Each suggested segment becomes its own network element, carrying its path, its
                // conductors and the id of its circuit.
                var rede = Modelo.Acrescentar(new NetworkElement { Tipo = tipo });
                rede.Caminho.AddRange(t.Caminho);
                rede.Condutores.AddRange(t.Condutores);
                // O eletroduto já sai amarrado ao seu circuito.
                rede.Circuitos.Add(t.Circuito.Id);
            }
        });
        Registrar($"Eletrodutos sugeridos: {sugestao.Trechos.Count} lançado(s), {totalM:0.0} m. "
                  + "Ajuste o percurso onde as paredes pedirem.");
    }

    private static double Comprimento(IReadOnlyList<Point2> caminho)
    {
        double total = 0;
        // Sums the straight legs between consecutive points. An empty path or a single point gives
        // 0, and (0,0)→(3,4)→(3,10) gives 5 + 6 = 11.
        for (var i = 1; i < caminho.Count; i++) total += caminho[i].DistanceTo(caminho[i - 1]);
        return total;
    }

    // ------------------------------------------------------- Os diagramas do quadro

    /// <summary>
    /// O diagrama unifilar do quadro: os circuitos lançados, dimensionados pela forma de
    /// instalar escolhida, desenhados na layer FLEX-ELETRICA a partir do canto indicado.
    /// </summary>
    private void DesenharUnifilar()
        => ExecutarComandoInterativo("UNIFILAR", async ctx =>
        {
            // An empty string ends the command without a message.
            if (!PodeModelar()) return "";
            if (Modelo!.Circuitos.Count == 0)
                return "UNIFILAR: não há circuito nenhum. Rode DIVIDIRCIRCUITOS (ou CIRCUITO) primeiro.";
            // The circuits are sized from the panel totals in the current unit, using the
            // installation method chosen in `EscolherFormaDeInstalarEletrica`.
            var dims = DimensionadorDeCircuitos.DoModelo(Modelo!,
                PanelScheduleBuilder.Somar(Modelo!, _ultimaUnidade), _instalacaoEletrica);
            return await DesenharUnifilarDoQuadro(ctx, dims);
        });

    private async Task<string> DesenharUnifilarDoQuadro(CommandContext ctx, List<DimensionamentoDoCircuito> dims)
    {
        // If the user cancels the point prompt, the method returns an empty message and nothing is
        // drawn.
        var canto = await ctx.GetPointAsync(new PointPromptOptions("UNIFILAR: canto superior esquerdo do diagrama"));
        if (canto.Status != PromptStatus.OK) return "";
        // The FLEX-ELETRICA layer is created if the document lacks it, and all diagram entities go
        // on it.
        var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-ELETRICA");
        var entidades = UnifilarBuilder.Build(dims, canto.Point, camada, AlturaDeAnotacao(),
            _session.Document.TextStyles.Current, "DIAGRAMA UNIFILAR",
            EntradaDeEnergia.Dps(_entradaDeEnergia));
        // All diagram entities are added through one command, so they are undone together.
        _session.Run(new AddEntitiesCommand(entidades, "Diagrama unifilar"));
        return $"Diagrama unifilar desenhado: {dims.Count} circuito(s). "
               + "Responsabilidade técnica de quem assina.";
    }

    /// <summary>
    /// O diagrama multifilar: os circuitos distribuídos pelas fases da entrada de energia,
    /// desenhados na layer FLEX-ELETRICA; o desequilíbrio entre as fases sai na mensagem.
    /// </summary>
    private void DesenharMultifilar()
        => ExecutarComandoInterativo("MULTIFILAR", async ctx =>
        {
            if (!PodeModelar()) return "";
            if (Modelo!.Circuitos.Count == 0)
                return "MULTIFILAR: não há circuito nenhum. Rode DIVIDIRCIRCUITOS (ou CIRCUITO) primeiro.";
            var dims = DimensionadorDeCircuitos.DoModelo(Modelo!,
                PanelScheduleBuilder.Somar(Modelo!, _ultimaUnidade), _instalacaoEletrica);
            // Circuits are assigned to phases before the corner is asked for, so the imbalance in
            // the message comes from this distribution.
            var fases = FasesDoQuadro.Distribuir(dims, _entradaDeEnergia);

            var canto = await ctx.GetPointAsync(new PointPromptOptions("MULTIFILAR: canto superior esquerdo do diagrama"));
            if (canto.Status != PromptStatus.OK) return "";
            var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-ELETRICA");
            var entidades = MultifilarBuilder.Build(fases, _entradaDeEnergia, canto.Point,
                camada, AlturaDeAnotacao(), _session.Document.TextStyles.Current);
            _session.Run(new AddEntitiesCommand(entidades, "Diagrama multifilar"));
            return $"Diagrama multifilar desenhado: {dims.Count} circuito(s), desequilíbrio entre as "
                   + $"fases de {fases.DesequilibrioPercentual:0}%. Responsabilidade técnica de quem assina.";
        });

    /// <summary>A demanda da unidade pelas cargas que o modelo já tem; semGrupo recebe o que ficou sem grupo.</summary>
    private DemandaDaUnidade? DemandaDoModelo(out List<string> semGrupo)
    {
        // The out list is assigned first because C# requires it on every path, including the early
        // null return.
        semGrupo = new List<string>();
        if (Modelo is null) return null;
        var (cargas, sem, monofasico) = DemandaDaConcessionaria.DoModelo(Modelo);
        semGrupo = sem;
        // No load found in the model gives null rather than a zero demand.
        if (cargas.Count == 0) return null;
        // This flag is true only for a single-phase unit at 127 V phase-to-neutral, and it is
        // passed on to the calculation.
        var fimEmReais = monofasico && _entradaDeEnergia.TensaoFaseNeutroV == 127;
        return DemandaDaConcessionaria.Calcular(cargas, _entradaDeEnergia.TensaoFaseNeutroV, _usoDaUnidade,
            fimEmReais, _entradaDeEnergia.Sistema);
    }

    /// <summary>Expõe a demanda do modelo atual para teste.</summary>
    internal DemandaDaUnidade? DemandaDoModeloDeTeste()
        => DemandaDoModelo(out _);

    /// <summary>
    /// A forma de instalar a fiação (NBR 5410, Tabela 33): o método de referência, a
    /// isolação dos condutores e a temperatura ambiente.
    /// </summary>
    private void EscolherFormaDeInstalarEletrica()
    {
        // The current method must be one of the entries in `MetodosDeInstalacao`; `First` throws
        // if none matches.
        var atualDescricao = MetodosDeInstalacao.First(m => m.Item1 == _instalacaoEletrica.Metodo).Item2;
        var metodo = PromptDialog.PerguntarEscolha(this, "Forma de instalar", "Método de referência (NBR 5410, Tabela 33):",
            MetodosDeInstalacao.Select(m => m.Item2), atualDescricao);
        // Cancelling any of the three prompts returns before `_instalacaoEletrica` is replaced, so
        // the previous choice stays.
        if (metodo is null) return;

        // The isolation answer is mapped back by comparing strings with this same array, so the
        // labels must not change in only one place.
        string[] opcoesIsolacao = { "PVC 70 °C (o comum)", "EPR ou XLPE 90 °C" };
        var isolacao = PromptDialog.PerguntarEscolha(this, "Forma de instalar", "Isolação dos condutores:",
            opcoesIsolacao, _instalacaoEletrica.Isolacao == Isolacao.EprXlpe90 ? opcoesIsolacao[1] : opcoesIsolacao[0]);
        if (isolacao is null) return;

        var respostas = PromptDialog.PerguntarNumeros(this, "Forma de instalar",
            ("Temperatura ambiente (°C, de 10 a 60 de 5 em 5; 30 é a referência):",
             _instalacaoEletrica.TemperaturaAmbienteC, TolerânciaPixels));
        if (respostas is null) return;

        // The temperature is rounded to a multiple of 5 and capped at 60. `Math.Round` rounds
        // halves to even, so 33 gives 35 and 32.5 gives 30.
        var temperatura = Math.Clamp(Math.Round(respostas[0] / 5) * 5, TolerânciaPixels, 60);
        // The choice is replaced as a whole with a new value, and the method name is mapped back
        // from the chosen description.
        _instalacaoEletrica = new InstalacaoDoCircuito(
            MetodosDeInstalacao.First(m => m.Item2 == metodo).Item1,
            isolacao == opcoesIsolacao[1] ? Isolacao.EprXlpe90 : Isolacao.Pvc70,
            temperatura, 1);
        // The log line repeats the settings that were stored and points to the panel schedule,
        // where the new sizing shows up.
        Registrar($"Forma de instalar: método {_instalacaoEletrica.Metodo}, "
                  + $"{(_instalacaoEletrica.Isolacao == Isolacao.EprXlpe90 ? "EPR/XLPE" : "PVC")}, "
                  + $"{_instalacaoEletrica.TemperaturaAmbienteC:0} °C. Rode QUADRODECARGAS para ver o dimensionamento.");
    }
}

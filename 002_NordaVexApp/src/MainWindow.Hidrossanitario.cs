/*
 * Builds the plumbing reports and the schematic isometric drawing for the main window. Each report
 * method first checks PodeModelar and asks a Core survey (Hidrossanitario, PluvialDoModelo,
 * EsgotoDoModelo, PecasDaRede) to measure the model. If that survey finds nothing to report, it
 * logs a hint naming the command to use and returns. When RodandoLinhas is set, a one-line summary
 * goes to Registrar; otherwise the text is assembled in a StringBuilder and shown through
 * Dialogos.Relatorio. The isometric runs as an interactive command: it asks for heights and a base
 * point, then adds the generated entities to the session document in a single command.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Dialogs;
using NordaVex.Core;
using NordaVex.Core.Building;
using NordaVex.Core.Hidro;
using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using Microsoft.Win32;
using Velopack;


namespace NordaVex.App;

public partial class MainWindow : Window {

    /// <summary>Leva o levantamento hidrossanitário do modelo para a janela dos relatórios.</summary>
    private void MostrarHidraulica()
    {
        // When PodeModelar returns false, nothing else in this method runs.
        if (!PodeModelar()) return;

        // The survey lists rooms that hold fixtures, so an empty list means no fixture has been
        // placed. In that case the method logs a hint naming APARELHO and returns without building
        // any text.
        var levantamento = Hidrossanitario.Levantar(Modelo);
        if (levantamento.Ambientes.Count == 0)
        { Registrar("HIDRÁULICA: não há aparelho lançado. Use APARELHO."); return; }

        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine("LEVANTAMENTO HIDROSSANITÁRIO");
        relatorio.AppendLine();
        relatorio.AppendLine("Por ambiente (esgoto pela NBR 8160:1999; água fria pelo método clássico):");
        relatorio.AppendLine();
        foreach (var ambiente in levantamento.Ambientes)
        {
            relatorio.AppendLine($"{ambiente.Nome}");
            relatorio.AppendLine($"   aparelhos: {string.Join(", ", ambiente.Aparelhos.Select(NomeDoAparelho))}");
            // Sewer and vent branch sizes are nullable and fall back to a dash, while the largest
            // discharge branch is printed without a fallback. With the "0.#" format, 3.5 UHC
            // prints as 3.5 and 4.0 prints as 4.
            relatorio.AppendLine($"   UHC {ambiente.UhcTotal:0.#}   ramal de esgoto DN {ambiente.DnDoRamalDeEsgoto?.ToString() ?? "—"}   " +
                                 $"ventilação DN {ambiente.DnDoRamalDeVentilacao?.ToString() ?? "—"}   " +
                                 $"maior ramal de descarga DN {ambiente.DnDoRamalDeDescargaMaior}   ΣP {ambiente.SomaDosPesos:0.0}   Q {ambiente.VazaoProvavelLs:0.00} L/s");
        }
        relatorio.AppendLine();
        // The building collector line uses the survey's whole-model totals instead of summing the
        // room rows. A null DN is printed as out of the table.
        relatorio.AppendLine($"COLETOR PREDIAL: {levantamento.UhcDoColetor:0.#} UHC (só o maior aparelho de cada banheiro, 5.1.4.2) — " +
                             $"DN {levantamento.DnDoColetor?.ToString() ?? "fora da tabela"} a 1% de declividade (Tabela 7; mínimo DN 100).");
        relatorio.AppendLine($"ÁGUA FRIA: ΣP {levantamento.SomaDosPesos:0.0}, vazão provável {levantamento.VazaoProvavelLs:0.00} L/s.");

        // Traced pipe pieces are counted only on the FLEX-HIDRAULICA layer, in the unit last used
        // by the window. This section is added only when at least one pipe type comes back.
        var linhas = PecasDaRede.Levantar(Modelo, _ultimaUnidade, null, "FLEX-HIDRAULICA");
        if (linhas.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("TUBULAÇÕES TRAÇADAS (metros, barras de 6 m, joelhos e tês contados pelo desenho):");
            foreach (var linha in linhas)
                relatorio.AppendLine($"   {linha.Tipo}: {linha.Metros:0.0} m — {linha.Barras6M} barra(s); joelho 90° {linha.Joelhos90}, " +
                                     $"joelho 45° {linha.Joelhos45}, tê {linha.Tes}");
        }
        // The warning lines and the blank line before them are written only when the survey
        // produced warnings.
        if (levantamento.Avisos.Count > 0)
        {
            relatorio.AppendLine();
            foreach (var aviso in levantamento.Avisos) relatorio.AppendLine($"ATENÇÃO: {aviso}");
        }
        relatorio.AppendLine();
        relatorio.AppendLine("Os pesos relativos e Q = 0,3·√ΣP são do método clássico (NBR 5626:1998), fora do texto da NBR 5626:2020: " +
                             "REFERÊNCIA A CONFERIR. O ramal de ventilação é o da Tabela 8 pela soma das UHC do ambiente. Tubos de queda, " +
                             "caixas e declividades saem do comando ESGOTO; a água fria e o reservatório saem do comando AGUAFRIA. " +
                             "A responsabilidade do projeto é de quem assina.");

        // In line mode the full text is still built, but only a summary line is logged. Otherwise
        // the text opens in the report dialog, with confirmar false and the two button captions.
        if (RodandoLinhas)
            Registrar($"Hidráulica: {levantamento.Ambientes.Count} ambiente(s), coletor {levantamento.UhcDoColetor:0.#} UHC" +
                      $" (DN {levantamento.DnDoColetor?.ToString() ?? "—"}), vazão {levantamento.VazaoProvavelLs:0.00} L/s.");
        else
            Dialogos.Relatorio(this, "Levantamento hidrossanitário", relatorio.ToString(), TomDoAviso.Informacao,
                               confirmar: false, "Continuar", "Cancelar");
    }

    /// <summary>Leva o pré-dimensionamento pluvial da NBR 10844:1989 para a janela dos relatórios.</summary>
    private void MostrarPluvial()
    {
        if (!PodeModelar()) return;
        // The return period is the value Pluvial gives for roof or terrace areas. It is passed
        // along with the window's rainfall intensity, so every covering is sized with the same
        // design rain.
        var periodo = Pluvial.PeriodoDeRetornoAnos(TipoDeArea.CoberturaOuTerraco);
        var levantamento = PluvialDoModelo.Levantar(Modelo, _ultimaUnidade, IntensidadePluvialMmH, periodo);

        // With no covering there is nothing to size, so the method logs which commands create one
        // and returns.
        if (levantamento.Coberturas.Count == 0)
        { Registrar("PLUVIAL: o modelo não tem cobertura. Use LAJE (cobertura) ou TELHADO."); return; }

        // Unlike MostrarHidraulica, line mode returns here before any report text is built.
        if (RodandoLinhas)
        { Registrar($"Pluvial: {levantamento.Coberturas.Count} cobertura(s), {levantamento.AreaTotalM2:0.0} m², " +
                    $"{levantamento.VazaoTotalLMin:0} L/min."); return; }

        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine("ÁGUAS PLUVIAIS — NBR 10844:1989");
        relatorio.AppendLine();
        relatorio.AppendLine($"Chuva de projeto: {levantamento.IntensidadeMmH:0} mm/h, período de retorno {levantamento.PeriodoDeRetornoAnos} anos (cobertura).");
        relatorio.AppendLine("Calha semicircular de PVC/metal, declividade 0,5%; condutor horizontal na mesma declividade.");
        relatorio.AppendLine();
        // Gutter and horizontal conductor diameters are nullable and formatted with no decimals,
        // so 125.4 prints as 125. A dash marks a covering the survey could not size.
        foreach (var cobertura in levantamento.Coberturas)
            relatorio.AppendLine($"{cobertura.Nome} ({cobertura.Pavimento}): {cobertura.AreaM2:0.0} m²   Q {cobertura.VazaoLMin:0} L/min   " +
                                 $"calha DN {cobertura.DiametroDaCalhaMm?.ToString("0") ?? "—"}   " +
                                 $"condutor horizontal DN {cobertura.DiametroDoCondutorMm?.ToString("0") ?? "—"}");
        relatorio.AppendLine();
        relatorio.AppendLine($"TOTAL: {levantamento.AreaTotalM2:0.0} m², {levantamento.VazaoTotalLMin:0} L/min.");
        if (levantamento.DescidasLancadas.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("CONDUTORES VERTICAIS (a água da cobertura dividida por igual entre os condutores dentro dela):");
            // Each downpipe row names its sand box and the distance to it. When Caixa is null, the
            // row says instead that no pipe reaches a sand box.
            foreach (var descida in levantamento.DescidasLancadas)
                relatorio.AppendLine($"   {descida.Cobertura}: {descida.VazaoLMin:0} L/min, DN {descida.DiametroVerticalMm} mm (mínimo 70) — " +
                                     (descida.Caixa == null ? "SEM tubo até a caixa de areia" : $"{descida.Caixa} a {descida.DistanciaAteACaixaM:0.0} m"));
        }
        if (levantamento.TubosTracados.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("TUBOS PLUVIAIS (DN traçado contra a Tabela 4):");
            // A null DnExigido means the flow has no row in the table, and the text says so. The
            // pass or fail word comes from the survey's Atende flag, not from comparing DNs here.
            foreach (var tubo in levantamento.TubosTracados)
                relatorio.AppendLine($"   DN {tubo.DnTracado} ({tubo.Pavimento}) {tubo.ComprimentoM:0.0} m, {tubo.VazaoLMin:0} L/min → " +
                                     $"{(tubo.DnExigido is { } n ? "exige DN " + n : "sem linha na Tabela 4")} — {(tubo.Atende ? "atende" : "NÃO ATENDE")}");
        }
        if (levantamento.DistanciasEntreCaixas.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("CAIXAS DE AREIA (no máximo 20 m entre elas):");
            // A passing pair gets an empty suffix; only pairs over the limit carry the note.
            foreach (var dist in levantamento.DistanciasEntreCaixas)
                relatorio.AppendLine($"   {dist.De} — {dist.Ate}: {dist.Metros:0.0} m {(dist.Atende ? "" : "(passa do limite)")}");
        }
        relatorio.AppendLine();
        // This loop runs even when there are no warnings, and then leaves only the surrounding
        // blank lines.
        foreach (var aviso in levantamento.Avisos) relatorio.AppendLine($"ATENÇÃO: {aviso}");
        relatorio.AppendLine();
        relatorio.AppendLine("A intensidade é a de 150 mm/h; a do posto mais próximo está na Tabela 5 da norma e deve ser conferida pelo projetista.");

        Dialogos.Relatorio(this, "Águas pluviais", relatorio.ToString(), TomDoAviso.Informacao, confirmar: false, "Continuar", "Cancelar");
    }

    /// <summary>O pré-dimensionamento sanitário da NBR 8160:1999 sobre o que está traçado no modelo.</summary>
    private void MostrarEsgoto()
    {
        if (!PodeModelar()) return;
        // The sewer survey covers fixtures, traced pipes and inspection devices together, in the
        // window's last unit.
        var levantamento = EsgotoDoModelo.Levantar(Modelo, _ultimaUnidade);

        // The method stops only when fixtures, pipes and devices are all empty; any one of them is
        // enough to continue.
        if (levantamento.Aparelhos.Count == 0 && levantamento.Tubos.Count == 0 && levantamento.Dispositivos.Count == 0)
        { Registrar("ESGOTO: não há aparelho, tubo nem caixa de esgoto lançado. Use APARELHO e REDEHIDRO."); return; }

        // A fixture counts as connected when the survey gave it a Destino. For example, 3 of 5
        // fixtures with a destination prints as "3 de 5".
        var ligados = levantamento.Aparelhos.Count(a => a.Destino is not null);
        if (RodandoLinhas)
        {
            Registrar($"Esgoto: {ligados} de {levantamento.Aparelhos.Count} aparelho(s) ligado(s), {levantamento.Tubos.Count} tubo(s), " +
                      $"{levantamento.Dispositivos.Count} dispositivo(s), {levantamento.Reprovacoes} ponto(s) que a norma reprova.");
            return;
        }

        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine("ESGOTO SANITÁRIO — NBR 8160:1999");
        relatorio.AppendLine();
        relatorio.AppendLine($"{ligados} de {levantamento.Aparelhos.Count} aparelho(s) ligado(s) por tubo a uma caixa ou a um tubo de queda.");
        relatorio.AppendLine();
        // Fixtures are grouped by the (Pavimento, Ambiente) pair, so rooms with the same name on
        // different floors get separate headings. Groups keep the order in which each pair first
        // appears in the survey.
        foreach (var grupo in levantamento.Aparelhos.GroupBy(a => (a.Pavimento, a.Ambiente)))
        {
            relatorio.AppendLine($"{grupo.Key.Ambiente} ({grupo.Key.Pavimento})");
            foreach (var a in grupo)
                relatorio.AppendLine(a.Destino == null
                    ? $"   {a.Sigla}: SEM LIGAÇÃO"
                    : $"   {a.Sigla} → {a.Destino}: {a.ComprimentoM:0.0} m, fundo a {a.ProfundidadeNaChegadaM:0.00} m na chegada");
        }
        if (levantamento.Dispositivos.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("DISPOSITIVOS:");
            foreach (var d in levantamento.Dispositivos)
            {
                // The DN requirement is appended only when the device has one. Depth is left out
                // for grease boxes; every other device type shows its maximum bottom depth.
                var dn = d.DnExigido is { } n ? $", DN {n} ou mais" : "";
                var prof = d.Tipo == DispositivoHidro.CaixaDeGordura ? "" : $", fundo a {d.ProfundidadeMaximaM:0.00} m";
                relatorio.AppendLine($"   {d.Nome} ({d.Pavimentos}): {d.Uhc:0.#} UHC de {d.Aparelhos} aparelho(s){dn}{prof}" +
                                     $"{(d.Observacao.Length > 0 ? " — " + d.Observacao : "")}");
            }
        }
        if (levantamento.Tubos.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("TUBOS (DN traçado contra o que a norma pede):");
            // P0 shows the slope as a whole percentage, so 0.02 appears as 2 percent. DesnivelM
            // times 100 turns a 0.05 m drop into 5 cm.
            foreach (var t in levantamento.Tubos)
                relatorio.AppendLine($"   DN {t.DnTracado} ({t.Pavimento}) {t.ComprimentoM:0.0} m, {t.Uhc:0.#} UHC → exige " +
                                     $"{(t.DnExigido is { } n ? $"DN {n}" : "mais que a Tabela 5")}{(t.Coletor ? " (coletor)" : "")}; " +
                                     $"i ≥ {t.Declividade:P0} ({t.DesnivelM*100:0.#} cm de desnível) — {(t.Atende ? "atende" : "NÃO ATENDE")}");
        }
        if (levantamento.Distancias.Count > 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("DISTÂNCIAS ENTRE DISPOSITIVOS DE INSPEÇÃO (máx. 25 m):");
            foreach (var d in levantamento.Distancias)
                relatorio.AppendLine($"   {d.De} — {d.Ate}: {d.Metros:0.0} m {(d.Atende ? "" : "(passa do limite)")}");
        }
        // The collector line calls the general plumbing survey again, because the collector size
        // printed here comes from Hidrossanitario and not from the sewer survey.
        var hidro = Hidrossanitario.Levantar(Modelo);
        relatorio.AppendLine();
        relatorio.AppendLine($"COLETOR PREDIAL: {hidro.UhcDoColetor:0.#} UHC (só o maior aparelho de cada banheiro, 5.1.4.2) — " +
                             $"DN {hidro.DnDoColetor?.ToString() ?? "fora da tabela"} a 1% (Tabela 7; mínimo DN 100).");
        relatorio.AppendLine();
        foreach (var aviso in levantamento.Avisos) relatorio.AppendLine($"ATENÇÃO: {aviso}");
        relatorio.AppendLine();
        relatorio.AppendLine("O programa confere o que foi traçado; quem assina decide. A responsabilidade do projeto é de quem assina.");

        Dialogos.Relatorio(this, "Esgoto sanitário", relatorio.ToString(), TomDoAviso.Informacao, confirmar: false, "Continuar", "Cancelar");
    }

    #region Isométrico do hidrossanitário

    private void DesenharIsometricoHidro()
    {
        // Each early exit inside the interactive command returns an empty string. The non-empty
        // strings are the messages the command ends with.
        ExecutarComandoInterativo("ISOHIDRO", async ctx =>
        {
            if (!PodeModelar()) return "";
            var pavimento = Modelo.PavimentoAtual;
            // Only networks on the current floor are checked, and only those whose type the
            // catalogue maps to cold water or sewer count. A floor with other systems only gets
            // the REDEHIDRO hint.
            var redesDoPavimento = Modelo.Do(pavimento).OfType<NetworkElement>()
                .Any(r => NordaVex.Core.Hidro.AparelhosDoCatalogo.SistemaDaRede(r.Tipo) is { } s && s is
                          SistemaDeRede.AguaFria or SistemaDeRede.Esgoto);
            if (!redesDoPavimento) return "ISOHIDRO: o pavimento " + pavimento.Nome + " não tem tubulação de água fria nem de esgoto. Trace com REDEHIDRO.";

            // The defaults are 2.5 m for the cold-water branch height and 0.25 m for the sewer
            // depth. In line mode they are used as they are, with no prompt.
            var dados = new DadosDoIsometrico(2.5, 0.25);
            if (!RodandoLinhas)
            {
                var valores = PromptDialog.PerguntarNumeros(this, "Isométrico do hidrossanitário", new[]
                {
                    ("Altura do ramal de água fria sobre o piso (m — hipótese):", dados.AlturaDoRamalDeAguaFriaM, 0.1),
                    ("Profundidade do ramal de esgoto abaixo do piso (m — hipótese):", dados.ProfundidadeDoEsgotoM, 0.05),
                });
                // A null result from the number prompt ends the command without drawing.
                if (valores is null) return "";
                // Entered values are clamped from below, so a height of 0 becomes 0.1 m and a
                // depth of 0.01 becomes 0.05 m. These floors are the same numbers given as the
                // third item of each prompt tuple.
                dados = new DadosDoIsometrico(Math.Max(0.1, valores[0]), Math.Max(0.05, valores[1]));
            }
            var canto = await ctx.GetPointAsync(new PointPromptOptions("ISOHIDRO: canto inferior esquerdo do isométrico"));
            // Any status other than OK, such as a cancelled pick, ends the command with no
            // entities added.
            if (canto.Status is not PromptStatus.OK) return "";

            // The layer is ensured by name before building, so the entities have a layer to go on.
            // They are built with the current annotation height and text style.
            var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-HIDRAULICA");
            var entidades = IsometricoHidro.Build(Modelo, _ultimaUnidade, canto.Point, camada,
                                                  AlturaDeAnotacao(), _session.Document.TextStyles.Current, dados, pavimento);
            // All entities are passed in one AddEntitiesCommand, so the whole isometric is added
            // as a single named command.
            _session.Run(new NordaVex.Core.Editing.AddEntitiesCommand(entidades, "Isométrico do hidrossanitário"));
            return "Isométrico esquemático desenhado (" + pavimento.Nome + "). Cotas horizontais de hipótese, escritas na folha.";
        });
    }

    #endregion
}

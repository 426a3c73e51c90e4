/*
 * Turns the building model into engineering reports for the gas network, thermal load, and cold
 * water with its reservoir, and also exports the 3D model to IFC and shows the new-project start
 * panel. Each report follows the same path. It first checks PodeModelar, then runs a Core survey
 * (Levantar) over Modelo. If RodandoLinhas is true it writes one summary line with Registrar;
 * otherwise it builds the text in a StringBuilder and opens it with Dialogos.Relatorio. The IFC
 * export validates the model, optionally narrows it to one discipline, asks for a path, and passes
 * the options built by OpcoesDoIfc to IfcExporter.Gravar. The start panel is rebuilt from
 * ModelosDeProjeto.Catalogo each time it is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.Core.Building;
using NordaVex.Core.Climatizacao;
using NordaVex.Core.Gas;
using NordaVex.Core.Hidro;
using NordaVex.Core.Ifc;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using Microsoft.Win32;

namespace NordaVex.App
{
    public partial class MainWindow
    {
        // --- Rede de gás a partir do modelo ---
        // Lê os pontos de gás e a tubulação traçada e dimensiona pela NBR 15526.
        private void MostrarCalculoDeGas()
        {
            // When PodeModelar returns false, the method stops before any survey, and this method
            // logs nothing.
            if (!PodeModelar()) { return; }
            // The survey takes the model and _ultimaUnidade, the same unit this class also uses
            // for area conversion and IFC options.
            var resultado = GasDoModelo.Levantar(Modelo, _ultimaUnidade);
            // With no gas points there is nothing to size, so the user gets a hint to place one in
            // the log instead of an empty dialog.
            if (resultado.Aparelhos == 0)
            {
                Registrar("GÁS: não há ponto de gás lançado. Use PONTOGAS.");
                return;
            }
            // In line mode the whole report shrinks to one Registrar call and no dialog opens.
            if (RodandoLinhas)
            {
                // Each sizing becomes a short token; for example, a natural gas sizing with
                // DiametroMinimoMm 22 reads "GN Ø22". A null diameter reads "não atende", and the
                // tokens are joined with "; ".
                var passos = resultado.Dimensionamentos.Count == 0
                    ? "sem dimensionamento (faltam tubos ou potência)"
                    : string.Join("; ", resultado.Dimensionamentos.Select(d =>
                        (d.Gas == TipoDeGas.Natural ? "GN" : "GLP") + " " + (d.DiametroMinimoMm is int dn ? "Ø" + dn : "não atende")));
                Registrar($"Gás: {resultado.Aparelhos} aparelho(s), {resultado.PotenciaKcalH:N0} kcal/h — {passos}.");
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("REDE DE GÁS — NBR 15526:2012");
            sb.AppendLine();
            sb.AppendLine($"{resultado.Aparelhos} aparelho(s), potência computada {resultado.PotenciaKcalH:N0} kcal/h " +
                          $"({resultado.PotenciaKcalH / 860.0:0.0} kW).");
            sb.AppendLine($"Tubulação traçada: {resultado.ComprimentoTracadoM:0.0} m" +
                          (resultado.DiametroMaiorTracadoMm > 0 ? $", maior diâmetro Ø{resultado.DiametroMaiorTracadoMm} mm." : "."));
            sb.AppendLine($"Medidores lançados: {resultado.Medidores}.");
            sb.AppendLine();
            foreach (var d in resultado.Dimensionamentos)
            {
                // This writes one line per gas type sized. The loss is also shown as a fraction of
                // the working pressure; for example, 0.150 kPa at 2.5 kPa formats with P1 as 6.0%,
                // which is compared in the text against the 10% limit.
                sb.AppendLine(
                    $"{(d.Gas == TipoDeGas.Natural ? "Gás natural (PCI 8.600 kcal/m³)" : "GLP (PCI 24.000 kcal/m³)")} a {d.PressaoKPa:0.0} kPa: " +
                    $"vazão {d.VazaoNm3H:0.00} Nm³/h, " +
                    (d.DiametroMinimoMm is int dn
                        ? $"tubo de cobre Ø{dn} mm, perda {d.PerdaKPa:0.000} kPa ({d.PerdaKPa / d.PressaoKPa:P1} " +
                          $"da pressão; limite 10%)."
                        : "nenhum tubo do catálogo atende."));
            }
            sb.AppendLine();
            foreach (var aviso in resultado.Avisos) { sb.AppendLine("ATENÇÃO: " + aviso); }
            sb.AppendLine();
            // This checklist and the notes after it are fixed text; none of it is computed from
            // the model.
            sb.AppendLine(
                "MEDIDOR E ABRIGO (7.4 e 7.5 da norma) — conferir no projeto:\r\n" +
                "   • válvula de bloqueio na edificação, no medidor e em cada unidade; no aparelho se estiver a mais de 3 m da válvula da unidade;\r\n" +
                "   • abrigo ventilado, com abertura de pelo menos 1/10 da área em planta e vão de acesso de no mínimo 0,60 × 1,20 m;\r\n" +
                "   • abrigo em andar: porta que não vaze para o ambiente e ventilação alta e baixa para o exterior;\r\n" +
                "   • fora de antecâmara e escada de emergência; protegido de choque, corrosão e intempéries; sem fonte de chama ou calor.\r\n" +
                "\r\n" +
                "A rede é calculada como uma linha só, com todo o comprimento em série e a vazão total: é o caso mais desfavorável. " +
                "As pressões de 2,5 kPa (GN) e 2,8 kPa (GLP) são de referência — o distribuidor local manda (6.3). " +
                "Os comprimentos equivalentes das conexões (Tabela C.4) são os do exemplo da norma, de referência. " +
                "A fórmula do GLP até 7,5 kPa vem com um símbolo ξ que a norma não define e foi lida como Renouard linear: conferir no " +
                "texto original. A potência padrão é fogão de 4 bocas com forno (9.288 kcal/h) e aquecedor de 10–12 L/min (15.000 kcal/h); " +
                "ajuste no ponto. Responsabilidade técnica de quem assina.");
            // The report opens with confirmar false, and this method ignores its return value.
            Dialogos.Relatorio(this, "Rede de gás", sb.ToString(), TomDoAviso.Informacao,
                confirmar: false, "Continuar", "Cancelar");
        }

        // --- BTU sugerido a partir do modelo ---
        // Soma as cargas de todos os ambientes de um golpe e recomenda o aparelho de
        // cada um
        private void MostrarCargaTermica()
        {
            if (!PodeModelar()) { return; }
            // Um mapa nome do ambiente → m², feito uma vez
            var areas = new Dictionary<string, double>(StringComparer.CurrentCultureIgnoreCase);
            // Rooms with an empty name are skipped. Because the map ignores case and uses indexer
            // assignment, two rooms whose names differ only in case collapse into one entry, and
            // the last area wins.
            foreach (var room in _ambientes.Where(a => a.Nome.Length > 0))
            {
                // Room areas are stored in the drawing unit, so they are converted to square
                // metres before the survey sees them.
                areas[room.Nome] = MeasurementUnits.ParaMetrosQuadrados(room.Area, _ultimaUnidade);
            }
            // The survey matches rooms to air points by name through this map.
            var levantamento = CargaTermicaDoModelo.Levantar(Modelo, areas);
            // With no rooms to report, the first survey warning is shown if there is one;
            // otherwise a default message is logged.
            if (levantamento.Ambientes.Count == 0)
            {
                Registrar("BTU: " + (levantamento.Avisos.Count > 0 ? levantamento.Avisos[0] : "nenhum ambiente com ponto de ar."));
                return;
            }
            // In line mode only the room count and the total BTU/h are logged.
            if (RodandoLinhas)
            {
                Registrar($"Carga térmica: {levantamento.Ambientes.Count} ambiente(s), {levantamento.BtuTotal:0} BTU/h no total.");
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("CARGA TÉRMICA E BTU SUGERIDO");
            sb.AppendLine();
            foreach (var ambiente in levantamento.Ambientes)
            {
                var carga = ambiente.Carga;
                sb.AppendLine(ambiente.Nome);
                sb.AppendLine($"   {carga.AreaM2:0.0} m², {carga.Pessoas} pessoa(s), equipamentos {carga.EquipamentosW:0} W, " +
                              $"sol da {(carga.Sol == Insolacao.Tarde ? "tarde" : "manhã")}");
                // CapacidadePorAparelho can be null, in which case the unit size prints as "?"
                // rather than a number.
                sb.AppendLine($"   carga {carga.BtuH:0} BTU/h — {ambiente.Aparelhos} aparelho(s) de " +
                              $"{ambiente.CapacidadePorAparelho?.ToString("N0") ?? "?"} BTU/h");
            }
            sb.AppendLine();
            sb.AppendLine($"TOTAL: {levantamento.BtuTotal:0} BTU/h.");
            foreach (var aviso in levantamento.Avisos) { sb.AppendLine("ATENÇÃO: " + aviso); }
            sb.AppendLine();
            // This is a fixed disclaimer about the rule of thumb; it does not reflect the values
            // actually used by the survey.
            sb.AppendLine("Regra prática de mercado (600 BTU/h por m², 800 com sol da tarde, +600 por pessoa acima de duas, " +
                          "equipamentos em watts): REFERÊNCIA A CONFERIR, não é a NBR 16401. Serve para split residencial. " +
                          "Pessoas, equipamentos e sol se ajustam selecionando o ponto de ar; sem ajuste vale o padrão pelo nome do ambiente. " +
                          "Pé-direito alto, muito vidro ou teto sem forro pedem cálculo detalhado.");
            Dialogos.Relatorio(this, "Carga térmica", sb.ToString(), TomDoAviso.Informacao,
                confirmar: false, "Continuar", "Cancelar");
        }

        // --- Água fria e reservatório a partir do modelo ---
        // Reaproveita os mesmos pontos de aparelho do hidrossanitário: os ramais de
        // cada ambiente, a prumada e o reservatório saem pela NBR 5626
        private void MostrarAguaFria()
        {
            if (!PodeModelar()) { return; }
            // Valores de partida: 2 moradores por dormitório, 200 L/dia por pessoa,
            // 2 dias de reservação, 3 m de desnível até o ponto mais desfavorável e
            // 25 m de comprimento equivalente
            var levantamento = Hidrossanitario.Levantar(Modelo, null);
            // Without fixtures there is nothing to size, so a hint is logged and no prompt is
            // shown.
            if (levantamento.Ambientes.Count == 0)
            {
                Registrar("ÁGUA FRIA: não há aparelho lançado. Use APARELHO.");
                return;
            }
            // The resident count comes from MoradoresDeReferencia, fed with the drawn room names
            // followed by the surveyed room names. The other four arguments are the fixed defaults
            // described above.
            var parametros = new DadosDaAguaFria(AguaFriaDoModelo.MoradoresDeReferencia(
                _ambientes.Select(a => a.Nome).Concat(levantamento.Ambientes.Select(a => a.Nome))), 200,
                2, 3, 25);
            // Only interactive mode asks for the parameters; in line mode the defaults go straight
            // to the sizing.
            if (!RodandoLinhas)
            {
                // Each tuple gives a label, a starting value and a third number per field; the
                // answers come back in the same order, indexed 0 to 4 below.
                var resposta = PromptDialog.PerguntarNumeros(this, "Água fria e reservatório",
                    ("Moradores (2 por dormitório):", parametros.Moradores, 1),
                    ("Consumo por pessoa (L/dia — referência do programa):", parametros.ConsumoPorPessoaLDia, 1),
                    ("Dias de reservação (a norma recomenda até 3):", parametros.DiasDeReservacao, 0.5),
                    ("Desnível do reservatório ao ponto mais desfavorável (m):", parametros.AlturaDaColunaM, 0.1),
                    ("Comprimento equivalente até esse ponto (m):", parametros.ComprimentoEquivalenteM, 1));
                // A null answer means the prompt was cancelled, so nothing is sized or shown.
                if (resposta == null) { return; }
                // The resident count must be an integer. Math.Round uses banker's rounding by
                // default, so 4.5 becomes 4 and 5.5 becomes 6.
                parametros = new DadosDaAguaFria((int)Math.Round(resposta[0]), resposta[1], resposta[2], resposta[3], resposta[4]);
            }
            // Branches, the riser, pressure at the worst point and the reservoir are all sized
            // here from the survey plus the chosen parameters.
            var resultado = AguaFriaDoModelo.Dimensionar(levantamento, parametros);
            if (RodandoLinhas)
            {
                // The line-mode summary keeps only the riser diameter, the pressure at the worst
                // point and the commercial tank size.
                Registrar($"Água fria: prumada DN {resultado.DnDaPrumada} mm, pressão no ponto {resultado.PressaoNoPontoKpa:0.0} kPa, " +
                          $"caixa de {resultado.Reservatorio.CapacidadeComercialL} L.");
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("ÁGUA FRIA E RESERVATÓRIO — NBR 5626:2020");
            sb.AppendLine();
            sb.AppendLine("Ramais por ambiente (PVC soldável, velocidade até 3 m/s):");
            foreach (var ramal in resultado.Ramais)
            {
                sb.AppendLine($"   {ramal.Ambiente}: {ramal.VazaoLs:0.00} L/s → DN {ramal.DnExterno} mm ({ramal.VelocidadeMs:0.0} m/s)");
            }
            sb.AppendLine();
            sb.AppendLine($"PRUMADA / ALIMENTAÇÃO: {resultado.VazaoTotalLs:0.00} L/s → DN {resultado.DnDaPrumada} mm");
            // The pressure line echoes the column height and equivalent length the sizing used;
            // the 10 kPa minimum is only stated in the text, not checked here.
            sb.AppendLine($"PRESSÃO NO PONTO MAIS DESFAVORÁVEL: {resultado.PressaoNoPontoKpa:0.0} kPa " +
                          $"(coluna de {parametros.AlturaDaColunaM:0.0} m, {parametros.ComprimentoEquivalenteM:0} m equivalentes; mínimo 10 kPa)");
            sb.AppendLine();
            sb.AppendLine("RESERVATÓRIO:");
            // The label repeats the inputs next to the computed consumption; for example, 4
            // residents at 200 L read "4 pessoas × 200 L".
            sb.AppendLine($"   consumo {resultado.Reservatorio.ConsumoDiarioL:0} L/dia ({parametros.Moradores} pessoas × {parametros.ConsumoPorPessoaLDia:0} L)");
            sb.AppendLine($"   volume útil para {parametros.DiasDeReservacao:0.#} dia(s): {resultado.Reservatorio.VolumeUtilL:0} L → caixa comercial de {resultado.Reservatorio.CapacidadeComercialL} L");
            sb.AppendLine($"   vazão de abastecimento mínima: {resultado.Reservatorio.VazaoDeAbastecimentoLh:0} L/h (repor o consumo em 3 h, residência unifamiliar)");
            sb.AppendLine();
            // Warnings from the sizing go last, just before the dialog.
            foreach (var aviso in resultado.Avisos) { sb.AppendLine("ATENÇÃO: " + aviso); }
            Dialogos.Relatorio(this, "Água fria e reservatório", sb.ToString(), TomDoAviso.Informacao,
                confirmar: false, "Continuar", "Cancelar");
        }

        /// <summary>
        /// Maps each listed fixture to a short Portuguese label; any other enum value falls back to
        /// its enum name.
        /// </summary>
        private static string NomeDoAparelho(Aparelho aparelho) => aparelho switch
        {
            Aparelho.BaciaSanitaria => "bacia",
            Aparelho.LavatorioResidencial => "lavatório",
            Aparelho.ChuveiroResidencial => "chuveiro",
            Aparelho.BanheiraResidencial => "banheira",
            Aparelho.Bide => "bidê",
            Aparelho.PiaDeCozinhaResidencial => "pia",
            Aparelho.TanqueDeLavarRoupas => "tanque",
            Aparelho.MaquinaDeLavarRoupas => "máquina de lavar",
            _ => aparelho.ToString(),
        };

        // IFC do MODELO 3D. Não é um exportador de desenho plano: precisa do
        // BuildingModel, e um desenho sem modelo diz isso em vez de gravar um
        // arquivo vazio
        private void ExportarIfc()
        {
            // Without an open tab or session there is nothing to export, so the method returns
            // silently.
            if (_aba == null || _session == null) { return; }
            // A null or empty model is refused with a warning instead of writing an IFC file with
            // no building in it.
            if (Modelo == null || Modelo.Vazio)
            {
                Dialogos.Avisar(this,
                    "Este desenho não tem modelo, e o IFC descreve um prédio em três dimensões.\n\n" +
                    "Modele com PAREDE, PILAR, LAJE, PORTA e JANELA (ou gere um galpão com GALPAO) e exporte de novo. " +
                    "Um desenho 2D comum continua saindo em DWG, DXF e PDF.",
                    "Exportar IFC");
                return;
            }
            // The base name comes from the source file without its extension, or "modelo" when the
            // drawing has no path.
            var nome = _source?.Caminho is { } origem ? Path.GetFileNameWithoutExtension(origem) : "modelo";
            // No projeto, com a arquitetura ou a estrutura ativa, dá para exportar só
            // essa disciplina. O nome da disciplina entra no nome do arquivo: é o jeito
            // de quem federa os modelos do outro lado identificar cada um
            Disciplina? soDaDisciplina = null;
            // The discipline choice is offered only in project mode, and only while the active
            // discipline is Arquitetura or Estrutura.
            if (EhProjeto && DisciplinaAtiva is { } atual and (Disciplina.Arquitetura or Disciplina.Estrutura))
            {
                var escolha = Dialogos.PerguntarTresSaidas(this,
                    $"Exportar só a disciplina {NordaVex.Core.Building.Disciplinas.Nome(atual)}, ou o modelo inteiro?\n\n" +
                    "Um arquivo por disciplina é o que se manda para quem federa os modelos do outro lado. " +
                    "Elétrica, hidráulica, gás e as demais instalações não saem em IFC (não têm volume no modelo).",
                    "Exportar IFC",
                    $"Só {NordaVex.Core.Building.Disciplinas.Nome(atual)}",
                    "Modelo inteiro",
                    "Cancelar");
                // Cancel stops the whole export before any file dialog appears.
                if (escolha == RespostaTripla.Cancelar) { return; }
                // Only the first button ("Só …") sets the filter; the whole-model answer leaves
                // soDaDisciplina null.
                if (escolha == RespostaTripla.Sim) { soDaDisciplina = atual; }
            }
            if (soDaDisciplina is { } d)
            {
                // The lower-cased discipline name is appended to the base name; for example, if
                // Nome returned "Estrutura", the name casa would become casa-estrutura.
                nome = nome + "-" + NordaVex.Core.Building.Disciplinas.Nome(d).ToLowerInvariant();
            }
            // The suggested file name carries any discipline suffix, and the dialog opens in the
            // source file's folder when there is one.
            var caixa = new SaveFileDialog
            {
                Filter = "Modelo IFC 4 (*.ifc)|*.ifc",
                Title = "Exportar IFC",
                FileName = nome + ".ifc",
                InitialDirectory = _source?.Caminho is { } pasta ? Path.GetDirectoryName(pasta) : null,
            };
            // ShowDialog returns a nullable bool, so both cancel and a closed window (anything but
            // true) abort the export.
            if (caixa.ShowDialog(this) != true) { return; }

            // The wait cursor is cleared in finally, so it resets even if Gravar throws; the
            // exception itself still propagates.
            Mouse.OverrideCursor = Cursors.Wait;
            IfcResultado resultado;
            try
            {
                // The base name, including any discipline suffix, also becomes the project name
                // inside the file's header options.
                resultado = IfcExporter.Gravar(Modelo, caixa.FileName, OpcoesDoIfc(nome, soDaDisciplina));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // A null result is how a failed write is reported here, so the user gets the folder
            // and locked-file hints.
            if (resultado is null)
            {
                Dialogos.Erro(this,
                    "Não deu para gravar o arquivo IFC.\n\n" +
                    "Confira se a pasta existe e se o arquivo não está aberto noutro programa.",
                    "Exportar IFC");
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine($"IFC 4 gravado: {Path.GetFileName(caixa.FileName)}");
            sb.AppendLine();
            sb.AppendLine($"{resultado.Produtos} peça(s) em {resultado.Pavimentos} pavimento(s).");
            // The count of elements left out is mentioned only when at least one was skipped.
            if (resultado.SemGeometria > 0)
            {
                sb.AppendLine($"{resultado.SemGeometria} elemento(s) ficaram de fora por não terem volume " +
                              "(altura ou contorno zerados).");
            }
            sb.AppendLine();
            sb.AppendLine("Cada peça leva junto o tipo, o pavimento e as composições do sistema de gestão, " +
                          "com as MESMAS quantidades do QUANTIMODELO — quem receber o arquivo consegue orçar " +
                          "sem redigitar nada.");
            sb.AppendLine();
            sb.AppendLine("O arquivo é em metros, como o formato exige, e sai como geometria de casca: " +
                          "todo visualizador e todo programa de orçamento lê. Abra num visualizador de IFC " +
                          "para conferir antes de enviar.");
            // The summary dialog comes first, then a shorter log line that also carries the total
            // instance count.
            Dialogos.Avisar(this, sb.ToString(), "Exportar IFC");
            Registrar($"IFC gravado: {resultado.Produtos} peça(s), {resultado.Instancias} objetos.");
        }

        // O cabeçalho do arquivo: o responsável e o escritório, e a versão do
        // programa que gerou
        internal IfcOptions OpcoesDoIfc(string projeto, Disciplina? soDaDisciplina) => new()
        {
            Unidade = _ultimaUnidade,
            Projeto = projeto,
            Autor = Escritorio.Atual.Responsavel.Trim().Length > 0 ? Escritorio.Atual.Responsavel.Trim() : Environment.UserName,
            Organizacao = Escritorio.Atual.Nome,
            Versao = VersaoDoPrograma,
            Disciplinas = soDaDisciplina is { } d ? new HashSet<Disciplina> { d } : null,
        };

        // O exportador sem a caixa de gravar, para os testes: opcionalmente só uma
        // disciplina
        internal IfcResultado GravarIfcDeTeste(string caminho, Disciplina? soDaDisciplina) =>
            Modelo is null ? null : NordaVex.Core.Ifc.IfcExporter.Gravar(Modelo, caminho, OpcoesDoIfc("teste", soDaDisciplina));

        /// <summary>
        /// ToString(3) keeps major.minor.build, for example 1.4.2; "0.8" is used only when the
        /// assembly reports no version.
        /// </summary>
        internal static string VersaoDoPrograma =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.8";

        /// <summary>
        /// This is true only for Visible; both Hidden and Collapsed count as not showing.
        /// </summary>
        internal bool InicioDoProjetoVisivel => InicioDoProjeto.Visibility == Visibility.Visible;

        private void MostrarInicioDoProjeto()
        {
            // Outside project mode the start panel is never built; the user is pointed to NOVO
            // instead.
            if (!EhProjeto)
            {
                Registrar("Projeto novo por modelo é do NordaVex Projeto. No Desenho, use NOVO para uma folha em branco.");
                return;
            }
            // The content is cleared first so that showing the panel again does not stack a second
            // copy of every card and link.
            ConteudoDoInicio.Children.Clear();
            ConteudoDoInicio.Children.Add(new TextBlock
            {
                Text = "Novo projeto",
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextoNormal"),
            });
            // AlturaMinimaDoHistorico is reused here as vertical spacing below the subtitle and
            // above the links.
            ConteudoDoInicio.Children.Add(new TextBlock
            {
                Text = "Escolha um ponto de partida. Os pavimentos, as camadas e a escala já saem prontos — " +
                       "dá para mudar tudo depois.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextoApagado"),
                Margin = new System.Windows.Thickness(0, 6, 0, AlturaMinimaDoHistorico),
            });
            var cartoes = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Each template in the catalog becomes one card, laid out by the wrap panel in catalog
            // order.
            foreach (var modelo in ModelosDeProjeto.Catalogo)
            {
                cartoes.Children.Add(NovoCartaoDeModelo(modelo));
            }
            ConteudoDoInicio.Children.Add(cartoes);
            ConteudoDoInicio.Children.Add(new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, AlturaMinimaDoHistorico, 0, 0),
                Children =
                {
                    NovoLinkDoInicio("Abrir um projeto ou desenho…", () =>
                    {
                        // The panel is hidden before the open command runs, so the open flow
                        // starts with the overlay already gone.
                        EsconderInicioDoProjeto();
                        ExecutarComando(AppCommand.Abrir);
                    }),
                    NovoLinkDoInicio("Continuar com a folha em branco", EsconderInicioDoProjeto),
                },
            });
            // The panel becomes visible only after all of its content has been built.
            InicioDoProjeto.Visibility = Visibility.Visible;
        }

        private void EsconderInicioDoProjeto()
        {
            // The null check covers calls made when InicioDoProjeto is not set. Focus moves to the
            // command box only when the panel was actually showing.
            if (InicioDoProjeto is not null && InicioDoProjeto.Visibility == Visibility.Visible)
            {
                InicioDoProjeto.Visibility = Visibility.Collapsed;
                CommandBox.Focus();
            }
        }
    }
}

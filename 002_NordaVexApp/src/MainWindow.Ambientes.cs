/*
 * Marks rooms ("ambientes") and runs the window's quantity takeoff, drawing audit, layer
 * standardization and management-system setup. To find a room, the code first asks
 * DetectorDeAmbientes for a wall face on the model's current floor. If there is none, RoomFinder
 * looks for a closed outline among the drawing entities returned by the session's spatial index.
 * Each marked room goes into the model through AlterarModelo, and the batch sweep adds all of its
 * rooms in a single AlterarModelo call. Lengths and areas are converted with _ultimaUnidade, the
 * last unit chosen for printing. The takeoff can be drawn as a table, saved as CSV, or packaged as
 * JSON and optionally sent to the configured system address.
 */
using NordaVex.Ai;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Interop;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Io;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Cursors = System.Windows.Input.Cursors;

namespace NordaVex.App;

/// <summary>
/// Ambientes — cômodo detectado a partir das paredes do modelo ou, sem elas,
/// de um contorno fechado do próprio desenho.
/// </summary>
partial class MainWindow
{
    // -- marcar ----------------------------------------------------------------

    /// <summary>Marca o cômodo no ponto: pelas paredes do modelo quando há,
    /// senão pelo próprio desenho. `nomeFixo` pula a pergunta — é o caminho da
    /// varredura em lote.</summary>
    private bool MarcarAmbiente(Point2 ponto, string? nomeFixo = null)
    {
        // Wall detection runs only when a model exists. A face found here wins over any drawing
        // outline, and its contour becomes a Room through ComoRoom.
        var face = Modelo is null ? null
            : DetectorDeAmbientes.Em(Modelo, Modelo.PavimentoAtual, ponto, MetrosPorUnidadeDoDesenho);

        Room? achado = face is not null ? ComoRoom(face.Contorno) : null;

        if (achado is null)
        {
            // Sem parede desenhada: um contorno fechado de linhas já basta para
            // calcular a área.
            double alcance = AlcanceDeBusca();
            var janela = BoundingBox.Vazia;
            janela.Incluir(new Point2(ponto.X - alcance, ponto.Y - alcance));
            janela.Incluir(new Point2(ponto.X + alcance, ponto.Y + alcance));

            // The index result is materialised with ToList before RoomFinder walks it.
            var entidades = _session.Index.Query(janela).ToList();
            achado = RoomFinder.Achar(ponto, entidades, alcance);
        }

        if (achado is null)
        {
            InfoText.Text = "AMBIENTES: não achei um contorno fechado em volta desse ponto. Rode a AUDITORIA para ver se há fresta.";
            return false;
        }

        // An existing room counts as the same room when it contains the new centre and its area
        // differs by less than 0.1% of its own area. For an existing area of 20 units², a new area
        // of 20.015 is treated as a repeat, while 20.05 is not. Both areas are in drawing units.
        bool jaTem = _ambientes.Any(a => a.Contem(achado.Centro)
                                         && System.Math.Abs(a.Area - achado.Area) < a.Area * 0.001);
        if (jaTem)
        {
            InfoText.Text = "AMBIENTES: esse cômodo já está marcado.";
            return false;
        }

        string? sugestao = $"AMBIENTE {_ambientes.Count + 1}";
        // When nomeFixo is given, no dialog appears. Otherwise the prompt shows the area and
        // perimeter converted to metres, with the numbered suggestion prefilled.
        string? nome = nomeFixo ?? PromptDialog.PerguntarTexto(
            this, "Ambiente",
            $"Área: {MeasurementUnits.Formatar(EmMetrosQuadrados(achado.Area))} m²   ·   Perímetro: {MeasurementUnits.Formatar(EmMetros(achado.Perimetro))} m\n\n"
            + "Nome do ambiente:", valorInicial: sugestao);
        // A null answer means the dialog was cancelled, so the method returns false before the
        // model is touched.
        if (nome is null) return false;
        // A blank answer falls back to the suggestion. Any other answer is trimmed and
        // upper-cased, so " sala " becomes "SALA".
        achado.Nome = string.IsNullOrWhiteSpace(nome) ? sugestao : nome.Trim().ToUpperInvariant();

        // livre is true only for rooms taken from a drawing outline rather than a wall face.
        // ElementoDoAmbiente receives it together with the clicked point.
        bool livre = face is null;
        AlterarModelo($"Ambiente {achado.Nome}", () =>
        {
            Modelo!.Acrescentar(ElementoDoAmbiente(achado, ponto, livre));
        });
        return true;
    }

    /// <summary>
    /// Builds a temporary RoomElement with the default Ambiente type only to reuse its Area,
    /// Perimetro and Centro calculations. The Room keeps its own list copy of the contour.
    /// </summary>
    private static Room ComoRoom(IReadOnlyList<Point2> contorno)
    {
        var elemento = new RoomElement { Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Ambiente) };
        elemento.Contorno.AddRange(contorno);
        return new Room
        {
            Contorno = contorno.ToList(),
            Area = elemento.Area,
            Perimetro = elemento.Perimetro,
            Centro = elemento.Centro,
        };
    }

    // -- varredura em lote -----------------------------------------------------

    /// <summary>Acha todos os cômodos no desenho e lista antes de criar.
    /// Retorna a quantidade marcada — zero é cancelamento.</summary>
    private int VarrerAmbientes(bool perguntar = true)
    {
        // An empty drawing returns 0 before any detection, which callers cannot tell apart from a
        // cancelled sweep.
        var bounds = _session.Document.CalculateBounds();
        if (!bounds.TemConteudo) return 0;

        // These are the wall-based candidates. Each one carries its own seed point, which is later
        // handed to ElementoDoAmbiente.
        var paredes = Modelo is null ? new List<ComodoAchado>()
            : DetectorDeAmbientes.SemAmbiente(Modelo, Modelo.PavimentoAtual, MetrosPorUnidadeDoDesenho);

        // The wall graph is used only to drop drawing-outline rooms whose centre falls on a wall
        // face, so the wall candidate is kept instead.
        GrafoDeParedes? grafo = Modelo is null ? null
            : DetectorDeAmbientes.GrafoDo(Modelo, Modelo.PavimentoAtual, MetrosPorUnidadeDoDesenho);

        double alcance = AlcanceDeBusca();
        var achados = new List<Room>();

        // The wait cursor is cleared in finally, so it is reset even if RoomFinder throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Each seed from RoomFinder.Semear (called with 60) runs the same window query and
            // Achar as a single click. Matches from different seeds are collected raw and then
            // merged by RoomFinder.Consolidar.
            foreach (var semente in RoomFinder.Semear(bounds, 60))
            {
                var janela = BoundingBox.Vazia;
                janela.Incluir(new Point2(semente.X - alcance, semente.Y - alcance));
                janela.Incluir(new Point2(semente.X + alcance, semente.Y + alcance));
                var entidades = _session.Index.Query(janela).ToList();

                var cm = RoomFinder.Achar(semente, entidades, alcance);
                if (cm is not null) achados.Add(cm);
            }
        }
        finally { Mouse.OverrideCursor = null; }

        // As paredes do modelo ganham do desenho quando há concorrência — são
        // elas as confiáveis. E o que já está marcado não se repete.
        var livres = RoomFinder.Consolidar(achados)
            .Where(c => !_ambientes.Any(a => a.Contem(c.Centro)))
            .Where(c => grafo is null || grafo.FaceEm(c.Centro) is null)
            .ToList();

        // These three lists are parallel by index: the room, the point handed to
        // ElementoDoAmbiente, and the livre flag. Wall rooms are added first, so they also get the
        // lowest numbers.
        var comodos = new List<Room>();
        var sementes = new List<Point2>();
        var fixos = new List<bool>();

        foreach (var f in paredes)
        {
            comodos.Add(ComoRoom(f.Contorno));
            sementes.Add(f.Semente);
            fixos.Add(false);
        }
        foreach (var r in livres)
        {
            comodos.Add(r);
            // A drawing-outline room has no separate seed, so its centre stands in as the
            // placement point.
            sementes.Add(r.Centro);
            fixos.Add(true);
        }

        // With nothing left after filtering, the method returns 0 without showing the summary.
        if (comodos.Count == 0) return 0;

        // Each summary line shows a right-aligned index of width 3, then the area and perimeter in
        // metres.
        var resumo = new StringBuilder();
        resumo.AppendLine($"A varredura achou {comodos.Count} cômodo(s):");
        resumo.AppendLine();
        int i = 1;
        foreach (var c in comodos)
            resumo.AppendLine($"  {i++,3}.  {MeasurementUnits.Formatar(EmMetrosQuadrados(c.Area)),10} m²   "
                              + $"perímetro {MeasurementUnits.Formatar(EmMetros(c.Perimetro))} m");
        resumo.AppendLine();
        resumo.AppendLine("Eles entram como AMBIENTE 1, AMBIENTE 2… e você renomeia depois");
        resumo.AppendLine("com um duplo clique em cada texto.");
        resumo.AppendLine();
        resumo.AppendLine("A varredura não distingue cômodo de corredor nem de área externa —");
        resumo.AppendLine("confira a lista antes de aceitar.");

        // Passing perguntar = false skips the confirmation. Pressing Cancelar returns 0, the same
        // value as finding nothing.
        if (perguntar && !Dialogos.Relatorio(this, "Ambientes encontrados", resumo.ToString(),
                TomDoAviso.Pergunta, true, "Marcar todos", "Cancelar"))
            return 0;

        // Numbering continues from the current count. With 2 rooms already marked and 3 found, the
        // new names are AMBIENTE 3, 4 and 5.
        int baseNumero = _ambientes.Count;
        for (int j = 0; j < comodos.Count; j++)
            comodos[j].Nome = $"AMBIENTE {baseNumero + j + 1}";

        // All rooms enter in one AlterarModelo call, labelled with the count, instead of one
        // change per room.
        AlterarModelo($"{comodos.Count} ambientes", () =>
        {
            for (int j = 0; j < comodos.Count; j++)
                Modelo!.Acrescentar(ElementoDoAmbiente(comodos[j], sementes[j], fixos[j]));
        });
        return comodos.Count;
    }

    // -- estimativa ------------------------------------------------------------

    private void MostrarQuantitativo()
    {
        if (_session is null) return;

        var unit = _ultimaUnidade;
        // Quantities are taken from every document entity in the last print unit. The same list is
        // then passed to ComAmbientes along with the marked rooms.
        var itens = QuantityTakeoff.Levantar(_session.Document.Entities, unit);
        QuantityTakeoff.ComAmbientes(itens, _ambientes, unit);

        if (itens.Count == 0)
        {
            Dialogos.Avisar(this,
                "Não há o que levantar neste espaço.\n\n" +
                "O quantitativo mede linhas, polilinhas, círculos, hachuras e blocos. " +
                "Texto e cota ficam de fora de propósito.",
                "Quantitativo");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"QUANTITATIVO — desenho em {MeasurementUnits.Sigla(unit)}");
        sb.AppendLine(new string('=', 74));
        sb.AppendLine();
        sb.AppendLine($"{"GRUPO", -22} {"ITEM", -26} {"UN", -4} {"QTD", 12}  OBJ");
        sb.AppendLine(new string('-', 74));

        // The group name prints only on the first row of a run of equal groups; following rows
        // leave that column blank. A group that reappears after a different one prints its name
        // again.
        string? grupoAtual = null;
        foreach (var it in itens)
        {
            // Encurtar limits each text to its column width, so the 74-character ruler stays
            // aligned.
            string grupo = it.Grupo == grupoAtual ? "" : Encurtar(it.Grupo, 22);
            grupoAtual = it.Grupo;
            sb.AppendLine($"{grupo, -22} {Encurtar(it.Descricao, 26), -26} {it.Sigla, -4} " +
                          $"{MeasurementUnits.Formatar(it.Quantidade), 12}  {it.Objetos, 4}");
        }
        sb.AppendLine(new string('-', 74));
        sb.AppendLine();
        sb.AppendLine("A unidade do desenho é a que está escolhida na impressão (" + MeasurementUnits.Sigla(unit) + "). Se estiver errada, todo este quadro está.");
        sb.AppendLine("Troque em Saída → Imprimir e rode de novo.");

        // A true result means the "Salvar / desenhar…" button was pressed; Fechar ends the method
        // here.
        if (!Dialogos.Relatorio(this, "Quantitativo", sb.ToString(),
                TomDoAviso.Informacao, true, "Salvar / desenhar…", "Fechar"))
            return;

        OferecerSaidasDoQuantitativo(itens);
    }

    private void OferecerSaidasDoQuantitativo(List<QuantityItem> itens)
    {
        string[] opcoes =
        {
            "Desenhar o quadro na prancha",
            "Salvar em CSV (abre no Excel)",
            "Enviar para o sistema de gestão",
        };
        // The answer is matched against the option strings. Any other result, including a
        // cancelled dialog, falls through every branch and does nothing.
        var escolha = PromptDialog.PerguntarEscolha(this, "Quantitativo",
            "O que fazer com o levantamento:", opcoes, opcoes[0]);

        if (escolha == opcoes[0])
        {
            // The table spec uses the last text height, and TableTool takes over the interaction
            // from there.
            var spec = QuantityTakeoff.ParaTabela(itens, _ultimaAlturaTexto);
            IniciarFerramenta(new TableTool(_session!, spec));
            return;
        }
        if (escolha == opcoes[1])
        {
            SalvarCsvDoQuantitativo(itens);
            return;
        }
        if (escolha == opcoes[2])
        {
            EnviarQuantitativoAoErp(itens);
        }
    }

    private void SalvarCsvDoQuantitativo(IReadOnlyList<QuantityItem> itens)
    {
        // The default name comes from the open tab's file name plus "-quantitativo.csv", so
        // "planta.dxf" becomes "planta-quantitativo.csv". Without a tab, the name is
        // "quantitativo-quantitativo.csv".
        var diag = new SaveFileDialog
        {
            Title = "Salvar o quantitativo",
            Filter = "Planilha CSV (*.csv)|*.csv",
            FileName = Path.GetFileNameWithoutExtension(_aba?.Source.Caminho ?? "quantitativo")
                       + "-quantitativo.csv",
        };
        if (diag.ShowDialog(this) != true) return;

        try
        {
            // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs read the
            // accented text as UTF-8.
            File.WriteAllText(diag.FileName, QuantityTakeoff.ParaCsv(itens), new UTF8Encoding(true));
            Registrar($"Quantitativo salvo em {Path.GetFileName(diag.FileName)}.");
        }
        catch (System.Exception ex)
        {
            // Any write failure is shown to the user; no log line is written in that case.
            Dialogos.Erro(this, "Não foi possível salvar o CSV:\n" + ex.Message, "NordaVex");
        }
    }

    private async void EnviarQuantitativoAoErp(IReadOnlyList<QuantityItem> itens)
    {
        // The package is built before any dialog appears, and its Desenho value feeds the default
        // file name below.
        var pacote = ErpBridge.Empacotar(itens, _aba?.Source.Caminho ?? "desenho",
                                         MeasurementUnits.Sigla(_ultimaUnidade));

        var diag = new SaveFileDialog
        {
            Title = "Quantitativo para o sistema de gestão",
            Filter = "Quantitativo (*.json)|*.json",
            FileName = Path.GetFileNameWithoutExtension(pacote.Desenho) + "-quantitativo.json",
        };
        if (diag.ShowDialog(this) != true) return;

        try
        {
            // JSON is written without a byte-order mark. The file is written before any network
            // step, and a write failure returns before sending.
            File.WriteAllText(diag.FileName, ErpBridge.ParaJson(pacote), new UTF8Encoding(false));
        }
        catch (System.Exception ex)
        {
            Dialogos.Erro(this, "Não foi possível gravar o arquivo:\n" + ex.Message, "NordaVex");
            return;
        }
        Registrar($"Quantitativo gravado em {Path.GetFileName(diag.FileName)}.");

        // Without a configured address, the process stops after the file, with a notice on how to
        // set one.
        if (_config.UrlDoSistema.Length == 0)
        {
            Dialogos.Avisar(this,
                $"O arquivo foi gravado com {pacote.Itens.Count} item(ns).\n\n" +
                "Para mandar direto ao sistema de gestão (como modelo de orçamento), configure o endereço com o comando SISTEMA.\n\n" +
                "O desenho não sai da máquina — só estes números.",
                "Quantitativo");
            return;
        }

        // Sending needs an explicit yes, even though the file has already been saved.
        if (!Dialogos.Confirmar(this,
                $"O arquivo foi gravado com {pacote.Itens.Count} item(ns).\n\n" +
                "Mandar também ao sistema de gestão, como modelo de orçamento? Primeiro vem a prévia.",
                "Quantitativo", sim: "Sim", nao: "Não", perigoso: false))
            return;

        // A null status is not logged; any other status text goes to Registrar.
        string? status = await EnvioAoSite.OrcamentoAsync(this, _config.UrlDoSistema, pacote);
        if (status is not null) Registrar(status);
    }

    private void CotarAutomatico()
    {
        // Automatic dimensioning runs as the COTARAUTO interactive command, and the async work is
        // handed to ExecutarComandoInterativo.
        ExecutarComandoInterativo("COTARAUTO", CotarAutomaticoAsync);
    }

    /// <summary>Camada das cotas — a FLEX-COTA quando existe.</summary>
    private NordaVex.Core.Model.Layer CamadaDeCotas() =>
        _session!.Document.Layers.FirstOrDefault(l =>
            l.Name.Equals("FLEX-COTA", System.StringComparison.OrdinalIgnoreCase))
        ?? _session.ActiveLayer;

    // -- auditoria -------------------------------------------------------------

    private void AuditarDesenho()
    {
        if (_session is null) return;

        // The tolerance is 5 mm expressed in drawing units: 0.005 m divided by metres per unit.
        // With millimetres (0.001 m per unit) it is 5 units; with metres it is 0.005.
        double tol = (0.005 / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade));

        Mouse.OverrideCursor = Cursors.Wait;
        List<AuditFinding> achados;
        try { achados = DrawingAudit.Auditar(_session.Document, _session.Index, tol); }
        finally { Mouse.OverrideCursor = null; }

        if (achados.Count == 0)
        {
            Dialogos.Avisar(this,
                "A auditoria não achou nada.\n\n" +
                "Sem linha duplicada, sem contorno aberto, sem segmento de comprimento zero, " +
                "sem texto fora de escala e sem referência quebrada.",
                "Auditoria");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"AUDITORIA — {achados.Count} achado(s)");
        sb.AppendLine(new string('=', 74));
        // Categories with more errors come first; ties are broken by the total number of findings.
        foreach (var grupo in achados
                     .GroupBy(a => a.Categoria)
                     .OrderByDescending(g => g.Count(a => a.Gravidade == AuditSeverity.Erro))
                     .ThenByDescending(g => g.Count()))
        {
            sb.AppendLine();
            sb.AppendLine($"{grupo.Key.ToUpperInvariant()}  ({grupo.Count()})");
            // Each category lists at most 30 findings, and the rest are summarised as a count.
            foreach (var a in grupo.Take(30))
            {
                string mark = a.Gravidade == AuditSeverity.Erro ? "!" : "·";
                // Point2.Origin means "no location", so a finding exactly at the origin also
                // prints without coordinates.
                string onde = a.Onde == Point2.Origin ? ""
                    : $"   [{a.Onde.X:0.#}, {a.Onde.Y:0.#}]";
                sb.AppendLine($"  {mark} {a.Descricao}{onde}");
            }
            if (grupo.Count() > 30)
                sb.AppendLine($"    … e mais {grupo.Count() - 30}.");
        }
        sb.AppendLine();
        sb.AppendLine(new string('-', 74));
        sb.AppendLine("Nada foi alterado. A auditoria só olha.");

        // The report uses the warning tone as soon as any single finding is an error.
        Dialogos.Relatorio(this, "Auditoria do desenho", sb.ToString(),
            achados.Any(a => a.Gravidade == AuditSeverity.Erro)
                ? TomDoAviso.Atencao : TomDoAviso.Informacao);
    }

    // -- camadas: padrão CAD ---------------------------------------------------

    private void PadronizarCamadas()
    {
        if (_session is null) return;

        // Suggestions come from the document together with the user's configured mapping
        // (DeParaDeCamadas).
        var sugestoes = LayerStandard.Sugerir(_session.Document, _config.DeParaDeCamadas);
        if (sugestoes.Count == 0)
        {
            Dialogos.Avisar(this,
                "Não há nada a padronizar.\n\n" +
                "Ou as camadas já estão no padrão de camadas do NordaVex, ou os nomes delas não " +
                "lembram nenhuma das categorias conhecidas — e nesse caso renomear por chute seria " +
                "pior do que deixar como está.",
                "Padronizar camadas");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("As camadas abaixo seriam renomeadas:");
        sb.AppendLine();
        sb.AppendLine($"{"OBJETOS", 8}   {"DE", -32} PARA");
        sb.AppendLine(new string('-', 74));
        foreach (var s in sugestoes)
        {
            sb.AppendLine($"{s.Objetos, 8}   {Encurtar(s.Origem.Name, 32), -32} {s.Destino.Nome}");
        }
        sb.AppendLine(new string('-', 74));
        sb.AppendLine();
        sb.AppendLine("Os objetos mudam de camada; a camada antiga NÃO é apagada — ela pode");
        sb.AppendLine("guardar tipo de linha ou travamento definidos de propósito. Vazia, o");
        sb.AppendLine("comando LIMPAR a remove.");
        sb.AppendLine();
        sb.AppendLine("Um Ctrl+Z desfaz tudo de uma vez.");

        if (!Dialogos.Relatorio(this, "Padronizar camadas", sb.ToString(),
                TomDoAviso.Atencao, confirmar: true, sim: "Padronizar"))
            return;

        // These are parallel lists, entity and target layer, filled per suggestion. Entities are
        // matched by reference to the origin layer, and every suggestion scans all entities.
        var entidades = new List<Entity>();
        var destinos = new List<Layer>();
        foreach (var s in sugestoes)
        {
            // GarantirCamada runs for each suggestion before the entity scan.
            var destino = LayerStandard.GarantirCamada(_session.Document, s.Destino);
            foreach (var e in _session.Document.Entities)
                if (ReferenceEquals(e.Layer, s.Origem))
                {
                    entidades.Add(e);
                    destinos.Add(destino);
                }
        }

        if (entidades.Count == 0)
        {
            Registrar("PADRONIZAR: as camadas sugeridas não têm objetos neste espaço.");
            return;
        }

        // All moves go through a single ChangeLayersCommand. The layer panel is then refreshed and
        // a rebuild is scheduled.
        _session.Run(new ChangeLayersCommand(entidades, destinos, "Padronizar camadas"));
        AtualizarPainelDeCamadas();
        AgendarReconstrucao();
        Registrar($"{entidades.Count:N0} objeto(s) movidos para o padrão de camadas do NordaVex. Ctrl+Z desfaz.");
    }

    // -- sistema de gestão -----------------------------------------------------

    private async void ConfigurarSistemaDeGestao()
    {
        // The local library is loaded only to report how many compositions are already present.
        var biblioteca = ErpBridge.CarregarBiblioteca(_config.PastaDeComposicoes, comAPlanilha: false);
        string estado = biblioteca.Count > 0
            ? $"{biblioteca.Count} composição(ões) na máquina."
            : "Nenhuma composição na máquina — o quantitativo sai sem preço.";

        var url = PromptDialog.PerguntarTexto(this, "Sistema de gestão",
            "Endereço do sistema da Norvale (ex.: app.norvale.example).\n" +
            "Deixe em branco para trabalhar com uma pasta de arquivos.\n\n" + estado,
            valorInicial: _config.UrlDoSistema);
        // Cancelling here changes nothing. Once a value is given, the trimmed address is stored
        // right away, even if a later step is cancelled.
        if (url is null) return;
        _config.UrlDoSistema = url.Trim();

        if (_config.UrlDoSistema.Length > 0)
        {
            var token = PromptDialog.PerguntarTexto(this, "Sistema de gestão",
                "Token da API do NordaVex (o FLEX_API_TOKEN do servidor).\n" +
                "Fica cifrado nesta conta do Windows; em branco mantém o que já está guardado.",
                valorInicial: "");
            if (token is null) return;
            // A blank token keeps whatever ChaveDoSite already holds.
            if (token.Trim().Length > 0) ChaveDoSite.Gravar(token);

            Mouse.OverrideCursor = Cursors.Wait;
            (CompositionLibrary biblio, string? erro) resultado;
            // The wait cursor stays on during the download and is cleared in finally, whether or
            // not the download fails.
            try { resultado = await SiteDaFlex.BaixarComposicoesAsync(_config.UrlDoSistema); }
            finally { Mouse.OverrideCursor = null; }

            // On a download error the method returns, and the address just entered stays saved.
            if (resultado.erro is not null)
            {
                Dialogos.Alertar(this,
                    "Não consegui baixar as composições do sistema:\n\n" + resultado.erro +
                    "\n\nO programa segue com a cópia que já estava na máquina.",
                    "Sistema de gestão");
                return;
            }
            // Deixa de ler uma pasta local que ficaria defasada calada.
            _config.PastaDeComposicoes = "";
            Dialogos.Avisar(this,
                $"{resultado.biblio.Count} composição(ões) baixadas do sistema e guardadas na máquina.\n\n" +
                "A cópia local é usada quando não houver internet — o programa não depende de rede " +
                "para desenhar.",
                "Sistema de gestão");
            Registrar($"Biblioteca de composições baixada do sistema: {resultado.biblio.Count} itens.");
            return;
        }

        // This folder branch runs only when the address was left blank.
        var pasta = PromptDialog.PerguntarTexto(this, "Sistema de gestão",
            "Pasta com os arquivos composicoes*.json do sistema de gestão.\n" +
            "Deixe em branco para trabalhar só com a cópia local.",
            valorInicial: _config.PastaDeComposicoes);
        if (pasta is null) return;
        _config.PastaDeComposicoes = pasta.Trim();

        // The library is reloaded from the new folder so the message reflects what was actually
        // found there.
        var carregada = ErpBridge.CarregarBiblioteca(_config.PastaDeComposicoes, comAPlanilha: false);
        Dialogos.Avisar(this,
            carregada.Count > 0
                ? $"{carregada.Count} composição(ões) carregadas e copiadas para a máquina.\n\n" +
                  "A cópia local é usada quando a pasta não estiver acessível — o programa não depende " +
                  "de rede para desenhar."
                : "Nenhuma composição foi encontrada nessa pasta.\n\n" +
                  "O programa segue funcionando; o quantitativo apenas sai sem preço.",
            "Sistema de gestão");
        Registrar(carregada.Count > 0
            ? $"Biblioteca de composições: {carregada.Count} itens."
            : "Biblioteca de composições vazia.");
    }

    /// <summary>Alcance da varredura do cômodo livre: a maior dimensão do
    /// desenho, ou 1000 quando ele está vazio.</summary>
    private double AlcanceDeBusca()
    {
        var b = _session!.Document.CalculateBounds();
        if (!b.TemConteudo) return 1000;
        return System.Math.Max(b.Largura, b.Altura);
    }

    /// <summary>Unidade do desenho em metros.</summary>
    private double EmMetros(double unidades) =>
        MeasurementUnits.ParaMetros(unidades, _ultimaUnidade);

    /// <summary>
    /// Uses the same _ultimaUnidade as EmMetros, so the area and perimeter shown side by side
    /// always share one unit conversion.
    /// </summary>
    private double EmMetrosQuadrados(double unidadesQuadradas) =>
        MeasurementUnits.ParaMetrosQuadrados(unidadesQuadradas, _ultimaUnidade);
}

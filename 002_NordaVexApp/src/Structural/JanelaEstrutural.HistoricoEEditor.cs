using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Sections;
using NordaVex.App.Structural.Formularios;
using SkiaSharp;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural
{
    // ---------- o histórico do projeto (Ctrl+Z / Ctrl+Y) ----------

    /// <summary>Começa o histórico no projeto atual: nada antes dele para desfazer.</summary>
    private void ZerarHistorico()
    {
        _desfazer.Clear();
        _refazer.Clear();
        _ultimoProjeto = _projeto;
    }

    /// <summary>Guarda a versão anterior do projeto quando ele mudou — é ela que o Desfazer repõe.</summary>
    private void AnotarNoHistorico()
    {
        // While a step is being replayed, swapping _projeto is not a user edit. Recording it here
        // would push the restored state back onto the undo list and clear the redo list.
        if (_voltandoNoHistorico) return;
        // Versions are compared by their calculation JSON, so a new record instance with the same
        // calculation content adds no undo step. The reference check skips the serialisation when
        // nothing was replaced.
        if (_ultimoProjeto is not null && !ReferenceEquals(_ultimoProjeto, _projeto)
            && JsonDoCalculo(_ultimoProjeto) != JsonDoCalculo(_projeto))
        {
            _desfazer.Add(_ultimoProjeto);
            // The cap drops the oldest entry first. If TetoDoHistorico were 50, the 51st push
            // would remove index 0 and keep the count at 50.
            if (_desfazer.Count > TetoDoHistorico) _desfazer.RemoveAt(0);
            // A new edit after an undo discards the redo branch, so redo never reapplies a state
            // that no longer follows from the current one.
            _refazer.Clear();
        }
        // The baseline always moves to the current project, even when nothing was recorded, so the
        // next comparison is against the latest state.
        _ultimoProjeto = _projeto;
    }

    private void DesfazerProjeto() => VoltarNoHistorico(_desfazer, _refazer, "Desfeito.");

    private void RefazerProjeto() => VoltarNoHistorico(_refazer, _desfazer, "Refeito.");

    private void VoltarNoHistorico(List<ProjetoDeGalpao> de, List<ProjetoDeGalpao> para, string recado)
    {
        if (de.Count == 0) { StatusText.Text = "Não há o que " + (ReferenceEquals(de, _desfazer) ? "desfazer." : "refazer."); return; }
        // The current project goes onto the opposite list before it is replaced, so an undo
        // followed by a redo returns to the same instance.
        para.Add(_projeto);
        // The end of each list is its top, holding the most recent entry. Undo and redo both take
        // and push at the end.
        _projeto = de[^1];
        de.RemoveAt(de.Count - 1);
        // AnotarNoHistorico returns early while this flag is set, so nothing run during the replay
        // can record the swap as a new edit.
        _voltandoNoHistorico = true;
        try
        {
            // The baseline is set to the restored project before ProjetoMudou runs. Otherwise the
            // next real edit would be compared against the version that was just left.
            _ultimoProjeto = _projeto;
            // Dropping the editor makes GarantirEditor build a new one from the restored tesoura
            // geometry, instead of keeping the geometry of the version that was left.
            _editor = null;
            ProjetoMudou();
            MostrarEtapa(_etapa);
        }
        finally { _voltandoNoHistorico = false; }
        StatusText.Text = recado;
    }

    // ---------- os sinais das etapas ----------

    /// <summary>O sinal de uma parte do galpão na lista de etapas, pelo estado que o resumo do resultado dá.</summary>
    private static (SinalDaEtapa Sinal, string Dica) SinalDasEstruturas(ParteDoGalpao parte, GalpaoCalculado? calc)
    {
        // Without a calculation, or when the part is absent from it, the stage shows no sign and
        // no tip.
        if (calc is null) return (SinalDaEtapa.Nenhum, null);
        var estado = ResumoDoResultado.Parte(calc, parte);
        if (!estado.Existe) return (SinalDaEtapa.Nenhum, null);
        // P0 formats the utilisation as a whole percentage, so 0.873 shows as about 87%.
        return estado.Passa
            ? (SinalDaEtapa.Ok, $"Atendida — aproveitamento {estado.Aproveitamento:P0}")
            : (SinalDaEtapa.Reprova, $"{estado.Reprovadas} verificação(ões) não atendida(s)");
    }

    // ---------- o editor da tesoura ----------

    /// <summary>O editor da tesoura, criado na primeira vez a partir da tesoura do projeto.</summary>
    private EditorDeTesoura? GarantirEditor()
    {
        if (_editor is not null) return _editor;
        var editor = new EditorDeTesoura(_projeto.GeometriaDaTesoura);
        var edicao = new EdicaoDaTesoura { janela = this, editor = editor };
        editor.Mudou += edicao.AoMudarGeometria;
        editor.Redesenhar += edicao.AoAtualizarEditor;
        editor.SelecaoMudou += AgendarRemontarDoEditor;
        // The editor starts with the tool whose button is checked. If none is, FirstOrDefault
        // yields a default pair, whose Key is the enum's default value.
        editor.Ferramenta = _botoesDeFerramenta.FirstOrDefault(b => b.Value.IsChecked == true).Key;
        _editor = editor;
        return editor;
    }

    private void MontarEditor()
    {
        // In the code shown, GarantirEditor always returns an editor, either the cached one or a
        // new one.
        var editor = GarantirEditor()!;
        Titulo("Editar a tesoura");
        Explicacao("Arraste os nós, desenhe e apague barras, ponha terças — a barra de ferramentas fica em cima do desenho. " +
                   "A tesoura desenhada passa a mandar no cálculo.");
        _caixaDaSimetria = Marcar("Simetria (o outro lado acompanha)", editor.Simetria, v => editor.Simetria = v, "", null, false);
        var fila = new WrapPanel();
        _botaoDesfazer = Botao("Desfazer", editor.Desfazer, "Ctrl+Z", fila);
        _botaoRefazer = Botao("Refazer", editor.Refazer, "Ctrl+Y", fila);
        Botao("Espelhar o lado esquerdo", editor.EspelharLadoEsquerdo, "", fila);
        // The discard button appears only when a drawn tesoura exists to discard.
        if (_projeto.TesouraPersonalizada is not null)
            Botao("Descartar a tesoura desenhada", DescartarTesouraEditada, "volta à tesoura gerada pela forma e pelo padrão", fila);
        Formulario.Children.Add(fila);
        // The buttons reflect the editor's state when the form is built.
        _botaoDesfazer.IsEnabled = editor.PodeDesfazer;
        _botaoRefazer.IsEnabled = editor.PodeRefazer;
        var partes = new PartesDoEditor { editor = editor };
        Numero("Partes ao dividir uma barra", editor.Partes, partes.DefinirPartes, "", null, false);
        if (editor.NoSelecionado >= 0) MontarNoEscolhido(editor);
        MontarTabelaDeNos(editor);
        MontarBibliotecaDeTesouras(editor);
    }

    /// <summary>Uma ferramenta por botão, em cima do desenho; só aparece na etapa de editar a tesoura.</summary>
    private void MontarBarraDoEditor()
    {
        foreach (var f in Enum.GetValues<FerramentaDoEditor>())
        {
            var botao = new ToggleButton { Content = NomeDaFerramenta(f), Padding = new(8, 2, 8, 2), Margin = new(0, 0, 4, 0), IsChecked = f == FerramentaDoEditor.Mover };
            // The foreach variable is fresh on each iteration, so every button captures its own
            // tool.
            botao.Click += (_, _) => EscolherFerramenta(f);
            _botoesDeFerramenta[f] = botao;
            BarraDoEditor.Children.Add(botao);
        }
    }

    private static string NomeDaFerramenta(FerramentaDoEditor f) => f switch
    {
        FerramentaDoEditor.Mover => "Mover",
        FerramentaDoEditor.No => "Nó",
        FerramentaDoEditor.Barra => "Barra",
        FerramentaDoEditor.Apagar => "Apagar",
        FerramentaDoEditor.Terca => "Terça",
        FerramentaDoEditor.Dividir => "Dividir",
        _ => f.ToString(),
    };

    private void EscolherFerramenta(FerramentaDoEditor f)
    {
        if (_editor is not null) _editor.Ferramenta = f;
        // A ToggleButton flips itself on click. This loop restores one-checked-at-a-time
        // behaviour, and re-checks the clicked button if the click had unchecked it.
        foreach (var (chave, botao) in _botoesDeFerramenta) botao.IsChecked = chave == f;
    }

    /// <summary>Remonta o formulário do editor uma vez só, depois que o gesto em curso termina.</summary>
    private void AgendarRemontarDoEditor()
    {
        // Repeated selection changes during one gesture collapse into a single deferred rebuild.
        if (_remontarAgendado) return;
        _remontarAgendado = true;
        Adiar(() =>
        {
            // The flag is cleared before rebuilding, so a selection change made during the rebuild
            // schedules another one.
            _remontarAgendado = false;
            // The form is rebuilt only if the window is still on the edit stage when the deferred
            // call runs.
            if (_etapa == EtapaDoCalculo.EditarTesoura) MostrarEtapa(_etapa);
        });
    }

    /// <summary>Roda uma edição do editor e diz na barra o recado dela.</summary>
    private void RodarEdicao(Action edicao)
    {
        edicao();
        // Only a non-empty message replaces the status text. An edit that gives no message leaves
        // the previous one showing.
        if (_editor is { Recado.Length: > 0 } ed) StatusText.Text = ed.Recado;
        Desenho.InvalidateVisual();
    }

    /// <summary>Enter no último campo da linha: o foco sai dela, e a saída confirma o que foi digitado.</summary>
    private void FocarNoDesenho(Panel linha) => Desenho.Focus();

    // ---------- o cálculo em segundo plano ----------

    /// <summary>Escolhe a barra do pórtico mais carregada, para a vista e os resultados abrirem nela.</summary>
    private void FocarNaVerificaoMaisCarregada()
    {
        if (_calculado is null) return;
        // If no bar is returned, the chosen bar becomes null.
        _barraEscolhida = ResumoDoResultado.PioresBarras(_calculado, 1).FirstOrDefault()?.Id;
        Desenho.InvalidateVisual();
    }

    /// <summary>O que vem depois de um cálculo que terminou: o recado e a etapa remontada com ele.</summary>
    private void CalcularDepois()
    {
        if (_calculado is null) return;
        StatusText.Text = _calculado.Passa
            ? "Cálculo concluído: todas as verificações foram atendidas."
            : "Cálculo concluído: HÁ VERIFICAÇÕES NÃO ATENDIDAS — veja os Resultados.";
        MostrarResultadosPossiveis();
    }

    /// <summary>Remonta a etapa na tela com o resultado que houver.</summary>
    private void MostrarResultadosPossiveis()
    {
        _lista.Atualizar();
        MostrarEtapa(_etapa);
    }

    /// <summary>Confere o galpão inteiro no espaço, fora da tela; o resultado entra se ainda for deste cálculo.</summary>
    private async void ConferirNoEspaco()
    {
        if (_calculado is not { } c) { StatusText.Text = "Calcule o galpão (F5) antes de conferir no espaço."; return; }
        EsquecerEspaco();
        var cancelar = new CancellationTokenSource();
        // The token's identity marks this run as current. The continuation and the catch both
        // compare against it.
        _espacoEmCurso = cancelar;
        StatusText.Text = "Conferindo no espaço…";
        _lista.Atualizar();
        if (_etapa == EtapaDoCalculo.Espaco) MostrarEtapa(_etapa);   // o botão vira Interromper
        try
        {
            var e = await Task.Run(new CalculoEspacialEmSegundoPlano { c = c, o = _opcoesDoEspaco, cancelar = cancelar }.Calcular);
            // A newer check or EsquecerEspaco replaced the token, so this result belongs to an
            // older calculation and is dropped.
            if (!ReferenceEquals(_espacoEmCurso, cancelar)) return;
            _espacoEmCurso = null;
            // The result is adopted with c, the calculation captured at the start, not whatever
            // _calculado holds now.
            AdotarEspacial(c, e);
        }
        catch (Exception ex)
        {
            // A check that was superseded or forgotten leaves the screen to the newer state.
            if (!ReferenceEquals(_espacoEmCurso, cancelar)) return;
            _espacoEmCurso = null;
            // Cancellation is reported as an interruption and any other exception as a failure,
            // with its message.
            StatusText.Text = ex is OperationCanceledException ? "Conferência no espaço interrompida." : "A conferência no espaço falhou: " + ex.Message;
            _lista.Atualizar();
            if (_etapa == EtapaDoCalculo.Espaco) MostrarEtapa(_etapa);
        }
    }

    // ---------- formulários das etapas ----------

    private void MontarCargas()
    {
        Titulo("Cargas — NBR 6120");
        Explicacao("As cargas permanentes e a sobrecarga da cobertura, por m² de telhado. O vento tem a etapa dele.");
        // Each field replaces _projeto with a modified copy through a with expression, leaving the
        // previous instance untouched.
        Numero("Peso da cobertura (kN/m²)", _projeto.PesoDaCoberturaKnM2, v => _projeto = _projeto with { PesoDaCoberturaKnM2 = v },
            "telha, fixações e terças leves — 0,10 é a telha de aço com as fixações");
        Numero("Sobrecarga (kN/m²)", _projeto.SobrecargaKnM2, v => _projeto = _projeto with { SobrecargaKnM2 = v },
            "NBR 6120: 0,25 kN/m² na cobertura comum");
        Numero("Painéis solares (kN/m²)", _projeto.PaineisSolaresKnM2, v => _projeto = _projeto with { PaineisSolaresKnM2 = v }, "0: sem painéis");
        Numero("Forro pendurado (kN/m²)", _projeto.ForroKnM2, v => _projeto = _projeto with { ForroKnM2 = v }, "0: sem forro");
        Subtitulo("Carga pendurada na tesoura");
        Numero("Carga (kN)", _projeto.CargaPenduradaKn, v => _projeto = _projeto with { CargaPenduradaKn = v }, "talha, monovia ou equipamento; 0: nenhuma");
        Numero("Posição a partir do apoio esquerdo (m)", _projeto.PosicaoDaCargaPenduradaM, v => _projeto = _projeto with { PosicaoDaCargaPenduradaM = v });
        MontarPaineisETercas();
    }

    private void MontarPilarEFundacao()
    {
        Titulo("Pilar e fundação");
        Escolha("Pilar", Enum.GetValues<TipoDePilar>(), _projeto.TipoDePilar,
            t => t == TipoDePilar.PreMoldadoDeConcreto ? "Concreto pré-moldado" : "Perfil metálico", MudarTipoDePilar);
        Marcar("Base engastada", _projeto.BaseEngastada, MudarBaseEngastada, "desmarcado: base rotulada");
        Numero("Travamento do pilar (m) — 0: sem travamento", _projeto.TravamentoDoPilarM, MudarTravamentoDoPilar);
        Numero("Deslocamento do topo: H / …", _projeto.DivisorDoDeslocamentoHorizontal, MudarDivisorDoDeslocamento, "o limite do deslocamento horizontal do topo do pilar");
        Marcar("Contraventamento nas paredes", _projeto.ContraventamentoNasParedes, MudarContraventamento);
        if (_projeto.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            Subtitulo("O pilar de concreto — NBR 6118 e NBR 9062");
            // Each dimension is passed together with the current value of the other, so editing
            // one keeps the other unchanged.
            Numero("Largura da seção (m)", _projeto.PilarBM, v => MudarSecaoDoPilar((v, _projeto.PilarHM)));
            Numero("Altura da seção (m)", _projeto.PilarHM, v => MudarSecaoDoPilar((_projeto.PilarBM, v)));
            Escolha("Concreto", ConcreteGrade.Catalogo, _projeto.ConcretoDoPilar, g => g.Nome, MudarConcretoDoPilar, "", 160);
            Escolha("Concreto na idade do içamento", ConcreteGrade.Catalogo, _projeto.ConcretoNaIdadeDeIcamento, g => g.Nome, MudarConcretoNoIcamento, "", 160);
            Escolha("Aço da armadura", RebarGrade.Catalogo, _projeto.AcoDaArmadura, a => a.Nome, MudarAcoDaArmadura, "", 160);
            Escolha("Interface do cálice", Enum.GetValues<InterfaceDoCalice>(), _projeto.InterfaceDoCalice, i => i.ToString(), MudarInterfaceDoCalice, "", 200);
            Numero("Umidade relativa (%)", _projeto.UmidadeRelativaPercentual, MudarUmidade, "para a fluência");
            Numero("Idade no carregamento (dias)", _projeto.IdadeNoCarregamentoDias, MudarIdadeNoCarregamento);
            // A null coefficient is shown as 0, which the label reads as taken from the standard.
            Numero("Coeficiente de fluência — 0: pela norma", _projeto.CoeficienteDeFluencia ?? 0, MudarCoeficienteDeFluencia);
            MontarPlacas();
        }

        Subtitulo("Fundação");
        Marcar("Estacas (com bloco)", _projeto.ComEstacas, MudarComEstacas, "desmarcado: sapata");
        // Everything below applies only to piles. With a spread footing the form ends here.
        if (!_projeto.ComEstacas) return;
        var fundacao = new EdicaoDaFundacao { janela = this, linhas = new(), };
        Escolha("Estaca", Enum.GetValues<TipoDeEstaca>(), _projeto.TipoDeEstaca, EstacaPeloSpt.Nome, fundacao.DefinirTipoDeEstaca, "", 200);
        Numero("Diâmetro (m)", _projeto.DiametroDaEstacaM, fundacao.DefinirDiametro);
        Numero("Profundidade (m)", _projeto.ProfundidadeDaEstacaM, fundacao.DefinirProfundidade);
        Numero("Carga admissível (kN) — 0: pela sondagem", _projeto.CargaAdmissivelDaEstacaKn, fundacao.DefinirCargaAdmissivel);

        Subtitulo("Sondagem (SPT)");
        // A null sounding shows as an empty grid.
        foreach (var l in _projeto.Sondagem ?? [])
            fundacao.linhas.Add(new LinhaDeSondagem { Profundidade = l.ProfundidadeM, N = l.N, Solo = EstacaPeloSpt.Nome(l.Solo) });
        var grade = GradeDaSondagem(fundacao.linhas, 260);
        grade.CellEditEnding += fundacao.AoTerminarEdicao;
        fundacao.linhas.CollectionChanged += fundacao.AoMudarLinhas;
        Formulario.Children.Add(grade);
        var fila = new WrapPanel();
        var mais = new Button { Content = "+ Linha", Padding = new(12, 4, 12, 4), Margin = new(0, 4, 8, 4) };
        mais.Click += fundacao.AoAdicionarLinha;
        var limpar = new Button { Content = "Limpar", Padding = new(12, 4, 12, 4), Margin = new(0, 4, 8, 4) };
        limpar.Click += fundacao.AoLimpar;
        fila.Children.Add(mais);
        fila.Children.Add(limpar);
        Formulario.Children.Add(fila);
    }

    /// <summary>A grade editável da sondagem (profundidade, N e solo), do galpão e da estrutura livre.</summary>
    internal static DataGrid GradeDaSondagem(IEnumerable<LinhaDeSondagem> linhas, double alturaMaxima)
    {
        // CanUserAddRows is off, so new rows come only from the "+ Linha" button.
        var grade = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = linhas, MaxHeight = alturaMaxima, Margin = new(0, 4, 0, 4) };
        grade.Columns.Add(new DataGridTextColumn { Header = "Profundidade (m)", Binding = new System.Windows.Data.Binding(nameof(LinhaDeSondagem.Profundidade)) });
        grade.Columns.Add(new DataGridTextColumn { Header = "N (SPT)", Binding = new System.Windows.Data.Binding(nameof(LinhaDeSondagem.N)) });
        grade.Columns.Add(new DataGridComboBoxColumn { Header = "Solo", ItemsSource = NomesDeSolo, SelectedItemBinding = new System.Windows.Data.Binding(nameof(LinhaDeSondagem.Solo)) });
        return grade;
    }

    private void MontarListaDeMaterial()
    {
        Titulo("Lista de material");
        if (_calculado is not { } c)
        {
            Explicacao("A lista sai do cálculo: calcule o galpão (F5).");
            return;
        }
        if (_desatualizado) Alerta("A lista é do cálculo de antes da última mudança. Calcule de novo (F5).");
        var grade = Grade(420);
        Coluna(grade, "Peça", nameof(ItemDeMaterial.Peca), 160);
        Coluna(grade, "Perfil", nameof(ItemDeMaterial.Perfil), 120);
        Coluna(grade, "Qtd.", nameof(ItemDeMaterial.Quantidade), 50);
        Coluna(grade, "Comprimento (m)", nameof(ItemDeMaterial.ComprimentoTotal), 90);
        Coluna(grade, "Massa (kg)", nameof(ItemDeMaterial.MassaTotal), 80);
        Coluna(grade, "Pintura (m²)", nameof(ItemDeMaterial.AreaDePinturaM2), 80);
        grade.ItemsSource = c.ListaDeMaterial;
        Formulario.Children.Add(grade);
        Explicacao($"Massa total de aço: {c.MassaDeAco:N0} kg · {c.ConsumoPorM2:N1} kg/m² · pintura {c.AreaDePinturaM2:N0} m².");
    }

    /// <summary>As barras do pórtico em tabela; escolher uma linha escolhe a barra no desenho.</summary>
    private void MontarTabelaDeBarras(GalpaoCalculado c)
    {
        var grade = Grade(320);
        // Missing envelope or utilisation data becomes an empty dictionary so rows can still be
        // built. -1 stands for no chosen bar.
        var tabela = new TabelaDeBarras
        {
            c = c, grade = grade, janela = this, id = _barraEscolhida ?? -1,
            envoltoria = _envoltoria ?? new Dictionary<int, (double, double)>(),
            aproveitamentos = AproveitamentosDoCalculo() ?? new Dictionary<int, double>(),
        };
        Coluna(grade, "Barra", nameof(LinhaDeBarra.Id), 50);
        Coluna(grade, "Grupo", nameof(LinhaDeBarra.Grupo), 110);
        Coluna(grade, "Perfil", nameof(LinhaDeBarra.Perfil), 110);
        Coluna(grade, "L (m)", nameof(LinhaDeBarra.L), 60);
        Coluna(grade, "Tração (kN)", nameof(LinhaDeBarra.Tracao), 80);
        Coluna(grade, "Compressão (kN)", nameof(LinhaDeBarra.Compressao), 90);
        Coluna(grade, "Aproveitamento", nameof(LinhaDeBarra.Aproveitamento), 90);
        Coluna(grade, "Crítica", nameof(LinhaDeBarra.Critica), 160);
        var linhas = c.Modelo.Portico.Barras.Select(tabela.CriarLinha).ToList();
        grade.ItemsSource = linhas;
        grade.SelectedItem = linhas.FirstOrDefault(tabela.EhABarra);
        grade.SelectionChanged += tabela.GradeSelecionou;
        Formulario.Children.Add(grade);
    }

    /// <summary>O gráfico do estudo de alternativas: uma coluna de custo por alternativa, em partes por grupo.</summary>
    private void DesenharGraficoDeCusto(SKCanvas canvas, SKRect area)
    {
        // Alternatives without a budget are skipped. Each column is split into one segment per
        // item group, with that group's totals summed.
        var barras = (_alternativas ?? []).Where(a => a.Orcamento is not null)
            .Select(a => new GraficoDeCusto.Barra(a.Descricao,
                a.Orcamento!.Itens.GroupBy(i => i.Grupo).Select(g => (g.Key, g.Sum(i => i.Total))).ToList(),
                a.Passa, ReferenceEquals(a, _alternativaEscolhida) || a.EhOProjeto))
            .ToList();
        GraficoDeCusto.Desenhar(canvas, area, barras, _renderer.Fundo, _renderer.Tinta, _renderer.Apagado, _pixelsPorDip,
            "Compare as alternativas (etapa Custo) para ver o custo de cada uma.");
    }

    // ---------- a lista de perfis permitidos de um grupo ----------

    /// <summary>Os tipos de perfil de um grupo, trocados no dicionário do projeto.</summary>
    private IReadOnlyDictionary<string, TiposDePerfil> TiposPor(string grupo, TiposDePerfil tipos) =>
        new Dictionary<string, TiposDePerfil>(_projeto.TiposPorGrupo, StringComparer.OrdinalIgnoreCase) { [grupo] = tipos };

    /// <summary>Grava no projeto a lista de perfis marcados do grupo; vazia, fica a última lista salva.</summary>
    private void SalvarListasDoGrupo(string grupo, IReadOnlyCollection<string> marcados)
    {
        // An empty selection is refused and the saved list stays in force, so a group never ends
        // up with no allowed profile.
        if (marcados.Count == 0)
        {
            StatusText.Text = "Nenhum perfil marcado para o grupo: marque ao menos um — até lá vale a última lista salva.";
            return;
        }
        // The project's dictionary is copied, keeping case-insensitive group keys, and only this
        // group's entry is replaced.
        var permitidos = new Dictionary<string, IReadOnlyList<string>>(_projeto.PerfisPermitidos, StringComparer.OrdinalIgnoreCase)
        {
            [grupo] = ProfileCatalog.Todos.Where(p => marcados.Contains(p.Nome)).Select(p => p.Nome).ToList(),
        };
        _projeto = _projeto with { PerfisPermitidos = permitidos };
        ProjetoMudou();
    }

    /// <summary>Remonta a etapa, para a mensagem de verificação do perfil escolhido aparecer.</summary>
    private void AtualizarMensagemDeVerificacao() => MostrarEtapa(_etapa);

    private sealed partial class ListaDaFabrica
    {
        public JanelaEstrutural janela;
        public Action refletir;
        public HashSet<string> marcados;
        public IReadOnlyCollection<string>? padrao;
        public string grupo;
        public IReadOnlyList<TiposDePerfil> oferecidos;
    }
}

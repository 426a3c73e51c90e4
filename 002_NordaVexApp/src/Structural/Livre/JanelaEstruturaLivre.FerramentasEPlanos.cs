using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    // ---------- a pilha de ferramentas ----------

    /// <summary>Um botão de ferramenta na pilha lateral; só um fica marcado por vez.</summary>
    private void BotaoDeFerramenta(FerramentaLivre ferramenta, string rotulo, string dica)
    {
        var botao = new ToggleButton
        {
            Content = rotulo, ToolTip = dica, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 0, 2),
            HorizontalContentAlignment = HorizontalAlignment.Left, IsChecked = _editor.Ferramenta == ferramenta,
        };
        botao.Click += (_, _) => EscolherFerramenta(ferramenta);
        _botoesDeFerramenta[ferramenta] = botao;
        BarraDeFerramentas.Children.Add(botao);
    }

    /// <summary>Um respiro na pilha, entre um bloco e o seguinte.</summary>
    private void NovaLinha() => BarraDeFerramentas.Children.Add(new Border { Height = 8 });

    /// <summary>Um traço entre os blocos da pilha.</summary>
    private void SeparadorDaBarra() => BarraDeFerramentas.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });

    /// <summary>O N da caixinha (2 a 100) vai ao editor; o que não for número volta ao valor de antes.</summary>
    private void LerDasPartes(object? sender, RoutedEventArgs? e)
    {
        if (int.TryParse(_caixaDasPartes.Text.Trim(), out var n) && n >= 2 && n <= 100)
            _editor.Partes = n;
        _caixaDasPartes.Text = _editor.Partes.ToString();
    }

    // ---------- os planos de trabalho ----------

    /// <summary>A lista dos planos guardados no modelo; preencher não move a vista.</summary>
    private void PreencherPlanos()
    {
        if (_caixaDosPlanos is null) return;
        _preenchendoPlanos = true;
        _caixaDosPlanos.Items.Clear();
        foreach (var plano in _editor.Modelo.Planos)
        {
            var item = new ComboBoxItem { Content = plano.Nome, Tag = plano };
            _caixaDosPlanos.Items.Add(item);
            if (_editor.Vista.PlanoAtual == plano) _caixaDosPlanos.SelectedItem = item;
        }
        _caixaDosPlanos.IsEnabled = _caixaDosPlanos.Items.Count > 0;
        _preenchendoPlanos = false;
    }

    /// <summary>A vista passa ao plano dos três nós escolhidos.</summary>
    private void PlanoPorTresNos()
    {
        var nos = _editor.Selecao.Nos.Take(3).Select(n => _editor.Modelo.Nos[n].Posicao).ToList();
        if (nos.Count < 3) { StatusText.Text = "Escolha três nós do plano (Ctrl soma à escolha)."; return; }
        if (PlanoDeTrabalho.PorTresPontos("Plano", nos[0], nos[1], nos[2]) is not { } plano)
        {
            StatusText.Text = "Os três nós estão em linha: eles não definem um plano.";
            return;
        }
        _editor.Vista.IrParaOPlano(plano, _editor.Modelo);
        _editor.Ferramenta = _editor.Ferramenta;
        AtualizarBarraDaVista();
        Desenho.InvalidateVisual();
    }

    /// <summary>Guarda o plano em que a vista está, com um nome, no modelo (vai no arquivo).</summary>
    private void GuardarPlano()
    {
        if (_editor.Vista.PlanoAtual is not { } plano)
        {
            StatusText.Text = "A vista não está num plano de trabalho: use Plano por 3 nós antes.";
            return;
        }
        var nome = PromptDialog.PerguntarTexto(this, "Guardar plano", "Nome do plano", plano.Nome);
        if (string.IsNullOrWhiteSpace(nome)) return;
        MudarModelo(m => m with { Planos = [.. m.Planos.Where(p => p.Nome != nome), plano with { Nome = nome.Trim() }] });
        PreencherPlanos();
    }

    // ---------- a combinação do resultado no desenho ----------

    /// <summary>As combinações do cálculo em dia na barra de cima; sem cálculo, a lista fica vazia.</summary>
    private void PreencherCombinacoes(ModeloLivreCalculado? calculado)
    {
        if (_caixaDaCombinacao is null) return;
        _preenchendoCombinacoes = true;
        _caixaDaCombinacao.Items.Clear();
        _caixaDaCombinacao.Items.Add(new ComboBoxItem { Content = "(a do resultado escolhido)", Tag = null });
        if (calculado is not null)
            for (int i = 0; i < calculado.Resultados.Count; i++)
                _caixaDaCombinacao.Items.Add(new ComboBoxItem { Content = calculado.Resultados[i].Combinacao.Nome, Tag = i });
        var escolhido = _caixaDaCombinacao.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, _editor.CombinacaoDoResultado));
        _caixaDaCombinacao.SelectedItem = escolhido ?? _caixaDaCombinacao.Items[0];
        _caixaDaCombinacao.IsEnabled = calculado is not null;
        _preenchendoCombinacoes = false;
    }

    // ---------- as barras escolhidas ----------

    /// <summary>A mesma mudança em cada barra escolhida (desfazível).</summary>
    private void AplicarSobBarras(ModeloLivre m, List<int> barras, Func<BarraLivre, BarraLivre> mudanca) =>
        _editor.Aplicar(EditorLivre.AlterarBarras(m, barras, mudanca));

    /// <summary>O perfil escolhido para as barras: com o grupo inteiro escolhido, o grupo muda; senão as barras
    /// saem num grupo próprio, com o perfil novo.</summary>
    private void NovoPerfil(ModeloLivre m, List<int> barras, string? grupoComum, string? perfil, bool redonda)
    {
        if (grupoComum != null && m.Barras.Count(b => b.Grupo == grupoComum) == barras.Count)
        {
            MudarModelo(x => x.ComGrupo(x.GrupoDa(x.Barras[barras[0]]) with { PerfilFixo = perfil, BarraRedonda = redonda }));
            return;
        }
        var nome = Enumerable.Range(1, int.MaxValue - 1).Select(n => $"Grupo {n}").First(n => m.Grupos.All(g => g.Nome != n) && m.Barras.All(b => b.Grupo != n));
        MudarModelo(x => EditorLivre.AlterarBarras(x, barras, b => b with { Grupo = nome }).Modelo
            .ComGrupo(new GrupoLivre(nome) { PerfilFixo = perfil, BarraRedonda = redonda }));
    }

    /// <summary>O concreto do grupo de pilares: a classe, a seção (em branco, a automática) e a agressividade.</summary>
    private void CamposDoConcreto(GrupoLivre g, string nome)
    {
        var c = g.Concreto ?? new ConcretoDoGrupo();
        void Mudar(Func<ConcretoDoGrupo, ConcretoDoGrupo> f) =>
            MudarModelo(m => m.ComGrupo(g with { Nome = nome, Concreto = f(g.Concreto ?? new ConcretoDoGrupo()) }));
        Escolha("Concreto", ConcreteGrade.Catalogo.Select(x => x.Nome).ToList(), c.Fck, x => x, v => Mudar(x => x with { Fck = v }), "", 120);
        Numero("Seção b (m) — vazio: automática", c.BM, v => Mudar(x => x with { BM = v }), "", null, 110, true);
        Numero("Seção h (m) — vazio: automática", c.HM, v => Mudar(x => x with { HM = v }), "", null, 110, true);
        Escolha("Classe de agressividade", Enum.GetValues<ClasseDeAgressividade>(), c.Classe, NomeDaClasse, v => Mudar(x => x with { Classe = v }), "", 240);
    }

    /// <summary>A sondagem (SPT) da fundação por estacas: uma linha por metro; cada edição vai ao modelo.</summary>
    private void MontarSondagemLivre(DadosDaFundacaoLivre fundacao, Action<Func<DadosDaFundacaoLivre, DadosDaFundacaoLivre>> mudar)
    {
        Subtitulo("Sondagem (SPT)");
        var linhas = new System.Collections.ObjectModel.ObservableCollection<JanelaEstrutural.LinhaDeSondagem>(
            (fundacao.Sondagem ?? []).Select(l => new JanelaEstrutural.LinhaDeSondagem { Profundidade = l.ProfundidadeM, N = l.N, Solo = EstacaPeloSpt.Nome(l.Solo) }));
        SondagemLivreDeTeste = linhas;
        void Aplicar()
        {
            var leituras = linhas.Where(l => l.Profundidade > 0 && l.N >= 0)
                .Select(l => new LeituraSpt(l.Profundidade, l.N, SoloPeloNomeLivre(l.Solo))).OrderBy(l => l.ProfundidadeM).ToList();
            mudar(x => x with { Sondagem = leituras.Count > 0 ? leituras : null });
        }
        var grade = JanelaEstrutural.GradeDaSondagem(linhas, 240);
        // Applying waits until the grid has finished the edit.
        grade.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Aplicar);
        Destino.Children.Add(grade);
        var fila = new WrapPanel();
        Botao("+ Linha", () =>
        {
            var ultima = linhas.LastOrDefault();
            linhas.Add(new JanelaEstrutural.LinhaDeSondagem { Profundidade = (ultima?.Profundidade ?? 0) + 1, N = ultima?.N ?? 5, Solo = ultima?.Solo ?? EstacaPeloSpt.Nome(TipoDeSolo.Argila) });
            Aplicar();
        }, "", fila);
        Botao("Limpar", () => { linhas.Clear(); Aplicar(); }, "", fila);
        Destino.Children.Add(fila);
    }

    /// <summary>O menu do botão direito no desenho: as ferramentas, confirmar ou cancelar o gesto, desfazer e refazer.</summary>
    private ContextMenu MontarMenuDoDesenho()
    {
        var menu = new ContextMenu { PlacementTarget = Desenho };
        void Item(string rotulo, Action acao)
        {
            var item = new MenuItem { Header = rotulo };
            item.Click += (_, _) => acao();
            menu.Items.Add(item);
        }
        Item("Confirmar  (Enter)", ConfirmarPeloMenu);
        Item("Cancelar  (Esc)", () => _editor.Cancelar());
        menu.Items.Add(new Separator());
        foreach (var (ferramenta, nome, _) in NomesDasFerramentas)
            Item(nome, () => EscolherFerramenta(ferramenta));
        menu.Items.Add(new Separator());
        Item("Desfazer  (Ctrl+Z)", () => _editor.Desfazer());
        Item("Refazer  (Ctrl+Y)", () => _editor.Refazer());
        Item("Enquadrar", () => { _editor.Vista.Enquadrar(_editor.Modelo); Desenho.InvalidateVisual(); });
        return menu;
    }

    /// <summary>Refaz a prévia da inserção com os parâmetros de agora (os perfis saem dela).</summary>
    private void RecalcularEBuscarPerfis()
    {
        if (_modeloAInserir is { } mp)
            _editor.PrepararInsercao(mp.Gerar(_parametrosAInserir), mp.Nome.ToLowerInvariant());
    }

    // ---------- os casos de carga ----------

    /// <summary>Troca um caso de carga do modelo pelo mesmo caso mudado.</summary>
    private void MudarCaso(string nome, Func<CasoLivre, CasoLivre> mudanca) =>
        MudarModelo(x => x with { Casos = x.Casos.Select(c => c.Nome == nome ? mudanca(c) : c).ToList() });

    /// <summary>Nome de caso ou de grupo: letras, algarismos, espaço, hífen e sublinhado.</summary>
    private static bool EhAlfanumerico(string texto) =>
        texto.Trim().Length > 0 && texto.Trim().All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_');

    /// <summary>Os números das caixas, na ordem; se um não for número (ou, com <paramref name="positivos"/>,
    /// não for maior que zero), o recado vai para <paramref name="onde"/> e nada volta.</summary>
    private double[]? TryValores(bool positivos, Panel onde, System.Globalization.CultureInfo cultura, params TextBox[] caixas)
    {
        var valores = new double[caixas.Length];
        for (int i = 0; i < caixas.Length; i++)
        {
            if (!LerNumero(caixas[i].Text, out valores[i]) || (positivos && valores[i] <= 0))
            {
                Explicacao($"\"{caixas[i].Text}\" não é um número{(positivos ? " positivo" : "")} (use vírgula: {(-1.5).ToString(cultura)}).", onde);
                return null;
            }
        }
        return valores;
    }

    // ---------- trazer do desenho ----------

    private static readonly (string Nome, double Metros)[] UnidadesDoDesenho =
        [("metro", 1.0), ("centímetro", 0.01), ("milímetro", 0.001)];

    /// <summary>A etapa Trazer do desenho: as linhas de um DWG/DXF (ou do desenho aberto no NordaVex) viram barras.</summary>
    private void MontarImportar()
    {
        Titulo("Trazer do desenho");
        Explicacao("Cada linha do desenho vira uma barra; as pontas que se tocam viram nós. A prévia sai tracejada no " +
                   "desenho e só entra no modelo quando você clica Aplicar (Ctrl+Z volta).");
        Botao("Escolher um DWG ou DXF…", EscolherDesenho);
        if (_tracos is null || _importacao is null)
        {
            Explicacao("Ou, no NordaVex, escolha as linhas e use o comando BARRASPARACALCULO: elas chegam aqui.");
            return;
        }
        Subtitulo("De " + _origemDosTracos);
        if (_foraDosTracos.Length > 0) Alerta("Ficaram de fora: " + _foraDosTracos + ".", false);
        var o = _opcoesDaImportacao;
        Escolha("Unidade do desenho", UnidadesDoDesenho, UnidadesDoDesenho.FirstOrDefault(EhAUnidadeAtual), u => u.Nome, AoMudarUnidade,
            _metrosDoArquivo is null ? "o arquivo não diz: a unidade foi deduzida do tamanho" : "a que o arquivo declara");
        Escolha("Plano do desenho", Enum.GetValues<PlanoDoDesenho>(), o.Plano, NomeDoPlano, AoMudarPlano);
        Numero("Tolerância para juntar pontas (mm)", o.ToleranciaM * 1000, AoMudarTolerancia);
        Escolha("Apoio nos pés", Enum.GetValues<ApoioDaImportacao>(), o.Apoio, a => a.ToString(), AoMudarApoio);
        Marcar("Levar à origem", o.LevarAOrigem, AoMudarLevar);
        if (_editor.Modelo.Barras.Count > 0)
            Marcar("Inserir na estrutura desenhada (senão, substitui)", _inserirNaEstrutura, AoMudarColocalos);
        var f = _importacao;
        Explicacao($"{f.Modelo.Barras.Count} barra(s) e {f.Modelo.Nos.Count} nó(s) de {f.Tracos} traço(s); " +
                   $"{f.PontasFundidas} ponta(s) juntadas, {f.DescartadosCurtos} traço(s) curtos descartados.");
        foreach (var (camada, n, papel) in f.PorCamada)
            Explicacao($"• {camada}: {n} barra(s) — {ModeloLivre.NomeDoPapel(papel)}");
        foreach (var aviso in f.Avisos) Alerta(aviso, false);
        var fila = new WrapPanel();
        Botao("Aplicar", AoAplicarImportacao, "o desenho vira o modelo", fila);
        Botao("Descartar", DescartarImportacao, "", fila);
        Formulario.Children.Add(fila);
    }
}

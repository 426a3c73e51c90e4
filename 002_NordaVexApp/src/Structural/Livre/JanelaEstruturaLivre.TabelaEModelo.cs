using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Texto = NordaVex.App.Structural.Livre.EditorLivreNaTela;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    /// <summary>A coluna Perfil da tabela: o automático só vale depois do Calcular, o manual e o fixado escrevem-se.</summary>
    string PerfilDoGrupo(string grupo)
    {
        // A result from Calcular wins; without one, the fixed profile of the group is shown,
        // matched by name without regard to case. The result is null when there is neither.
        var mostrado = CalculoEmDia?.Perfis.GetValueOrDefault(grupo)?.Nome
                       ?? _editor.Modelo.Grupos.FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))?.PerfilFixo;
        return mostrado;
    }

    /// <summary>A tabela da estrutura: barras, nós e apoios, com as colunas escolhíveis. Uma só: se ela já está aberta, vai para a frente e uma segunda não nasce por cima.</summary>
    void AbrirTabela()
    {
        // The IsVisible check makes a hidden but not closed table be created again instead of
        // being activated.
        if (_tabela is { IsVisible: true })
        {
            _tabela.Activate();
            return;
        }
        _tabela = new TabelaDaEstrutura(this, _editor, PerfilDoGrupo);
        // Clearing the field on close lets the next AbrirTabela open a new table.
        _tabela.Closed += (_, _) => _tabela = null;
        // nos testes a tabela abre fora da tela, para não roubar o foco
        if (RodandoEmTeste)
        { _tabela.Left = -30000; _tabela.Top = -30000; _tabela.WindowStartupLocation = WindowStartupLocation.Manual; }
        _tabela.Show();
    }

    /// <summary>Para o teste abrir a tabela pelo caminho do menu.</summary>
    internal TabelaDaEstrutura TabelaDeTeste { get { AbrirTabela(); return _tabela; } }

    /// <summary>Deixa escolhido tudo quanto o filtro quer; somando, soma ao que já estava escolhido em vez de trocar ele.</summary>
    internal void AplicarFiltro(FiltroDeBarras filtro, bool somar)
    {
        // só entra o que está visível na vista
        var achados = _editor.SoOVisivel(EditorLivre.Filtrar(_editor.Modelo, filtro, PerfilDoGrupo));
        // This selection keeps only what is visible in the view.
        _editor.Selecionar(somar ? _editor.Selecao.Mais(achados) : achados);
        // The count covers only the bars the filter found, not the total after adding.
        StatusText.Text = $"{achados.Barras.Count} barra(s) escolhida(s) pelo filtro.";
    }

    /// <summary>A caixa de escolher por algo: o que diferencia as barras e o desenho ganha uma forma de pedi-los.</summary>
    void EscolherPor()
    {
        var modelo = _editor.Modelo;

        var janela = new Window { Title = "Escolher por…", Owner = this, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, Style = (Style)FindResource(typeof(Window)) };
        var painel = new StackPanel { Margin = new Thickness(16) };

        // Uma lista editável por critério; em branco, o critério não restringe.
        ComboBox Linha(string rotulo, IEnumerable<string> opcoes)
        {
            painel.Children.Add(new TextBlock { Text = rotulo, Margin = new Thickness(0, 6, 0, 2) });
            var caixa = new ComboBox { IsEditable = true, ItemsSource = opcoes.ToList() };
            painel.Children.Add(caixa);
            return caixa;
        }

        var grupo = Linha("Grupo", modelo.GruposEmUso().Select(g => g.Nome));
        var papel = Linha("Papel", Enum.GetValues<PapelLivre>().Select(ModeloLivre.NomeDoPapel));
        // A fixed profile that starts with a digit is not offered as a name here; that group falls
        // back to what PerfilDoGrupo shows. Groups with neither value drop out through
        // OfType<string>.
        var perfil = Linha("Perfil", modelo.GruposEmUso().Select(g => ((g.PerfilFixo == null || char.IsDigit(g.PerfilFixo[0])) ? null : g.PerfilFixo) ?? PerfilDoGrupo(g.Nome)).OfType<string>().Distinct().OrderBy(x => x));
        var direcao = Linha("Direção", ["vertical", "horizontal", "inclinada"]);

        var faixa = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var minimo = CampoPequeno("comprimento de (m)", 0, faixa);
        var maximo = CampoPequeno("até (m)", 0, faixa);
        // CampoPequeno is given 0 as its starting value, so both boxes are cleared afterwards; an
        // empty box means no length limit.
        minimo.Text = maximo.Text = "";
        painel.Children.Add(faixa);

        var soPlano = new System.Windows.Controls.CheckBox { Content = "Só as do plano da vista 2D", IsEnabled = _editor.Vista.EhPlana, Margin = new Thickness(0, 6, 0, 0) };
        var somar = new System.Windows.Controls.CheckBox { Content = "Somar ao que já está escolhido", Margin = new Thickness(0, 4, 0, 0) };

        painel.Children.Add(soPlano);
        painel.Children.Add(somar);

        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var ok = new Button { Content = "Escolher", Padding = new Thickness(14, 4, 14, 4), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        botoes.Children.Add(ok);
        botoes.Children.Add(new Button { Content = "Cancelar", Padding = new Thickness(14, 4, 14, 4), IsCancel = true });
        painel.Children.Add(botoes);
        janela.Content = painel;

        ok.Click += (_, _) =>
        {
#if NORDAVEX_REPEAT_COPIES // an older copy of these criteria, written as sets for another filter API and left out of the build; the FiltroDeBarras below is the copy that is built
            // An empty or blank box leaves that criterion null, which means no restriction on it;
            // matching is case-insensitive.
            var grupos = grupo.Text.Trim().Length == 0 ? null : new HashSet<string>([grupo.Text.Trim()], StringComparer.OrdinalIgnoreCase);
            // The Papel list is filled from Enum.GetValues in declaration order, so SelectedIndex
            // maps straight to the enum value; a typed text that is not in the list gives index
            // -1.
            var papeis = papel.Text.Trim().Length == 0 ? null : new HashSet<PapelLivre>([(PapelLivre)papel.SelectedIndex]);
            var perfis = perfil.Text.Trim().Length == 0 ? null : new HashSet<string>([perfil.Text.Trim()], StringComparer.OrdinalIgnoreCase);
            // Index 0 of the Direção list is "vertical" and still counts as a choice, so the value
            // passed is the index itself. An index below 0 (nothing picked) gives null, which
            // leaves direction unrestricted.
            var dirs = direcao.SelectedIndex < 0 ? null : new HashSet<int>([direcao.SelectedIndex]);
#endif
            // The comma is changed to a dot and the text is parsed with the invariant culture, so
            // "2,5" and "2.5" both give 2.5 on any system. An empty or unreadable box gives null,
            // which leaves that end of the length range open.
            double? lo = double.TryParse(minimo.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : null;
            double? hi = double.TryParse(maximo.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : null;
            // An empty box leaves that criterion open. The Papel and Direção lists follow the
            // order of their enums (Direção after Qualquer), so the index maps to the value.
            // The plane option counts only while the box is enabled, that is, in a flat 2D view.
            AplicarFiltro(new FiltroDeBarras
            {
                Grupo = grupo.Text.Trim().Length == 0 ? null : grupo.Text.Trim(),
                Papel = papel.SelectedIndex < 0 ? null : (PapelLivre)papel.SelectedIndex,
                Perfil = perfil.Text.Trim().Length == 0 ? null : perfil.Text.Trim(),
                Direcao = direcao.SelectedIndex < 0 ? DirecaoDaBarra.Qualquer : (DirecaoDaBarra)(direcao.SelectedIndex + 1),
                ComprimentoMinimoM = lo,
                ComprimentoMaximoM = hi,
                NoPlano = soPlano.IsEnabled && soPlano.IsChecked == true ? _editor.Vista.NoPlanoDaVista : null,
            }, somar.IsChecked == true);
            janela.Close();
        };
        janela.ShowDialog();
    }

    /// <summary>Entrega o texto ao painel de partes, como se tivesse sido digitado (e saído da caixa).</summary>
    internal void PartesDeTeste(string texto) { _caixaDasPartes.Text = texto; _caixaDasPartes.RaiseEvent(new RoutedEventArgs(LostFocusEvent)); }

    /// <summary>Marca o botão da ferramenta, passa-a ao editor e, fora da etapa do modelo, volta a ela.</summary>
    internal void EscolherFerramenta(FerramentaLivre f)
    {
        foreach (var (b, v) in _botoesDeFerramenta) v.IsChecked = b == f;
        _editor.Ferramenta = f;
        StatusText.Text = _editor.Recado;
        // The panel is rebuilt only while the Modelo step is shown; the branch below calls
        // MostrarEtapa when the step changes.
        if (_etapa == EtapaLivre.Modelo) AgendarRemontar();
        // Any tool except Escolher brings the list back to the Modelo step, so the panel for that
        // tool is shown. Choosing Escolher keeps the current step.
        if (_etapa != EtapaLivre.Modelo && f != FerramentaLivre.Escolher) { _lista.Selecionar(EtapaLivre.Modelo); MostrarEtapa(EtapaLivre.Modelo); }
        Desenho.Focus();
    }

    /// <summary>O que o engenheiro vai colocando na barra, nos nós e no desenho.</summary>
    void MontarModelo()
    {
        var modelo = _editor.Modelo;

        Recolhivel("Como desenhar (no jeito do CYPE)", false, () => Explicacao("As ferramentas ficam na barra acima do desenho.\n" +
            "• Barra: clique ponto a ponto (Esc termina). Do último ponto saem os eixos X, Y e Z pontilhados, e o cursor gruda neles. Clique no eixo e confirme a distância — ela vale no sentido em que você clicou —, ou digite o número e Enter.\n" +
            "• Alinhar: passe o cursor por um nó e depois por outro; o eixo do último gruda onde se alinha com o primeiro (um X marca o ponto).\n" +
            "• Gerar nós: clique em dois nós e o trecho sai em N barras iguais (N na barra de ferramentas).\n" +
            "• Mover e Copiar: escolha os elementos, Enter, clique a base e o destino. Copiar repete até o Esc.\n" +
            "• Para mudar uma barra (perfil, rótula, flambagem): ferramenta Escolher, clique nela e mude aqui ao lado.\n" +
            "A origem (0; 0; 0) engata como um nó. Botão do meio arrasta a vista, o direito gira o 3D, a roda aproxima. Ctrl+Z desfaz; Delete apaga o escolhido."));

        // o que a ferramenta ativa ainda pede
        MontarFerramentaAtiva(modelo);

        var selecao = _editor.Selecao;
        // uma escolha pode apontar para barras ou nós que já não existem no modelo
        var barras = selecao.Barras.Where(i => i < modelo.Barras.Count).OrderBy(i => i).ToList();
        var nos = selecao.Nos.Where(i => i < modelo.Nos.Count).OrderBy(i => i).ToList();
        if (barras.Count == 0 && nos.Count == 0)
        {
            Titulo("Nada escolhido");
            Explicacao($"A estrutura tem {modelo.Barras.Count} barra(s) e {modelo.Nos.Count} nó(s). Com a ferramenta Escolher, clique " +
                "numa barra ou num nó para ver e mudar as propriedades dele (Ctrl soma; arrastar no vazio abre uma janela). Ctrl+A escolhe tudo.");
            return;
        }

        if (barras.Count > 0) MontarBarrasEscolhidas(modelo, barras);
        if (nos.Count > 0) MontarNosEscolhidos(modelo, nos);

        var acoes = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        Botao("Apagar", () => _editor.ApagarSelecao(), "Delete", acoes);
        if (nos.Count > 0) Botao("Escolher as barras destes nós", () => _editor.Selecionar(EditorLivre.BarrasDosNos(_editor.Modelo, _editor.Selecao)), "Escolhe todas as barras que chegam nos nós escolhidos", acoes);
        // Offered only when exactly two nodes and no bars are chosen, so nos[0] and nos[1] are the
        // two ends.
        if (nos.Count == 2 && barras.Count == 0) Botao($"Gerar {_editor.Partes} barras entre os dois nós", () => _editor.Aplicar(EditorLivre.GerarEntreNos(_editor.Modelo, nos[0], nos[1], _editor.Partes, _editor.Molde)), "O trecho entre os dois nós em N barras iguais (o N fica na barra de ferramentas)", acoes);
        if (barras.Count == 2) Botao("Unir (nó em comum)", () =>
        {
            var a = modelo.Barras[barras[0]]; var b = modelo.Barras[barras[1]];
            // This looks for the first node of b that a touches, A before B; -1 means the bars do
            // not meet.
            int comum = a.Toca(b.A) ? b.A : (a.Toca(b.B) ? b.B : -1);
            if (comum < 0) { StatusText.Text = "As duas barras não têm nó em comum."; return; }
            _editor.Aplicar(EditorLivre.Unir(_editor.Modelo, comum));
        }, "Une duas barras em linha que se encontram num nó", acoes);

        // mover e copiar: o que fica escolhido é clicado duas vezes (da onde e para onde);
        // copiar repete até o Esc ou trocar de ferramenta.
        Botao("Mover…", () => EscolherFerramenta(FerramentaLivre.Mover), "Clique a base e o destino no desenho", acoes);
        Botao("Copiar…", () => EscolherFerramenta(FerramentaLivre.Copiar), "Clique a base e os destinos no desenho", acoes);
        if (barras.Count > 0) Botao("Guardar em modelos meus…", () => GuardarEmModelosMeus(true), "Guarda o escolhido numa biblioteca sua, para usar ou inserir de novo (aparece em Modelos prontos e no Início)", acoes);
        Destino.Children.Add(acoes);

        Recolhivel("Mover, copiar, espelhar, girar e repetir por números", false, () => MontarTransformacoes(modelo));
    }

    void MontarFerramentaAtiva(ModeloLivre m)
    {
        var f = _editor.Ferramenta;
        // With no tool active the section is left out entirely.
        if (f == FerramentaLivre.Escolher) return;
        var nome = f switch { FerramentaLivre.Barra => "Barra", FerramentaLivre.No => "Nó", FerramentaLivre.GerarNos => "Gerar nós", FerramentaLivre.Apoio => "Apoio",
            FerramentaLivre.Dividir => "Dividir", FerramentaLivre.Apagar => "Apagar", FerramentaLivre.Mover => "Mover", FerramentaLivre.Copiar => "Copiar",
            FerramentaLivre.Inserir => "Inserir " + _editor.NomeDoInserido,
            FerramentaLivre.Estender => "Estender / aparar",
            FerramentaLivre.LigarNos => "Ligar nós",
            FerramentaLivre.Trelica => "Treliça entre barras",
            FerramentaLivre.Medir => "Medir", _ => "" };
        Titulo("Ferramenta: " + nome);
        Explicacao(_editor.Recado);

        // o grupo escolhido desenha, e o perfil dele é o que vale no cálculo
        if (f is FerramentaLivre.Barra or FerramentaLivre.GerarNos)
        {
            GrupoEditavel("Grupo das barras novas", m, ModeloLivre.GrupoEfetivo(_editor.Molde),
                g => _editor.Molde = _editor.Molde with { Grupo = g },
                "barras do mesmo grupo saem com o mesmo perfil; digite um nome novo para um grupo novo");
            var grupo = m.GrupoDa(_editor.Molde);
            Explicacao(grupo.Concreto is { } c ? $"Grupo de pilar de concreto {c.Fck}."
                : grupo.PerfilFixo is { } pf ? $"Perfil do grupo: {pf}."
                : "Perfil do grupo: automático (o cálculo escolhe).");
            Escolha("Papel", Enum.GetValues<PapelLivre>(), _editor.Molde.Papel, ModeloLivre.NomeDoPapel,
                v => _editor.Molde = _editor.Molde with { Papel = v },
                "o papel dá a cor, a flecha que se confere e os perfis que o automático procura; diagonal e montante nascem rotulados");
        }

        if (f == FerramentaLivre.Inserir && _editor.ParaInserir != null) MontarPainelDaInsercao();

        if (f == FerramentaLivre.LigarNos)
            Marcar("Em leque (o primeiro nó a cada um dos outros)", _editor.LigarEmLeque, v => _editor.LigarEmLeque = v,
                "desmarcado, liga em sequência, na ordem em que os nós foram clicados");
        if (f == FerramentaLivre.LigarNos) Explicacao("As barras novas saem com o grupo e o papel da ferramenta Barra.");
        if (f == FerramentaLivre.Trelica)
        {
            Escolha("Diagonais", [.. Enum.GetValues<PadraoDaTrelica>()], _editor.PadraoDaTrelica, EditorLivreNaTela.NomeDoPadrao, p => _editor.PadraoDaTrelica = p,
                "Pratt: as diagonais descem para o meio; Howe: sobem; Warren: em zigue-zague (sem montantes no meio)");
            Explicacao($"O número de painéis é o N da barra de ferramentas ({_editor.Partes}). Montantes e diagonais nascem rotulados só no plano da treliça — fora dele o nó é soldado, como a Serralheria Horizonte fabrica.");
        }
        if (f == FerramentaLivre.Medir && _editor.TextoDaMedida is { } med) Explicacao("Última medida: " + med);
        if (f == FerramentaLivre.Apoio)
        {
            Escolha("Apoio que a ferramenta dá", [.. ApoiosProntos.Select(a => a.Item1)], NomeDoApoio(_editor.ApoioAtual), x => x,
                nome => _editor.ApoioAtual = ApoiosProntos.First(a => a.Item1 == nome).Item2, "", 240);
        }
    }

    /// <summary>O grupo de uma barra: uma caixa de escolher com o nome digitado aplicado só no Enter ou ao sair dela.</summary>
    ComboBox GrupoEditavel(string rotulo, ModeloLivre m, string? atual, Action<string?> aplicar, string dica = "")
    {
        var caixa = new ComboBox { Width = 240, IsEditable = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Groups in use come first, then the rest of the model's groups; a name that differs only
        // in case is listed once.
        foreach (var g in m.GruposEmUso().Select(x => x.Nome).Concat(m.Grupos.Select(x => x.Nome)).Distinct(StringComparer.OrdinalIgnoreCase)) caixa.Items.Add(g);
        caixa.Text = atual ?? "";
        // This holds the last text already sent to aplicar. Enter, leaving the box and picking an
        // item all call Aplicar, and the same text is applied only once.
        var aceito = caixa.Text;

        void Aplicar()
        {
            var texto = caixa.Text.Trim();
            if (texto == aceito) return;
            aceito = texto;
            // Blank text is sent as null, never as an empty name.
            aplicar(texto.Length == 0 ? null : texto);
        }

        caixa.LostFocus += (_, _) => Aplicar();
        caixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) Aplicar(); };
        // A picked item is copied into Text before Aplicar runs, because Aplicar reads Text and
        // not SelectedItem.
        caixa.SelectionChanged += (_, _) => { if (caixa.SelectedItem is string escolhido) { caixa.Text = escolhido; Aplicar(); } };
        Linha(rotulo, caixa, dica);
        return caixa;
    }

    /// <summary>O valor que todos têm em comum, ou nada se algum difere.</summary>
    static T? Comum<T>(IEnumerable<T> valores) where T : struct
    {
        T? comum = null;
        foreach (var v in valores)
        {
            // An empty sequence never sets comum, so the result is null, the same as when values
            // differ.
            if (comum == null) comum = v;
            else if (!EqualityComparer<T>.Default.Equals(comum.Value, v)) return null;
        }
        return comum;
    }

    /// <summary>O texto que todos têm em comum (sem olhar maiúsculas), ou nada se algum difere.</summary>
    static string ComumTexto(IEnumerable<string> valores)
    {
        var distintos = valores.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty list also gives null. When only the case differs, the first spelling met is the
        // one returned.
        return distintos.Count == 1 ? distintos[0] : null;
    }

    /// <summary>O que se consegue com os nós escolhidos: fixá-los, alinhá-los, mudar a posição de um só engatando.</summary>
    void MontarNosEscolhidos(ModeloLivre m, List<int> nos)
    {
        Titulo(nos.Count == 1 ? $"Nó N{nos[0] + 1}" : $"{nos.Count} nós escolhidos");
        if (nos.Count == 1)
        {
            var no = m.Nos[nos[0]];
            var l = Fila();
            var tx = CampoPequeno("x (m)", no.X, l); var ty = CampoPequeno("y (m)", no.Y, l); var tz = CampoPequeno("z (m)", no.Z, l);

            // The index is copied before the handlers are made, so each handler keeps pointing at
            // this node.
            int indice = nos[0];
            foreach (var t in new[] { tx, ty, tz })
            {
                // Enter raises LostFocus by hand, so the same handler applies the move whether the
                // user presses Enter or leaves the field.
                t.KeyDown += (_, e) => { if (e.Key is Key.Enter) t.RaiseEvent(new RoutedEventArgs(LostFocusEvent)); };
                t.LostFocus += (_, _) =>
                {
                    // All three fields are read again, not just the one edited, so the node moves
                    // to the full point typed. If any field is not a number, nothing is applied.
                    if (!LerNumero(tx.Text, out var nx) || !LerNumero(ty.Text, out var ny) || !LerNumero(tz.Text, out var nz)) { StatusText.Text = "Números, por favor."; return; }
                    if (_editor.Aplicar(EditorLivre.MoverNoPara(_editor.Modelo, indice, new Vetor3(nx, ny, nz)))) StatusText.Text = "Nó movido ao ponto.";
                };
            }

            Explicacao($"{m.Barras.Count(b => b.A == indice || b.B == indice)} barra(s) chegam neste nó. Mudar x, y ou z leva o nó (as barras esticam).");
        }

        // o apoio comum a todos os nós escolhidos
        var comum = Comum(nos.Select(i => m.Nos[i].Apoio));
        Escolha("Apoio", [.. ApoiosProntos.Select(a => a.Item1)], comum == null ? null : NomeDoApoio(comum.Value), x => x,
            nome => _editor.Aplicar(EditorLivre.AlterarNos(_editor.Modelo,
                _editor.Selecao.Nos.Where(i => i < _editor.Modelo.Nos.Count).ToArray(),
                n => n with { Apoio = ApoiosProntos.First(a => a.Item1 == nome).Item2 })), "", 240);

        // The checkbox appears only if some chosen node has a support. Its state is the common
        // value, so a mixed choice shows no single state.
        var apoiados = nos.Where(i => m.Nos[i].Apoio != Apoio3D.Livre).ToList();
        if (apoiados.Count > 0)
        {
            Marcar("Apoio sem base (roldana, trava, chumbado na parede)", Comum(apoiados.Select(i => m.Nos[i].SemBase)), v =>
                { if (_editor.Aplicar(EditorLivre.AlterarNos(m, apoiados, n => n with { SemBase = v }))) StatusText.Text = v ? "Apoio marcado sem base." : "Apoio voltou a ter base."; },
                "Marcado, o apoio não recebe chapa de base nas ligações: não é a fundação de um pilar.");
            MontarFixacaoEmConcreto(m, apoiados);
        }

        Recolhivel("Apoio grau a grau (avançado)", false, () =>
        {
            var s = Fila();
            var box = CampoPequeno("fixação (1/0/*)", 59, s, 70);
            Botao("Aplicar", () =>
            {
                // Seis códigos, um por grau (x y z rx ry rz): 1 fixa; 0 ou * deixa livre.
                var cod = box.Text.Where(c => c is '0' or '1' or '*').ToArray();
                if (cod.Length != 6) { StatusText.Text = "Fixação: seis códigos 1 (fixa), 0 (livre) ou * (a desenhar depois)."; return; }
                var apoio = new Apoio3D(cod[0] == '1', cod[1] == '1', cod[2] == '1', cod[3] == '1', cod[4] == '1', cod[5] == '1');
                _editor.Aplicar(EditorLivre.AlterarNos(_editor.Modelo, _editor.Selecao.Nos.Where(i => i < _editor.Modelo.Nos.Count).ToArray(), n => n with { Apoio = apoio }));
            }, "Seis códigos, um por grau (x y z ux uy uz): fixa ao Interpretar os desenhos", s);
        });
    }
}

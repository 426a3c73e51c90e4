/*
 * Builds the wind step (NBR 6123) of the shed-design window and its editable table of external
 * pressure coefficients, and exposes internal hooks for automated tests. Each control writes a new
 * copy of the immutable `_projeto` through `with` expressions. Some handlers then call
 * ProjetoMudou and rebuild the step through MostrarEtapa, directly or deferred by Adiar, so that
 * dependent hints and the summary line are recomputed. The coefficient table reads the computed
 * model from ModeloDeVisualizacao and shows one column per wind direction. Overrides are stored in
 * CpeEditados under VentoDoGalpao.ChaveDe keys, and an override equal to the standard value is
 * dropped. The static constructor copies the assembly's three-part version into
 * Normas.VersaoDoPrograma.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;
using NordaVex.Structural.Reporting;
using Microsoft.Win32;

namespace NordaVex.App.Structural;

/// <summary>Janela dedicada do projeto de galpão.</summary>
public partial class JanelaEstrutural
{
    /// <summary>
    /// Runs once, before the type is first used. ToString(3) keeps major.minor.build, and an
    /// assembly without a version leaves VersaoDoPrograma untouched.
    /// </summary>
    static JanelaEstrutural()
    {
        var versao = typeof(JanelaEstrutural).Assembly.GetName().Version;
        if (versao is not null) NordaVex.Structural.Normas.VersaoDoPrograma = versao.ToString(3);
    }

    /// <summary>
    /// Appends the controls in call order, so the order of these calls is the order on screen.
    /// </summary>
    private void MontarVento()
    {
        Titulo("Vento — NBR 6123");
        Explicacao("O vento costuma ser a ação que manda num galpão leve: a sucção arranca a telha e traciona o chumbador. Os dois coeficientes de pressão interna são sempre verificados, não só o pior.");

        var v = _projeto.Vento;

        // Escolher a cidade preenche o V₀ sozinho; ele continua editável logo abaixo.
        var cidades = new ComboBox { MinWidth = 260 };
        // The manual-entry item has a null Tag and sits at index 0, so every city's index in the
        // box is its index in IsopletasDasCidades.Todas plus one.
        cidades.Items.Add(new ComboBoxItem { Content = "(digitar o V₀)", Tag = null });
        foreach (var c in IsopletasDasCidades.Todas)
            cidades.Items.Add(new ComboBoxItem { Content = c.Rotulo, Tag = c });
        // A saved city that is not found gives FindIndex −1, and adding one selects the manual
        // entry at 0; the third city (index 2) gives 3. This is set before the handler is
        // attached, so the initial selection writes nothing.
        cidades.SelectedIndex = v.CidadeDoV0 is { } atual
            ? IsopletasDasCidades.Todas.ToList().FindIndex(c => c.Nome == atual.Nome) + 1 : 0;
        // Selecting the manual entry fails the Tag pattern and returns, so V0 and Cidade keep
        // their last values. A city sets both fields at once, and the step is rebuilt through
        // Adiar instead of inline.
        cidades.SelectionChanged += (_, _) =>
        {
            if (cidades.SelectedItem is not ComboBoxItem { Tag: CidadeDoVento c }) return;
            _projeto = _projeto with { Vento = _projeto.Vento with { V0 = c.V0, Cidade = c.Nome } };
            ProjetoMudou();
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Vento));
        };
        Linha("Cidade da obra", cidades, "Naviraí/MS e as capitais, pelo mapa de isopletas da NBR 6123 (figura 1), pela lista de municípios da Elgin; outra cidade, digite o V₀ abaixo");
        // The city's note is shown only when it has text.
        if (v.CidadeDoV0?.Observacao is { Length: > 0 })
            Alerta(v.CidadeDoV0.Observacao);

        Numero("Velocidade básica V₀, m/s", v.V0, n => _projeto = _projeto with { Vento = _projeto.Vento with { V0 = n } },
            "do mapa de isopletas (figura 1 da norma). O programa não tem como adivinhar: é a cidade da obra que decide.");
        Escolha("Topografia", Enum.GetValues<Topografia>(), v.Topografia,
            t => t switch { Topografia.Plano => "Terreno plano ou fracamente acidentado (S₁ = 1,0)", Topografia.ValeProfundo => "Vale profundo protegido (S₁ = 0,9)", _ => "Talude ou morro (S₁ = 1,1)" },
            t => _projeto = _projeto with { Vento = _projeto.Vento with { Topografia = t } });
        Escolha("Categoria de rugosidade", Enum.GetValues<CategoriaDeTerreno>(), v.Categoria,
            c => c switch { CategoriaDeTerreno.I => "I — mar, lagos, pântanos", CategoriaDeTerreno.II => "II — campo aberto, poucos obstáculos", CategoriaDeTerreno.III => "III — granjas, subúrbios, casas de campo", CategoriaDeTerreno.IV => "IV — cidades pequenas, áreas industriais", _ => "V — florestas, centro de grandes cidades" },
            c => _projeto = _projeto with { Vento = _projeto.Vento with { Categoria = c } });
        Escolha("Classe da edificação", Enum.GetValues<ClasseDaEdificacao>(), v.Classe,
            c => c switch { ClasseDaEdificacao.A => "A — maior dimensão até 20 m", ClasseDaEdificacao.B => "B — maior dimensão de 20 a 50 m", _ => "C — maior dimensão acima de 50 m" },
            c => _projeto = _projeto with { Vento = _projeto.Vento with { Classe = c } });
        // Unlike topography, category and class, a group change rebuilds the step, which
        // recomputes the S₃ hint below and the summary line.
        Escolha("Grupo (fator S₃, NBR 6123:2023)", Enum.GetValues<GrupoDeSeguranca>(), v.Grupo,
            g => g switch { GrupoDeSeguranca.Essencial => "1 — essencial após tempestade, pontes, inflamáveis (1,11)", GrupoDeSeguranca.AglomeracaoDePessoas => "2 — aglomeração de pessoas (digite o S₃)", GrupoDeSeguranca.AltaOcupacao => "3 — residência, hotel, comércio, indústria (1,00)", GrupoDeSeguranca.BaixaOcupacao => "4 — depósito, silo, baixa ocupação (0,95)", _ => "5 — temporária, ou em construção (0,83)" },
            g => { _projeto = _projeto with { Vento = _projeto.Vento with { Grupo = g } }; Adiar(() => MostrarEtapa(EtapaDoCalculo.Vento)); },
            "a edição de 2023 renumerou os grupos e subiu o grupo 1 para 1,11", 380);
        // Negative input is stored as 0, meaning "take S₃ from the table". The warning hint
        // appears only for the crowd-occupancy group while S₃ is effectively zero (≤ 1e-9).
        Numero("S₃ digitado (0 = pela tabela)", v.S3Informado, n => _projeto = _projeto with { Vento = _projeto.Vento with { S3Informado = Math.Max(0, n) } },
            v.Grupo == GrupoDeSeguranca.AglomeracaoDePessoas && v.S3Informado <= 1e-9 ? "o grupo de aglomeração de pessoas pede o S₃ da norma — sem ele o programa usa 1,11" : "use quando a norma, o contratante ou o estudo de vento pedir outro valor");
        Escolha("Permeabilidade", Enum.GetValues<PermeabilidadeDaEdificacao>(), v.Permeabilidade,
            p => p switch
            {
                PermeabilidadeDaEdificacao.DuasFacesOpostasPermeaveis => "Duas faces opostas permeáveis (Cpi = +0,2 e −0,3)",
                PermeabilidadeDaEdificacao.QuatroFacesPermeaveis => "Quatro faces permeáveis (Cpi = −0,3 e 0)",
                PermeabilidadeDaEdificacao.Estanque => "Efetivamente estanque (Cpi = −0,2 e 0)",
                _ => "Abertura dominante a barlavento — portão (Cpi = +0,8 e −0,3)",
            },
            p => { _projeto = _projeto with { Vento = _projeto.Vento with { Permeabilidade = p } }; Adiar(() => MostrarEtapa(EtapaDoCalculo.Vento)); },
            "um galpão com portão escancarado pressuriza por dentro, e a sobrepressão interna se soma à sucção externa na cobertura", 380);
        Escolha("Portão que pode ficar aberto", Enum.GetValues<FaceDoPortao>(), v.Portao,
            f => f switch
            {
                FaceDoPortao.Empena => "Na empena (frente ou fundo)",
                FaceDoPortao.Lateral => "Numa parede lateral",
                _ => "Nenhum (vale a permeabilidade)",
            },
            f => { _projeto = _projeto with { Vento = _projeto.Vento with { Portao = f } }; Adiar(() => MostrarEtapa(EtapaDoCalculo.Vento)); },
            "a abertura dominante da NBR 6123 (6.2.5): com ela, a pressão interna depende do sentido do vento", 380);

        // The ratio field exists only when a gate face is chosen.
        if (v.Portao != FaceDoPortao.Nenhuma)
        {
            // A null result selects the "not dominant" hint. Entries are clamped to 1..50 before
            // storing, so typing 80 keeps 50.
            var cpiPortao = Nbr6123.CpiDaAberturaDominante(v.RazaoDoPortao);
            Numero("Área do portão ÷ área das demais aberturas", v.RazaoDoPortao,
                n => _projeto = _projeto with { Vento = _projeto.Vento with { RazaoDoPortao = Math.Clamp(n, 1, 50) } },
                cpiPortao is { } c ? $"Cpi a barlavento = {c:+0.0#;-0.0#} (1 → +0,1; 2 → +0,5; 3 → +0,6; 6 ou mais → +0,8)" : "abaixo de 1 o portão não é dominante");
        }

        // A copy of the wind data with the reference height set to the total height, so S₂, Vk and
        // q are shown at the top of the building; the project itself is not changed.
        var d = v with { AlturaDeReferencia = _projeto.AlturaTotalM };
        Explicacao($"S₃ = {Nbr6123.S3(d):0.##}  ·  S₂ = {Nbr6123.S2(d, _projeto.AlturaTotalM):0.###}  ·  Vk = {Nbr6123.Vk(d):0.#} m/s  ·  q = {Nbr6123.PressaoDinamica(d):0.###} kN/m²  (z = {_projeto.AlturaTotalM:0.##} m)");

        MontarTabelaDeCoeficientes();
    }

    private void MontarTabelaDeCoeficientes()
    {
        Titulo("Coeficientes de pressão externa (Cpe)");
        var modelo = ModeloDeVisualizacao();
        // Without a complete geometry there is no model, and the step ends here with no table.
        if (modelo is null) { Explicacao("Os coeficientes aparecem quando a geometria estiver completa."); return; }
        var vento = modelo.Vento;
        Explicacao("Positivo empurra a face para dentro; negativo (sucção) puxa para fora. "
            + "Digite um valor para substituir o da norma naquela face e naquele caso; "
            + "apague o campo para voltar ao da norma. Os casos do vento da direita só aparecem "
            + "quando a tesoura não é simétrica — numa simétrica eles repetem os da esquerda, espelhados.");

        // Uma coluna por DIRECAO do vento: o caso (e o teto da norma) são o mesmo para os dois sentidos
        var casos = vento.Casos.GroupBy(c => c.Direcao).Select(g => g.First()).ToList();

        // Column 0 (170 wide) holds face names, each case gets a 92-wide column, and row 0 holds
        // the headers.
        var grade = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        foreach (var _ in casos) grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Headers go in column i + 1 because column 0 holds labels. DaEsquerda is labelled 0°,
        // DaDireita 180°, and every other direction 90°.
        for (var i = 0; i < casos.Count; i++)
        {
            var texto = new TextBlock
            {
                Text = casos[i].Direcao switch { DirecaoDoVento.DaEsquerda => "Vento 0°", DirecaoDoVento.DaDireita => "Vento 180°", _ => "Vento 90°" },
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextoNormal"),
                Margin = new Thickness(4, 0, 4, 4),
            };
            Grid.SetColumn(texto, i + 1);
            grade.Children.Add(texto);
        }

        // Face rows start at 1, below the header row, and each face adds its own auto-height row.
        var linha = 1;
        foreach (var face in vento.Faces)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rotulo = new TextBlock
            {
                Text = face.Nome,
                Foreground = (System.Windows.Media.Brush)FindResource("TextoNormal"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 6, 2),
            };
            Grid.SetRow(rotulo, linha);
            grade.Children.Add(rotulo);

            for (var c = 0; c < casos.Count; c++)
            {
                var caso = casos[c];
                // Each cell edits the first case found for its direction, since the columns were
                // reduced to one case per direction.
                var celula = CelulaDeCoeficiente(vento, face, caso);
                Grid.SetRow(celula, linha);
                Grid.SetColumn(celula, c + 1);
                grade.Children.Add(celula);
            }
            linha++;
        }
        Formulario.Children.Add(grade);

        // The reset button appears only when overrides exist. It replaces them with an empty
        // dictionary and rebuilds at once.
        if (_projeto.CpeEditados.Count > 0)
        {
            Alerta($"{_projeto.CpeEditados.Count} coeficiente(s) digitado(s) à mão — o memorial os marca como editados.");
            Botao("Voltar todos aos valores da norma", () =>
            {
                _projeto = _projeto with { CpeEditados = new Dictionary<string, double>() };
                ProjetoMudou();
                MostrarEtapa(EtapaDoCalculo.Vento);
            });
        }
        // The section explaining the coefficients appears only when the model produced notes.
        if (vento.Observacoes.Count > 0)
        {
            Titulo("Como os coeficientes foram obtidos");
            foreach (var o in vento.Observacoes) Explicacao("• " + o);
        }
        Alerta("As tabelas de coeficientes reproduzidas no programa precisam ser conferidas contra a NBR 6123 impressa antes de alguém assinar o projeto.");
    }

    /// <summary>Uma célula da tabela: o coeficiente que o programa usa, digitável; o da norma fica na dica.</summary>
    private System.Windows.Controls.TextBox CelulaDeCoeficiente(
        VentoDoGalpao vento, FaceDoVento face, CasoDeVento caso)
    {
        // daNorma is always the standard value, even when an override exists, while Cpe returns
        // the value in use. The format gives "+0.30" for 0.3 and "0.00" for zero, in the Pt
        // culture.
        var daNorma = vento.CpePadrao(face, caso);
        var editada = vento.Editado(face, caso);
        var celula = new System.Windows.Controls.TextBox
        {
            Text = vento.Cpe(face, caso).ToString("+0.00;-0.00;0.00", Pt),
            Margin = new Thickness(4, 2, 4, 2),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            FontWeight = editada ? FontWeights.Bold : FontWeights.Normal,
            ToolTip = $"{face.Nome}, {caso.Nome.Split(',')[0]}. Da norma: {daNorma.ToString("+0.00;-0.00;0.00", Pt)}"
                + (editada ? " — este valor foi digitado." : ""),
        };
        if (editada) celula.Foreground = (System.Windows.Media.Brush)FindResource("Destaque");

        // The text at creation is kept, so leaving the field unchanged (ignoring spaces) does not
        // touch the project or rebuild the step.
        var textoAntes = celula.Text;
        celula.LostFocus += (_, _) =>
        {
            if (celula.Text.Trim() == textoAntes.Trim()) return;     // nada mudou: nada invalida
            // Text that does not parse, including an empty field, becomes null, which removes the
            // override and reverts to the standard value.
            var novo = LerNumero(celula.Text, out var lido) ? lido : (double?)null;
            // A fresh dictionary is built, so the previous project record's dictionary is not
            // mutated.
            var editados = new Dictionary<string, double>(_projeto.CpeEditados);
            var chave = VentoDoGalpao.ChaveDe(caso, face);
            // A value within 1e-6 of the standard is treated as no override. With a standard of
            // −0.80, typing −0,8 removes the key, while −1,0 stores it.
            if (novo is null || Math.Abs(novo.Value - daNorma) < 1e-6) editados.Remove(chave);
            else editados[chave] = novo.Value;
            _projeto = _projeto with { CpeEditados = editados };
            ProjetoMudou();
            // The rebuild happens immediately, not through Adiar, so the cell comes back formatted
            // and bold when edited.
            MostrarEtapa(EtapaDoCalculo.Vento);                      // recoloca sinal e destaque no campo
        };
        // Enter moves focus to the window, which fires LostFocus and commits the cell.
        celula.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Focus(); };
        return celula;
    }

    /// <summary>
    /// A new project starts with its own list copy of the default soundings.
    /// </summary>
    private static ProjetoDeGalpao ProjetoNovo()
        => new() { Sondagem = SondagensPadrao.Padrao.ToList() };

    // --- usados pelo teste automático: não são do uso de quem tem o programa aberto ---
    internal bool RodandoEmTeste { get; set; }
    /// <summary>
    /// Read-only views of private state, used to check the window from tests.
    /// </summary>
    internal int EtapasDeTeste => _lista.Etapas.Count();
    internal ListaDeFases<EtapaDoCalculo> ListaDeTeste => _lista;
    internal NordaVex.Structural.Building.GalpaoCalculado CalculadoDeTeste => _calculado;
    internal Memorial MemorialDeTeste => _memorial;
    internal bool MemorialHabilitadoDeTeste => BotaoMemorial.IsEnabled;
    internal bool DesenharHabilitadoDeTeste => BotaoDesenhar.IsEnabled;
    internal string StatusDeTeste => StatusText.Text;
    internal NordaVex.Structural.Building.ProjetoDeGalpao ProjetoDeTeste => _projeto;
    internal bool DesatualizadoDeTeste => _desatualizado;
    internal bool SujoDeTeste => Sujo;
    internal string TituloDeTeste => Title;
    internal EditorDeTesoura EditorDeTeste => _editor;
    internal int? BarraEscolhidaDeTeste => _barraEscolhida;
    internal System.Windows.Controls.StackPanel FormularioDeTeste => Formulario;

    /// <summary>
    /// Clears the computed results, memorial and editor so nothing from the previous project
    /// survives, then rebuilds the current step.
    /// </summary>
    internal void AplicarProjetoDeTeste(NordaVex.Structural.Building.ProjetoDeGalpao projeto)
    {
        _projeto = projeto; _calculado = null; _memorial = null; _editor = null;
        ProjetoMudou();
        MostrarEtapa(_etapa);
    }

    /// <summary>
    /// Applies the change and signals it but does not redraw; a later MostrarEtapaDeTeste call
    /// shows the result.
    /// </summary>
    internal void MudarProjetoDeTeste(Func<NordaVex.Structural.Building.ProjetoDeGalpao, NordaVex.Structural.Building.ProjetoDeGalpao> mudanca)
    {
        _projeto = mudanca(_projeto);
        ProjetoMudou();
    }

    /// <summary>
    /// Selects in the step list first, so the list and the form show the same step.
    /// </summary>
    internal void MostrarEtapaDeTeste(EtapaDoCalculo etapa)
    {
        _lista.Selecionar(etapa);
        MostrarEtapa(etapa);
    }

    /// <summary>
    /// Returns null while the geometry is incomplete.
    /// </summary>
    internal NordaVex.Structural.Model.Frame2D ModeloDeVisualizacaoDeTeste() => ModeloDeVisualizacao()?.Portico;

    /// <summary>
    /// Hands the result to PonteComOCad only after a calculation exists; otherwise it does nothing.
    /// </summary>
    internal void EnviarParaODesenhoDeTeste() { if (_calculado is not null) PonteComOCad.Pendente = _calculado; }
    internal bool SalvarComoDeTeste(string caminho) => GravarEm(caminho);
    internal bool AbrirDeTeste(string caminho) => AbrirArquivo(caminho);
    internal void EscolherBarraDeTeste(int? id) => EscolherBarra(id);
}

/*
 * Builds the side forms of the free-structure editor window: the gallery truss waiting to be
 * inserted, the insertion panel for a catalog model and its parameters, the project identification
 * and calculation options, and the profile choice for each bar group. Each Montar method lays out
 * its form through the window's form helpers. Edits go to one of two places. Pending-insert edits
 * go into _tesouraAInserir, _modeloAInserir and _parametrosAInserir. Model edits go through
 * MudarModelo as non-destructive `with` copies. EscolherPerfil links a family combo to a profile
 * combo and reports the final pick through its aplicar callback. The internal …DeTeste members
 * drive the same paths without clicks.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;
using WpfFrame = System.Windows.Controls.Frame;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O editor de estruturas livres numa janela à parte. O que ele mostra é o que se edita: o botão Calcular refaz
/// o cálculo a partir do que ela traz.
/// </summary>
public partial class JanelaEstruturaLivre : Window
{
    /// <summary>A mesma tesoura de duas águas do cálculo de galpão, para pôr numa estrutura livre — uma cobertura
    /// sobre pilares, um pórtico especial. Ela entra no plano vertical, com o apoio da esquerda no ponto clicado.</summary>
    private void MontarTesouraDaGaleria()
    {
        Titulo("Tesoura da galeria do galpão");
        Explicacao("A mesma tesoura do cálculo de galpão, para pôr numa estrutura livre (uma cobertura sobre pilares, " +
                   "um pórtico especial). Ela entra no plano vertical, com o apoio da esquerda no ponto clicado; R gira 90°.");
        // _tesouraAInserir must already be set before this form is built, because the
        // null-forgiving operator skips any check. Each handler re-reads the field instead of p,
        // so successive edits build on each other rather than reverting to this snapshot.
        var p = _tesouraAInserir!;
        // The solid-web form is left out of the choices offered for insertion.
        var formas = Enum.GetValues<FormaDaTesoura>().Where(f => f != FormaDaTesoura.AlmaCheia).ToList();
        Escolha("Forma", formas, p.Forma, TrussParameters.Nome,
            f => _tesouraAInserir = _tesouraAInserir! with { Forma = f }, largura: 220);
        Escolha("Diagonais", Enum.GetValues<PadraoDeDiagonais>().ToList(), p.Padrao, TrussParameters.Nome,
            d => _tesouraAInserir = _tesouraAInserir! with { Padrao = d }, largura: 220);
        // Only spans above 1 m are kept. A null entry or a value such as 0.8 fails the pattern and
        // leaves the previous span in place.
        Numero("Vão (m)", p.VaoM, v => { if (v is > 1) _tesouraAInserir = _tesouraAInserir! with { VaoM = v.Value }; }, largura: 110);
        // Any non-null slope is accepted, including zero or a negative value.
        Numero("Inclinação (%)", p.InclinacaoPercentual, v => { if (v is { } i) _tesouraAInserir = _tesouraAInserir! with { InclinacaoPercentual = i }; }, largura: 110);
        // A support height of exactly zero is allowed, so the truss can start at the chord line.
        Numero("Altura no apoio (m)", p.AlturaNoApoioM, v => { if (v is >= 0) _tesouraAInserir = _tesouraAInserir! with { AlturaNoApoioM = v.Value }; }, largura: 110);
        // Node spacing must exceed 0.2 m. Entering 0.2 itself is rejected and the old spacing
        // stays.
        Numero("Espaçamento dos nós (m)", p.EspacamentoDosNosM, v => { if (v is > 0.2) _tesouraAInserir = _tesouraAInserir! with { EspacamentoDosNosM = v.Value }; }, largura: 110);
        WrapPanel wrap = new();
        Botao("+ Inserir a tesoura na estrutura", InserirTesoura, dica: "Clique depois o ponto do apoio da esquerda", onde: wrap);
        Formulario.Children.Add(wrap);
    }

    /// <summary>
    /// Shows the rotation controls in every case. The parameter fields appear only when a catalog
    /// model is pending.
    /// </summary>
    private void MontarPainelDaInsercao()
    {
        // A cleared field resets the rotation to 0 instead of leaving it unchanged.
        Numero("Giro em torno do eixo vertical (°)", _editor.GiroDaInsercao, v => _editor.GiroDaInsercao = v ?? 0, largura: 110,
            dica: "0 = como o modelo nasce; R no desenho gira mais 90°");
        WrapPanel wrap = new();
        // Each click adds 90 to the current rotation, for example 0 → 90 → 180. Nothing here wraps
        // the value at 360.
        Botao("Girar 90°  (R)", () => _editor.GiroDaInsercao += 90, onde: wrap);
        // These controls go into Destino, unlike the truss form, which fills Formulario.
        Destino.Children.Add(wrap);
        Explicacao("Os apoios do modelo que caírem num nó ou numa barra da estrutura viram ligação (saem como apoio).");
        // When no catalog model is pending, only the rotation controls and the explanation are
        // shown.
        if (_modeloAInserir is not { } m)
        {
            return;
        }

        Subtitulo("Parâmetros: " + m.Nome.ToLowerInvariant());
        foreach (var parametro in m.Parametros)
        {
            // A value the user already entered wins over the parameter's default, so rebuilding
            // the panel keeps earlier entries.
            var atual = _parametrosAInserir.TryGetValue(parametro.Chave, out var v) ? v : parametro.Padrao;
            // Each loop pass gets its own parametro, so this local function writes to the right
            // key. It then recalculates at once.
            void Posto(double novo)
            {
                _parametrosAInserir[parametro.Chave] = novo;
                RecalcularEBuscarPerfis();
            }

            // Parameters with a non-empty option list become a choice over the option values. Each
            // label is found by exact equality with a value taken from that same list.
            if (parametro.Opcoes is { Count: > 0 } opcoes)
            {
                Escolha(parametro.Rotulo, opcoes.Select(o => o.Valor).ToList(), atual,
                    v => opcoes.First(o => o.Valor == v).Rotulo, Posto, dica: parametro.Dica, largura: 260);
            }
            else
            {
                // A cleared numeric field is ignored, so the stored value stays as it was.
                Numero(parametro.Rotulo, atual, novo => { if (novo is { } n) Posto(n); }, dica: parametro.Dica, largura: 110, padrao: parametro.Padrao);
            }
        }
    }

    /// <summary>Insere o modelo pronto, como se tivesse sido escolhido na galeria.</summary>
    internal void InserirModeloDeTeste(string chave) => InserirModelo(CatalogoDeModelos.Buscar(chave));
    /// <summary>
    /// Sets the pending truss and inserts it at once, following the same path as the insert button.
    /// </summary>
    internal void InserirTesouraDeTeste(TrussParameters p) { _tesouraAInserir = p; InserirTesoura(); }

    /// <summary>Escolhe o modelo na galeria e desenha a estrutura dele.</summary>
    internal void UsarModeloDeTeste(string chave) => UsarModelo(CatalogoDeModelos.Buscar(chave));

    /// <summary>Muda um parâmetro do modelo de origem e regera a estrutura.</summary>
    internal void MudarParametroDeTeste(string chave, double valor) =>
        Regerar(ModeloDeOrigem!, new Dictionary<string, double>(_editor.Modelo.ParametrosDaOrigem) { [chave] = valor }, perguntar: false);

    /// <summary>Se o modelo já não volta inteiro ao modelo que veio da galeria.</summary>
    internal bool EditadaAMaoDeTeste => EditadaAMao;

    /// <summary>
    /// None of these fields feeds the calculation. Each text edit only stores the value and
    /// refreshes the window title.
    /// </summary>
    private void MontarProjeto()
    {
        Titulo("Identificação");
        Explicacao("Vão para o cabeçalho do memorial e para o nome sugerido do arquivo. Nenhum entra no cálculo.");
        Texto("Obra", _obra, v => { _obra = v; AtualizarTitulo(); }, largura: 280);
        Texto("Cliente", _cliente, v => { _cliente = v; AtualizarTitulo(); }, largura: 280);
        Texto("Responsável técnico", _responsavel, v => { _responsavel = v; AtualizarTitulo(); }, largura: 280);
        MontarDescricaoDaObra();

        // o is read once and only supplies the initial values. The handlers build on the model's
        // current Opcoes, so changes made elsewhere in the meantime are not overwritten.
        var o = _editor.Modelo.Opcoes;
        Titulo("Opções do cálculo");
        // Copies the model with a new Opcoes in which only the steel grade changes. The other
        // options carry over unchanged.
        Escolha("Aço dos perfis dobrados", SteelGrade.Catalogo, o.AcoDosDobrados, a => $"{a}",
            a => MudarModelo(m => m with { Opcoes = m.Opcoes with { AcoDosDobrados = a } }),
            dica: "os laminados e os tubos ficam com o aço da família deles", largura: 320);
        Marcar("Análise de segunda ordem (P-Δ)", o.SegundaOrdem,
            v => MudarModelo(m => m with { Opcoes = m.Opcoes with { SegundaOrdem = v } }),
            dica: "com as imperfeições da NBR 8800:2008, 4.9.7 (forças nocionais de 0,3% em X e rigidez a 80%); com ela, o K das barras pelo eixo forte vale 1");
        Marcar("Calcular o fator de carga crítica (flambagem global)", o.FatorCritico,
            v => MudarModelo(m => m with { Opcoes = m.Opcoes with { FatorCritico = v } }),
            dica: "nas três combinações que mais comprimem; abaixo de 1 a estrutura não para em pé, abaixo de 10 a segunda ordem pesa");
        Titulo("Arquivo");
        Explicacao("A estrutura inteira — nós, barras, grupos, cargas e opções — é gravada num arquivo .raltavik (o mesmo tipo de arquivo " +
                   "do galpão; o RaltaVik reconhece qual é ao abrir). O resultado não vai no arquivo: ele é refeito por Calcular.");
        // Shows the current file path, or the not-saved text when _caminho is null.
        Explicacao(_caminho is null ? "Ainda não salvo." : "Arquivo: " + _caminho);
        Botao("Planilha de nós e barras (CSV)…", EscolherPlanilha, dica: "nós com as coordenadas e o apoio, barras com as pontas, o grupo e o perfil; as linhas se colam de volta pela Tabela");
    }

    /// <summary>
    /// Lists the groups that have bars. Each group gets its length summary, its material and, for
    /// steel groups, the profile choice and the set of types the automatic choice may use.
    /// </summary>
    private void MontarPerfis()
    {
        var modelo = _editor.Modelo;
        // CalculoEmDia may be null. In that case no calculated profile name is appended to
        // "Automático".
        var calculado = CalculoEmDia;
        Titulo("Perfis por grupo");
        Explicacao("Cada grupo é o que se compra com a mesma bitola. Em automático, o cálculo escolhe o mais leve dos tipos " +
                   "marcados que passa em todas as barras do grupo; escolhendo um perfil, ele é verificado como está.");
        var grupos = modelo.GruposEmUso();
        if (grupos.Count == 0)
        {
            Explicacao("A estrutura ainda não tem barras.");
            return;
        }
        foreach (var grupo in grupos)
        {
            // Collects indices into modelo.Barras whose effective group matches this group's name,
            // ignoring case. For example, "Banzo" and "banzo" fall in the same group.
            var barras = Enumerable.Range(0, modelo.Barras.Count)
                .Where(i => ModeloLivre.GrupoEfetivo(modelo.Barras[i]).Equals(grupo.Nome, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The total length is shown with one decimal. Three bars of 2.5 m give "7.5 m",
            // written with the current culture's decimal separator.
            Subtitulo($"{grupo.Nome} — {barras.Count} barra(s), {barras.Sum(i => modelo.Comprimento(i)):0.0} m");
            var usado = calculado?.Perfis.GetValueOrDefault(grupo.Nome);
            var textoDoAutomatico = usado is null ? "Automático" : $"Automático — calculado: {usado.Nome}";
            MontarMaterialDoGrupo(modelo, grupo, barras);
            // Concrete groups stop after the material row and get no steel profile controls.
            if (grupo.DeConcreto)
            {
                continue;
            }

            EscolhaDoPerfil(grupo, textoDoAutomatico);
            // The type boxes are shown only for automatic groups that are not round bars.
            if (grupo is { Automatico: true, BarraRedonda: false })
            {
                WrapPanel tipos = new() { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var tipo in TiposDePerfilExtensoes.Todos)
                {
                    var caixa = new CheckBox
                    {
                        Content = tipo.Nome(),
                        IsChecked = (grupo.Tipos & tipo) != 0,
                        Margin = new Thickness(0, 2, 12, 2),
                    };
                    caixa.Click += (_, _) =>
                    {
                        // The types are bit flags. Checking a box ORs its flag in, and unchecking
                        // removes it with AND NOT.
                        var novos = caixa.IsChecked == true ? grupo.Tipos | tipo : grupo.Tipos & ~tipo;
                        // Unchecking the only marked type leaves zero. The box is re-checked and
                        // the model is left untouched.
                        if (novos == 0)
                        {
                            caixa.IsChecked = true;  // o grupo precisa poder sair em algo
                            StatusText.Text = "Marque pelo menos um tipo de perfil para o grupo.";
                            return;
                        }

                        // The group to change is looked up again in the current model through the
                        // first bar of the list, and then replaced with the new type set.
                        MudarModelo(m => m.ComGrupo(m.GrupoDa(m.Barras[barras[0]]) with { Tipos = novos }));
                    };
                    tipos.Children.Add(caixa);
                }
                Linha("Tipos que o automático pode usar", tipos);
            }
        }
    }

    /// <summary>O perfil do grupo: lado a lado o tipo (família) e o perfil, ou o automático do calculado.</summary>
    private void EscolhaDoPerfil(GrupoLivre grupo, string textoDoAutomatico) =>
        EscolherPerfil(grupo.PerfilFixo, grupo.BarraRedonda, textoDoAutomatico: textoDoAutomatico,
            aplicar: (nome, redonda) => MudarModelo(m => m.ComGrupo(grupo with { PerfilFixo = nome, BarraRedonda = redonda })));

    /// <summary>O perfil: o tipo (família) de perfil e, ao lado, o perfil nesse tipo.</summary>
    private void EscolherPerfil(string? perfilFixo, bool redondaAtual, string textoDoAutomatico, Action<string?, bool> aplicar,
        bool emBranco = false, string rotulo = "Perfil")
    {
        // The type combo and the profile combo sit side by side in one row under a single label.
        WrapPanel filaDoPerfil = new();
        /* O tipo (família) e o perfil lado a lado; a caixaDoTipo é o seletor de tipo (família) de perfil, junto ao do perfil. */
        var caixaDoTipo = new ComboBox { Width = 190, Margin = new Thickness(0, 0, 8, 4) };
        // The Nenhum tag stands for the automatic choice. Round bar is added last as its own
        // entry.
        caixaDoTipo.Items.Add(new ComboBoxItem { Content = "Automático", Tag = TiposDePerfil.Nenhum });
        foreach (var tipo in TiposDePerfilExtensoes.Todos)
        {
            caixaDoTipo.Items.Add(new ComboBoxItem { Content = tipo.Nome(), Tag = tipo });
        }
        caixaDoTipo.Items.Add(new ComboBoxItem { Content = "Barra redonda (tirante)", Tag = TiposDePerfil.BarraRedonda });

        var caixaDoPerfil = new ComboBox { Width = 300 };
        // The fixed name is resolved into a profile using the model's current options.
        SteelProfile? fixo = perfilFixo is { } nomeDoFixo
            ? CalculoLivre.PerfilPeloNome(nomeDoFixo, _editor.Modelo.Opcoes)
            : null;
        // The type shown depends on the fixed profile. With no fixed profile it is round bar or
        // automatic, taken from redondaAtual. A fixed round-bar family profile shows as round bar,
        // and any other fixed profile shows as its own Tipo.
        TiposDePerfil tipoAtual = fixo is null
            ? (redondaAtual ? TiposDePerfil.BarraRedonda : TiposDePerfil.Nenhum)
            : (fixo.Familia == FamiliaDePerfil.BarraRedonda ? TiposDePerfil.BarraRedonda : fixo.Tipo);
        bool montando = true;
        var escolha = new EscolhaDePerfil(this, caixaDoTipo, caixaDoPerfil, textoDoAutomatico, fixo, redondaAtual, tipoAtual, aplicar);
        // When emBranco is set, both combos start empty and the profile combo stays disabled until
        // a type is picked.
        if (emBranco)
        {
            /* O grupo ainda não tem material escolhido: seleção vazia nas duas caixas, e o perfil fica desativado
             * até escolher o tipo. */
            caixaDoTipo.SelectedItem = null;
            caixaDoPerfil.IsEnabled = false;
        }
        else
        {
            // If no item carries tipoAtual, the first item, "Automático", is selected.
            caixaDoTipo.SelectedItem = caixaDoTipo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tipoAtual)) ?? caixaDoTipo.Items[0];
            escolha.PreencherPerfis(tipoAtual);
        }
        montando = false;
        // The initial selections are made before these handlers are attached, so building the row
        // never calls aplicar.
        caixaDoTipo.SelectionChanged += (_, _) =>
        {
            if (montando)
            {
                return;
            }

            // A cleared type selection applies no profile and no round bar, and empties and
            // disables the profile combo.
            if (caixaDoTipo.SelectedItem is not ComboBoxItem item)
            {
                aplicar(null, false);
                tipoAtual = TiposDePerfil.Nenhum;
                caixaDoPerfil.Items.Clear();
                caixaDoPerfil.IsEnabled = false;
                return;
            }

            tipoAtual = (TiposDePerfil)item.Tag;
            escolha.PreencherPerfis(tipoAtual);
            if (caixaDoPerfil.Items.Count > 0)
            {
                // Selecting the first profile raises the profile combo's SelectionChanged, and
                // that handler is what calls aplicar.
                caixaDoPerfil.SelectedIndex = 0;
            }
            else
            {
                // A type with no profiles falls back to "Automático". Setting the index re-enters
                // this handler with that item, which fills the list for Nenhum.
                caixaDoTipo.SelectedIndex = 0;
                tipoAtual = TiposDePerfil.Nenhum;
            }
        };
        caixaDoPerfil.SelectionChanged += (_, _) =>
        {
            if (montando || caixaDoPerfil.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // An empty-string tag means automatic and applies null. The round-bar flag comes from
            // the type combo's current selection, not from the profile item.
            aplicar(Equals(item.Tag, "") ? null : (string)item.Tag, caixaDoTipo.SelectedItem is ComboBoxItem i && Equals(i.Tag, TiposDePerfil.BarraRedonda));
        };
        filaDoPerfil.Children.Add(caixaDoTipo);
        filaDoPerfil.Children.Add(caixaDoPerfil);
        Linha(rotulo, filaDoPerfil);
    }

    /// <summary>Fixa o perfil de um grupo pelo nome, como a escolha na caixa de perfil.</summary>
    internal void FixarPerfilDeTeste(string grupo, string perfil) =>
        MudarModelo(m => m.ComGrupo(m.GruposEmUso().First(g => g.Nome == grupo) with { PerfilFixo = perfil }));
}

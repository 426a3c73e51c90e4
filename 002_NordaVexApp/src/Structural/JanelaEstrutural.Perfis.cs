/*
 * Builds the WPF page where the user picks steel profiles for each truss group, for the columns
 * and for the purlins, together with the options for bracing and how automatic selection works.
 * MontarPerfis lays out the page and calls MontarGrupo for each group. MontarGrupo adds a
 * type-and-profile picker (EscolhaDePerfil) and then, depending on UsarListaDaFabrica, either a
 * checkbox list of individual profiles (MontarListaDaFabrica) or a row of allowed types
 * (MontarTiposDoGrupo). Every control writes back by replacing the immutable _projeto record with
 * a `with` copy. Changes that alter the page's layout redraw it through Adiar, outside the event,
 * and _listasAbertas keeps expanded panels open across those redraws.
 */
using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NordaVex.App.Structural;

/// <summary>
/// A tela da escolha dos perfis (e as listas da fábrica).
/// </summary>
public partial class JanelaEstrutural
{
    /// <summary>Monta a página "Perfis por grupo": a escolha automática × a manual.</summary>
    private void MontarPerfis()
    {
        Titulo("Perfis por grupo");
        Explicacao(
            "Em \"automático\" o programa escolhe, entre os perfis marcados na lista da "
            + "fábrica do grupo, o mais leve que passa em todas as verificações. Escolhendo "
            + "um perfil, ele é verificado como está — e o memorial diz se passa. Se nada "
            + "da lista passar, o programa procura no mesmo tipo, depois nos tipos usuais "
            + "do lugar, e avisa.");

        // Switching the mode changes which block each group shows below its picker (the factory
        // list or the type checkboxes), so the whole page is redrawn; the other list stays stored
        // in the project.
        Escolha("Como o automático escolhe",
            new[] { true, false },
            _projeto.UsarListaDaFabrica,
            v => v ? "Pela lista da fábrica (os perfis que a Flex monta)"
                   : "Pelo programa, no catálogo inteiro dos tipos marcados",
            v =>
            {
                // _projeto is a record, so each handler replaces it with a modified copy instead
                // of mutating it.
                _projeto = _projeto with { UsarListaDaFabrica = v };
                // Deferred so the page is not rebuilt from inside the selection event of one of
                // its own controls.
                Adiar(() => MostrarEtapa(EtapaDoCalculo.Perfis));
            },
            "pela lista, o mais leve entre os perfis marcados em cada grupo; pelo programa, "
            + "o mais leve de todo o catálogo dos tipos marcados — a lista escolhida fica "
            + "guardada para quando voltar",
            420);
        Escolha("Aço dos perfis dobrados", SteelGrade.Catalogo, _projeto.AcoDosPerfis,
            a => a.ToString(),
            v => _projeto = _projeto with { AcoDosPerfis = v },
            "ASTM A36 é o padrão do RaltaVik. Os laminados e os tubos ficam com o aço "
            + "da família deles.",
            240);
        Marcar("Montantes e diagonais em U de encaixe entram no U do banzo",
            _projeto.EncaixeNoBanzo,
            v => _projeto = _projeto with { EncaixeNoBanzo = v },
            "a alma do U de encaixe (92, 120, 142) entra entre as mesas do U do banzo (100, "
            + "127, 150), com até 10 mm de folga: o "
            + "automático escolhe os dois juntos — se a diagonal pede a série 120, o banzo "
            + "vai para o 127");

        // Calculated results are shown only when a calculation exists and the project has not
        // changed since; otherwise every picker shows just "Automático".
        bool temCalculo = _calculado != null && !_desatualizado;
        if (temCalculo)
            foreach (string esc in _calculado!.EscolhasDaTesoura
                         .Where(e => e.StartsWith("Encaixe", StringComparison.Ordinal)))
                Explicacao("Calculado — " + esc);

        // Groups follow the truss geometry in the order given by GruposDaTesoura.Posicao.
        // "Pilares" is added at the end only for metallic columns, so concrete or other column
        // types get no column picker.
        List<string> grupos = _projeto.GeometriaDaTesoura.Grupos
            .OrderBy(GruposDaTesoura.Posicao)
            .ToList();
        if (_projeto.TipoDePilar == TipoDePilar.Metalico)
            grupos.Add("Pilares");

        foreach (string grupo in grupos)
        {
            // A mísula acompanha o perfil da viga: a viga mais uma chapa soldada por
            // baixo, do dobro da altura no pilar até a altura da viga no fim.
            if (grupo.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase)
                && _projeto.AlmaCheia)
            {
                // With a solid-web beam, the haunch gets a caption and no picker because its
                // section is derived from the beam's. The loop moves on without calling
                // MontarGrupo.
                Subtitulo(grupo);
                Explicacao(
                    "Acompanha o perfil da viga — é a viga com uma chapa soldada por baixo, "
                    + "do dobro da altura no pilar à altura da viga no fim da mísula.");
                continue;
            }
            // GetValueOrDefault yields null for a group missing from the results, and the picker
            // then shows plain "Automático".
            MontarGrupo(grupo, temCalculo ? _calculado!.PerfisPorGrupo.GetValueOrDefault(grupo) : null);
        }

        Titulo("Terças e travamentos");
        string textoTerca = temCalculo
            ? $"Automático — calculado: {_calculado!.PerfilDaTerca.Nome}"
            : "Automático";
        // Only Ue and Z are offered here. Z is kept out of every truss and column group by
        // TiposOferecidos.
        EscolhaDePerfil("Terça",
            new[] { TiposDePerfil.Ue, TiposDePerfil.Z },
            _projeto.PerfilDaTerca, textoTerca,
            p => _projeto = _projeto with { PerfilDaTerca = p },
            "terça é sempre perfil enrijecido (Ue ou Z), com flexão oblíqua pela inclinação");
        Marcar("Terça contínua sobre os pórticos (Z transpassado)",
            _projeto.TercaContinua,
            v => _projeto = _projeto with { TercaContinua = v },
            "desmarcado, cada terça é biapoiada de pórtico a pórtico — mais momento, mais flecha");
        Marcar("Terça apoiada em cima do banzo (no 3D)",
            _projeto.TercaSobreOBanzo,
            v => _projeto = _projeto with { TercaSobreOBanzo = v },
            "só muda o desenho 3D: marcado, a terça fica sobre o banzo de cima (o mais "
            + "comum); desmarcado, no mesmo eixo dele. O cálculo é o mesmo nos dois casos");
        Marcar("Banzo e almas em U com a alma na horizontal (como a tesoura real)",
            _projeto.BanzoComAlmaHorizontal,
            v => _projeto = _projeto with { BanzoComAlmaHorizontal = v },
            "marcado, o U do banzo fica com as mesas no plano da tesoura e a boca para "
            + "dentro, e o montante e a diagonal em U de encaixe entram entre as mesas; no "
            + "plano da tesoura o banzo trabalha pelo eixo de MENOR inércia (flambagem e "
            + "flexão). Desmarcado, a alma fica no plano, como no cálculo antigo. Só vale "
            + "para U e Ue simples");
        Numero("Limite da flecha da terça: L /",
            _projeto.DivisorDaFlechaDaTerca,
            v => _projeto = _projeto with { DivisorDaFlechaDaTerca = v },
            "250 pela NBR 8800:2024 (era 180 na de 2008), conferido na combinação rara "
            + "de serviço, que é a mais exigente");

        // -1 stands for automatic. Its label shows the count the project derives for this span
        // (LinhasDeCorrenteEfetivas), while 0 means no sag rods at all.
        var linhas = new List<int> { -1, 0, 1, 2, 3, 4, 5, 6 };
        Escolha("Linhas de corrente por vão",
            linhas, _projeto.LinhasDeCorrente,
            n => n < 0 ? $"Automático ({_projeto.LinhasDeCorrenteEfetivas} neste vão)"
             : n == 0 ? "Nenhuma" : $"{n}",
            n => _projeto = _projeto with { LinhasDeCorrente = n },
            "a barra redonda que liga as terças e segura a componente do peso ao longo da "
            + "água; ela também trava a terça no eixo fraco",
            220);

        var maos = new List<int> { 0, 1, 2, 3, 4, 5, 6 };
        // The value is a spacing: 1 puts a knee brace at every purlin, 0 at none, and for example
        // 3 at every third purlin.
        Escolha("Mãos-francesas",
            maos, _projeto.MaosFrancesasACadaTercas,
            n => n switch
            {
                1 => "Em toda terça",
                0 => "Sem mão-francesa",
                _ => $"A cada {n} terças",
            },
            n => _projeto = _projeto with { MaosFrancesasACadaTercas = n },
            "a peça inclinada da terça à mesa de baixo: trava o banzo inferior (e a viga de "
            + "alma cheia) contra a flambagem quando o vento inverte o esforço. Com banzo "
            + "em U simples, a sucção do vento costuma pedir mão-francesa em toda terça",
            220);
        Marcar("Topo do pilar travado em Z (a parede vai subir) — sem escora de beiral",
            _projeto.TopoDoPilarTravadoEmZ,
            v => _projeto = _projeto with { TopoDoPilarTravadoEmZ = v },
            "marcado, o giro do topo do pilar em torno do eixo vertical é considerado "
            + "travado (pela parede que sobe depois) e a escora de beiral da linha do apoio "
            + "sai do cálculo, do desenho e da lista. Só vale com a parede pronta e ligada "
            + "ao pilar: até lá, escore o topo provisoriamente. Desmarcado, a escora entra");
    }

    /// <summary>
    /// Um grupo: o comprimento por pórtico, a escolha do perfil e, conforme o modo
    /// do automático, a lista da fábrica ou os tipos que o programa pode usar.
    /// </summary>
    private void MontarGrupo(string grupo, SteelProfile? calculado)
    {
        // Columns count twice the eave height because each portal has two. For example, PeDireitoM
        // = 6 shows "12.0 m por pórtico"; the other groups take their length from the truss
        // geometry.
        double medida = grupo == "Pilares"
            ? 2 * _projeto.PeDireitoM
            : _projeto.GeometriaDaTesoura.ComprimentoDoGrupo(grupo);
        Subtitulo($"{grupo} — {medida:0.0} m por pórtico");

        IReadOnlyList<TiposDePerfil> tipos = TiposOferecidos(grupo);
        // The picker starts on the profile fixed for this group, if there is one. The automatic
        // label appends the calculated profile's name only when a result was passed in.
        EscolhaDePerfil("Perfil", tipos, _projeto.PerfilFixoDo(grupo),
            "Automático" + (calculado is null ? "" : $" — calculado: {calculado.Nome}"),
            p =>
            {
                // A escolha por grupo mora no dicionário do projeto: muda-se uma cópia dele.
                var fixos = new Dictionary<string, SteelProfile>(_projeto.PerfisFixos,
                    StringComparer.OrdinalIgnoreCase);
                // Applying null removes the entry, which sends the group back to automatic
                // selection. The copied dictionary keeps case-insensitive keys, so "pilares" and
                // "Pilares" map to the same entry.
                if (p is null) fixos.Remove(grupo); else fixos[grupo] = p;
                _projeto = _projeto with { PerfisFixos = fixos };
            });

        if (_projeto.UsarListaDaFabrica)
            MontarListaDaFabrica(grupo, tipos);
        else
            MontarTiposDoGrupo(grupo, tipos);
    }

    /// <summary>
    /// A escolha por tipos: só vale quando o automático usa o programa, e não a
    /// lista da fábrica.
    /// </summary>
    private void MontarTiposDoGrupo(string grupo, IReadOnlyList<TiposDePerfil> oferecidos)
    {
        // TiposDePerfil is used as a flag set: a checkbox starts checked when its bit is present
        // in the group's stored combination.
        TiposDePerfil atual = _projeto.TiposDo(grupo);

        // The panel is tagged with the group name so it can be found among the form's children.
        var caixas = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 6),
            Tag = $"tipos:{grupo}",
        };
        foreach (TiposDePerfil t in oferecidos)
        {
            var caixa = new CheckBox
            {
                Content = t.Nome(),
                IsChecked = (atual & t) != 0,
                Margin = new Thickness(0, 2, 12, 2),
                Tag = t,
            };
            // Each click rebuilds the whole flag set from every checkbox in the panel, not only
            // the clicked one. The stored value therefore always matches what is on screen,
            // whatever the order of clicks.
            caixa.Click += (s, _) =>
            {
                TiposDePerfil marcados = TiposDePerfil.Nenhum;
                foreach (CheckBox c in caixas.Children.OfType<CheckBox>())
                    if (c.IsChecked == true && c.Tag is TiposDePerfil tt)
                        marcados |= tt;
                _projeto = _projeto with { TiposPorGrupo = TiposPor(grupo, marcados) };
            };
            caixas.Children.Add(caixa);
        }
        var rotulo = new TextBlock
        {
            Text = "Tipos que o programa pode usar:",
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 2),
        };
        // A resource reference, not a fixed brush, so the caption follows the "TextoApagado"
        // resource if it is redefined later.
        rotulo.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        Formulario.Children.Add(rotulo);
        Formulario.Children.Add(caixas);
    }

    /// <summary>
    /// Os tipos que cada grupo oferece. Os pilares ficam com os tubos e o caixão;
    /// os outros grupos, com todos os tipos menos o Z, que é da terça.
    /// </summary>
    private static IReadOnlyList<TiposDePerfil> TiposOferecidos(string grupo)
    {
        // Columns can only be rectangular tube, round tube or a box made of two U channels. Every
        // other group gets all catalogue types except Z.
        if (grupo == "Pilares")
            return new List<TiposDePerfil> { TiposDePerfil.TuboRetangular,
                           TiposDePerfil.TuboRedondo,
                           TiposDePerfil.CaixaDeU };
        return TiposDePerfilExtensoes.Todos
            .Where(t => t != TiposDePerfil.Z).ToList();
    }

    /// <summary>
    /// Os perfis do tipo, em ordem de altura, largura, série e peso: cada série
    /// fica junta, da mais leve para a mais pesada.
    /// </summary>
    internal static IReadOnlyList<SteelProfile> PerfisDoTipo(TiposDePerfil tipo) =>
        ProfileCatalog.Todos.Where(p => p.Tipo == tipo)
            .OrderBy(p => Math.Round(p.P.Altura, 4))
            .ThenBy(p => Math.Round(p.P.Largura, 4))
            .ThenBy(p => SerieDe(p.Nome), StringComparer.Ordinal)
            .ThenBy(p => p.MassaPorMetro)
            .ToList();

    /// <summary>A série do nome do perfil: "U 100x40x3,75" cai em "U 100x40".</summary>
    internal static string SerieDe(string nome)
    {
        // Everything before the last 'x' is the series. In "U 100x40x3,75" the last 'x' is at
        // index 8, giving "U 100x40". A name without 'x', or with 'x' only at index 0, is returned
        // unchanged.
        int ultimo = nome.LastIndexOf('x');
        return ultimo > 0 ? nome[..ultimo] : nome;
    }

    /// <summary>O fim do nome do perfil: "U 100x40x3,75" cai em "3,75".</summary>
    private static string EspessuraDe(string nome)
    {
        // The mirror of SerieDe: "U 100x40x3,75" gives "3,75". A name without a usable 'x' is
        // returned whole, so the label then repeats the full name.
        int ultimo = nome.LastIndexOf('x');
        return ultimo > 0 ? nome[(ultimo + 1)..] : nome;
    }

    /// <summary>
    /// Dois escolhedores, o tipo e o perfil: trocar o tipo refaz a lista dos
    /// perfis dele.
    /// </summary>
    private void EscolhaDePerfil(string rotulo, IReadOnlyList<TiposDePerfil> tipos,
        SteelProfile? fixo, string textoDoAutomatico,
        Action<SteelProfile?> aplicar, string dica = "")
    {
        var caixas = new StackPanel { Orientation = Orientation.Horizontal };
        var caixaDoTipo = new ComboBox { Width = 200, Margin = new Thickness(0, 0, 8, 0), Tag = "tipo" };
        // The first entry carries TiposDePerfil.Nenhum and means "no fixed profile"; choosing it
        // always applies null.
        caixaDoTipo.Items.Add(new ComboBoxItem { Content = "Automático", Tag = TiposDePerfil.Nenhum });
        foreach (TiposDePerfil t in tipos)
            caixaDoTipo.Items.Add(new ComboBoxItem { Content = t.Nome(), Tag = t });

        var caixaDoPerfil = new ComboBox { Width = 320, Tag = "perfil" };
        TiposDePerfil tipoAtual = fixo?.Tipo ?? TiposDePerfil.Nenhum;
        // FindIndex returns -1 when the fixed profile's type is not among the offered types (or
        // nothing is fixed). Math.Max turns that into index 0, the automatic entry. The selection
        // is set before the handlers are attached, so it does not fire them.
        caixaDoTipo.SelectedIndex = Math.Max(0,
            caixaDoTipo.Items.Cast<ComboBoxItem>().ToList()
                .FindIndex(i => i.Tag is TiposDePerfil t && t == tipoAtual));

        bool montando = true;
        // Refills the profile list for a type. Item 0 is always the automatic text, and its Tag is
        // a brush rather than a SteelProfile, so selecting it yields no profile.
        void RemontarPerfis(TiposDePerfil tipo, SteelProfile? selecionado)
        {
            caixaDoPerfil.Items.Clear();
            caixaDoPerfil.Items.Add(new ComboBoxItem
            {
                Content = textoDoAutomatico, Tag = SystemColors.GrayTextBrush,
            });
            foreach (SteelProfile p in PerfisDoTipo(tipo))
            {
                var item = new ComboBoxItem
                {
                    Content = p.Nome,
                    ToolTip = $"{EspessuraDe(p.Nome)} mm de chapa · {p.MassaPorMetro:0.00} kg/m",
                    Tag = p,
                };
                caixaDoPerfil.Items.Add(item);
                // The saved profile is matched by reference, so it is found only if it is the same
                // instance as the catalogue's. Otherwise, the selection falls back to item 0
                // below.
                if (ReferenceEquals(p, selecionado)) caixaDoPerfil.SelectedItem = item;
            }
            if (caixaDoPerfil.SelectedItem is null) caixaDoPerfil.SelectedIndex = 0;
        }
        RemontarPerfis(tipoAtual, fixo);
        montando = false;

        // A new type refills the list with nothing preselected. Clearing the items and then
        // selecting item 0 raises the profile list's own SelectionChanged, which applies null:
        // after a type change the group is automatic until a profile is picked.
        caixaDoTipo.SelectionChanged += (_, _) =>
        {
            if (montando || caixaDoTipo.SelectedItem is not ComboBoxItem { Tag: TiposDePerfil tipo })
                return;
            RemontarPerfis(tipo, null);
        };
        caixaDoPerfil.SelectionChanged += (_, _) =>
        {
            if (montando || caixaDoTipo.SelectedItem is not ComboBoxItem { Tag: TiposDePerfil tipo })
                return;
            // The chosen profile is read from the item's Tag. The automatic item, whose Tag is a
            // brush, gives null.
            SteelProfile? escolhido = caixaDoPerfil.SelectedItem is ComboBoxItem { Tag: SteelProfile p }
                ? p : null;
            aplicar(tipo == TiposDePerfil.Nenhum ? null : escolhido);
            // A janela mostra a mensagem de verificação do perfil — lá moram o
            // aviso da opção rejeitada e a reprovação do cálculo. Adiado para fora
            // do evento: a página está no meio de uma edição e não cabe refazê-la
            // daqui.
            Adiar(() => AtualizarMensagemDeVerificacao());
        };

        caixas.Children.Add(caixaDoTipo);
        caixas.Children.Add(caixaDoPerfil);
        Linha(rotulo, caixas, dica);
    }

    /// <summary>
    /// A lista de perfis que a fábrica monta: uma caixinha em cada perfil de cada
    /// tipo, os tipos em quadros que abrem e fecham, e botões que marcam ou
    /// desmarcam tudo de uma vez.
    /// </summary>
    private void MontarListaDaFabrica(string grupo, IReadOnlyList<TiposDePerfil> oferecidos)
    {
        // With no list saved for the group, the starting marks are every catalogue profile of the
        // group's stored types. The set ignores case, so names differing only in case count once.
        IReadOnlyList<string>? permitidos = _projeto.PerfisPermitidosDo(grupo);
        var marcados = new HashSet<string>(
            permitidos ?? ProfileCatalog.DosTipos(_projeto.TiposDo(grupo)).Select(p => p.Nome),
            StringComparer.OrdinalIgnoreCase);
        // As caixinhas por nome do perfil, para os botões marcarem e desmarcarem
        // tudo de uma vez.
        var caixas = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        // The reset button appears only for groups that have a default list.
        var padrao = ProjetoDeGalpao.PerfisPadraoDo(grupo);

        // Tagged "lista:{grupo}" so the test helpers at the end can find this group's list.
        var externo = new Expander
        {
            Header = TextoDoResumo(),
            IsExpanded = _listasAbertas.Contains(grupo),
            Margin = new Thickness(0, 0, 0, 8),
            Tag = $"lista:{grupo}",
        };
        // O que se abriu, fica aberto quando a janela refaz a página.
        externo.Expanded += (_, _) => _listasAbertas.Add(grupo);
        // The group name and "grupo|tipo" keys share one set, so the group panel and each type
        // panel remember their open state separately.
        externo.Collapsed += (_, _) => _listasAbertas.Remove(grupo);

        var corpo = new StackPanel { Margin = new Thickness(16, 4, 0, 4) };
        externo.Content = corpo;

        // Os títulos de cada tipo, refeitos quando as marcas mudam.
        var titulos = new List<Action>();

        // The single path after any change to marcados: it persists the marks for the group,
        // re-syncs every checkbox (needed after bulk buttons), and refreshes the type and group
        // headers. Nothing is rebuilt.
        void Refletir()
        {
            SalvarListasDoGrupo(grupo, marcados);
            foreach (KeyValuePair<string, CheckBox> par in caixas)
                par.Value.IsChecked = marcados.Contains(par.Key);
            // Each type panel registers its own header refresh in titulos, so every panel's count
            // is updated, not only the panel that changed.
            titulos.ForEach(a => a());
            externo.Header = TextoDoResumo();
        }

        string TextoDoResumo() => $"Lista da fábrica — {marcados.Count} perfil(is) marcado(s)";

        if (padrao is not null)
        {
            Botao("Voltar à lista padrão", () =>
            {
                // Replaced with a new empty dictionary instead of clearing the old one, because
                // _projeto is rebuilt by copy.
                _projeto = _projeto with { PerfisPermitidos = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase) };
                // An empty PerfisPermitidos drops the lists saved for every group, not only this
                // one. The page is redrawn so the checkboxes show the defaults again.
                Adiar(() => MostrarEtapa(EtapaDoCalculo.Perfis));
            }, "banzos em U 100×40, 127×50 e 150×50 (2,25 a 3,00); montantes e diagonais "
            + "em U de encaixe 92×30, 120×40 e 142×40 (2,00 a 3,00)", corpo);
        }

        var botoes = new StackPanel { Orientation = Orientation.Horizontal };
        // Marks every profile of every offered type, including types that were not among the
        // group's stored types.
        Botao("Marcar todos do grupo", () =>
        {
            foreach (TiposDePerfil t in oferecidos)
                foreach (SteelProfile p in PerfisDoTipo(t))
                    marcados.Add(p.Nome);
            Refletir();
        }, "marca todos os perfis de todos os tipos abaixo", botoes);
        Botao("Desmarcar todos do grupo", () =>
        {
            marcados.Clear();
            Refletir();
        }, "tira todas as marcas, para você marcar só os que quer "
        + "(é preciso deixar ao menos um)", botoes);
        corpo.Children.Add(botoes);

        // Types with no catalogue profiles are skipped, so no empty panel is drawn.
        foreach (TiposDePerfil tipo in oferecidos)
        {
            IReadOnlyList<SteelProfile> doTipo = PerfisDoTipo(tipo);
            if (doTipo.Count == 0) continue;

            string chave = $"{grupo}|{tipo}";

            // Counted live from the shared set on each call, so headers stay correct after changes
            // made from other panels or from the group buttons.
            int Marcados() => doTipo.Count(p => marcados.Contains(p.Nome));

            // A type panel opens if the user left it open or if it is partly marked. For example,
            // 3 of 8 marked opens it, while 0 of 8 or 8 of 8 leaves it closed unless remembered.
            var quadro = new Expander
            {
                Header = $"{tipo.Nome()} — {Marcados()} de {doTipo.Count}",
                IsExpanded = _listasAbertas.Contains(chave)
                    || (Marcados() > 0 && Marcados() < doTipo.Count),
                Margin = new Thickness(0, 2, 0, 2),
            };
            quadro.Expanded += (_, _) => _listasAbertas.Add(chave);
            quadro.Collapsed += (_, _) => _listasAbertas.Remove(chave);

            void AtualizarTituloDoTipo()
            {
                quadro.Header = $"{tipo.Nome()} — {Marcados()} de {doTipo.Count}";
            }
            titulos.Add(AtualizarTituloDoTipo);

            var conteudo = new StackPanel { Margin = new Thickness(16, 2, 0, 6) };
            quadro.Content = conteudo;

            var botoesDoTipo = new StackPanel { Orientation = Orientation.Horizontal };
            // These buttons act only on this type's profiles. Marks in other types are left as
            // they are.
            Botao("Marcar todos", () =>
            {
                foreach (SteelProfile p in doTipo) marcados.Add(p.Nome);
                Refletir();
            }, "", botoesDoTipo);
            Botao("Desmarcar todos", () =>
            {
                foreach (SteelProfile p in doTipo) marcados.Remove(p.Nome);
                Refletir();
            }, "", botoesDoTipo);
            conteudo.Children.Add(botoesDoTipo);

            // Agrupados pela série — mesma altura e largura — com uma caixinha por
            // espessura, o tipo vira tabela.
            foreach (IGrouping<string, SteelProfile> linha in
                     doTipo.GroupBy(p => SerieDe(p.Nome)))
            {
                var fileira = new WrapPanel { Margin = new Thickness(0, 1, 0, 1) };
                var rotuloBarra = new TextBlock
                {
                    Text = linha.Key,
                    Width = 190,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                rotuloBarra.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
                fileira.Children.Add(rotuloBarra);
                foreach (SteelProfile p in linha)
                {
                    var caixa = new CheckBox
                    {
                        Content = EspessuraDe(p.Nome),
                        IsChecked = marcados.Contains(p.Nome),
                        Margin = new Thickness(0, 2, 14, 2),
                        ToolTip = $"{p.Nome} — {p.MassaPorMetro:0.00} kg/m",
                        Tag = p.Nome,
                    };
                    // Boxes are indexed by profile name so Refletir can set each one from the set.
                    // A name repeated across types keeps only the last box in the index.
                    caixas[p.Nome] = caixa;
                    caixa.Click += (_, _) =>
                    {
                        // By the time Click fires the box has already toggled, so IsChecked is the
                        // new state to store.
                        if (caixa.IsChecked == true) marcados.Add(p.Nome); else marcados.Remove(p.Nome);
                        // O título do tipo e o do grupo se atualizam sem refazer
                        // os perfis.
                        Refletir();
                    };
                    fileira.Children.Add(caixa);
                }
                conteudo.Children.Add(fileira);
            }

            corpo.Children.Add(quadro);
        }

        Formulario.Children.Add(externo);
    }

    // Para os testes: clicar num botão da lista de um grupo e contar as caixinhas
    // marcadas nela.
    internal void ClicarNaListaDeTeste(string grupo, string rotulo)
    {
        // Single throws unless exactly one list panel carries the group's tag, and First throws if
        // no button has that caption. RaiseEvent runs the same Click handlers as a real click.
        DescendentesDoFormulario(
                Formulario.Children.OfType<Expander>()
                    .Single(e => (string?)e.Tag == $"lista:{grupo}"))
            .OfType<Button>()
            .First(b => (b.Content as string) == rotulo)
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Counts checked boxes inside the group's list panel, including any checkbox placed there
    /// besides the per-profile ones.
    /// </summary>
    internal int CaixasMarcadasNaListaDeTeste(string grupo) =>
        DescendentesDoFormulario(
                Formulario.Children.OfType<Expander>()
                    .Single(e => (string?)e.Tag == $"lista:{grupo}"))
            .OfType<CheckBox>().Count(c => c.IsChecked == true);
}

/*
 * Builds two stages of the structural window into the Formulario panel: the overhead-crane stage
 * and the results page. It also has helpers that drive the form's controls the way a user would.
 * The crane stage binds each input to a callback that changes _projeto or its Ponte. When a
 * calculation exists in _calculado, the stage also shows the runway beam and corbel results. The
 * results page reads _calculado, the _desatualizado flag, the bar id in _barraEscolhida and the
 * last section of _memorial. Every section is appended to Formulario.Children in the order it is
 * called. The test helpers locate controls by their Tag through a depth-first walk of the logical
 * tree.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NordaVex.Core;
using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Sections;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural
{
    /// <summary>
    /// Marca ou desmarca, como um clique, um perfil na lista de uma tesoura
    /// (para os testes).
    /// </summary>
    internal void MarcarNaListaDeTeste(string grupo, string perfil, bool marcado)
    {
        // Single throws if there is no Expander tagged "lista:" plus the group, or more than one,
        // and the same holds for the CheckBox tagged with the profile. The search covers every
        // descendant of the expander, so the box may be nested at any depth inside it.
        var caixa = DescendentesDoFormulario(
                Formulario.Children.OfType<Expander>()
                    .Single(e => (string?)e.Tag == "lista:" + grupo))
            .OfType<CheckBox>()
            .Single(c => (string?)c.Tag == perfil);

        // IsChecked is set before the event is raised, so the Click handlers already see the new
        // state. Setting IsChecked alone does not raise Click, so without the RaiseEvent call the
        // handlers that react to a user's click would never run.
        caixa.IsChecked = marcado;
        caixa.RaiseEvent(new RoutedEventArgs(ToggleButton.ClickEvent));
    }

    /// <summary>
    /// Escolhe o tipo (e, se for o caso, o perfil) de uma escolha automática
    /// de uma tesoura, pelo que o utilizador vê. O tipo é escolhido antes,
    /// porque é o que decide que perfis aparecem — e dentro do painel do
    /// grupo, para apontar sempre a caixa <i>desse</i> grupo.
    /// </summary>
    internal void EscolherPerfilDeTeste(string grupo, TiposDePerfil tipo, string? perfil)
    {
        // O rótulo do grupo começa pelo nome dele e um travessão.
        int indice = Formulario.Children.OfType<TextBlock>().ToList()
            .FindIndex(t => t.Text.StartsWith(grupo + " — ", StringComparison.Ordinal));

        // indice counts only TextBlocks, so it is turned back into the label's position among all
        // children, because the panel search below compares positions in Formulario.Children. If
        // no label matches, FindIndex gives -1 and ElementAt throws.
        var rotulo = Formulario.Children.OfType<TextBlock>().ElementAt(indice);
        int depois = Formulario.Children.IndexOf(rotulo);

        // O painel deste grupo, de entre os que seguem o rótulo.
        var painel = Formulario.Children.OfType<StackPanel>()
            .First(s => Formulario.Children.IndexOf(s) > depois
                        && DescendentesDoFormulario(s).OfType<ComboBox>().Any(c => (string?)c.Tag == "tipo"));

        // Both combo boxes are searched only inside this group's panel, so a "tipo" or "perfil"
        // box from another group is never picked. Single throws if the panel has none or more than
        // one.
        var caixaDoTipo = DescendentesDoFormulario(painel).OfType<ComboBox>().Single(c => (string?)c.Tag == "tipo");
        var caixaDoPerfil = DescendentesDoFormulario(painel).OfType<ComboBox>().Single(c => (string?)c.Tag == "perfil");

        // The cast of each item's Tag to TiposDePerfil throws if any item carries a Tag of another
        // type. Single throws if no item matches the type.
        caixaDoTipo.SelectedItem = caixaDoTipo.Items.OfType<ComboBoxItem>().Single(x => (TiposDePerfil)x.Tag! == tipo);

        // With a null profile, only the type changes and the profile box keeps whatever the type
        // change left in it.
        if (perfil != null)
        {
            // Runs after the type is set, so the profile must be among the items listed for that
            // type; otherwise Single throws.
            caixaDoPerfil.SelectedItem = caixaDoPerfil.Items.OfType<ComboBoxItem>().Single(x => (string?)x.Tag == perfil);
        }
    }

    /// <summary>Os controlos abaixo deste, em árvore lógica.</summary>
    private static IEnumerable<DependencyObject> DescendentesDoFormulario(DependencyObject raiz)
    {
        // Depth-first and pre-order: each node is yielded before its children, through nested
        // recursive iterators. Logical children that are not DependencyObjects, such as plain
        // content objects, are skipped together with anything below them.
        foreach (object? c in LogicalTreeHelper.GetChildren(raiz))
        {
            if (c is DependencyObject d)
            {
                yield return d;
                foreach (var filho in DescendentesDoFormulario(d)) yield return filho;
            }
        }
    }

    #region Etapa 3 — ponte rolante

    /// <summary>
    /// The inputs are always shown. The calculated runway beam and corbel follow only when
    /// _calculado holds a runway beam.
    /// </summary>
    private void MontarPonte()
    {
        Titulo("Ponte rolante");

        Explicacao("A ponte entra no pórtico pelo consolo: a reação das rodas, o momento da " +
                   "excentricidade do trilho e a força transversal no topo do trilho, em quatro " +
                   "posições — uma por combinação. A viga de rolamento e o consolo do pilar " +
                   "pré-moldado saem dimensionados, e o deslocamento do topo passa a ser " +
                   "conferido em H/400.");

        var ponte = _projeto.Ponte;
        // The checkbox reflects whether the project has a crane. When there is none, the method
        // stops here and no crane fields are built.
        Marcar("O galpão tem ponte rolante", ponte != null, LigarPonte,
               "os dados vêm da placa ou do catálogo do fabricante da ponte");
        if (ponte == null) return;

        Subtitulo("A ponte");
        Numero("Capacidade (kN) — 10 kN ≈ 1 t", ponte.CapacidadeKn, MudarCapacidadeDaPonte);
        Numero("Peso da ponte sem o trole (kN)", ponte.PesoDaPonteKn, MudarPesoDaPonte);
        Numero("Peso do trole com a talha (kN)", ponte.PesoDoTroleKn, MudarPesoDoTrole);
        Numero("Aproximação do gancho ao trilho (m)", ponte.AproximacaoDoGanchoM,
               MudarAproximacaoDoGancho, "a menor distância do gancho ao eixo do trilho — é onde a roda do lado fica máxima");
        // Clamps the input, so 0 or a negative entry is stored as 1 wheel per end carriage.
        Numero("Rodas por cabeceira", ponte.RodasPorCabeceira, v => MudarRodasPorCabeceira(Math.Max(1, v)));
        Numero("Distância entre rodas da cabeceira (m)", ponte.DistanciaEntreRodasM, MudarDistanciaEntreRodas);

        // PonteRolante.Nome supplies the label for each ComandoDaPonte value.
        Escolha("Comando", Enum.GetValues<ComandoDaPonte>(), ponte.Comando, PonteRolante.Nome, MudarComandoDaPonte,
                "decide o impacto vertical nas rodas (NBR 6120:2019, C.1)");
        Marcar("Ponte monoviga (motorizada): impacto de 25% com qualquer comando", ponte.Monoviga, MudarMonoviga,
               "NBR 6120:2019, C.1-a — a ponte de uma viga só tem o impacto da cabine mesmo com botoeira ou controle remoto");

        Subtitulo("O caminho de rolamento");
        Escolha("Viga de rolamento", Enum.GetValues<MaterialDaVigaDeRolamento>(), ponte.MaterialDaViga, m => m == MaterialDaVigaDeRolamento.Aco ? "Aço (perfil soldado)" : "Concreto",
               MudarMaterialDaViga, "a de concreto usa o concreto e o aço do pilar");
        // The steel-corbel option is offered only for precast concrete columns.
        if (_projeto.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            Marcar("Consolo metálico (perfil I soldado numa chapa embutida no pilar, com pinos)",
                   ponte.ConsoloMetalico, MudarConsoloDaPonte,
                   "no lugar do consolo de concreto: a chapa vai na fôrma do pilar e o perfil é soldado " +
                   "nela depois — os pinos e os estribos de suspensão pela EN 1992-4 e pela NBR 6118");
        }

        Numero("Cota do apoio da viga de rolamento (m)", ponte.CotaDoApoioM, MudarCotaDoApoio,
               "o topo do consolo, a partir do piso");
        Numero("Do eixo do pilar ao eixo do trilho (m)", ponte.AfastamentoDoTrilhoM,
               AlterarAfastamentoDoTrilho, "a excentricidade da carga no pilar — e o braço do consolo");
        Numero("Peso do trilho e da fixação (kN/m)", ponte.PesoDoTrilhoKnM, AlterarPesoDoTrilho);

        Subtitulo("Forças horizontais e fadiga");

        // FracaoTransversal is nullable, and null is shown as 0. The entered value is stored
        // through a record copy made with with. The hint shows the per-side force
        // ForcaTransversalPorLadoKn as computed when the form was built.
        Numero("Força transversal de cada lado (fração da carga içada + trole; 0 = pela norma)",
               ponte.FracaoTransversal ?? 0, v => MudarPonte(x => x with { FracaoTransversal = v }),
               $"pela NBR 6120:2019 (tabela C.1): {ponte.ForcaTransversalPorLadoKn:0.##} kN de cada lado — " +
               "informe só em siderurgia ou se o fabricante pedir mais");

        Numero("Frenagem (fração das rodas máximas, de cada lado)", ponte.FracaoLongitudinal,
               AlterarFracaoLongitudinal, "10% pela NBR 6120:2019 (C.2) — vai ao contraventamento longitudinal, conferida na etapa Galpão em 3D");

        // The hint interpolates the duty class and the deflection divisor current at build time,
        // so it changes only when the form is rebuilt.
        Numero("Ciclos de carga na vida útil", ponte.CiclosDeFadiga, AlterarCiclosDeFadiga,
               "o regime da ponte (NBR 8681:2025, tabela 7): até 100 mil leve ou moderado, até 500 mil pesado, acima severo — " +
               $"agora: {ponte.RegimePorExtenso}; decide também a flecha da viga de rolamento " +
               $"(L/{ponte.DivisorDaFlechaVertical:0})");
        Escolha("Detalhe da mesa tracionada", Enum.GetValues<CategoriaDeFadiga>(), ponte.Detalhe, new Rotulos().RotuloDaCategoria,
               AlterarDetalheDeFadiga, "NBR 8800, anexo K");

        var problema = _projeto.Ponte?.Problema(_projeto);
        if (problema != null) Alerta(problema);

        // Without a calculated runway beam the stage ends after the inputs and any problem alert.
        var viga = _calculado?.VigaDeRolamento;
        if (viga == null) return;

        // Stale results are still shown, but they are preceded by this warning.
        if (_desatualizado) Alerta("O resultado abaixo é de antes da última mudança. Calcule de novo (F5).");

        Subtitulo("Viga de rolamento");
        var rodas = viga.Rodas;
        Explicacao($"{viga.Nome} — {viga.Verificacao.Aproveitamento:P0} " +
                   $"{(viga.Verificacao.Passa ? "OK" : "NÃO PASSA")}. " +
                   $"Vão da ponte {rodas.VaoDaPonteM:0.##} m; roda máxima {rodas.RodaMaxima:0.#} kN " +
                   $"({rodas.RodaMaximaComImpacto:0.#} com impacto), " +
                   $"mínima {rodas.RodaMinima:0.#} kN, transversal {rodas.RodaHorizontal:0.##} kN por roda.");
        foreach (var v in viga.Verificacao.Verificacoes)
            Explicacao($"• {v.Nome}: {v.Aproveitamento:P0} — {v.Detalhe}");

        // _calculado cannot be null here, because viga was read from it above.
        var consolo = _calculado!.Consolo;
        if (consolo != null)
        {
            Subtitulo("Consolo do pilar");
            var sugerido = _calculado.DadosDoConsolo;
            // Three mutually exclusive layouts are tried in order, and the first non-null one is
            // described. The first is the concrete corbel data, the second a steel profile welded
            // to a plate embedded in the column with studs, the third a steel profile welded to
            // the column flange. Metre values are scaled for display: a LarguraM of 0.4 prints as
            // 40 cm, and a ComprimentoM of 0.35 prints as 350 mm.
            if (sugerido != null)
            {
                Explicacao($"{sugerido.LarguraM * 100:0}×{sugerido.AlturaM * 100:0} cm, consolo {sugerido.Tipo} " +
                           $"(a/d = {sugerido.RazaoAD:0.##}); tirante {sugerido.Barras} {sugerido.Bitola} — " +
                           $"{consolo.Aproveitamento:P0} {(consolo.Passa ? "OK" : "NÃO PASSA")}.");
            }
            else if (_calculado.ConsoloNoConcreto is { } ancorado)
            {
                Explicacao($"{ancorado.Consolo.Perfil.Nome} com {ancorado.Consolo.ComprimentoM * 1000:0} mm, " +
                           $"soldado na chapa embutida de {ancorado.Chapa.Altura * 1000:0} × " +
                           $"{ancorado.Chapa.Largura * 1000:0} × {ancorado.Chapa.Espessura * 1000:0.#} mm com " +
                           $"{ancorado.Pinos} pinos {ancorado.Pino.Nome} — " +
                           $"{consolo.Aproveitamento:P0} {(consolo.Passa ? "OK" : "NÃO PASSA")}.");
            }
            else if (_calculado.DadosDoConsoloMetalico is { } metalico)
            {
                Explicacao($"{metalico.Perfil.Nome} com {metalico.ComprimentoM * 1000:0} mm, soldado na mesa do " +
                           $"pilar (filete de {metalico.PernaDaSoldaM * 1000:0} mm) — " +
                           $"{consolo.Aproveitamento:P0} {(consolo.Passa ? "OK" : "NÃO PASSA")}.");
            }

            foreach (var v in consolo.Verificacoes)
                Explicacao($"• {v.Nome}: {v.Aproveitamento:P0} — {v.Detalhe}");

            // Passes false for the same flag that the limits section passes as Aviso.Grave.
            foreach (var aviso in consolo.Avisos) Alerta("• " + aviso, false);
        }
    }

    #endregion

    /// <summary>
    /// Without a calculation, only a placeholder is shown and the method returns.
    /// </summary>
    private void MontarResultados()
    {
        if (_calculado == null)
        {
            Titulo("Resultados");
            Explicacao("Ainda não há resultados. Clique em Calcular (ou aperte F5).");
            return;
        }

        var c = _calculado;

        // The stale warning comes before the first title, so it is the first thing on the page.
        if (_desatualizado) Alerta("Estes resultados são do cálculo de antes da última mudança. " +
                                   "Calcule de novo (F5) — o memorial e o desenho no NordaVex ficam bloqueados até lá.");

        Titulo("Resultados");
        MontarPainelDeResumo(c);

        Titulo("Barra escolhida");
        // The chosen id is looked up in the current model. If that bar no longer exists, the page
        // falls back to the hint text.
        if (_barraEscolhida is { } escolhida &&
            c.Modelo.Portico.Barras.FirstOrDefault(b => b.Id == escolhida) is { } barra)
            MontarBarraDoResultado(c, barra);
        else
            Explicacao("Clique numa barra do desenho (ou numa linha da tabela de barras) para ver a " +
                       "verificação dela.");

        Titulo("Perfis adotados");
        var linhas = new List<string>();
        // Groups are sorted by their truss position. Angle profiles (Cantoneira) are skipped. A
        // group is marked "escolhido" when the project fixes its profile, and "automático"
        // otherwise.
        foreach (var (grupo, perfil) in c.PerfisPorGrupo.OrderBy(kv => GruposDaTesoura.Posicao(kv.Key)))
        {
            if (perfil.Familia == FamiliaDePerfil.Cantoneira) continue;
            var origem = c.Projeto.PerfilFixoDo(grupo) != null ? "escolhido" : "automático";
            linhas.Add($"{grupo}: {perfil.Nome} — {perfil.MassaPorMetro:0.0} kg/m ({origem})");
        }
        linhas.Add($"Terças: {c.PerfilDaTerca.Nome} — {c.PerfilDaTerca.MassaPorMetro:0.0} kg/m");
        // As linhas de corrente são barra redonda: não há perfil aí para listar.
        if (c.DiametroDaCorrenteMm > 0)
            linhas.Add($"Linhas de corrente: barra redonda ø{c.DiametroDaCorrenteMm:0.#} mm, " +
                       $"{c.Projeto.LinhasDeCorrenteEfetivas} por vão");
        // The column line appears only when both the section and the bar diameter exist. B and H
        // are in metres and printed in cm.
        if (c.SecaoDoPilar != null && c.BitolaDoPilar is { } bitola)
            linhas.Add($"Pilar: {c.SecaoDoPilar.B * 100:0}×{c.SecaoDoPilar.H * 100:0} cm, {c.BarrasDoPilar} {c.BitolaDoPilar}");

        Explicacao(string.Join("\n", linhas));

        if (c.EscolhasDaTesoura.Count > 0)
        {
            Titulo("O que o automático escolheu na tesoura");
            foreach (var escolha in c.EscolhasDaTesoura)
                Explicacao("• " + escolha);
        }

        Titulo("Deslocamentos (serviço)");
        LinhaDeVerificacao(c.DeslocamentoDoTopo);
        LinhaDeVerificacao(c.FlechaDaTesoura);
        LinhaDeVerificacao(c.FlechaDaTerca);

        Titulo("Barras do pórtico");
        MontarTabelaDeBarras(c);

        Titulo("Outras verificações");
        MontarGradeDeVerificacoes(c);

        MontarCargasNaFundacao(c);

        if (c.Avisos.Count > 0)
        {
            Titulo("Avisos");
            // At most 30 warnings are shown. Texts starting with "ATENÇÃO" (ordinal comparison)
            // get the Destaque brush and the rest get TextoApagado. FindResource throws if a key
            // is missing.
            foreach (var aviso in c.Avisos.Take(30))
            {
                Formulario.Children.Add(new TextBlock
                {
                    Text = "• " + aviso,
                    Foreground = (Brush)FindResource(aviso.StartsWith("ATENÇÃO", StringComparison.Ordinal) ? "Destaque" : "TextoApagado"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }
        }

        // Os limites da análise entram no memorial — e na tela também, porque é aqui que o
        // engenheiro abre o cálculo. São a última secção do memorial.
        if (_memorial != null)
        {
            Titulo("Limites deste cálculo");
            // Last throws if the memorial has no sections. Only Paragrafo and Aviso blocks are
            // shown, and any other block type is ignored.
            foreach (var bloco in _memorial.Secoes.Last().Blocos)
            {
                if (bloco is Paragrafo p) Explicacao(p.Texto);
                else if (bloco is Aviso a) Alerta(a.Texto, a.Grave);
            }
        }
    }

    /// <summary>O dimensionamento da barra clicada: esforços e cada verificação dela.</summary>
    private void MontarBarraDoResultado(GalpaoCalculado c, Barra barra)
    {
        // An empty group name falls back to "Pilar" for columns, or to the enum name of the bar's
        // role.
        var grupo = c.Modelo.GrupoDe(barra);
        if (grupo.Length == 0) grupo = barra.Papel == PapelDaBarra.Pilar ? "Pilar" : barra.Papel.ToString();

        Subtitulo($"Barra {barra.Id} — {grupo}");
        Explicacao($"{barra.Perfil.Nome} · {barra.Comprimento:0.###} m · do nó {barra.Inicio.Id} " +
                   $"({barra.Inicio.X:0.##}; {barra.Inicio.Y:0.##}) ao nó {barra.Fim.Id} " +
                   $"({barra.Fim.X:0.##}; {barra.Fim.Y:0.##})");

        // Esforços envolventes desta barra, nos estados últimos.
        (double valor, string combinacao) tracao = (0, ""), compressao = (0, ""), momento = (0, ""), cortante = (0, "");
        // Envelope over ultimate-limit combinations that have forces for this bar. Each quantity
        // keeps its largest value and the name of that combination. Because the values start at 0,
        // non-positive maxima are never recorded, and a tie keeps the earlier combination.
        // Example: tension of 12 kN in C1 and 15 kN in C3 gives (15, "C3").
        foreach (var r in c.Resultados)
        {
            if (r.Combinacao.Estado != EstadoLimite.Ultimo ||
                !r.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra? e)) continue;
            if (e.TracaoMaxima > tracao.valor) tracao = (e.TracaoMaxima, r.Combinacao.Nome);
            if (e.CompressaoMaxima > compressao.valor) compressao = (e.CompressaoMaxima, r.Combinacao.Nome);
            if (e.MomentoMaximo > momento.valor) momento = (e.MomentoMaximo, r.Combinacao.Nome);
            if (e.CortanteMaximo > cortante.valor) cortante = (e.CortanteMaximo, r.Combinacao.Nome);
        }

        // Prints a dash with the unit when no positive value was recorded.
        string Par((double valor, string nome) par, string unidade)
            => par.valor > 0 ? $"{par.valor:0.#} {unidade} ({par.nome})" : $"— {unidade}";

        Explicacao($"Tração máxima: {Par(tracao, "kN")}\n" +
                   $"Compressão máxima: {Par(compressao, "kN")}\n" +
                   $"Momento máximo: {Par(momento, "kN·m")}\n" +
                   $"Cortante máximo: {Par(cortante, "kN")}");

        // A column bar without its own entry falls back to the shared column check c.Pilar.
        var verificacao = c.VerificacoesDoPortico.GetValueOrDefault(barra.Id);
        if (verificacao == null && barra.Papel == PapelDaBarra.Pilar) verificacao = c.Pilar;

        if (verificacao == null || verificacao.Verificacoes.Count == 0)
        {
            Explicacao("Esta barra não tem verificação de peça própria.");
            return;
        }

        // Sorted by utilisation, highest first, so the governing check heads the list. At most 6
        // warnings follow.
        foreach (var v in verificacao.Verificacoes.OrderByDescending(v => v.Aproveitamento))
            LinhaDeVerificacao(v);

        foreach (var aviso in verificacao.Avisos.Take(6))
            Explicacao("• " + aviso);
    }

    /// <summary>
    /// As cargas que o pórtico entrega às fundações — o número que fecha a
    /// interface com quem projeta a fundação: as envoltórias de cada pilar,
    /// e o botão para exportar o quadro inteiro.
    /// </summary>
    private void MontarCargasNaFundacao(GalpaoCalculado c)
    {
        Titulo("Cargas na fundação (por pórtico)");
        Explicacao("N positivo comprime o bloco; negativo é arrancamento. O memorial e a planilha " +
                   "trazem também cada caso característico, sem γ, para quem projeta a fundação " +
                   "combinar pela norma dele.");

        var quadro = c.QuadroDaFundacao;
        var relatorio = new List<string>();
        // Columns appear in order of first appearance in the table. Each one lists only the
        // envelopes drawn from ultimate combinations. The N1 format uses the current culture's
        // separators.
        foreach (var pilar in quadro.Select(l => l.Pilar).Distinct())
        {
            foreach (var (origem, carga) in CargasNaFundacao.Envoltorias(quadro, pilar, OrigemDaCarga.CombinacaoUltima))
            {
                relatorio.Add($"{pilar} — {origem}: N = {carga.N:N1} kN, H = {carga.H:N1} kN, " +
                              $"M = {carga.M:N1} kN·m ({carga.Nome})");
            }
        }

        Explicacao(string.Join("\n", relatorio));

        // The button captures this c, so the export uses the calculation that was shown when the
        // page was built.
        Botao("Exportar cargas na fundação (planilha CSV)", () => ExportarCargasNaFundacao(c),
              "o quadro inteiro, com vírgula decimal: abre no Excel com um duplo clique");
    }
}

/*
 * Builds the fabrication tab of the structural window from the current calculation and lets the
 * user send its output out of the program. MontarFabricacao reads `_calculado` and
 * `FabricacaoAtual()`. When either is missing, it shows only an explanation and the factory
 * choices. Otherwise it warns about a stale or failing result, shows totals and a row of export
 * buttons enabled by PodeMandarParaAFabrica, then adds the sheet picker, marks, cutting plan,
 * column reinforcement, warnings and factory choices. The PDF export and the CAD hand-off get
 * their drawing from PranchasParaONordaVex, and the folder export checks PodeMandarParaAFabrica
 * itself. Factory choices replace `_opcoesDeFabricacao` through AplicarOpcoesDeFabricacao.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.App.Licenca;
using NordaVex.Io;
using NordaVex.Structural.Building;
using NordaVex.Structural.Fabricacao;
using Dialogos = NordaVex.App.Dialogs.Dialogos;

namespace NordaVex.App.Structural;

// A aba Fabricação: a lista das marcas, o plano de corte e os arquivos que saem
// dele — as pranchas para o NordaVex imprimir, o NC1 (DSTV) para a máquina e as
// planilhas (peças, corte, armação) — além da tabela das escolhas da fábrica
// (encaixe na tesoura, emenda, tamanho das barras comerciais).
// A engenharia — as peças, o plano de corte e a armação — fica em
// NordaVex.Structural.Fabricacao.
public partial class JanelaEstrutural : Window
{
    /// <summary>
    /// Sections are appended to Formulario as this method runs, so the order of the calls below is
    /// the order in which they reach the form.
    /// </summary>
    private void MontarFabricacao()
    {
        Titulo("Fabricação");
        // The fabrication result can be null even when a calculation exists, so both values are
        // tested before anything uses `f`.
        FabricacaoDoGalpao? f = FabricacaoAtual();

        if (_calculado is null || f is null)
        {
            Explicacao("A fabricação sai do cálculo: as barras da tesoura viram peças com marca, comprimento de corte e ângulo; as peças iguais viram uma marca só; o plano de corte diz quantas barras comprar; e o pilar pré-moldado sai armado. Clique em Calcular (F5).");

            // As escolhas da fábrica aparecem mesmo antes do primeiro cálculo.
            MontarEscolhasDaFabrica();
            // Returning here skips the totals, buttons and tables, which all read `f`.
            return;
        }

        // A stale or failing result only adds a warning and the tab is still built; whether the
        // export buttons are enabled is left to PodeMandarParaAFabrica.
        if (_desatualizado)
        {
            Alerta("Estas peças são do cálculo de antes da última mudança. Calcule de novo — nada sai para a fábrica de um resultado desatualizado.", true);
        }

        if (!_calculado.Passa)
        {
            Alerta("O cálculo tem verificações não atendidas: estas são as peças de uma estrutura que não passa. As pranchas e os arquivos para a fábrica só saem de um galpão que passa.", true);
        }

        // The interpolation uses the current culture, and N0 rounds the mass to whole kilograms,
        // so 3456.7 kg shows as 3,457 or 3.457 depending on the culture.
        var resumo = new TextBlock
        {
            Text = $"{f.Pecas.Count} marcas  ·  {f.MassaDasMarcasKg:N0} kg",
            FontFamily = (FontFamily)FindResource("FonteDeTitulo"),
            FontSize = 22,
            Foreground = (Brush)FindResource("TextoDestaque"),
        };

        Formulario.Children.Add(resumo);

        var pacote = Botao("Pacote do projeto — tudo numa pasta…", EscolherPastaDoPacote,
            "memorial, resumo para a proposta, imagem 3D, pranchas em DWG e PDF, NC1 e planilhas, orçamento e cargas na fundação, numa pasta com o nome da obra e a revisão");
        pacote.IsEnabled = PodeMandarParaAFabrica();

        // Counts bars across all profiles: two profiles cut from 3 and 5 bars give 8.
        int barras = f.PlanoDeCorte.Perfis.Sum(p => p.Barras.Count);
        string compra = $"A soma das marcas é a lista de material (sem a estimativa de ligações). Compra: {f.PlanoDeCorte.CompradoKg:N0} kg em {barras} barras; " +
            $"{f.PlanoDeCorte.EstoqueKg:N0} kg voltam ao estoque (sobras de 1 m ou mais) e {f.PlanoDeCorte.Retalho:P1} é retalho";
        // The `is { } pilar` pattern binds only a non-null column, so the sentence ends either
        // with the column clause or with a plain period.
        Explicacao(compra + (f.Pilar is { } pilar
            ? $"; pilar pré-moldado com {pilar.MassaDeAcoKg:N0} kg de aço cada ({pilar.Quantidade} pilares)."
            : "."));

        var linha = new WrapPanel();
        // Evaluated once and shared by the four buttons in the row.
        bool podeMandar = PodeMandarParaAFabrica();

        // The lambda discards the bool that AbrirPranchasNoNordaVex returns.
        var pranchasNoNordaVex = Botao("Desenhar as pranchas no NordaVex", () => AbrirPranchasNoNordaVex(),
            "abre um desenho novo no NordaVex, em milímetros, com a tesoura, o pilar, a cobertura e as listas", linha);
        pranchasNoNordaVex.IsEnabled = podeMandar;

        var pranchasPdf = Botao("Pranchas em PDF para imprimir…", EscolherPdfDasPranchas,
            "um PDF com uma página por folha, cada uma no papel dela e na escala do carimbo, em preto e branco — pronto para a plotadora", linha);
        pranchasPdf.IsEnabled = podeMandar;

        var arquivos = Botao("Arquivos para a fábrica (NC1 e planilhas)…", EscolherPastaDaFabrica,
            "um arquivo NC1 (DSTV) por marca, para a serra e a furadeira de perfil, mais as planilhas de peças, de corte e de armação", linha);
        arquivos.IsEnabled = podeMandar;

        var paraOSistema = Botao("Mandar ao sistema (ordens de produção)…", MandarProducaoAoSite,
            "uma ordem por tesoura (ou parte), por marca avulsa, para as chapas e parafusos e para o pilar, com a lista técnica — elas nascem suspensas no sistema, até alguém liberar", linha);
        paraOSistema.IsEnabled = podeMandar;

        // O envio ao sistema é das versões internas: na revenda não aparece.
        if (!Licenciamento.Atual.Interno)
        {
            paraOSistema.Visibility = Visibility.Collapsed;
        }

        Formulario.Children.Add(linha);

        // Sheet picker, marks and cutting plan come before the column reinforcement, which appears
        // only when the result has a column.
        MontarFolhasDaPrevia();
        MontarMarcas(f);
        MontarPlanoDeCorte(f);

        if (f.Pilar is { } armacao)
        {
            MontarArmacaoDoPilar(armacao);
        }

        if (f.Avisos.Count > 0)
        {
            Subtitulo("Avisos da fabricação");

            foreach (string aviso in f.Avisos)
            {
                Alerta("• " + aviso);
            }
        }

        Explicacao("Os arquivos NC1 levam o ângulo de corte SEM sinal: o sentido varia de máquina para máquina. Confira a primeira peça de cada marca num visualizador de NC1 antes de produzir.");
        MontarEscolhasDaFabrica();
    }

    // As folhas das pranchas desenhadas, na ordem do jogo. Um botão de escolha
    // troca a que aparece na tela.
    private void MontarFolhasDaPrevia()
    {
        // `?? default` turns a null tuple into one whose elements are null, so the null check on
        // `jogo` also covers the case with no preview.
        var (_, _, jogo) = PranchasDaPrevia() ?? default;

        if (jogo is null || jogo.Pranchas.Count == 0)
        {
            return;
        }

        Subtitulo("Folhas — escolha a que aparece ao lado");
        var panel = new WrapPanel();

        // One radio button per sheet. They share a group name, so checking one clears the others.
        for (int i = 0; i < jogo.Pranchas.Count; i++)
        {
            PranchaDeFabricacao prancha = jogo.Pranchas[i];
            // The loop variable of a `for` is shared across iterations. Copying it gives each
            // handler its own index; capturing `i` would hand every handler the value
            // `jogo.Pranchas.Count`.
            int indice = i;

            // Content reads like "2. Title (paper name, 1:50)"; format 0 rounds the scale to a
            // whole number.
            var escolha = new RadioButton
            {
                Content = $"{i + 1}. {prancha.Titulo} ({prancha.Papel.Nome}, 1:{prancha.Escala:0})",
                GroupName = "folhaDaPrevia",
                IsChecked = i == _folhaNaPrevia,
                Margin = new Thickness(0, 2, 16, 2),
            };

            // The handler is attached after IsChecked is set in the initializer, so building the
            // list does not call EscolherFolha.
            escolha.Checked += (_, _) => EscolherFolha(indice);
            panel.Children.Add(escolha);
        }

        Formulario.Children.Add(panel);
    }

    /// <summary>
    /// Negative indices clamp to 0; there is no upper clamp here. InvalidateVisual makes the
    /// drawing repaint with the new sheet.
    /// </summary>
    private void EscolherFolha(int folha)
    {
        _folhaNaPrevia = Math.Max(0, folha);
        Desenho.InvalidateVisual();
    }

    private void MontarMarcas(FabricacaoDoGalpao fabricacao)
    {
        Subtitulo("Peças (uma linha por marca)");

        // One sentence per assembly, with length and height in metres to two decimals and the mass
        // of a single unit.
        foreach (var conjunto in fabricacao.Conjuntos)
        {
            Explicacao($"{conjunto.Marca} — {conjunto.Descricao}: {conjunto.Quantidade} un., {conjunto.ComprimentoM:0.00} × {conjunto.AlturaM:0.00} m, {conjunto.MassaKg:N1} kg cada.");
        }

        if (fabricacao.EmendasDeTransporte.Count > 0)
        {
            // The number of parts is the number of transport splices plus one: two splices give
            // three parts.
            Alerta($"A tesoura passa de {fabricacao.Opcoes.ComprimentoMaximoDePecaM:0.##} m e sai em {fabricacao.EmendasDeTransporte.Count + 1} " +
                "partes, emendadas na obra. A emenda é marcada nas pranchas; o detalhe dela (chapas e parafusos) vem com as ligações.");
        }

        var grade = Grade(300);
        Coluna(grade, "Marca", "Marca", 60);
        Coluna(grade, "Peça", "Descricao", 150);
        Coluna(grade, "Perfil", "Perfil", 170);
        Coluna(grade, "Qtde", "Quantidade", 50);
        Coluna(grade, "Teórico (mm)", "Teorico", 90);
        Coluna(grade, "Corte (mm)", "Corte", 85);
        Coluna(grade, "Cortes (°)", "Angulos", 80);
        Coluna(grade, "Massa (kg)", "Massa", 85);

        // Property names of these anonymous rows must match the binding paths passed to Coluna; a
        // renamed property leaves its column empty without any error.
        grade.ItemsSource = fabricacao.Pecas.Select(p => new
        {
            p.Marca,
            p.Descricao,
            Perfil = p.PerfilNome,
            Quantidade = p.Quantidade.ToString(Pt),
            Teorico = (p.ComprimentoTeoricoM * 1000.0).ToString("0", Pt),
            Corte = (p.ComprimentoDeCorteM * 1000.0).ToString("0", Pt),
            Angulos = $"{Dstv.DesvioDoEsquadro(p.AnguloInicioGraus):0.#} / {Dstv.DesvioDoEsquadro(p.AnguloFimGraus):0.#}",
            Massa = p.MassaTotalKg.ToString("N1", Pt),
        }).ToList();

        Formulario.Children.Add(grade);
        Explicacao("Teórico é de nó a nó (o da lista de material); corte é o que sai da barra, com o encaixe no banzo descontado. Os cortes são o desvio do esquadro nas duas pontas (0 = corte reto).");
    }

    private void MontarPlanoDeCorte(FabricacaoDoGalpao fabricacao)
    {
        Subtitulo("O que comprar (plano de corte)");

        var grade = Grade(240);
        Coluna(grade, "Perfil", "Perfil", 170);
        Coluna(grade, "Comprar", "Comprar", 220);
        Coluna(grade, "Comprado (kg)", "Comprado", 95);
        Coluna(grade, "Vira peça (kg)", "Pecas", 95);
        Coluna(grade, "Ao estoque (kg)", "Estoque", 100);
        Coluna(grade, "Retalho", "Retalho", 65);

        // As with the marks grid, the property names here are the binding paths of the columns
        // above.
        grade.ItemsSource = fabricacao.PlanoDeCorte.Perfis.Select(p => new
        {
            p.Perfil,
            Comprar = SaidasDeFabricacao.Compra(p),
            Comprado = p.CompradoKg.ToString("N1", Pt),
            Pecas = p.PecasKg.ToString("N1", Pt),
            Estoque = p.EstoqueKg.ToString("N1", Pt),
            Retalho = p.Retalho.ToString("P1", Pt),
        }).ToList();

        Formulario.Children.Add(grade);
        Explicacao("Cada barra é cortada da maior peça para a menor, no lugar em que sobra menos; no fim ela encolhe para a menor barra comercial em que cabe. A sobra de 1 m ou mais volta ao estoque (é a peça de outra obra); a menor, e o que a serra come, é retalho. A planilha de corte (nos arquivos para a fábrica) diz que peças saem de cada barra.");

        // Profiles whose bars are all bought to measure are left out. Among the rest, the one with
        // the largest purchased mass that does not become a part is picked; with no such profile
        // the result is null.
        var maisPerdido = fabricacao.PlanoDeCorte.Perfis
            .Where(p => !p.Barras.All(b => b.SobMedida))
            .OrderByDescending(p => p.CompradoKg - p.PecasKg).FirstOrDefault();

        // The alert appears only above 20% loss and only while bent profiles are not bought to
        // measure. For example, Perda 0.25 shows as 25%.
        if (maisPerdido is not null && maisPerdido.Perda > 0.20 && !fabricacao.Opcoes.DobradoSobMedida)
        {
            Alerta($"Do {maisPerdido.Perfil} comprado, {maisPerdido.Perda:P0} não vira peça desta obra. Se ele é dobrado, " +
                "comprá-lo sob medida da perfiladeira (escolha abaixo) zera essa sobra.");
        }
    }

    private void MontarArmacaoDoPilar(ArmacaoDoPilar armacao)
    {
        Subtitulo("Pilar pré-moldado — fôrma e armação");
        // Section, length and cover are stored in metres and multiplied by 100 for centimetres: B
        // = 0.30 shows as 30.
        Explicacao($"Seção {armacao.B * 100:0} × {armacao.H * 100:0} cm, {armacao.Comprimento:0.00} m de comprimento (com o embutimento), {armacao.Concreto}, cobrimento {armacao.Cobrimento * 100:0.#} cm. {armacao.VolumeM3:0.00} m³ e {armacao.PesoKn:0.0} kN por peça; " +
            $"içamento a {armacao.Icamento:0.00} m de cada ponta. {armacao.MassaDeAcoKg:N1} kg de aço por pilar " +
            $"({armacao.TaxaKgPorM3:0} kg/m³).");

        // The socket details are printed only when the reinforcement carries one.
        if (armacao.Calice is { } calice)
        {
            Explicacao($"Cálice: interno {calice.InternoB * 100:0} × {calice.InternoH * 100:0} cm, externo {calice.ExternoB * 100:0} × {calice.ExternoH * 100:0} cm, embutimento {calice.Embutimento * 100:0} cm, fundo {calice.Fundo * 100:0} cm, {calice.VolumeM3:0.00} m³ de concreto.");
        }

        var grade = Grade(220);
        Coluna(grade, "Pos.", "Posicao", 45);
        Coluna(grade, "Barra", "Descricao", 200);
        Coluna(grade, "ø (mm)", "Bitola", 55);
        Coluna(grade, "Qtde", "Quantidade", 50);
        Coluna(grade, "Compr. (cm)", "Comprimento", 85);
        Coluna(grade, "c/ (cm)", "Espacamento", 60);
        Coluna(grade, "Massa (kg)", "Massa", 80);

        // Lengths and spacings are stored in millimetres and divided by 10 for centimetres. A
        // spacing of zero or less leaves the cell blank instead of printing 0.
        grade.ItemsSource = armacao.Posicoes.Select(p => new
        {
            p.Posicao,
            p.Descricao,
            Bitola = p.DiametroMm.ToString("0.#", Pt),
            Quantidade = p.Quantidade.ToString(Pt),
            Comprimento = (p.ComprimentoMm / 10.0).ToString("0", Pt),
            Espacamento = p.EspacamentoMm > 0 ? (p.EspacamentoMm / 10.0).ToString("0", Pt) : "",
            Massa = p.MassaKg.ToString("N1", Pt),
        }).ToList();

        Formulario.Children.Add(grade);
        // Joins one summary per bar diameter, giving total length and mass for a single column.
        Explicacao("Por pilar. " + string.Join("  ·  ",
            armacao.PorBitola.Select(b => $"ø{b.Bitola.ToString("0.#", Pt)}: {b.ComprimentoTotalM:0.00} m, {b.MassaKg:N1} kg")));
    }

    private void MontarEscolhasDaFabrica()
    {
        Titulo("Escolhas da fábrica");
        Explicacao("Valem para todo cálculo desta máquina, como a tabela de custos: são da fábrica, e não do projeto. Mudar uma delas refaz as peças, o plano de corte e as pranchas — o cálculo não muda.");

        // `o` is read only for the current values shown. The change lambdas use
        // `_opcoesDeFabricacao` at the moment they run, so each edit builds on the latest record
        // rather than on this snapshot.
        OpcoesDeFabricacao o = _opcoesDeFabricacao;

        Escolha("Encaixe da diagonal e do montante no banzo", [EncaixeDaAlma.EixoDoBanzo, EncaixeDaAlma.FaceDoBanzo],
            o.Encaixe, e => e == EncaixeDaAlma.EixoDoBanzo ? "até o eixo do banzo (sobreposta ou na chapa de nó)" : "até a face do banzo (de topo, soldada)",
            e => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { Encaixe = e }),
            "o padrão é a face, com folga para a solda (como a fábrica da Metalvale encaixa). Se a sua fábrica sobrepõe a barra ao banzo ou usa chapa de nó, escolha o eixo.");

        // The clearance field is shown only for the face fit; with the axis fit it is hidden, but
        // its value stays in the record.
        if (o.Encaixe == EncaixeDaAlma.FaceDoBanzo)
        {
            // Shown in millimetres and stored in metres: typing 5 stores 0.005.
            Numero("Folga entre a ponta e a face do banzo, mm", o.FolgaNoEncaixeM * 1000,
                v => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { FolgaNoEncaixeM = v / 1000 }),
                "o espaço do cordão de solda (0 a 50 mm)");
        }

        Numero("Maior peça (caminhão e emenda), m", o.ComprimentoMaximoDePecaM,
            v => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { ComprimentoMaximoDePecaM = v }),
            "a tesoura mais longa que isso sai em partes, emendadas na obra (2 a 40 m)");

        ListaDeNumeros("Barras que se compram — dobrado, tubo e barra redonda, m (separe com ponto e vírgula)", o.BarrasComerciaisM,
            lista => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { BarrasComerciaisM = lista }));

        ListaDeNumeros("Barras do perfil laminado (I, H e cantoneira), m", o.BarrasDoLaminadoM,
            lista => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { BarrasDoLaminadoM = lista }));

        Marcar("Perfil dobrado comprado sob medida (da perfiladeira, no comprimento da peça)", o.DobradoSobMedida,
            v => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { DobradoSobMedida = v }),
            "aí ele sai do plano de corte e não deixa sobra. O laminado e o tubo continuam em barra.");

        // Same millimetre-to-metre conversion as the clearance: 3 mm is stored as 0.003.
        Numero("Perda da serra em cada corte, mm", o.PerdaNoCorteM * 1000,
            v => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { PerdaNoCorteM = v / 1000 }),
            "contada só entre duas peças da mesma barra (0 a 20 mm)");
        Numero("Maior desvio do esquadro que a serra corta, graus", o.DesvioMaximoDaSerraGraus,
            v => AplicarOpcoesDeFabricacao(_opcoesDeFabricacao with { DesvioMaximoDaSerraGraus = v }),
            "acima disso a peça é marcada para corte a maçarico ou plasma (0 a 85°)");

        var botao = new WrapPanel();
        // Replaces the whole record with a freshly constructed OpcoesDeFabricacao, so every choice
        // above returns to that constructor's values at once.
        Botao("Voltar aos padrões",
            () => AplicarOpcoesDeFabricacao(new OpcoesDeFabricacao()),
            "encaixe na face com 5 mm de folga, peça de 12 m, barras de 6 m (laminado de 12 m), serra de 3 mm e 60°", botao);
        Formulario.Children.Add(botao);
    }

    /// <summary>
    /// Columns are added by hand through Coluna, and the grid is read-only. MaxHeight caps it, so
    /// longer lists scroll inside the grid instead of stretching the form.
    /// </summary>
    private static DataGrid Grade(double alturaMaxima) => new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MaxHeight = alturaMaxima,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// `campo` is the binding path, which must match a property name of the rows set as
    /// ItemsSource.
    /// </summary>
    private static void Coluna(DataGrid grade, string titulo, string campo, double largura) =>
        grade.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new System.Windows.Data.Binding(campo), Width = largura });

    /// <summary>As pranchas de fabricação como um desenho passível de abrir no NordaVex.</summary>
    private DesenhoGerado? PranchasParaONordaVex()
    {
        // Callers treat null as "nothing to do" and return without a message.
        if (!PodeMandarParaAFabrica())
        {
            return null;
        }

        FabricacaoDoGalpao fabricacao = FabricacaoAtual()!;

        // A blank or whitespace-only work name in `_obra` falls back to NomeDaObra(); client and
        // responsible are trimmed and may stay empty.
        var carimbo = Escritorio.NoCarimbo(new NordaVex.Core.Output.TitleBlockData
        {
            Obra = _obra.Trim().Length > 0 ? _obra.Trim() : NomeDaObra(),
            Cliente = _cliente.Trim(),
            Responsavel = _responsavel.Trim(),
            Data = DataDoCarimbo(),
        });

        // Uma folha a mais quando há pilar pré-moldado.
        int folhas = fabricacao.Pilar is null ? 4 : 5;

        return new DesenhoGerado(
            "Fabricação — " + NomeDaObra() + ".dwg",
            NordaVex.Core.Output.DrawingUnit.Milimetro,
            documento =>
            {
                JogoDePranchas jogo = DesenhosDeFabricacao.Desenhar(fabricacao, documento, carimbo);
                DesenhosDeFabricacao.FolhasNoPapel(documento, jogo);
                return jogo.Entidades;
            },
            $"Pranchas de fabricação do RaltaVik: {folhas} folhas lado a lado no modelo, em milímetros, {fabricacao.Pecas.Count} marcas. Cada folha tem a sua prancha no Navegador (FAB-01 a FAB-{folhas:00}): " +
                "aberta ela, IMPRIMIR e PDF saem no papel dela, na escala do carimbo, sem perguntas.");
    }

    private bool AbrirPranchasNoNordaVex()
    {
        DesenhoGerado? desenho = PranchasParaONordaVex();

        if (desenho is null)
        {
            return false;
        }

        // With no loaded MainWindow, the drawing is parked in PonteComOCad.DesenhoPendente before
        // the module opens. Otherwise the module is opened and the drawing is handed straight to
        // the window that was found.
        if (System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsLoaded) is not { } nordavex)
        {
            PonteComOCad.DesenhoPendente = desenho;
            App.AbrirModulo(ModuloDoPrograma.Projeto);
        }
        else
        {
            App.AbrirModulo(ModuloDoPrograma.Projeto);
            nordavex.AbrirDesenhoGerado(desenho);
        }

        // Reached on both branches, so the status text does not tell whether the drawing was
        // opened at once or left pending.
        StatusText.Text = "As pranchas de fabricação foram abertas num desenho novo do NordaVex.";
        return true;
    }

    private void EscolherPdfDasPranchas()
    {
        DesenhoGerado? desenho = PranchasParaONordaVex();

        if (desenho is null)
        {
            return;
        }

        // The suggested file name goes through Limpar and gets the .pdf extension appended.
        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Pranchas de fabricação em PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Limpar("Pranchas de fabricação — " + NomeDaObra()) + ".pdf",
        };

        // ShowDialog returns a nullable bool; cancel and close both give something other than
        // true, and nothing is written.
        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // GravarPdf returns the number of pages written, which the status line and the prompt
            // both report.
            int paginas = PranchasEmArquivo.GravarPdf(desenho, dialogo.FileName);
            StatusText.Text = $"Pranchas gravadas em {dialogo.FileName} ({paginas} páginas).";

            // During tests the prompt is skipped, so no dialog blocks and no viewer is launched.
            if (!RodandoEmTeste && Dialogos.Confirmar(this, $"{paginas} pranchas gravadas em PDF. Abrir agora?", "RaltaVik", "Sim", "Não"))
            {
                // UseShellExecute = true makes the shell open the file with its associated
                // program; without it, starting a .pdf path as a process fails.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialogo.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception erro)
        {
            // Any exception from writing or opening is reported with its message; nothing is
            // rethrown.
            Dialogos.Erro(this, "Não deu para gravar o PDF das pranchas: " + erro.Message, "RaltaVik");
        }
    }

    /// <summary>
    /// Entry point for tests: writes the PDF to a given path without any dialog.
    /// </summary>
    internal int GravarPdfDasPranchasDeTeste(string caminho) =>
        PranchasEmArquivo.GravarPdf(PranchasParaONordaVex(), caminho);

    private void EscolherPastaDaFabrica()
    {
        // Without this check the folder dialog would open even when nothing may be sent.
        if (!PodeMandarParaAFabrica())
        {
            return;
        }

        var dialogo = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta para os arquivos da fábrica (NC1 e planilhas)",
        };

        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }

        // The prompt to open the folder appears only when GravarArquivosDaFabrica returns true and
        // the code is not running under tests.
        if (GravarArquivosDaFabrica(dialogo.FolderName) &&
            !RodandoEmTeste && Dialogos.Confirmar(this, "Arquivos gravados. Abrir a pasta?", "RaltaVik", "Sim", "Não"))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialogo.FolderName) { UseShellExecute = true });
        }
    }
}

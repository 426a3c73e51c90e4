using System.IO;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using Reporting = NordaVex.Structural.Reporting;

namespace NordaVex.App.Structural;

/// <summary>
/// A janela do dimensionamento estrutural do galpão.
/// </summary>
public partial class JanelaEstrutural : Window
{
    /// <summary>O desenho da ligação em escala, dentro da área: eixos tracejados, chapas, peças, soldas,
    /// furos, textos e cotas (em milímetros quando a cota não traz texto próprio).</summary>
    internal static void DesenharDetalhe(SkiaSharp.SKCanvas canvas, SkiaSharp.SKRect area, DesenhoDaLigacao d,
        SkiaSharp.SKColor fundo, SkiaSharp.SKColor tinta, SkiaSharp.SKColor apagado)
    {
        var pontos = d.Pontos.ToList();
        // With no points there is nothing to frame. Min/Max on an empty list would throw.
        if (pontos.Count == 0) return;
        double x0 = pontos.Min(p => p.X), x1 = pontos.Max(p => p.X), y0 = pontos.Min(p => p.Y), y1 = pontos.Max(p => p.Y);
        float margem = Math.Min(area.Width, area.Height) * 0.12f;
        // The smaller of the two axis scales is used so the whole detail fits and circles stay
        // round. The 1e-6 floor keeps a detail that is flat on one axis from dividing by zero. For
        // example, a 300 × 260 area has a margin of 31.2, so a 0.5 m wide detail gets a scale of
        // (300 − 62.4) / 0.5 ≈ 475 px per metre on that axis.
        double escala = Math.Min((area.Width - 2 * margem) / Math.Max(x1 - x0, 1e-6),
                                 (area.Height - 2 * margem) / Math.Max(y1 - y0, 1e-6));
        // Screen Y grows downward, so model Y is measured up from the bottom of the area. Points
        // are placed relative to the minimum corner (x0, y0).
        SkiaSharp.SKPoint Pt(Point2 p) => new((float)(area.Left + margem + (p.X - x0) * escala),
            (float)(area.Bottom - margem - (p.Y - y0) * escala));

        using var borda = new SkiaSharp.SKPaint { Color = tinta, IsStroke = true, StrokeWidth = 1.5f, IsAntialias = true };
        using var chapa = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 160, 0), IsStroke = true, StrokeWidth = 2f, IsAntialias = true };
        using var chapaCheio = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 160, 0, 48), IsAntialias = true };
        using var solda = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 64, 64), IsStroke = true, StrokeWidth = 4f, IsAntialias = true };
        using var eixo = new SkiaSharp.SKPaint
        {
            Color = apagado, IsStroke = true, StrokeWidth = 1f, IsAntialias = true,
            PathEffect = SkiaSharp.SKPathEffect.CreateDash(new[] { 12f, 4f, 2f, 4f }, 0f),
        };
        using var texto = new SkiaSharp.SKPaint { Color = tinta, IsAntialias = true };
        using var fonte = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 13f);

        // The drawing order sets the stacking: axes at the bottom, then plates, pieces, welds,
        // holes and text above them.
        foreach (var (a, b) in d.Eixos) canvas.DrawLine(Pt(a), Pt(b), eixo);
        foreach (var placa in d.Chapas) Contorno(placa, chapa, chapaCheio);
        foreach (var peca in d.Pecas) Contorno(peca, borda, null);
        foreach (var (a, b) in d.Soldas) canvas.DrawLine(Pt(a), Pt(b), solda);
        // A hole's diameter is in model units; half of it, scaled, is the circle radius in pixels.
        foreach (var (c, diametro) in d.Furos) canvas.DrawCircle(Pt(c), (float)(diametro / 2 * escala), chapa);
        foreach (var (p, txt) in d.Textos) canvas.DrawText(txt, Pt(p), SkiaSharp.SKTextAlign.Left, fonte, texto);

        foreach (var cota in d.Cotas)
        {
            var a = Pt(cota.A); var b = Pt(cota.B);
            double angulo = Math.Atan2(b.Y - a.Y, b.X - a.X);
            // The offset is in model units, like the points, so it is scaled too. The minus sign,
            // together with the flipped Y, puts a positive offset on the same visual side as in
            // the model.
            float dx = (float)(-cota.Afastamento * escala);
            // This is the unit normal of the dimension line (−sin, cos) times the offset. The
            // dimension line moves parallel to A–B whatever its angle.
            var sp = new SkiaSharp.SKPoint((float)-Math.Sin(angulo) * dx, (float)Math.Cos(angulo) * dx);
            canvas.DrawLine(a + sp, b + sp, borda);
            // The length comes from the model coordinates, not the screen ones, so the figure does
            // not depend on zoom. The ×1000 turns metres into millimetres, e.g. a 0.25 m length
            // reads 250.
            double comp = Math.Sqrt(Math.Pow(cota.B.X - cota.A.X, 2) + Math.Pow(cota.B.Y - cota.A.Y, 2)) * 1000;
            // An empty Texto means the measured length is shown; any other text replaces it.
            var txt2 = cota.Texto.Length > 0 ? cota.Texto : $"{comp:0}";
            // The −4 px lifts the text off the dimension line so the stroke doesn't cross the
            // digits.
            canvas.DrawText(txt2, new SkiaSharp.SKPoint((a.X + b.X) / 2 + sp.X, (a.Y + b.Y) / 2 + sp.Y - 4), SkiaSharp.SKTextAlign.Center, fonte, texto);
        }

        void Contorno(IReadOnlyList<Point2> poly, SkiaSharp.SKPaint p, SkiaSharp.SKPaint? de)
        {
            var desenho = new SkiaSharp.SKPath();
            for (int i = 0; i < poly.Count; i++)
                if (i == 0) desenho.MoveTo(Pt(poly[i])); else desenho.LineTo(Pt(poly[i]));
            desenho.Close();
            // The fill is painted first so the outline stays on top of it.
            if (de is not null) canvas.DrawPath(desenho, de);
            canvas.DrawPath(desenho, p);
        }
    }

    private void MontarMezanino()
    {
        Titulo("Mezanino");
        Explicacao("Mezanino pré-moldado encostado numa parede lateral: a laje (alveolar ou duplo T, protendida) " +
                   "vence a profundidade e apoia em duas linhas de viga ao longo do galpão — a da parede, sobre " +
                   "consolos dos pilares do galpão, e a de dentro, sobre pilares próprios, um em cada pórtico. " +
                   "As vigas podem ser armadas ou protendidas. O pilar do galpão recebe as vigas no consolo, com " +
                   "a excentricidade.");

        var m = _projeto.Mezanino;
        // Ticking creates fresh mezzanine data and unticking drops it entirely, so the earlier
        // inputs are not kept after unticking.
        Marcar("O galpão tem mezanino", m != null,
            LigarMezanino,
            "só com pilar pré-moldado: o mezanino apoia em consolo de concreto");
        // The rest of the form only exists while the shed has a mezzanine.
        if (m is null) return;

        Subtitulo("Onde fica");
        Escolha("Parede", Enum.GetValues<LadoDoMezanino>(), m.Lado, l => l == LadoDoMezanino.Empena ? "Encostado na empena" : "Encostado na parede lateral",
            MudarLadoDoMezanino, "", 200);
        Numero("Profundidade (m) — o vão da laje", m.ProfundidadeM,
            MudarProfundidadeDoMezanino,
            "do eixo do pilar do galpão à linha de pilares do mezanino");
        Numero("Cota do piso (m)", m.CotaDoPisoM,
            MudarCotaDoMezanino,
            "o apoio das vigas no consolo, a partir do piso do galpão");
        Marcar("Consolo metálico no pilar do galpão (chapa embutida com pinos)", m.ConsoloMetalico,
            MudarConsoloDoMezanino,
            "no lugar do consolo de concreto; para reações grandes num pilar estreito o concreto não segura, e o programa diz");

        Subtitulo("Cargas");
        Escolha("Uso do piso", Enum.GetValues<UsoDoPiso>(), m.Uso, DadosDoMezanino.Nome,
            MudarUsoDoMezanino, "decide os ψ da sobrecarga (NBR 6118, tabela 11.2)", 320);
        Numero("Sobrecarga (kN/m²)", m.SobrecargaKnM2,
            MudarSobrecargaDoMezanino,
            "a do uso, pela NBR 6120 — depósito leve, arquivo, escritório…");
        Numero("Revestimento (kN/m²)", m.RevestimentoKnM2,
            MudarRevestimentoDoMezanino);
        Numero("Capa de concreto (m)", m.CapaM,
            MudarCapaDoMezanino,
            "moldada no lugar; entra como carga, sem a seção composta");

        Subtitulo("As peças");
        Escolha("Laje", Enum.GetValues<LajeDoMezanino>(), m.Laje, l => l == LajeDoMezanino.Alveolar ? "Alveolar protendida" : "Duplo T",
            MudarLajeDoMezanino, "", 260);
        Marcar("Vigas protendidas (em pista)", m.VigaProtendida,
            MudarVigaProtendida, "desmarcado: concreto armado");
        Escolha("Classe de agressividade", Enum.GetValues<ClasseDeAgressividade>(), m.Classe, c => "Classe " + c,
            MudarClasseDoMezanino, "decide o nível de protensão (NBR 6118, tabela 13.4)", 320);
        Escolha("Concreto das peças", ConcreteGrade.Catalogo, m.Concreto, g => g.Nome,
            MudarConcretoDoMezanino, "", 160);
        var problema = _projeto.Problema();
        // The project-level problem is shown only while a mezzanine is on, because this page is
        // about it.
        if (problema != null && _projeto.Mezanino != null) Alerta(problema);

        var c = _calculado?.Mezanino;
        if (c is null) return;
        // The results are still shown after an edit, but flagged as stale until the next
        // calculation.
        if (_desatualizado) Alerta("O resultado abaixo é de antes da última mudança. Calcule de novo (F5).");
        MostrarVerificacao("Laje", $"{c.Laje.Nome}, {c.Laje.Armadura}; {c.Paineis} painéis", c.VerificacaoDaLaje);
        MostrarVerificacao("Vigas", $"{c.Viga.Nome}, {c.Viga.Armadura}; {c.Vigas} peças de {c.Viga.VaoM:0.##} m", c.VerificacaoDaViga);
        MostrarVerificacao("Pilares do mezanino", $"{c.Pilar.B * 100:0}×{c.Pilar.H * 100:0} cm, {c.BarrasDoPilar} {c.BitolaDoPilar}; {c.Pilares} pilares",
            c.VerificacaoDoPilar);

        // c came from _calculado, so _calculado cannot be null here.
        var consolo = _calculado!.ConsoloDoMezanino;
        // The concrete corbel result is used when its dimension data is present. Otherwise the
        // metal corbel over the embedded plate is reported, if it was calculated.
        if (consolo is not null && _calculado.DadosDoConsoloDoMezanino is { } dc)
            MostrarVerificacao("Consolo no pilar do galpão",
                $"{dc.LarguraM * 100:0}×{dc.AlturaM * 100:0} cm, consolo {dc.Tipo}; tirante {dc.Barras} {dc.Bitola}; " +
                $"{c.ReacaoG:0.#} kN (G) + {c.ReacaoQ:0.#} kN (Q) a {c.Excentricidade:0.##} m do eixo", consolo);
        else if (_calculado.ConsoloDoMezaninoNoConcreto is { } tab && _calculado.ConsoloDoMezanino is { } verMetal)
            MostrarVerificacao("Consolo metálico no pilar do galpão",
                $"{tab.Consolo.Perfil.Nome} com {tab.Consolo.ComprimentoM * 1000:0} mm na chapa embutida de " +
                $"{tab.Chapa.Altura * 1000:0} × {tab.Chapa.Largura * 1000:0} × {tab.Chapa.Espessura * 1000:0.#} mm, " +
                $"{tab.Pinos} pinos {tab.Pino.Nome}; {c.ReacaoG:0.#} kN (G) + {c.ReacaoQ:0.#} kN (Q)", verMetal);
    }

    // ── O revisor ────────────────────────────────────────────────

    internal IReadOnlyList<Reporting.RevisaoDoCalculo> RevisoesDeTeste => _revisoes;

    /// <summary>
    /// These test hooks run the private revision and package paths without the UI.
    /// </summary>
    internal Reporting.RevisaoDoCalculo NovaRevisaoDeTeste(string descricao) => NovaRevisao(descricao);
    internal string GravarPacoteDeTeste(string pastaBase) => GravarPacote(pastaBase);

    /// <summary>Letra da revisão para carimbo e capa: "" enquanto o cálculo não tem nenhuma.</summary>
    private string RevisaoAtual => _revisoes.Count > 0 ? _revisoes[^1].Letra : "";

    private void MontarRevisoes()
    {
        Titulo("Revisões");
        Explicacao("Cada revisão guarda a data, o que você escrever e o que mudou no projeto desde a anterior " +
                   "(o programa acha sozinho). A revisão de agora sai na capa e no rodapé do memorial, no " +
                   "resumo e no carimbo das pranchas.");

        if (_revisoes.Count == 0) Explicacao("Este cálculo ainda não tem revisão. A primeira é a A.");
        // The newest revision is listed first.
        foreach (var r in _revisoes.AsEnumerable().Reverse())
        {
            // At most 12 changes are listed. With 15, the list shows 12 and then "e mais 3".
            var mud = r.Mudancas.Count == 0 ? "" : "\n" + string.Join("\n", r.Mudancas.Take(12).Select(m => "   • " + m)) +
                (r.Mudancas.Count > 12 ? $"\n   • … e mais {r.Mudancas.Count - 12}" : "");
            Explicacao($"Rev. {r.Letra} — {r.Data:dd/MM/yyyy} — {(r.Descricao.Length > 0 ? r.Descricao : "(sem descrição)")}{mud}");
        }

        var linha = new WrapPanel();
        var descricao = new TextBox { Width = 320, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        linha.Children.Add(descricao);
        // The label names the next letter when the form is built, and it is rebuilt after a
        // revision is created.
        Botao("Criar a revisão " + Reporting.Revisoes.Seguinte(RevisaoAtual), () =>
        {
            NovaRevisao(descricao.Text.Trim());
            MostrarEtapa(EtapaDoCalculo.Projeto);
        }, "guarda o projeto como está agora, com a descrição ao lado (ex.: 'vão aumentado a pedido do cliente')", linha);
        Formulario.Children.Add(linha);
    }

    private Reporting.RevisaoDoCalculo NovaRevisao(string descricao)
    {
        var json = JsonDoCalculo(_projeto);
        var anterior = _revisoes.Count > 0 ? _revisoes[^1] : null;
        // The changes compare the JSON stored with the previous revision to the current one. The
        // first revision is compared against null.
        var nova = new Reporting.RevisaoDoCalculo(
            Reporting.Revisoes.Seguinte(anterior?.Letra), DateTime.Now, descricao,
            Reporting.Revisoes.Mudancas(anterior?.Projeto, json), json);
        // A new collection is assigned rather than adding in place.
        _revisoes = [.._revisoes, nova];
        AtualizarTitulo();
        StatusText.Text = "Revisão " + nova.Letra + " criada" +
            (nova.Mudancas.Count > 0 ? $": {nova.Mudancas.Count} mudança(s) desde a {anterior!.Letra}." : ".");
        return nova;
    }

    /// <summary>O memorial com a letra atual e o histórico das revisões.</summary>
    private Reporting.Memorial ComRevisao(Reporting.Memorial m)
    {
        m.Revisao = RevisaoAtual;
        // Clearing first lets the same memorial go through here more than once without repeating
        // revisions.
        m.Revisoes.Clear();
        m.Revisoes.AddRange(_revisoes);
        // ??= keeps a cover figure that was already chosen.
        m.FiguraDaCapa ??= "solido";
        return m;
    }

    private string DataDoCarimbo() => DateTime.Now.ToString("dd/MM/yyyy") + (RevisaoAtual.Length > 0 ? "  Rev. " + RevisaoAtual : "");

    // ── O pacote do projeto ───────────────────────────────────────

    /// <summary>Grava tudo o que sai do galpão calculado numa pasta só: memorial, resumo para a proposta,
    /// imagens, pranchas, arquivos da fábrica e cargas na fundação.
    /// Um arquivo que não sai não derruba os outros: a janela diz qual faltou.</summary>
    /// <param name="pastaBase">Onde criar a pasta do pacote.</param>
    /// <returns>A pasta do pacote, ou null se o galpão não pode sair.</returns>
    private string? GravarPacote(string pastaBase)
    {
        // Nothing is written unless the shed may go to the factory and a calculation exists.
        if (!PodeMandarParaAFabrica() || _calculado is not { } calculado) return null;
        // The revision letter goes into the folder name, so each revision gets its own package
        // folder.
        var nome = Limpar(NomeDaObra() + (RevisaoAtual.Length > 0 ? " — Rev. " + RevisaoAtual : ""));
        var pasta = Path.Combine(pastaBase, nome);
        var feitos = new List<string>();
        var falhas = new List<string>();
        // The folder must exist before any of the steps write into it.
        Directory.CreateDirectory(pasta);
        var espacial = EspacialAtual();

        // Each step runs through Tentar, so one failing step is recorded and the others still run.
#if NORDAVEX_REPEAT_COPIES // an older form of the package, written against types that exist nowhere (PropostaEm3D, FabricasDoCalculo) and left out of the build; the #else writes the package through ExportacaoDoPacote
        Tentar("memorial", () =>
        {
            var (mem, _) = GravarMemorial(Path.Combine(pasta, "Memorial de cálculo.pdf"), semImagens: false, ignorarExtras: true);
            feitos.Add(mem);
        });
        Tentar("resumo para a proposta", () =>
        {
            var (resumo, _, _, _) = GravarPropostaRapida(Path.Combine(pasta, "Resumo do galpão.pdf"), ehPacote: true);
            feitos.Add(resumo);
        });
        Tentar("imagem 3D", () =>
        {
            var desenhoGeral = PropostaEm3D.DesenhoGeralDaFabrica(_projeto, espacial, (int)Math.Min(palPropostaFig.ActualWidth, 900));
            Anexar(pasta, "Desenho geral.png", PropostaEm3D.ImagemDaFigura(desenhoGeral, EstiloDoDesenhoGeral()), feitos, falhas);
            Anexar(pasta, "Galpão por dentro.png", PropostaEm3D.ImagemDoGalpao(calculado.Construcao), feitos, falhas);
            var detalhes = PropostaEm3D.ImagemDosDetalhes(calculado.Construcao);
            if (detalhes is not null) Anexar(pasta, "Galpão por dentro (detalhes).png", detalhes, feitos, falhas);
        });
        Tentar("pranchas (DWG)", () => Anexar(pasta, "Pranchas.dwg", PranchasEmArquivo.GerarDwg(calculado, DataDoCarimbo()), feitos));
        Tentar("pranchas (PDF)", () => Anexar(pasta, "Pranchas.pdf", PranchasEmArquivo.GerarPdf(calculado, DataDoCarimbo()), feitos));

        Tentar("arquivos da fábrica", () =>
        {
            var n = 0;
            // n counts files across all factories. It is passed on when a factory's subfolder is
            // first needed.
            foreach (var (d, relatorio, _) in FabricasDoCalculo.Casadas(calculado))
            {
                string? subpasta = null;
                for (int i = 0; i < d.ArquivosBinarios.Count; i++)
                {
                    var ext = Path.GetExtension(d.NomesBinarios[i]).ToLowerInvariant();
                    // Only drawing and solid-model files are copied; other attachments are
                    // skipped.
                    if (ext is not (".dwg" or ".dxf" or ".sat")) continue;
                    // The subfolder is created lazily, so a factory with no matching file leaves
                    // no empty folder.
                    subpasta ??= SubpastaDaFabrica(pasta, n, relatorio.Entendido.Fabrica);
                    File.WriteAllBytes(Path.Combine(subpasta, d.NomesBinarios[i]), d.ArquivosBinarios[i]);
                    n++;
                }
            }
            feitos.Add(n + " arquivo(s)");
        });
        Tentar("cargas na fundação", () =>
        {
            var n = CalcularEGravarCargasDaFundacao(pasta, out var erro, exigirPronto: false);
            // A reported error is turned into an exception so Tentar lists it among the failures.
            if (erro != null) throw new InvalidOperationException(erro);
            feitos.Add(n + " arquivo(s) de cargas na fundação");
        });
#else
        var pacote = new ExportacaoDoPacote { feitos = feitos, falhas = falhas, janela = this, c = calculado, espacial = espacial, pasta = pasta };
        pacote.Tentar("memorial", pacote.GravarMemorial);
        pacote.Tentar("resumo para a proposta", pacote.GravarProposta);
        pacote.Tentar("imagem 3D", pacote.GravarImagem3D);
        pacote.Tentar("pranchas (DWG)", pacote.GravarDwg);
        pacote.Tentar("pranchas (PDF)", pacote.GravarPranchasPdf);
        pacote.Tentar("arquivos da fábrica", pacote.GravarFabrica);
        pacote.Tentar("cargas na fundação", pacote.GravarCargasNaFundacao);
#endif

        StatusText.Text = falhas.Count == 0
            ? $"Pacote do projeto gravado em {pasta}: {string.Join(", ", feitos)}."
            : $"Pacote gravado em {pasta}, com falhas — " + string.Join("; ", falhas);
        // Tests skip the modal dialog; the status text still records the failures.
        if (falhas.Count > 0 && !RodandoEmTeste) Dialogos.Alertar(this, "Parte do pacote não saiu:\n" + string.Join("\n", falhas), "RaltaVik");
        // The folder is returned even when some parts failed.
        return pasta;
    }

    /// <summary>Escolhe a pasta-mãe e grava o pacote nela; oferece abrir o que foi criado.</summary>
    private void EscolherPastaDoPacote()
    {
        // This is checked before the folder dialog opens so the user isn't asked for a folder in
        // vain.
        if (!PodeMandarParaAFabrica())
        {
            StatusText.Text = "O pacote sai de um galpão calculado, em dia e que passa em tudo.";
            return;
        }
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Onde criar a pasta do pacote do projeto" };
        if (dlg.ShowDialog(this) != true) return;
        var pasta = GravarPacote(dlg.FolderName);
        if (pasta != null && !RodandoEmTeste && Dialogos.Confirmar(this, $"Pacote gravado em\n{pasta}\n\nAbrir a pasta?", "RaltaVik"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pasta) { UseShellExecute = true });
    }

    /// <summary>Grava as pranchas do projeto num DWG.</summary>
    private void GravarPranchasEmDwg(string caminho)
    {
        var pranchas = PranchasParaONordaVex()
            ?? throw new InvalidOperationException("as pranchas não podem sair");
        PranchasEmArquivo.GravarDwg(pranchas, caminho);
    }
}

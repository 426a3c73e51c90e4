using NordaVex.App.Output;
using NordaVex.Core.Output;
using NordaVex.Structural.Design;
using NordaVex.Structural.Reporting;
using SkiaSharp;
using AlinhamentoCanvas = SkiaSharp.SKTextAlign;
using Building = NordaVex.Structural.Building;
using ModoDoFill = SkiaSharp.SKPaintStyle;

namespace NordaVex.App.Structural;

/// <summary>Pinta o memorial de cálculo em <b>PDF</b>, para impressão e arquivamento técnico.</summary>
/// <remarks><para>Renderizador PDF próprio, direto sobre um <see cref="SKCanvas"/> em página A4, sem documento
/// intermediário.</para>
/// <para>O memorial é um texto plano com marcas de composição (<see cref="Paragrafo"/> em destaque,
/// <see cref="Tabela"/>), então o leiaute é calculado na hora de pintar: texto preto/cinza,
/// vermelho só para o que não passa, títulos de seção com filete, cabeçalho e rodapé repetidos em cada página
/// (com o aviso de responsabilidade técnica), e a listagem passo a passo de cada verificação onde couber.</para></remarks>
public static class MemorialPdf
{
    /// <summary>Largura de uma página A4, em pontos.</summary>
    private const float LarguraDaPagina = 595f;
    /// <summary>Altura de uma página A4, em pontos.</summary>
    private const float AlturaDaPagina = 842f;
    private const float MargemEsquerda = 56f;
    private const float MargemDireita = 44f;
    private const float MargemSuperior = 58f;
    private const float MargemInferior = 52f;

    private static float LarguraUtil => LarguraDaPagina - MargemEsquerda - MargemDireita;

    /// <summary>Grava o memorial no disco, em PDF — texto selecionável e indexável, não
    /// imagem paginada.</summary>
    public static void Gravar(Memorial memorial, string caminho, Building.GalpaoCalculado? galpao = null,
        Building.GalpaoEspacialCalculado? espacial = null,
        Action<SKCanvas, SKRect, string>? figuras = null, DadosDoEscritorio? escritorio = null)
    {
        var dados = escritorio ?? Escritorio.Atual;
        // Uma primeira passada escreve no documento de descarte, só para medir em que página cada seção cai —
        // o sumário do memorial traz esses números, e eles precisam bater com a página impressa.
        IReadOnlyList<int>? paginas;
        // The measuring pass and the final pass must receive the same inputs and lay out
        // identically. Otherwise the contents page numbers will not match the printed pages.
        using (var descarte = new SKDynamicMemoryWStream())
        using (var tmp = SKDocument.CreatePdf(descarte) ?? throw new InvalidOperationException("Não deu para criar o documento PDF."))
        {
            paginas = Escrever(tmp, memorial, galpao, espacial, figuras, null, dados);
            tmp.Close();
        }
        using var fonte = new SKFileWStream(caminho);
        using var pdf = (fonte.IsValid ? SKDocument.CreatePdf(fonte) : null) ?? throw new InvalidOperationException("Não deu para criar o documento PDF.");
        // The final pass passes in the page numbers measured above. The contents page then prints
        // them, and everything else draws exactly as in the measuring pass.
        Escrever(pdf, memorial, galpao, espacial, figuras, paginas, dados);
        pdf.Close();
    }

    /// <summary>Conteúdo da faixa de marca da folha de rosto: o nome do escritório, o
    /// símbolo da Flex quando o escritório não traz logo, e o caminho da logo do escritório quando traz. Função
    /// pura, exposta para o teste.</summary>
    internal static (string Nome, bool SimboloFlex, string? CaminhoLogo) ConteudoDaFaixa(DadosDoEscritorio e)
        => (e.Nome.Trim(),
            e.SimboloDaFlex && e.Logo.Trim().Length == 0,
            e.Logo.Trim().Length > 0 && System.IO.File.Exists(e.Logo) ? e.Logo : null);

    /// <summary>Escreve o memorial no documento e devolve a página em que cai cada seção, na mesma ordem de
    /// <see cref="Memorial.Secoes"/>.</summary>
    private static IReadOnlyList<int>? Escrever(SKDocument pdf, Memorial memorial, Building.GalpaoCalculado? galpao,
        Building.GalpaoEspacialCalculado? espacial, Action<SKCanvas, SKRect, string>? figuras, IReadOnlyList<int>? paginas,
        DadosDoEscritorio escritorio)
    {
        var p = new EstadoDaPagina(pdf, memorial, galpao, espacial, figuras, escritorio);
        var paginasDasSecoes = new List<int>();

        p.Comecar();
        Capa(p, memorial, escritorio);
        // O sumário precisa do número da página de cada seção. Na primeira passada, escreve-se, de brincadeira,
        // só para medir onde cada uma cai; na segunda, com os números de verdade.
        p.Sumario(memorial.Secoes.Select(s => s.Titulo).ToList(), paginas);

        foreach (var secao in memorial.Secoes)
        {
            // The page is read after `TituloDeSecao` has called `Garantir`. If the title moves to
            // a new page, that new page is the one recorded.
            paginasDasSecoes.Add(p.TituloDeSecao(secao.Titulo));
            foreach (var bloco in secao.Blocos) Escrever(p, bloco);
        }
        p.Terminar();
        // Every section is listed even when the memorial has no sections. The list then comes back
        // empty and the contents page is skipped.
        return paginasDasSecoes;
    }

    /// <summary>Um bloco do memorial para PDF.</summary>
    private static void Escrever(EstadoDaPagina p, BlocoDoMemorial bloco)
    {
        switch (bloco)
        {
            case Paragrafo par:
                p.Paragrafo(par.Texto, par.Destaque);
                break;
            case Dado dado:
                p.Dado(dado.Rotulo, dado.Valor, dado.Observacao);
                break;
            case Tabela tabela:
                p.Tabela(tabela.Cabecalho, tabela.Linhas);
                break;
            case Conferencia conf:
                p.Conferencia(conf);
                break;
            case Aviso aviso:
                p.Aviso(aviso.Texto, aviso.Grave);
                break;
            case Figura figura:
                p.Figura(figura);
                break;
        }
    }

    /// <summary>Página de capa: marca, obra, cliente, responsável técnico, data, revisão.</summary>
    private static void Capa(EstadoDaPagina p, Memorial m, DadosDoEscritorio e)
    {
        p.FaixaDaMarca();
        p.Grande(m.Titulo);
        if (m.Obra.Length > 0) p.Dado("Obra", m.Obra, "");
        if (m.Cliente.Length > 0) p.Dado("Cliente", m.Cliente, "");
        // A blank responsible person on the memorial falls back to the office's responsible person
        // with registration. The line is left out only when both are empty.
        var resp = m.Responsavel.Trim().Length > 0 ? m.Responsavel : e.ResponsavelComRegistro;
        if (resp.Length > 0) p.Dado("Responsável técnico", resp, "");
        if (e.Contato.Length > 0) p.Dado("Contato", e.Contato, "");
        p.Dado("Data", m.Data.ToString("dd/MM/yyyy"), "");
        if (m.Revisao.Length > 0) p.Dado("Revisão", m.Revisao, "");
        p.Dado("Gerado por", $"RaltaVik {m.VersaoDoPrograma} — módulo de cálculo estrutural do NordaVex", "");
        if (m.FiguraDaCapa is { } figuraDaCapa) p.ImagemDaCapa(figuraDaCapa);
        if (m.Revisoes.Count > 0)
        {
            p.Espaco(6f);
            p.Tabela(new[] { "Rev.", "Data", "Descrição" },
                m.Revisoes.Select(r => (IReadOnlyList<string>)new[] { r.Letra, r.Data.ToString("dd/MM/yyyy"), r.Descricao }).ToList());
        }
        p.Espaco(8f);
        // The liability notice always closes the cover, and the page break after it keeps the
        // contents page on a new page.
        p.Aviso(m.AvisoDeResponsabilidade, grave: true);
        p.QuebrarPagina();
    }

    /// <summary>Estado da pintura da página: papel, tipos e posição corrente, com cabeçalho/rodapé repetidos.</summary>
    private sealed class EstadoDaPagina
    {
        public EstadoDaPagina(SKDocument pdf, Memorial memorial, Building.GalpaoCalculado? galpao, Building.GalpaoEspacialCalculado? espacial,
            Action<SKCanvas, SKRect, string>? figuras, DadosDoEscritorio escritorio)
        {
            _pdf = pdf;
            _memorial = memorial;
            _galpao = galpao;
            _espacial = espacial;
            _figuras = figuras;
            _escritorio = escritorio;
        }

        private readonly SKDocument _pdf;
        private readonly Memorial _memorial;
        private readonly Building.GalpaoCalculado? _galpao;
        private readonly Building.GalpaoEspacialCalculado? _espacial;
        private readonly Action<SKCanvas, SKRect, string>? _figuras;
        private readonly DadosDoEscritorio _escritorio;
        private readonly PorticoRenderer _desenhista = new() { LimparFundo = false, MostrarCotas = true };
        private SKCanvas? _canvas;
        private float _y;
        private int _pagina;

        // Tipos do texto do PDF: selecionável, copiável e indexável.
        private readonly SKFont _corpo = new(SKTypeface.Default, 9.2f);
        private readonly SKFont _negrito = new(SKTypeface.FromFamilyName(SKTypeface.Default.FamilyName, SKFontStyle.Bold), 9.2f);
        private readonly SKFont _titulo = new(SKTypeface.FromFamilyName(SKTypeface.Default.FamilyName, SKFontStyle.Bold), 13f);
        private readonly SKFont _grande = new(SKTypeface.FromFamilyName(SKTypeface.Default.FamilyName, SKFontStyle.Bold), 20f);
        private readonly SKFont _miudo = new(SKTypeface.Default, 7.6f);
        private readonly SKPaint _tinta = new() { Color = new SKColor(0x1a, 0x1f, 0x2e), IsAntialias = true };
        private readonly SKPaint _apagado = new() { Color = new SKColor(0x6a, 0x72, 0x84), IsAntialias = true };
        private readonly SKPaint _destaque = new() { Color = new SKColor(0xc0, 0x40, 0x08), IsAntialias = true };
        private readonly SKPaint _linha = new() { Color = new SKColor(0xd0, 0xd5, 0xdd), IsAntialias = true, Style = ModoDoFill.Stroke, StrokeWidth = 0.6f };

        private void FecharPagina()
        {
            // The watermark is painted last so it sits above the page's content.
            MarcaDagua.PintarSeLigada(_canvas!, LarguraDaPagina, AlturaDaPagina);
            _pdf.EndPage();
        }

        /// <summary>Abre a primeira página do memorial.</summary>
        public void Comecar() { _pagina = 0; NovaPagina(); }

        /// <summary>Fecha a última página em aberto, se houver.</summary>
        public void Terminar() { if (_canvas is not null) { FecharPagina(); _canvas = null; } }

        private void NovaPagina()
        {
            // The watermark and `EndPage` of the previous page run before the next page begins.
            // The canvas of the old page is never reused.
            if (_canvas is not null) FecharPagina();
            _pagina++;
            _canvas = _pdf.BeginPage(LarguraDaPagina, AlturaDaPagina);
            _y = MargemSuperior;
            // The first page is the cover, which has its own band, so the running header is drawn
            // only from page 2 on.
            if (_pagina > 1)
            {
                _canvas.DrawText(_memorial.Titulo, MargemEsquerda, 40f, AlinhamentoCanvas.Left, _miudo, _apagado);
                _canvas.DrawLine(MargemEsquerda, 45f, LarguraDaPagina - MargemDireita, 45f, _linha);
            }
            _canvas.DrawLine(MargemEsquerda, AlturaDaPagina - 38f, LarguraDaPagina - MargemDireita, AlturaDaPagina - 38f, _linha);
            var rodape = $"RaltaVik {_memorial.VersaoDoPrograma}" + (_memorial.Revisao.Length > 0 ? $"  ·  Rev. {_memorial.Revisao}" : "") + $"  ·  {_pagina}";
            var larguraRodape = _miudo.MeasureText(rodape);
            // The notice takes the width left over after the footer text and a 14pt gap. Only its
            // first two lines are printed, so the footer height stays fixed.
            var larguraAviso = LarguraDaPagina - MargemEsquerda - MargemDireita - larguraRodape - 14f;
            var ay = AlturaDaPagina - 27f;
            foreach (var linhaAviso in Quebrar(_memorial.AvisoDeResponsabilidade, _miudo, larguraAviso).Take(2))
            {
                _canvas.DrawText(linhaAviso, MargemEsquerda, ay, AlinhamentoCanvas.Left, _miudo, _apagado);
                ay += 9f;
            }
            _canvas.DrawText(rodape, LarguraDaPagina - MargemDireita, AlturaDaPagina - 27f, AlinhamentoCanvas.Right, _miudo, _apagado);
        }

        private void Garantir(float altura)
        {
            // A new page starts only when the block would cross the bottom margin. A block taller
            // than a full page still overflows.
            if (_y + altura > AlturaDaPagina - MargemInferior) NovaPagina();
        }

        /// <summary>Pula uma distância vertical.</summary>
        public void Espaco(float quanto) => _y += quanto;

        /// <summary>Encerra a página atual.</summary>
        public void QuebrarPagina() => NovaPagina();

        /// <summary>Faixa de marca da folha de rosto: símbolo da Flex (ou a logo do escritório) + nome do
        /// escritório + a marca do módulo à direita, em bloco sólido com filete laranja.</summary>
        public void FaixaDaMarca()
        {
            var (nome, simboloFlex, caminhoLogo) = MemorialPdf.ConteudoDaFaixa(_escritorio);
            // Bloco sólido com a cor da Flex, altura suficiente para o símbolo.
            using (var fundo = new SKPaint { Color = new SKColor(0x1A, 0x1F, 0x2E) })
                _canvas!.DrawRect(new SKRect(0, 0, LarguraDaPagina, 74), fundo);
            using (var laranja = new SKPaint { Color = new SKColor(0xE8, 0x50, 0x0A), IsAntialias = true })
            {
                // Símbolo da Flex à esquerda — 44x44pt.
                if (simboloFlex) _canvas!.DrawArc(new SKRect(34, 15, 78, 59), 270, 90, true, laranja);
                _canvas!.DrawRect(new SKRect(0, 74, LarguraDaPagina, 77), laranja);
            }

            var textoX = 34f;
            // The name starts 56pt to the right of the 44pt symbol's left edge. That leaves a 12pt
            // gap after the symbol.
            if (simboloFlex) textoX = 34 + 56f;
            else if (caminhoLogo is not null)
            {
                var largura = DesenharLogo(caminhoLogo, new SKRect(34, 12, 184, 62));
                // If the logo fails to decode, `textoX` stays at 34 and the name starts at the
                // left edge, as if there were no logo.
                if (largura is { } l) textoX = 34 + l + 14f;
            }

            using var branco = new SKPaint { Color = SKColors.White, IsAntialias = true };
            if (nome.Length > 0)
            {
                // 551 is the page width minus the right margin (595 - 44). The name is cut so it
                // never runs into the module mark drawn on the right.
                var larguraMaxima = 551f - textoX - _miudo.MeasureText("RaltaVik — cálculo estrutural") - 16f;
                // `MargemDireita` (44) is used here as the baseline y inside the 74pt band, not as
                // a horizontal margin.
                _canvas!.DrawText(Cortar(nome, _titulo, larguraMaxima), textoX, MargemDireita, AlinhamentoCanvas.Left, _titulo, branco);
            }
            _canvas!.DrawText("RaltaVik — cálculo estrutural", LarguraDaPagina - MargemDireita, MargemDireita,
                AlinhamentoCanvas.Right, _miudo, branco);
            // The body continues below the band (74pt) and its orange rule (3pt), plus 27pt of
            // spacing.
            _y = Math.Max(_y, 74 + 3f + 27f);
        }

        /// <summary>Desenha a logo do escritório (imagem raster) dentro de <paramref name="caixa"/>, em fundo branco
        /// por trás, e devolve a largura consumida em pt. Retorna null se o arquivo não abrir como imagem.</summary>
        private float? DesenharLogo(string caminho, SKRect caixa)
        {
            try
            {
                using var bitmap = SKBitmap.Decode(caminho);
                if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return null;
                // Cabe a logo na caixa, preservando a proporção (fit: cabe na maior dimensão sem cortar).
                var escala = Math.Min((caixa.Width - 6) / bitmap.Width, (caixa.Height - 6) / bitmap.Height);
                var larguraDestino = bitmap.Width * escala;
                var alturaDestino = bitmap.Height * escala;
                var destino = new SKRect(caixa.Left, caixa.MidY - alturaDestino / 2f - 3,
                    caixa.Left + larguraDestino + 6, caixa.MidY + alturaDestino / 2f + 3);
                using (var branco = new SKPaint { Color = SKColors.White, IsAntialias = true })
                    _canvas!.DrawRoundRect(destino, 3, 3, branco);
                var dentro = new SKRect(destino.Left + 3, destino.Top + 3,
                    destino.Right - 3, destino.Bottom - 3);
                using var imagem = SKImage.FromBitmap(bitmap);
                _canvas!.DrawImage(imagem, dentro, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                // The returned width includes the white border. It is what pushes the office name
                // to the right.
                return destino.Width;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Desenha a figura da capa na caixa abaixo do quadro de dados — pela função de figuras do projeto,
        /// ou, sem ela, o sólido do galpão. A caixa tem até 290pt e encolhe, até 140pt, quando falta espaço.</summary>
        public void ImagemDaCapa(string chave)
        {
            var altura = 290f;
            // 660 is the lowest point the cover image may reach. It leaves room below for the
            // revision table and notice on the cover.
            var disponivel = 660f - _y;
            // When space runs short the image shrinks, but never below 140pt. If even that does
            // not fit, the image is allowed to overflow.
            if (altura > disponivel) altura = Math.Max(140f, disponivel);
            _y += 10f;

            var area = new SKRect(MargemEsquerda, _y, MargemEsquerda + LarguraUtil, _y + altura);
            _canvas!.Save();
            // The clip and translate let the figure callback draw in local coordinates starting at
            // (0,0). They keep its drawing inside the box.
            _canvas!.ClipRect(area, SKClipOperation.Intersect, false);
            _canvas!.Translate(area.Left, area.Top);
            var espacoL = new SKRect(0, 0, area.Width, area.Height);

            // A project figure callback takes priority. Without one, the 3D solid is drawn only
            // when there is a building.
            if (_figuras is not null) _figuras(_canvas!, espacoL, chave);
            else if (_galpao is not null) DesenharSolido(espacoL);

            _canvas!.Restore();
            _y += altura + 10f;
        }

        private void DesenharSolido(SKRect area)
        {
            // O modelo vem do espacial ou, sem ele, é montado a partir do galpão 2D.
            try
            {
                // If no spatial model is given, one is built from the 2D building with default
                // options.
                var espacialL = _espacial?.Modelo ?? Building.GalpaoEspacial.Montar(_galpao, new Building.OpcoesDoGalpaoEspacial());
                var render3d = new Galpao3DRenderer();
                render3d.Enquadrar(espacialL);
                Galpao3DSolido.Desenhar(_canvas!, espacialL, Galpao3DSolido.MontarVista(espacialL, true, null),
                    render3d.Camera, area.Width, area.Height, true);
            }
            catch (Exception) { }
        }

        /// <summary>Desenha o sumário executivo: cada seção do memorial com o número da página em que ela começa (sem
        /// números na passada de medição, quando <paramref name="paginas"/> é nulo).</summary>
        public void Sumario(IReadOnlyList<string> titulos, IReadOnlyList<int>? paginas)
        {
            if (titulos.Count == 0) return;
            _y += 4f;
            _canvas!.DrawText("Sumário", MargemEsquerda, _y + 11f, AlinhamentoCanvas.Left, _titulo, _tinta);
            _y += 26f;
            for (var i = 0; i < titulos.Count; i++)
            {
                Garantir(14f);
                _canvas!.DrawText(titulos[i], MargemEsquerda, _y + 8f, AlinhamentoCanvas.Left, _corpo, _tinta);
                if (paginas is not null && i < paginas.Count)
                    _canvas!.DrawText(paginas[i].ToString(), LarguraDaPagina - MargemDireita, _y + 8f, AlinhamentoCanvas.Right, _corpo, _apagado);
                _y += 14f;
            }
            // The contents page always ends its page, so the first section starts on a fresh page
            // on both passes.
            NovaPagina();
        }

        /// <summary>Título da capa, em destaque.</summary>
        public void Grande(string texto)
        {
            Garantir(34f);
            _canvas!.DrawText(texto, MargemEsquerda, _y + 18f, AlinhamentoCanvas.Left, _grande, _tinta);
            _y += 34f;
        }

        /// <summary>Título de seção: barra colorida e filete abaixo; devolve a página em que a seção começa.</summary>
        public int TituloDeSecao(string texto)
        {
            Garantir(46f);
            _y += 12f;
            using (var barra = new SKPaint { Color = new SKColor(0xe8, 0x50, 0x0a) })
                _canvas!.DrawRect(new SKRect(MargemEsquerda - 10f, _y, MargemEsquerda - 7f, _y + 14f), barra);
            _canvas!.DrawText(texto, MargemEsquerda, _y + 11f, AlinhamentoCanvas.Left, _titulo, _tinta);
            _y += 16f;
            _canvas!.DrawLine(MargemEsquerda, _y, LarguraDaPagina - MargemDireita, _y, _linha);
            _y += 10f;

            return _pagina;
        }

        /// <summary>Parágrafo de texto corrido.</summary>
        public void Paragrafo(string texto, bool destaque = false)
        {
            var fonte = destaque ? _negrito : _corpo;
            var pincel = destaque ? _tinta : _apagado;
            foreach (var linha in Quebrar(texto, fonte, LarguraUtil))
            {
                Garantir(13f);
                _canvas!.DrawText(linha, MargemEsquerda, _y + 8f, AlinhamentoCanvas.Left, fonte, pincel);
                _y += 12f;
            }
            _y += 4f;
        }

        /// <summary>Linha de dado: rótulo, valor e, abaixo do valor, a observação da origem.</summary>
        public void Dado(string rotulo, string valor, string observacao = "")
        {
            Garantir(15f);
            _canvas!.DrawText(rotulo, MargemEsquerda, _y + 8f, AlinhamentoCanvas.Left, _corpo, _apagado);
            _canvas!.DrawText(valor, MargemEsquerda + 190f, _y + 8f, AlinhamentoCanvas.Left, _negrito, _tinta);
            _y += 13f;
            if (observacao.Length > 0)
            {
                foreach (var linha in Quebrar(observacao, _miudo, LarguraUtil - 190f))
                {
                    Garantir(11f);
                    _canvas!.DrawText(linha, MargemEsquerda + 190f, _y + 7f, AlinhamentoCanvas.Left, _miudo, _apagado);
                    _y += 10f;
                }
            }
        }

        /// <summary>Tabela simples: cabeçalho com filete e linhas alternadas, quebrando página quando falta espaço.</summary>
        public void Tabela(IReadOnlyList<string> cabecalho, IReadOnlyList<IReadOnlyList<string>> linhas)
        {
            // The column count is the widest of the header and every row. Shorter rows just leave
            // their trailing cells blank.
            var colunas = Math.Max(cabecalho.Count, linhas.Count > 0 ? linhas.Max(l => l.Count) : 0);
            // With no header and no rows, nothing is drawn and no space is taken.
            if (colunas == 0) return;

            var larguras = LargurasDasColunas(cabecalho, linhas, colunas, 8f);

            float XDaColuna(int i)
            {
                var x = MargemEsquerda;
                for (var k = 0; k < i; k++) x += larguras[k];
                return x;
            }

            // O cabeçalho se repete no topo de cada página que a tabela cruzar.
            void PintarCabecalho()
            {
                // The wrap width is the column width less 8pt of gutter, plus half a point of
                // slack. That slack lets text measured at its natural width still fit on one line.
                var celulasDoCabecalho = Enumerable.Range(0, colunas).Select(i => i < cabecalho.Count ? Quebrar(cabecalho[i], _negrito, larguras[i] - 8f + 0.5f).ToList() : new List<string>()).ToList();
                // A cell with no lines still takes one line of height, so empty headers and cells
                // keep the row visible.
                var alturaDoCabecalho = Math.Max(1, celulasDoCabecalho.Max(c => c.Count));
                Garantir(12 * alturaDoCabecalho + 8);
                for (var i = 0; i < colunas; i++)
                    for (var j = 0; j < celulasDoCabecalho[i].Count; j++)
                        _canvas!.DrawText(celulasDoCabecalho[i][j], XDaColuna(i), _y + 8f + 11 * j, AlinhamentoCanvas.Left, _negrito, _tinta);
                _y += 11 * alturaDoCabecalho + 1;
                _canvas!.DrawLine(MargemEsquerda, _y, LarguraDaPagina - MargemDireita, _y, _linha);
                _y += 5f;
            }
            PintarCabecalho();

            using var fundo = new SKPaint { Color = new SKColor(0xf2, 0xf4, 0xf7) };
            var linha2 = 0;
            foreach (var linha in linhas)
            {
                var celulas = Enumerable.Range(0, colunas).Select(i => i < linha.Count ? Quebrar(linha[i], _corpo, larguras[i] - 8f + 0.5f).ToList() : new List<string>()).ToList();
                var altura = Math.Max(1, celulas.Max(c => c.Count));
                // A row is kept whole and not split across pages. When it does not fit, a new page
                // starts and the header is painted again before the row.
                if (_y + 11 * altura + 2f > AlturaDaPagina - MargemInferior) { NovaPagina(); PintarCabecalho(); }
                // The counter advances on every row, so the odd rows get the grey background. The
                // stripe pattern continues across page breaks.
                if (linha2++ % 2 == 1)
                    _canvas!.DrawRect(new SKRect(MargemEsquerda - 3f, _y - 1f, LarguraDaPagina - MargemDireita, _y + 11 * altura + 1f), fundo);
                for (var i = 0; i < colunas; i++)
                    for (var j = 0; j < celulas[i].Count; j++)
                        _canvas!.DrawText(celulas[i][j], XDaColuna(i), _y + 8f + 11 * j, AlinhamentoCanvas.Left, _corpo, _tinta);
                _y += 11 * altura + 1;
            }
            _y += 8f;
        }

        /// <summary>Largura, em pontos, de cada coluna da tabela: o que o texto pedir, sem passar dos 495pt da
        /// página — nunca mais do que cabe, nem menos que 30pt.</summary>
        private float[] LargurasDasColunas(IReadOnlyList<string> cabecalho, IReadOnlyList<IReadOnlyList<string>> linhas, int colunas, float folga)
        {
            var natural = new float[colunas];
            for (var i = 0; i < colunas; i++)
            {
                var maior = i < cabecalho.Count ? _negrito.MeasureText(cabecalho[i]) : 0f;
                foreach (var linha in linhas)
                    if (i < linha.Count) maior = Math.Max(maior, _corpo.MeasureText(linha[i]));
                natural[i] = Math.Max(maior + folga, 30f);
            }

            var total = natural.Sum();
            // When the natural widths fit, every column is scaled by the same factor to fill the
            // usable width exactly. Example: naturals of 100, 150 and 200 sum to 450, so the
            // factor is 495/450 = 1.1 and the columns become 110, 165 and 220.
            if (total <= LarguraUtil)
            {
                // Cabe tudo: as colunas crescem na mesma proporção até preencher a largura útil.
                var fator = LarguraUtil / total;
                return natural.Select(n => n * fator).ToArray();
            }

            // Colunas estreitas no natural já têm a largura dela: só as largas, que estouravam, dividem o que
            // sobra depois de descontar as fixas.
            var final = new float[colunas];
            var livres = Enumerable.Range(0, colunas).ToList();
            var sobra = LarguraUtil;
            // This loop fixes the narrow columns and splits the rest evenly. Each round fixes
            // every free column whose natural width fits within an equal share of what is left,
            // then repeats with the smaller remainder. It stops when no free column fits, and
            // those columns all get the equal share. Example: with naturals of 40, 60 and 600, the
            // first share is 495/3 = 165, so 40 and 60 are fixed. That leaves 395 for the 600
            // column.
            while (livres.Count > 0)
            {
                var justa = sobra / livres.Count;
                var fixasJa = livres.Where(i => natural[i] <= justa).ToList();
                // Breaking here is the only way the loop ends while columns are still free. Each
                // round that does not break removes at least one column, so the loop always
                // terminates.
                if (fixasJa.Count == 0) { foreach (var i in livres) final[i] = justa; break; }
                foreach (var i in fixasJa) { final[i] = natural[i]; sobra -= natural[i]; livres.Remove(i); }
            }
            return final;
        }

        /// <summary>Bloco de conferência: peça e perfil, cada verificação com solicitante, resistente, aproveitamento e
        /// veredito, e debaixo os passos do cálculo (ou, sem eles, o detalhe).</summary>
        public void Conferencia(Conferencia c)
        {
            Garantir(26f);
            _canvas!.DrawText($"{c.Peca}  ({c.Perfil})", MargemEsquerda, _y + 8f, AlinhamentoCanvas.Left, _negrito, _tinta);
            _y += 15f;
            foreach (var item in c.Itens)
            {
                Garantir(24f);
                var cor = item.Passa ? _tinta : _destaque;
                _canvas!.DrawText(item.Nome + " — " + item.Item, MargemEsquerda + 10f, _y + 8f, AlinhamentoCanvas.Left, _corpo, _apagado);
                var numero = $"{item.Solicitante:0.##} / {item.Resistente:0.##} {item.Unidade}   {item.Aproveitamento:P0}   {(item.Passa ? "OK" : "NÃO PASSA")}";
                // Failing items are drawn bold and in the highlight colour, and passing items in
                // regular weight.
                _canvas!.DrawText(numero, LarguraDaPagina - MargemDireita, _y + 8f, AlinhamentoCanvas.Right, item.Passa ? _corpo : _negrito, cor);
                _y += 11f;
                var passos = item.Passos;
                if (passos.Count > 0)
                {
                    foreach (var passo in passos)
                    {
                        // Step lines are indented 18pt and wrapped 26pt short of the usable width,
                        // which keeps an 8pt gap on the right.
                        foreach (var linha in Quebrar(passo.ToString(), _miudo, LarguraUtil - 26f))
                        {
                            Garantir(10f);
                            _canvas!.DrawText(linha, MargemEsquerda + 18f, _y + 7f, AlinhamentoCanvas.Left, _miudo,
                                passo.EhNota ? _apagado : _tinta);
                            _y += 9f;
                        }
                    }
                }
                else if (item.Detalhe.Length > 0)
                {
                    foreach (var linha in Quebrar(item.Detalhe, _miudo, LarguraUtil - 20f))
                    {
                        Garantir(10f);
                        _canvas!.DrawText(linha, MargemEsquerda + 18f, _y + 7f, AlinhamentoCanvas.Left, _miudo, _apagado);
                        _y += 9f;
                    }
                }
                _y += 3f;
            }
            _y += 5f;
        }

        /// <summary>Figura técnica (vista, carga, diagrama): do projeto aberto, se houver, ou o placeholder.</summary>
        public void Figura(Figura f)
        {
            // Without a project or a figure callback, a text placeholder takes the place of the
            // figure.
            if (_galpao is null && _figuras is null)
            {
                Paragrafo($"[Figura: {f.Titulo} — só sai no PDF gerado pelo RaltaVik]");
                return;
            }
            // The figure height is capped at what fits on an empty page below the 30pt title. That
            // guarantees `Garantir` can place it.
            var altura = Math.Min(f.AlturaPt, AlturaDaPagina - MargemInferior - MargemSuperior - 30f);
            Garantir(altura + 26f);
            _canvas!.DrawText(f.Titulo, MargemEsquerda, _y + 8f, AlinhamentoCanvas.Left, _negrito, _tinta);
            _y += 14f;
            var caixa = new SKRect(MargemEsquerda, _y, MargemEsquerda + LarguraUtil, _y + altura);
            using (var moldura = new SKPaint { Style = ModoDoFill.Stroke, Color = new SKColor(0xd0, 0xd5, 0xdd), StrokeWidth = 0.6f })
                _canvas!.DrawRect(caixa, moldura);
            _canvas!.Save();
            _canvas!.ClipRect(caixa, SKClipOperation.Intersect, false);
            _canvas!.Translate(caixa.Left, caixa.Top);
            if (_figuras is not null) _figuras(_canvas!, new SKRect(0, 0, caixa.Width, caixa.Height), f.Chave);
            else if (f.Chave == "espaco") DesenharEspaco(new SKRect(0, 0, caixa.Width, caixa.Height));
            else VistasDoCalculo.DesenharFigura(_desenhista, _canvas, new SKRect(0, 0, caixa.Width, caixa.Height), _galpao, f.Chave);
            _canvas!.Restore();
            _y += altura + 12f;
        }

        private void DesenharEspaco(SKRect area)
        {
            // Without the spatial result, the framed box is left blank.
            if (_espacial is null) return;
            var render = new Galpao3DRenderer { Fundo = SKColors.White, Tinta = new SKColor(0x22, 0x26, 0x33), Apagado = new SKColor(0x99, 0x9f, 0xb0) };
            render.Enquadrar(_espacial.Modelo);
            render.Desenhar(_canvas!, area, _espacial.Modelo, _espacial.Verificacoes.ToDictionary(kv => kv.Key, kv => kv.Value.Aproveitamento), null, "");
        }

        /// <summary>Aviso ou nota prévia de escopo.</summary>
        public void Aviso(string texto, bool grave)
        {
            var cor = grave ? _destaque : _apagado;
            foreach (var linha in Quebrar("• " + texto, _miudo, LarguraUtil - 10f))
            {
                Garantir(11f);
                _canvas!.DrawText(linha, MargemEsquerda + 6f, _y + 7f, AlinhamentoCanvas.Left, _miudo, cor);
                _y += 10f;
            }
            _y += 4f;
        }

        /// <summary>Quebra em linhas: preserva parágrafos (\n), depois distribui palavras para caberem na largura.</summary>
        private static IEnumerable<string> Quebrar(string texto, SKFont fonte, float largura)
        {
            foreach (var paragrafo in texto.Split('\n'))
            {
                var palavras = paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // An empty paragraph, or one with only spaces, still yields a blank line, so blank
                // lines between paragraphs are kept.
                if (palavras.Length == 0) { yield return ""; continue; }
                var atual = palavras[0];
                for (var i = 1; i < palavras.Length; i++)
                {
                    var tentativa = atual + " " + palavras[i];
                    // A single word wider than the width is never split and is put on its own line
                    // as is.
                    if (fonte.MeasureText(tentativa) <= largura) atual = tentativa;
                    else { yield return atual; atual = palavras[i]; }
                }
                yield return atual;
            }
        }

        /// <summary>Recorta o texto para que caiba na largura, acrescentando reticências.</summary>
        private static string Cortar(string texto, SKFont fonte, float largura)
        {
            if (fonte.MeasureText(texto) <= largura) return texto;
            // Characters are removed one at a time from the end until the text plus the ellipsis
            // fits.
            for (var n = texto.Length - 1; n > 1; n--)
            {
                var tentativa = texto[..n] + "…";
                if (fonte.MeasureText(tentativa) <= largura) return tentativa;
            }
            // If nothing fits, only the first character is kept, with no ellipsis. Empty text
            // never gets here because it fits any width of zero or more.
            return texto[..1];
        }
    }
}

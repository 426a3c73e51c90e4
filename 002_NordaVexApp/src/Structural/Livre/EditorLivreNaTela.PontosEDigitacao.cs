/*
 * Turns cursor positions and typed text into model points for the free editor, then hands each
 * point to the active tool. Engatar tries snap candidates in a fixed priority and returns the
 * point, a label for it and any axis guide it locked onto; Guia, Alinhamento and SobreAOrigem
 * supply some of those candidates. Digitar, ApagarDigito and ConfirmarDigitado fill and consume
 * the shared _digitado buffer, turning it into a point from a typed coordinate or from a length
 * along the locked guide or toward the cursor. UsarPonto routes the point by Ferramenta, and the
 * bar and transform steps keep their progress in _inicioDaBarra and _base between calls.
 */
using System;
using System.Globalization;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre;

public sealed partial class EditorLivreNaTela
{
    // Engata o cursor no que estiver mais perto, na ordem: nó, origem, cruzamento,
    // alinhamento, perpendicular, guia de eixo, pontos da barra e, por fim, a grade.
    private (Vetor3?, string, GuiaDeEixo?) Engatar(double x, double y, GuiaDeEixo? travada)
    {
        if (!Engate)
        {
            // With snapping off, a plane view uses the raw screen point; other views intersect the
            // cursor ray with the level of the guide origin's Z, or 0 when there is no origin.
            Vetor3? solto = Vista.EhPlana
                ? Vista.PontoDaTela(x, y)
                : Vista.PontoNoNivel(x, y, OrigemDasGuias?.Z ?? 0d);
            if (solto is not Vetor3 livre) return (null, null, null);
            // Written as a negated comparison so a NaN grid also counts as no grid; the grid only
            // rounds in plane views.
            if (!(GradeM > 1e-9) || !Vista.EhPlana) return (livre, null, null);
            return (NaGrade(livre), "grade", null);
        }

        // A node under the cursor beats every other candidate.
        int no = Ligado(EngatesLivres.No) ? NoSob(x, y) : -1;
        if (no >= 0) return (Modelo.Nos[no].Posicao, "nó", null);

        if (Ligado(EngatesLivres.Origem) && SobreAOrigem(x, y))
            return (Vetor3.Zero, "origem", null);

        if (Ligado(EngatesLivres.Cruzamento) && Cruzamento(x, y) is Vetor3 cruzamento)
            return (cruzamento, "cruzamento", null);

        if (Ligado(EngatesLivres.Alinhamento) && Alinhamento(x, y) is { } alinhamento)
            return (alinhamento.Item1, $"eixo {alinhamento.Item3} alinhado com ({Coordenadas(alinhamento.Item2)})", null);

        if (Ligado(EngatesLivres.Perpendicular) && Perpendicular(x, y) is Vetor3 perpendicular)
            return (perpendicular, "perpendicular", null);

        if (Guia(x, y, travada) is { } guia)
        {
            // A view axis shows the signed distance in metres; any other guide shows the magnitude
            // with a direction word from Sentido.
            string rotulo = EhEixoDaVista(guia.Nome)
                ? $"eixo {guia.Nome}: {guia.T.ToString("+0.00;-0.00", Pt)} m"
                : Sentido(guia.Nome, guia.T) + ": " + Math.Abs(guia.T).ToString("0.00", Pt) + " m";
            return (guia.Ponto, rotulo, guia);
        }

        // ao is the cursor's parameter along the bar found under it, which the fractions and the
        // length below are compared against.
        var (barra, ao) = BarraSob(x, y);
        if (barra >= 0 && (Ligado(EngatesLivres.Meio) || Ligado(EngatesLivres.Tercos) || Ligado(EngatesLivres.NaBarra)))
        {
            BarraLivre b = Modelo.Barras[barra];
            Vetor3 inicio = Modelo.Nos[b.A].Posicao;
            Vetor3 fim = Modelo.Nos[b.B].Posicao;
            double comprimento = (fim - inicio).Comprimento;
            // The bar's projected length in pixels; multiplying a parameter gap by it turns it
            // into a screen distance, so midpoint and thirds snap within the same pixel radius at
            // any zoom. For a 300 px bar and ao = 0.52, the midpoint gap is 0.02 × 300 = 6 px.
            double naTela = Vista.ProjetarXY(inicio) is { } pa && Vista.ProjetarXY(fim) is { } pb
                ? Math.Sqrt((pa.Item1 - pb.Item1) * (pa.Item1 - pb.Item1) + (pa.Item2 - pb.Item2) * (pa.Item2 - pb.Item2))
                : 0d;

            if (Ligado(EngatesLivres.Meio) && Math.Abs(ao - 0.5) * naTela < RaioDaGuia)
                return (inicio + 0.5 * (fim - inicio), "meio", null);

            if (Ligado(EngatesLivres.Tercos))
            {
                foreach (double fracao in new[] { 1.0 / 3.0, 2.0 / 3.0 })
                {
                    if (Math.Abs(ao - fracao) * naTela < RaioDaGuia)
                        return (inicio + fracao * (fim - inicio), "terço", null);
                }
            }

            if (Ligado(EngatesLivres.NaBarra))
            {
                // Distance along the bar, rounded to the grid and kept within the bar. For a 5 m
                // bar, ao = 0.47 and a 0.5 m grid: 2.35 rounds to 2.5.
                double distancia = ao * comprimento;
                if (GradeM > 1e-9)
                    distancia = Math.Clamp(Math.Round(distancia / GradeM) * GradeM, 0d, comprimento);
                // Math.Max keeps a zero-length bar from dividing by zero.
                return (inicio + distancia / Math.Max(comprimento, 1e-12) * (fim - inicio), "na barra", null);
            }
        }

        if (Vista.EhPlana)
        {
            if (Vista.PontoDaTela(x, y) is not Vetor3 plano) return (null, null, null);
            if (!(GradeM > 1e-9)) return (plano, null, null);
            return (NaGrade(plano), "grade", null);
        }

        // Fallback for non-plane views: a point on the horizontal level of the guide origin.
        double nivel = OrigemDasGuias?.Z ?? 0d;
        if (Vista.PontoNoNivel(x, y, nivel) is not Vetor3 ponto) return (null, null, null);
        if (GradeM > 1e-9)
            ponto = new Vetor3(Math.Round(ponto.X / GradeM) * GradeM, Math.Round(ponto.Y / GradeM) * GradeM, nivel);
        return (ponto, "plano z = " + nivel.ToString("0.##", Pt), null);
    }

    // A guia de eixo mais perto do cursor, a partir da origem das guias; a que já
    // está travada só solta com um raio maior.
    private GuiaDeEixo? Guia(double x, double y, GuiaDeEixo? travada)
    {
        // Needs a guide origin that projects onto the screen.
        if (OrigemDasGuias is not Vetor3 origem || Vista.ProjetarXY(origem) is not { } centro)
            return null;

        GuiaDeEixo? melhor = null;
        double maisPerto = double.PositiveInfinity;
        foreach (var (eixo, nome) in EixosDeGuia(origem))
        {
            // Projecting origin plus the axis gives the axis's on-screen direction and its pixels
            // per metre (escala).
            if (Vista.ProjetarXY(origem + eixo) is not { } ponta) continue;
            double dx = ponta.Item1 - centro.Item1;
            double dy = ponta.Item2 - centro.Item2;
            double escala = Math.Sqrt(dx * dx + dy * dy);
            // Axes seen almost end-on are skipped, since dividing by escala would blow up.
            if (escala < 0.001) continue;
            dx /= escala;
            dy /= escala;
            // ao is the signed pixel distance along the projected axis and fora the pixel distance
            // off it.
            double ao = (x - centro.Item1) * dx + (y - centro.Item2) * dy;
            double fora = Math.Abs(-(x - centro.Item1) * dy + (y - centro.Item2) * dx);
            // A guide counts as the locked one only when its name and origin both match, and then
            // it needs the larger release radius before letting go.
            bool presa = travada is { } guiaTravada
                && guiaTravada.Nome == nome
                && (guiaTravada.Origem - origem).Comprimento < 1e-9;
            double raio = presa ? RaioParaSoltarAGuia : RaioDaGuia;
            // Skips guides too far off, cursors within 6 px of the origin, and guides no closer
            // than the best so far.
            if (fora > raio || Math.Abs(ao) < 6d || fora >= maisPerto) continue;
            // Pixels divided by pixels per metre give metres. With escala 40 and ao 126: 3.15 m,
            // which a 0.5 m grid rounds to 3.0.
            double metros = ao / escala;
            if (GradeM > 1e-9)
                metros = Math.Round(metros / GradeM) * GradeM;
            // A guide whose distance rounds to zero is dropped.
            if (Math.Abs(metros) < 1e-9) continue;
            maisPerto = fora;
            melhor = new GuiaDeEixo(origem, eixo, nome, metros);
        }
        return melhor;
    }

    /// <summary>
    /// True within 9 px of the projected global origin, and only while the origin lies in the
    /// view's plane.
    /// </summary>
    private bool SobreAOrigem(double x, double y) =>
        Vista.NoPlanoDaVista(Vetor3.Zero)
        && Vista.ProjetarXY(Vetor3.Zero) is { } origem
        && Math.Sqrt((origem.Item1 - x) * (origem.Item1 - x) + (origem.Item2 - y) * (origem.Item2 - y)) < 9d;

    // O ponto de um eixo da origem das guias que fica alinhado com a segunda referência.
    private (Vetor3, Vetor3, string)? Alinhamento(double x, double y)
    {
        if (OrigemDasGuias is not Vetor3 origem || SegundaReferencia is not Vetor3 referencia)
            return null;

        (Vetor3, Vetor3, string)? melhor = null;
        // Starting at RaioDaGuia means only candidates within that radius can win.
        double maisPerto = RaioDaGuia;
        foreach (var (eixo, nome) in Vista.EixosDasGuias)
        {
            // Length of the reference's offset from the origin along this axis; the aligned point
            // is the origin moved that far along the axis.
            double ao = (referencia - origem).Ponto(eixo);
            if (Math.Abs(ao) < 1e-6) continue;
            Vetor3 alinhado = origem + ao * eixo;
            // Skips the axis when the reference already lies on it or the aligned point is outside
            // the view plane.
            if ((alinhado - referencia).Comprimento < 1e-6 || !Vista.NoPlanoDaVista(alinhado)) continue;
            if (Vista.ProjetarXY(alinhado) is not { } naTela || Vista.ProjetarXY(origem) is not { } daOrigem) continue;
            // Candidates within 6 px of the origin on screen, measured as dx + dy, are ignored.
            if (Math.Abs(naTela.Item1 - daOrigem.Item1) + Math.Abs(naTela.Item2 - daOrigem.Item2) < 6d) continue;
            double distancia = Math.Sqrt((naTela.Item1 - x) * (naTela.Item1 - x) + (naTela.Item2 - y) * (naTela.Item2 - y));
            if (distancia < maisPerto)
            {
                maisPerto = distancia;
                melhor = (alinhado, referencia, nome);
            }
        }
        return melhor;
    }

    private static string Coordenadas(Vetor3 p) =>
        $"{p.X.ToString("0.##", Pt)}; {p.Y.ToString("0.##", Pt)}; {p.Z.ToString("0.##", Pt)}";

    public bool ConfirmarSelecao()
    {
        // False means the key was not handled here; an empty selection only shows a message but
        // still counts as handled.
        if (!EscolhendoParaTransformar) return false;
        if (Selecao.EhVazia)
        {
            Recado = "Nada escolhido ainda: clique nos nós e barras, ou arraste uma janela.";
            Redesenhar?.Invoke();
            return true;
        }
        _selecaoPronta = true;
        Recado = (Ferramenta == FerramentaLivre.Copiar ? "Copiar" : "Mover") + ": clique no ponto de base (um nó, a origem, um eixo).";
        Redesenhar?.Invoke();
        return true;
    }

    public bool Digitar(char c)
    {
        if (!PedePonto) return false;
        // Only digits and the listed separators and prefixes are buffered; a typed '.' is stored
        // as ','.
        if (!char.IsDigit(c) && c is not (',' or '-' or '.' or ';' or '<' or '@')) return false;
        _digitado += c == '.' ? ',' : c;
        Redesenhar?.Invoke();
        return true;
    }

    public void ApagarDigito()
    {
        if (_digitado.Length > 0)
            _digitado = _digitado[..^1];
        Redesenhar?.Invoke();
    }

    public bool ConfirmarDigitado()
    {
        string texto = _digitado;
        // The buffer is cleared before parsing, so failed input is discarded too.
        _digitado = "";

        if (EhCoordenada(texto))
        {
            if (LerCoordenada(texto, out string erro) is not Vetor3 lido)
            {
                Recado = erro ?? "Coordenada que não se lê.";
                Redesenhar?.Invoke();
                return false;
            }
            UsarPonto(lido);
            Redesenhar?.Invoke();
            return true;
        }

        // Anything not a coordinate is read as a length; empty, unreadable or zero input returns
        // false without a message.
        if (texto.Length == 0
            || !double.TryParse(texto, NumberStyles.Float, Pt, out double comprimento)
            || Math.Abs(comprimento) < 1e-9)
        {
            Redesenhar?.Invoke();
            return false;
        }

        Vetor3? destino = null;
        if (_guia is { } guia)
        {
            // The length follows the side of the origin the guide was on: with T = -1.5, typing 3
            // gives the origin minus 3 × axis.
            destino = guia.Origem + (guia.T < 0d ? -1 : 1) * comprimento * guia.Eixo;
        }
        else if ((_inicioDaBarra ?? _base) is Vetor3 de
            && _pontoDoCursor is Vetor3 cursor
            && (cursor - de).Comprimento > 1e-9)
        {
            destino = de + comprimento * (cursor - de).Normalizado();
        }

        if (destino is not Vetor3 ponto)
        {
            Recado = "Para digitar o comprimento, trave o cursor num eixo (o pontilhado) ou comece a barra antes.";
            Redesenhar?.Invoke();
            return false;
        }
        UsarPonto(ponto);
        Redesenhar?.Invoke();
        return true;
    }

    private void UsarPonto(Vetor3 ponto)
    {
        if (Ferramenta is FerramentaLivre.Mover or FerramentaLivre.Copiar)
        {
            UsarPontoDaTransformacao(ponto);
            return;
        }
        if (Ferramenta == FerramentaLivre.Inserir)
        {
            UsarPontoDaInsercao(ponto);
            return;
        }
        if (Ferramenta == FerramentaLivre.Medir)
        {
            UsarPontoDaMedida(ponto);
            return;
        }
        if (Ferramenta == FerramentaLivre.No)
        {
            var (novo, no) = EditorLivre.NovoNo(Modelo, ponto);
            // When NovoNo hands back the same model instance nothing is applied, but the view
            // still visits the point.
            if (!ReferenceEquals(novo, Modelo))
                Aplicar(new EdicaoLivre(novo, NordaVex.Structural.Livre.Selecao.DeNos([no]), null));
            Visitar(ponto);
            _guia = null;
            return;
        }

        // The first bar point is only stored; the bar is created on the next point.
        if (_inicioDaBarra is not Vetor3 inicio)
        {
            _inicioDaBarra = ponto;
            _guia = null;
            Recado = "Agora o próximo ponto: clique, ou trave num eixo pontilhado e digite o comprimento. Esc termina.";
            return;
        }
        if ((ponto - inicio).Comprimento < 1e-6) return;
        // Bars chain: the end becomes the next start only when the bar was applied.
        if (Aplicar(EditorLivre.NovaBarra(Modelo, inicio, ponto, Molde)))
            _inicioDaBarra = ponto;
        _guia = null;
    }

    private void UsarPontoDaTransformacao(Vetor3 ponto)
    {
        _guia = null;
        // The first point becomes the base; the next one defines the displacement.
        if (_base is not Vetor3 deBase)
        {
            _base = ponto;
            Recado = "Agora o ponto de destino: clique, ou trave num eixo e digite a distância. Esc desiste.";
            return;
        }

        Vetor3 deslocamento = ponto - deBase;
        if (deslocamento.Comprimento < 1e-9) return;

        if (Ferramenta == FerramentaLivre.Mover)
        {
            if (Aplicar(EditorLivre.Mover(Modelo, Selecao, deslocamento)))
                Recado = "Movido " + deslocamento.Comprimento.ToString("0.###", Pt) + " m. Clique outra base para mover de novo, ou Esc.";
            // Moving clears the base, so each move needs a new base point.
            _base = null;
            return;
        }

        ModeloLivre antes = Modelo;
        var escolhidos = Selecao;
        // Copying keeps the base, so several copies can be placed from it.
        if (!Aplicar(EditorLivre.Copiar(Modelo, escolhidos, deslocamento, 1))) return;
        // The selection is rebuilt with Reencontrar from the model and selection held before the
        // copy, then listeners are told.
        Selecao = EditorLivre.Reencontrar(antes, escolhidos, Modelo, null);
        SelecaoMudou?.Invoke();
        _copias++;
        Recado = $"{_copias} cópia(s). Clique o próximo destino (a partir da mesma base), ou Esc termina.";
    }
}

using NordaVex.App.Structural.Livre;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>
/// O desenho da tesoura na tela, em cima do <see cref="EditorLivreNaTela"/>.
///
/// O estado é a <see cref="TrussGeometry"/>: cada edição feita no livre volta para ela,
/// com os apoios presos e o espelho da simetria, e é ela que <see cref="Trocar"/> guarda
/// para desfazer e refazer. Por cima do livre a tesoura acrescenta o diagnóstico de
/// estabilidade, os cruzamentos de barras, as terças, a cota do vão e a legenda dos grupos.
/// </summary>
public sealed class EditorDeTesoura
{
    /// <summary>Quantos passos a ferramenta guarda para o Ctrl+Z.</summary>
    private const int PassosDeDesfazer = 200;

    private readonly EditorLivreNaTela _livre;

    /// <summary>
    /// Espelha na outra metade da tesoura cada edição — mover um nó, apagar ou mudar uma
    /// barra — para ela continuar simétrica.
    /// </summary>
    public bool Simetria { get; set; } = true;

    /// <summary>A geometria da ferramenta: o que <see cref="Trocar"/> guarda, e o que a tela de perfis lê.</summary>
    public TrussGeometry Geometria { get; private set; }

    /// <summary>O diagnóstico de estabilidade da geometria — o nó que ele aponta ganha um círculo na tela.</summary>
    public DiagnosticoDaTesoura.Resultado Diagnostico { get; private set; }

    /// <summary>Os cruzamentos de barras que não se encontram num nó.</summary>
    public IReadOnlyList<(int A, int B, Point2 Ponto)> Cruzamentos { get; private set; }

    private FerramentaDoEditor _ferramenta;
    private bool _sincronizando;

    /// <summary>O que o clique na tela faz.</summary>
    public FerramentaDoEditor Ferramenta
    {
        get => _ferramenta;
        set
        {
            _ferramenta = value;
            _livre.Ferramenta = value switch
            {
                FerramentaDoEditor.No => FerramentaLivre.No,
                FerramentaDoEditor.Barra => FerramentaLivre.Barra,
                FerramentaDoEditor.Apagar => FerramentaLivre.Apagar,
                FerramentaDoEditor.Dividir => FerramentaLivre.Dividir,
                _ => FerramentaLivre.Escolher,
            };

            // The purlin tool is handled here and not by the editor, which falls back to its
            // select tool; clicks are caught in PressionarPx.
            if (value == FerramentaDoEditor.Terca) Recado = "Clique num nó do banzo de cima para pôr ou tirar a terça dele.";
            Redesenhar?.Invoke();
        }
    }

    /// <summary>A medida da grade do livre, em metros.</summary>
    public double GradeM { get => _livre.GradeM; set => _livre.GradeM = value; }

    /// <summary>Se o livre engata o ponto que se põe.</summary>
    public bool Engate { get => _livre.Engate; set => _livre.Engate = value; }

    /// <summary>Em quantas partes a ferramenta de dividir do livre quebra a barra.</summary>
    public int Partes { get => _livre.Partes; set => _livre.Partes = value; }

    private EspecieDeBarra _especieNova = EspecieDeBarra.Diagonal;

    /// <summary>
    /// A espécie e o grupo das barras que a ferramenta de barra põe. Mudar aqui troca o
    /// molde do livre, e barra nenhuma muda por causa disso.
    /// </summary>
    public EspecieDeBarra EspecieNova
    {
        get => _especieNova;
        set
        {
            _especieNova = value;
            // As barras do corpo da treliça nascem rotuladas; as da borda, soldadas.
            bool corpo = value is EspecieDeBarra.Montante or EspecieDeBarra.Diagonal;
            BarraLivre molde = new(0, 0)
            {
                Papel = TesouraComoModeloLivre.PapelDe(value),
                Grupo = GruposDaTesoura.DaEspecie(value),
            };
            _livre.Molde = corpo ? molde.Rotulada() : molde;
        }
    }

    /// <summary>A barra escolhida na tela, ou -1, em índices da tesoura.</summary>
    public int BarraSelecionada
    {
        get
        {
            Selecao s = _livre.Selecao;
            // Only a selection of exactly one bar and no nodes counts; anything else returns -1.
            return s is { Barras.Count: 1, Nos.Count: 0 } ? s.Barras.First() : -1;
        }
    }

    /// <summary>O nó escolhido na tela, ou -1.</summary>
    public int NoSelecionado
    {
        get
        {
            Selecao s = _livre.Selecao;
            return s is { Nos.Count: 1, Barras.Count: 0 } ? s.Nos.First() : -1;
        }
    }

    /// <summary>O que está escolhido na tela.</summary>
    public Selecao Selecao => _livre.Selecao;

    /// <summary>A geometria mudou — para o estado das setas de desfazer e refazer.</summary>
    public event Action Mudou;

    /// <summary>A seleção mudou de quem é — para os painéis de edição olharem de novo.</summary>
    public event Action SelecaoMudou;

    private string _recado = "";

    /// <summary>O que aparece no rodapé: o recado da ferramenta, ou o do livre.</summary>
    public string Recado
    {
        // A message from this class takes priority over the editor's own.
        get => _recado.Length > 0 ? _recado : _livre.Recado;
        private set => _recado = value;
    }

    private readonly List<TrussGeometry> _desfazer = [];
    private readonly List<TrussGeometry> _refazer = [];

    /// <summary><b>Redesenhar</b> pede para redesenhar; <b>PediuDistancia</b> repassa o pedido
    /// da janelinha "Distância…" do livre.</summary>
    public event Action Redesenhar, PediuDistancia;

    public bool PodeDesfazer => _desfazer.Count > 0;
    public bool PodeRefazer => _refazer.Count > 0;

    private bool _enquadrado;

    public EditorDeTesoura(TrussGeometry inicial)
    {
        Geometria = inicial;
        Diagnostico = DiagnosticoDaTesoura.Conferir(Geometria);
        Cruzamentos = TrussEditor.Cruzamentos(Geometria);
        _livre = new EditorLivreNaTela(TesouraComoModeloLivre.ParaLivre(inicial))
        {
            ArrastaNoSemEscolher = true,
            MostrarCargas = false,
            MostrarPerfis = true,
            Molde = new BarraLivre(0, 0) { Papel = PapelLivre.Diagonal, Grupo = "Diagonais" }.Rotulada(),
            RecusaDeArrasto = n =>
                Geometria.Apoios.Contains(n)
                    ? "O apoio fica no topo do pilar e não se move. Para mudar o vão, mude a largura do galpão na etapa Geometria."
                    : null,
        };
        // A tesoura é vista de frente, no plano de cota zero.
        _livre.Vista.Modo = ModoDaVista.Frente;
        _livre.Vista.Cota = 0;
        _livre.Vista.Enquadrar(_livre.Modelo);

        _livre.Mudou += AoMudarOLivre;
        // Selection changes caused by a resync are kept quiet here; Trocar raises SelecaoMudou
        // once by itself.
        _livre.SelecaoMudou += () => { if (!_sincronizando) SelecaoMudou?.Invoke(); };
        _livre.Redesenhar += () => Redesenhar?.Invoke();
        _livre.PediuDistancia += () => PediuDistancia?.Invoke();
    }

    /// <summary>O livre por dentro.</summary>
    public EditorLivreNaTela Livre => _livre;

    /// <summary>
    /// O livre mudou: traduz o modelo dele de volta para a tesoura, recusa o que move ou
    /// apaga um apoio e, com a simetria ligada, espelha a mudança.
    /// </summary>
    private void AoMudarOLivre()
    {
        // Sincronizar pushes a model into the editor, which raises Mudou again; without this guard
        // that echo would be taken for a new user edit and pile up in the undo stack.
        if (_sincronizando) return;

        TrussGeometry anterior = Geometria;
        TrussGeometry nova = TesouraComoModeloLivre.DeLivre(_livre.Modelo, anterior);

        // O apoio fica no topo do pilar: o único jeito de mudar o vão é a largura do galpão.
        foreach (int i in anterior.Apoios)
        {
            Point2 no = anterior.Nos[i];
            // A support counts as kept if some support in the new geometry sits within 1e-6 of its
            // old position, so renumbering the nodes does not trip the refusal; only a moved or
            // deleted support does.
            if (!nova.Apoios.Any(k => nova.Nos[k].DistanceTo(no) < 1e-6))
            {
                Recado = "O apoio fica no topo do pilar: ele não se move nem se apaga. "
                       + "Para mudar o vão, mude a largura do galpão na etapa Geometria.";
                // Puts the previous geometry back into the editor without touching the undo stack,
                // so the refused edit leaves nothing behind to undo; the current selection is
                // handed back as it was.
                Sincronizar(anterior, _livre.Selecao);
                Redesenhar?.Invoke();
                return;
            }
        }
        // Mirroring runs before normalising, on the raw translated geometry, and compares it with
        // the previous one to see which half was edited.
        if (Simetria) nova = Espelhar(nova, anterior);
        Aplicar(nova.Normalizada(), anterior);
    }

    /// <summary>
    /// Conta de que lado do centro ficou a mudança — nós postos ou tirados, barras novas ou
    /// mudadas — e espelha o lado que mais mudou no outro.
    /// </summary>
    private static TrussGeometry Espelhar(TrussGeometry nova, TrussGeometry anterior)
    {
        static TrussGeometry Virar(TrussGeometry g)
            => g with { Nos = g.Nos.Select(n => new Point2(g.VaoM - n.X, n.Y)).ToList() };

        // Points within 1e-6 of the centre line count for neither side, so an edit that only
        // touches the ridge node does not pick a side.
        double meio = nova.VaoM / 2, esquerdo = 0, direito = 0;
        void Conta(Point2 p)
        {
            if (p.X < meio - 1e-6) esquerdo++;
            else if (p.X > meio + 1e-6) direito++;
        }
        foreach (Point2 p in nova.Nos)
            if (!anterior.Nos.Any(q => q.DistanceTo(p) < 1e-6)) Conta(p);
        // Removed nodes are counted too, at their old position, so a deletion on the right still
        // makes the right the side that gets mirrored.
        foreach (Point2 p in anterior.Nos)
            if (!nova.Nos.Any(q => q.DistanceTo(p) < 1e-6)) Conta(p);
        foreach (TrussBar b in nova.Barras)
        {
            Point2 a = nova.Nos[b.A], c = nova.Nos[b.B];
            // A bar counts as unchanged only when both ends match in either direction and its
            // kind, group and envelope are the same; any other bar counts at its midpoint.
            if (anterior.Barras.Any(x =>
                    ((anterior.Nos[x.A].DistanceTo(a) < 1e-6
                            && anterior.Nos[x.B].DistanceTo(c) < 1e-6)
                        || (anterior.Nos[x.A].DistanceTo(c) < 1e-6
                            && anterior.Nos[x.B].DistanceTo(a) < 1e-6))
                    && x.Especie == b.Especie && x.GrupoEfetivo == b.GrupoEfetivo
                    && x.Envoltoria == b.Envoltoria)) continue;
            Conta(new((a.X + c.X) / 2, (a.Y + c.Y) / 2));
        }
        // Nothing changed on either side, so the geometry goes through untouched instead of being
        // rebuilt from one half.
        if (esquerdo == 0 && direito == 0) return nova;
        // A tie goes to the left. To mirror the right, the truss is flipped with x -> VaoM - x,
        // the left side is copied, and it is flipped back; with VaoM = 12 a node at x = 9 becomes
        // x = 3 and then 9 again.
        return esquerdo >= direito
            ? TrussEditor.EspelharLadoEsquerdo(nova)
            : Virar(TrussEditor.EspelharLadoEsquerdo(Virar(nova)));
    }

    /// <summary>Aceita uma edição: guarda para desfazer e passa a ser a geometria de agora.</summary>
    private void Aplicar(TrussGeometry nova, TrussGeometry anterior)
    {
        _desfazer.Add(anterior);
        // The oldest step is dropped once there are more than 200, so undo memory stays bounded.
        if (_desfazer.Count > PassosDeDesfazer) _desfazer.RemoveAt(0);
        // A new edit makes the redo branch invalid.
        _refazer.Clear();
        Trocar(nova);
    }

    /// <summary>
    /// Troca a geometria e refaz o que depende dela: diagnóstico, cruzamentos e o livre,
    /// com a seleção reencontrada; depois avisa. Quem chama decide se guarda para desfazer.
    /// </summary>
    private void Trocar(TrussGeometry nova)
    {
        // The old model and selection are read before the geometry changes, so Reencontrar can
        // find the same nodes and bars in the new model even when their indices move.
        ModeloLivre antes = _livre.Modelo;
        Selecao sel = _livre.Selecao;

        Geometria = nova;
        Diagnostico = DiagnosticoDaTesoura.Conferir(Geometria);
        Cruzamentos = TrussEditor.Cruzamentos(Geometria);
        // Any earlier message is cleared by an accepted edit; callers that set a new one do so
        // after this.
        _recado = "";

        ModeloLivre proposto = TesouraComoModeloLivre.ParaLivre(nova);
        // Goes through Sincronizar so the editor's own change event is ignored here, and then the
        // events below fire once.
        Sincronizar(nova, EditorLivre.Reencontrar(antes, sel, proposto));

        Mudou?.Invoke();
        SelecaoMudou?.Invoke();
        Redesenhar?.Invoke();
    }

    /// <summary>Mostra uma geometria da ferramenta no livre, sem guardar para desfazer nem avisar.</summary>
    private void Sincronizar(TrussGeometry g, Selecao selecao)
    {
        _sincronizando = true;
        try { _livre.Sincronizar(TesouraComoModeloLivre.ParaLivre(g), selecao); }
        finally { _sincronizando = false; }
    }

    /// <summary>
    /// Troca a tesoura pelo que uma das funções daqui devolveu, pondo a edição na mesma
    /// pilha do desfazer que as edições na tela usam.
    /// </summary>
    private void AplicarNaTesoura(TrussGeometry nova) => Aplicar(nova, Geometria);

    public void PressionarPx(double x, double y, bool somar = false, bool tirar = false)
    {
        _recado = "";
        if (Ferramenta == FerramentaDoEditor.Terca)
        {
            int n0 = _livre.NoSob(x, y);
            if (n0 < 0)
            {
                Recado = "Clique num nó do banzo de cima.";
                Redesenhar?.Invoke();
                return;
            }
            AlternarTerca(n0);
            // AlternarTerca may renumber the nodes, so the check is by position, and the index is
            // clamped to the new node count so a shrunk list does not throw.
            Recado = Geometria.Tercas.Any(i => Geometria.Nos[i].DistanceTo(Geometria.Nos[Math.Min(n0, Geometria.Nos.Count - 1)]) < 1e-6)
                ? "Terça posta: a telha apoia neste nó."
                : "Terça tirada deste nó.";
            Redesenhar?.Invoke();
            return;
        }
        _livre.Pressionar(x, y, somar, tirar);
    }

    public void MoverPx(double x, double y) => _livre.Mover(x, y);

    public void SoltarPx(double x, double y) => _livre.Soltar(x, y);

    /// <summary>A posição na tela de um ponto da tesoura, que no livre fica no plano X-Z.</summary>
    private (double X, double Y) Px(Point2 p) => _livre.Vista.ProjetarXY(new Vetor3(p.X, 0, p.Y))!.Value;

    public void Pressionar(Point2 p) { var (x, y) = Px(p); PressionarPx(x, y); }
    public void Mover(Point2 p) { var (x, y) = Px(p); MoverPx(x, y); }
    public void Soltar(Point2 p) { var (x, y) = Px(p); SoltarPx(x, y); }

    /// <summary>O ponto do mundo de um ponto na tela — o X e o Z do livre.</summary>
    public Point2 Mundo(SKPoint t)
    {
        var p = _livre.Vista.PontoDaTela(t.X, t.Y);
        // When the point cannot be projected back onto the plane, (0, 0) is returned.
        return p is { } q ? new(q.X, q.Z) : new(0, 0);
    }

    public void Cancelar() => _livre.Cancelar();

    /// <summary>Encerra o que o livre estiver fazendo.</summary>
    public void Sair() => _livre.Sair();

    /// <summary>
    /// Leva um nó a um ponto dado, espelhando com a simetria ligada. O apoio não se move:
    /// devolve o recado da recusa, ou null.
    /// </summary>
    public string? MoverNoPara(int no, Point2 destino)
    {
        if (no < 0 || no >= Geometria.Nos.Count) return null;
        if (Geometria.Apoios.Contains(no)) return "O apoio fica no topo do pilar e não se move.";
        AplicarNaTesoura(TrussEditor.MoverNo(Geometria, no, destino, Simetria).Normalizada());
        return null;
    }

    public void AlterarBarra(int barra, Func<TrussBar, TrussBar> mudanca)
    {
        if (barra < 0 || barra >= Geometria.Barras.Count) return;
        AplicarNaTesoura(TrussEditor.AlterarBarra(Geometria, barra, mudanca, Simetria));
    }

    public void AlterarBarras(IEnumerable<int> barras, Func<TrussBar, TrussBar> mudanca)
    {
        TrussGeometry g = Geometria;
        // ToList fixes the filtered indices before the loop; each step reads g, which changes as
        // the loop goes. All bar changes become a single undo step, and none is recorded when no
        // call produced a new geometry.
        foreach (int b in barras.Where(b => b >= 0 && b < g.Barras.Count).ToList())
            g = TrussEditor.AlterarBarra(g, b, mudanca, Simetria);
        // The comparison is by reference: it assumes TrussEditor hands back the same instance when
        // nothing changes.
        if (!ReferenceEquals(g, Geometria)) AplicarNaTesoura(g);
    }

    public void TrocarEspecie(int barra, EspecieDeBarra especie)
    {
        if (barra < 0 || barra >= Geometria.Barras.Count) return;
        AplicarNaTesoura(TrussEditor.TrocarEspecie(Geometria, barra, especie, Simetria));
    }

    public void TrocarEspecie(IEnumerable<int> barras, EspecieDeBarra especie)
    {
        TrussGeometry g = Geometria;
        foreach (int b in barras.Where(b => b >= 0 && b < g.Barras.Count).ToList())
            g = TrussEditor.TrocarEspecie(g, b, especie, Simetria);
        if (!ReferenceEquals(g, Geometria)) AplicarNaTesoura(g);
    }

    public void AlternarTerca(int no)
    {
        if (no < 0 || no >= Geometria.Nos.Count) return;
        AplicarNaTesoura(TrussEditor.AlternarTerca(Geometria, no, Simetria));
    }

    /// <summary>
    /// Parte uma barra em <paramref name="partes"/> pedaços pelo livre; <see cref="Unir"/>
    /// cola de volta os dois pedaços que se encontram num nó.
    /// </summary>
    public void Dividir(int barra, int partes)
    {
        // Split and join go through the editor model, so they come back through AoMudarOLivre and
        // get the support check and the mirroring like a click on the screen.
        if (barra < 0 || barra >= _livre.Modelo.Barras.Count) return;
        _livre.Aplicar(EditorLivre.Dividir(_livre.Modelo, barra, partes));
    }

    public void Unir(int no) => _livre.Aplicar(EditorLivre.Unir(_livre.Modelo, no));

    public void EspelharLadoEsquerdo() => AplicarNaTesoura(TrussEditor.EspelharLadoEsquerdo(Geometria).Normalizada());

    public void Substituir(TrussGeometry nova) => AplicarNaTesoura(nova.Normalizada());

    public void Desfazer()
    {
        if (_desfazer.Count == 0) return;
        // The current geometry goes on the redo stack before the old one is restored, so undo
        // followed by redo lands where it started.
        _refazer.Add(Geometria);
        TrussGeometry g = _desfazer[^1];
        _desfazer.RemoveAt(_desfazer.Count - 1);
        Trocar(g);
    }

    public void Refazer()
    {
        if (_refazer.Count == 0) return;
        // Redo does not trim to the 200-step limit; only Aplicar does.
        _desfazer.Add(Geometria);
        TrussGeometry g = _refazer[^1];
        _refazer.RemoveAt(_refazer.Count - 1);
        Trocar(g);
    }

    public void SelecionarNo(int no) => _livre.Selecionar(Selecao.DeNos([no]));

    public void SelecionarBarra(int barra) => _livre.Selecionar(Selecao.DeBarras([barra]));

    public void Selecionar(Selecao s) => _livre.Selecionar(s);

    /// <summary>
    /// Cor do grupo na tela: banzos e viga na cor da tinta, diagonais em azul, montantes em
    /// turquesa, e os grupos que o usuário cria ganham uma cor da paleta tirada do nome.
    /// </summary>
    public static SKColor CorDoGrupo(string grupo, SKColor tinta)
    {
        switch (grupo)
        {
            case "Banzo superior":
            case "Banzo inferior":
            case "Viga":
                return tinta;
            case "Diagonais":
                return new SKColor(0x1E, 0x6F, 0xD9);
            case "Montantes":
                return new SKColor(0x14, 0x8F, 0x8A);
        }

        SKColor[] paleta =
        [
            new(0x7B, 0x4F, 0xC9), new(0xA0, 0x6A, 0x2C), new(0xC2, 0x3B, 0x8C), new(0x6B, 0x8E, 0x23),
        ];
        // A stable string hash (h*31 + char, kept non-negative by masking the sign bit) so a user
        // group always gets the same palette colour across sessions, which string.GetHashCode does
        // not promise.
        int h = 0;
        foreach (char ch in grupo)
            h = unchecked(h * 31 + ch) & int.MaxValue;
        return paleta[h % paleta.Length];
    }

    /// <summary>Enquadra a tesoura no quadro.</summary>
    public void Enquadrar()
    {
        _livre.Vista.Enquadrar(_livre.Modelo);
        Redesenhar?.Invoke();
    }

    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public void Desenhar(SKCanvas canvas, SKRect area, PorticoRenderer cores)
    {
        _livre.Vista.Preparar(area.Width, area.Height);
        // The first framing waits for the first draw, when Preparar has given the view the real
        // size of the area.
        if (!_enquadrado) { _livre.Vista.Enquadrar(_livre.Modelo); _enquadrado = true; }

        var paleta = new CoresDoEditor(cores.Fundo, cores.Tinta, cores.Apagado, cores.Destaque);
        _livre.Desenhar(canvas, area.Width, area.Height, paleta);

        var g = Geometria;
        // An empty truss gets only the editor's own drawing; the overlays below index nodes and
        // supports.
        if (g.EhVazia) return;

        SKPoint Tela(Point2 p)
            => _livre.Vista.ProjetarXY(new Vetor3(p.X, 0, p.Y)) is { } t
                ? new SKPoint((float)t.Item1, (float)t.Item2)
                : default;

        // Por cima do que o livre pintou: o eixo de simetria, as terças, o marcador do nó
        // do diagnóstico, os cruzamentos de barras desencontradas, a cota do vão e a
        // legenda dos grupos.
        using var linha = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
        using var fraco = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var fonte = new SKFont(SKTypeface.Default, 11);
        using var fonteLegenda = new SKFont(SKTypeface.Default, 9.5f);

        if (Simetria)
        {
            using var tracejada = SKPathEffect.CreateDash([6, 5], 0);
            linha.Color = cores.Apagado;
            linha.StrokeWidth = 1;
            linha.PathEffect = tracejada;
            canvas.DrawLine(
                Tela(new(g.VaoM / 2, g.MaxY + 0.3)),
                Tela(new(g.VaoM / 2, Math.Min(0, g.MinY) - 0.3)), linha);
            linha.PathEffect = null;
        }

        fraco.Color = cores.Apagado;
        // Purlins pointing past the end of the node list are skipped rather than indexed.
        foreach (int i in g.Tercas.Where(i => i < g.Nos.Count))
        {
            var t = Tela(g.Nos[i]);
            // A 9 x 4 px mark is drawn just above the node, where the roofing rests.
            canvas.DrawRect(t.X - 4.5f, t.Y - 11, 9, 4, fraco);
        }

        // A marked node is orange when the truss is still stable and red when it is not; indices
        // outside the node list are ignored.
        if (Diagnostico.No is { } instavel && instavel >= 0 && instavel < g.Nos.Count)
        {
            linha.Color = Diagnostico.Estavel ? new SKColor(0xE8, 0x8A, 0x10) : new SKColor(0xD1, 0x30, 0x30);
            linha.StrokeWidth = 2.4f;
            canvas.DrawCircle(Tela(g.Nos[instavel]), 13, linha);
        }

        linha.Color = new SKColor(0xD1, 0x30, 0x30);
        linha.StrokeWidth = 2f;
        foreach (var (_, _, p) in Cruzamentos)
        {
            var t = Tela(p);
            canvas.DrawLine(t.X - 5, t.Y - 5, t.X + 5, t.Y + 5, linha);
            canvas.DrawLine(t.X - 5, t.Y + 5, t.X + 5, t.Y - 5, linha);
        }

        if (g.Apoios.Count >= 2)
        {
            // The span is measured between the first and last support in the list and drawn 34 px
            // below the lower one; with supports at x = 0 and 12.5 it reads "vão 12,50 m" in pt-BR
            // format.
            var esq = Tela(g.Nos[g.Apoios[0]]);
            var dir = Tela(g.Nos[g.Apoios[^1]]);
            float y = Math.Max(esq.Y, dir.Y) + 34;
            linha.Color = cores.Apagado;
            linha.StrokeWidth = 1;
            fraco.Color = cores.Apagado;
            canvas.DrawLine(esq.X, y, dir.X, y, linha);
            canvas.DrawLine(esq.X, y - 4, esq.X, y + 4, linha);
            canvas.DrawLine(dir.X, y - 4, dir.X, y + 4, linha);
            canvas.DrawText($"vão {(g.Nos[g.Apoios[^1]].X - g.Nos[g.Apoios[0]].X).ToString("0.00", Pt)} m",
                (esq.X + dir.X) / 2, y - 6, SKTextAlign.Center, fonte, fraco);
        }

        // A legenda dos grupos — por grupo, a cor do que está pintado e o perfil que a tela
        // de perfis pôs nele.
        float ly = 18;
        // The legend lines are 14 px apart, starting 18 px from the top.
        foreach (string grupo in g.Grupos)
        {
            string? perfil = PerfisDosGrupos?.GetValueOrDefault(grupo);
            linha.Color = CorDoGrupo(grupo, cores.Tinta);
            linha.StrokeWidth = 3;
            canvas.DrawLine(12, ly - 4, 30, ly - 4, linha);
            fraco.Color = cores.Tinta;
            canvas.DrawText($"{grupo}{(perfil is null ? "" : " — " + perfil)}", 36, ly, SKTextAlign.Left, fonteLegenda, fraco);
            ly += 14;
        }
    }

    /// <summary>O que a tela de perfis escreveu em cada grupo, para a legenda da tesoura não ficar em branco.</summary>
    public IReadOnlyDictionary<string, string>? PerfisDosGrupos
    {
        get => _livre.PerfisDosGrupos;
        set => _livre.PerfisDosGrupos = value;
    }

    /// <summary>
    /// O aproveitamento de cada barra, na ordem do modelo — que é a ordem das barras da
    /// tesoura.
    /// </summary>
    public IReadOnlyList<double>? Aproveitamentos
    {
        get => _livre.Aproveitamentos;
        set => _livre.Aproveitamentos = value;
    }

}

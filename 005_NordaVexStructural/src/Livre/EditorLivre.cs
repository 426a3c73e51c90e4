using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Edição do modelo livre. Toda operação recebe o modelo e <b>devolve outro</b> — não muda nada no
/// lugar, então desfazer é guardar o anterior e poder refazer a mesma conta.
/// </summary>
public static class EditorLivre
{
    /// <summary>Duas coisas valem o mesmo por menos que isto (um décimo de milímetro).</summary>
    private const double Tol = 1e-4;

    #region Buscar o que foi clicado
    /// <summary>Índices das barras verticais do modelo.</summary>
    public static IReadOnlyList<int> BarrasVerticais(ModeloLivre m) =>
        Enumerable.Range(0, m.Barras.Count).Where(i => PilarDeConcretoLivre.EhVertical(m, m.Barras[i])).ToList();

    /// <summary>
    /// <b>Pilar de concreto</b>: leva as barras verticais para um grupo com o concreto dado. Se já existe outro
    /// grupo com esse concreto, as barras entram nele; se o grupo delas era só delas, ele mesmo vira de concreto.
    /// </summary>
    public static (EdicaoLivre ed, string nomeDoGrupo) PilarDeConcretoDasBarras(ModeloLivre m,
        IEnumerable<int> barras, ConcretoDoGrupo concreto)
    {
        // Out-of-range indices are dropped and duplicates removed, so an empty result is refused
        // below.
        var bs = barras.Where(i => i >= 0 && i < m.Barras.Count).Distinct().ToList();
        if (bs.Count == 0)
            return (EdicaoLivre.Recusada(m, Selecao.Vazia, "Escolha antes as barras."), "");
        int fora = bs.FirstOrDefault(i => !PilarDeConcretoLivre.EhVertical(m, m.Barras[i]), -1);
        if (fora >= 0)
            return (EdicaoLivre.Recusada(m, Selecao.DeBarras(bs),
                $"A barra {fora + 1} não é vertical: só pilar pode ser de concreto aqui."), "");

        // Em que grupos elas estão hoje.
        var grupos = bs.Select(i => ModeloLivre.GrupoEfetivo(m.Barras[i]))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // inteiroNoGrupoDelas is true only when all the chosen bars share one group and no other
        // bar in the model belongs to it.
        bool inteiroNoGrupoDelas = grupos.Count == 1
            && m.Barras.Count(b => string.Equals(ModeloLivre.GrupoEfetivo(b), grupos[0], StringComparison.OrdinalIgnoreCase)) == bs.Count;
        GrupoLivre atual = m.GrupoDa(m.Barras[bs[0]]);

        // Primeiro: se já existe outro grupo com este concreto, elas entram nele.
        GrupoLivre destino;
        string nome;
        // An existing group with the same concrete is taken only if it is not one of the chosen
        // bars' current groups.
        var igual = m.Grupos.FirstOrDefault(g => g.Concreto == concreto
            && !grupos.Contains(g.Nome, StringComparer.OrdinalIgnoreCase));

        if (igual is not null)
        {
            nome = igual.Nome;
            destino = igual;
        }
        else if (inteiroNoGrupoDelas)
        {
            // O grupo era delas: ele passa a ser o pilar de concreto.
            nome = atual.Nome;
            // Turning the group into concrete clears the fixed profile, the round bar flag and the
            // bought-part flag.
            destino = atual with { Concreto = concreto, PerfilFixo = null, BarraRedonda = false,
                PecaComprada = false };
        }
        else
        {
            nome = "Pilares de concreto";
            // The first name not used by any group or by any bar's effective group is chosen:
            // "Pilares de concreto", then "Pilares de concreto 2", 3, and so on.
            for (int n = 2; m.Grupos.Any(g => string.Equals(g.Nome, nome, StringComparison.OrdinalIgnoreCase))
                || m.Barras.Any(b => string.Equals(ModeloLivre.GrupoEfetivo(b), nome, StringComparison.OrdinalIgnoreCase)); n++)
                nome = $"Pilares de concreto {n}";
            destino = new GrupoLivre(nome)
            {
                Concreto = concreto,
                Tipos = GrupoLivre.TiposPadrao(PapelLivre.Pilar),
            };
        }

        var novasBarras = new List<BarraLivre>(m.Barras);
        foreach (int i in bs)
            novasBarras[i] = novasBarras[i] with { Papel = PapelLivre.Pilar, Grupo = nome };

        // ComGrupo receives the destination group whichever branch produced it.
        return (new EdicaoLivre((m with { Barras = novasBarras }).ComGrupo(destino),
            Selecao.DeBarras(bs)), nome);
    }

    /// <summary>Índice do nó mais perto de <paramref name="p"/> (qualquer nó, apoiado ou não).</summary>
    public static int NoEm(ModeloLivre m, Vetor3 p, double tolerancia = Tol)
    {
        int melhor = -1;
        // Starting from the tolerance means anything farther than it is ignored, and -1 means no
        // node was found. Because the test uses <=, the later index wins on a tie.
        double melhorD = tolerancia;
        for (int i = 0; i < m.Nos.Count; i++)
        {
            double d = (m.Nos[i].Posicao - p).Comprimento;
            if (d <= melhorD) { melhorD = d; melhor = i; }
        }
        return melhor;
    }

    /// <summary>Índice da barra mais perto de <paramref name="p"/>, por dentro da barra (não nas pontas).</summary>
    public static int BarraPor(ModeloLivre m, Vetor3 p, double tolerancia = Tol)
    {
        int melhor = -1;
        double melhorD = tolerancia;
        for (int b = 0; b < m.Barras.Count; b++)
        {
            (double dist, double t) = Distancia(m, b, p);
            // A click whose closest point is clamped to an end of the bar falls outside the open
            // range (0,1) and is left to NoEm.
            if (t <= 0 || t >= 1) continue;          // as pontas são nós, não barras
            if (dist <= melhorD) { melhorD = dist; melhor = b; }
        }
        return melhor;
    }

    /// <summary>Distância de um ponto a uma barra e em que fração do comprimento fica o ponto mais perto.</summary>
    public static (double distancia, double t) Distancia(ModeloLivre m, int barra, Vetor3 p)
    {
        var b = m.Barras[barra];
        Vetor3 a = m.Nos[b.A].Posicao, d = m.Nos[b.B].Posicao - a;
        double l2 = d.Ponto(d);
        // A bar of zero length is treated as its start point, with fraction 0.
        if (l2 < 1e-18)                                      // uma barra sem comprimento
            return ((p - a).Comprimento, 0);
        // The fraction is clamped to [0,1], so the distance is to the segment, not to the infinite
        // line.
        double t = Math.Clamp((p - a).Ponto(d) / l2, 0, 1);
        return ((p - (a + t * d)).Comprimento, t);
    }

    /// <summary>
    /// Acha no modelo <paramref name="depois"/> os nós e as barras que estavam escolhidos em <paramref name="antes"/>,
    /// levados pela transformação <paramref name="mover"/> quando houver.
    /// </summary>
    public static Selecao Reencontrar(ModeloLivre antes, Selecao sel, ModeloLivre depois, Transformacao3? mover = null)
    {
        var t = mover ?? Transformacao3.Identidade;
        var nos = new HashSet<int>();
        var barras = new HashSet<int>();
        foreach (int n in sel.Nos.Where(k => k >= 0 && k < antes.Nos.Count))
        {
            // Selected items are found again by position after the transform, since node order can
            // change. Items with no match are dropped.
            int novo = NoEm(depois, t.Aplicar(antes.Nos[n].Posicao));
            if (novo >= 0) nos.Add(novo);
        }
        foreach (int i in sel.Barras.Where(k => k >= 0 && k < antes.Barras.Count))
        {
            var b = antes.Barras[i];
            // BarrasSobre also picks up every piece if the old bar has since been split by new
            // nodes.
            foreach (int j in BarrasSobre(depois, t.Aplicar(antes.Nos[b.A].Posicao), t.Aplicar(antes.Nos[b.B].Posicao)))
                barras.Add(j);
        }
        return new Selecao(nos, barras);
    }
    #endregion

    #region Criar
    /// <summary>Um nó em <paramref name="p"/>, ou o que já estiver ali.</summary>
    public static (ModeloLivre modelo, int no) NovoNo(ModeloLivre m, Vetor3 p)
    {
        int existente = NoEm(m, p);
        if (existente >= 0) return (m, existente);
        var nos = m.Nos.ToList();
        nos.Add(NoLivre.Em(p));
        // Normalizado can reorder nodes, so the new node's index is looked up again by position.
        var m2 = (m with { Nos = nos }).Normalizado().Normalizado;
        return (m2, NoEm(m2, p));
    }

    /// <summary>Vários nós de uma vez; coordenadas que não são números são deixadas de lado.</summary>
    public static EdicaoLivre NovosNos(ModeloLivre m, IEnumerable<Vetor3> pontos)
    {
        // Points with NaN or infinite coordinates are discarded. Points closer together than Tol
        // resolve to one node, and the selection set merges them.
        var validos = pontos.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)).ToList();
        if (validos.Count == 0)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Nenhuma coordenada válida.");
        var nos = m.Nos.ToList();
        nos.AddRange(validos.Select(p => NoLivre.Em(p)));
        var r = (m with { Nos = nos }).Normalizado().Normalizado;
        return new EdicaoLivre(r, Selecao.DeNos(validos.Select(p => NoEm(r, p)).Where(i => i >= 0)));
    }

    /// <summary>
    /// Uma barra de <paramref name="p1"/> a <paramref name="p2"/> com o molde, aproveitando os nós que já
    /// estiverem nas pontas. A seleção fica com as barras que resultaram entre os dois pontos.
    /// </summary>
    public static EdicaoLivre NovaBarra(ModeloLivre m, Vetor3 p1, Vetor3 p2, BarraLivre molde)
    {
        if ((p2 - p1).Comprimento < 1e-3)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "A barra precisa de duas pontas diferentes.");

        var nos = new List<NoLivre>(m.Nos);
        // Ends already within Tol of a node reuse that node; the rest are appended. The duplicate
        // check runs on these indices before normalizing.
        int a = NoEm(m, p1), b = NoEm(m, p2);
        if (a < 0) { nos.Add(NoLivre.Em(p1)); a = nos.Count - 1; }
        if (b < 0) { nos.Add(NoLivre.Em(p2)); b = nos.Count - 1; }
        if (m.Barras.Any(x => x.Liga(a, b)))
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Essa barra já existe.");

        var barras = new List<BarraLivre>(m.Barras) { molde with { A = a, B = b } };
        var m2 = (m with { Nos = nos, Barras = barras }).Normalizado().Normalizado;
        return new EdicaoLivre(m2, Selecao.DeBarras(BarrasSobre(m2, p1, p2)));
    }

    /// <summary>
    /// <b>Desenha de uma vez</b>: junta os pontos na ordem (cada par vira barra) e deixa tudo selecionado,
    /// pronto para receber uma carga só.
    /// </summary>
    public static EdicaoLivre Sequencia(ModeloLivre m, IReadOnlyList<Vetor3> pontos, BarraLivre molde)
    {
        var atual = m;
        var feitos = new List<(Vetor3 A, Vetor3 B)>();
        for (int i = 0; i + 1 < pontos.Count; i++)
        {
            var ed = NovaBarra(atual, pontos[i], pontos[i + 1], molde);
            // A refused segment (repeated, or too short) is skipped and drawing continues with the
            // next pair.
            if (ed.Recusa is null) { atual = ed.Modelo; feitos.Add((pontos[i], pontos[i + 1])); }
        }
        // A seleção abrange tudo o que ficou entre os pontos — a carga cai em toda a figura.
        var sel = feitos.SelectMany(f => BarrasSobre(atual, f.A, f.B)).ToHashSet();
        return new EdicaoLivre(atual, new Selecao(new HashSet<int>(), sel));
    }
    #endregion

    #region Alterar
    /// <summary>Leva o nó para <paramref name="destino"/>.</summary>
    public static EdicaoLivre MoverNoPara(ModeloLivre m, int no, Vetor3 destino)
    {
        // An invalid index returns the model unchanged with an empty selection, not a refusal.
        if (no < 0 || no >= m.Nos.Count) return new EdicaoLivre(m, Selecao.Vazia);
        return Mover(m, Selecao.DeNos(no), destino - m.Nos[no].Posicao);
    }

    /// <summary>Troca o que dá para trocar nuns nós a um só passo. <paramref name="mudanca"/> não mexe na posição.</summary>
    public static EdicaoLivre AlterarNos(ModeloLivre m, IEnumerable<int> nos, Func<NoLivre, NoLivre> mudanca)
    {
        var lista = m.Nos.ToList();
        var sel = nos.Where(i => i >= 0 && i < lista.Count).ToHashSet();
        foreach (int i in sel)
        {
            var original = lista[i];
            // The position is restored after the change, so mudanca cannot move the node.
            lista[i] = mudanca(original) with { X = original.X, Y = original.Y, Z = original.Z };
        }
        return new EdicaoLivre(m with { Nos = lista }, Selecao.DeNos(sel));
    }

    /// <summary>Troca o que dá para trocar numas barras a um só passo. <paramref name="mudanca"/> não mexe nos terminais.</summary>
    public static EdicaoLivre AlterarBarras(ModeloLivre m, IEnumerable<int> barras, Func<BarraLivre, BarraLivre> mudanca)
    {
        var lista = m.Barras.ToList();
        var sel = barras.Where(i => i >= 0 && i < lista.Count).ToHashSet();
        foreach (int i in sel)
        {
            var original = lista[i];
            // The end nodes are restored after the change, so mudanca cannot reconnect the bar.
            var alterada = mudanca(original) with { A = original.A, B = original.B };
            lista[i] = alterada;
        }
        return new EdicaoLivre(m with { Barras = lista }, Selecao.DeBarras(sel));
    }

    /// <summary>Parte uma barra em N partes iguais, com nós entre elas; os trechos ficam selecionados.</summary>
    public static EdicaoLivre Dividir(ModeloLivre m, int barra, int partes)
    {
        if (barra < 0 || barra >= m.Barras.Count) return new EdicaoLivre(m, Selecao.Vazia);
        // At most 100 parts. With 4 parts, nodes are added at 1/4, 1/2 and 3/4 of the bar.
        if (partes < 2) return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra), "Divida em pelo menos duas partes.");
        if (partes > 100) return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra), "Cem partes é o máximo.");

        var b = m.Barras[barra];
        Vetor3 a = m.Nos[b.A].Posicao, d = m.Nos[b.B].Posicao;
        var nos = new List<NoLivre>(m.Nos);
        for (int k = 1; k < partes; k++)
            nos.Add(NoLivre.Em(a + k / (double)partes * (d - a)));

        var m2 = (m with { Nos = nos }).Normalizado().Normalizado;        // troca a ordem dos nós: reencontra a barra
        return new EdicaoLivre(m2, Selecao.DeBarras(BarrasSobre(m2, a, d)));
    }

    /// <summary>
    /// <b>Perfil das barras escolhidas</b>: elas passam a um grupo com esse perfil (ou a um grupo próprio, sem
    /// perfil fixo). Se as barras já são todas de um grupo inteiro, esse grupo só ganha o perfil.
    /// </summary>
    public static (EdicaoLivre ed, string grupo) PerfilDasBarras(ModeloLivre m, IEnumerable<int> barras, string perfil,
        bool barraRedonda = false)
    {
        var bs = barras.Where(i => i >= 0 && i < m.Barras.Count).Distinct().ToList();
        if (bs.Count == 0)
            return (EdicaoLivre.Recusada(m, Selecao.Vazia, "Escolha antes as barras."), "");

        // Em que grupos elas estão hoje (a de origem é a da primeira, que é a que serve de molde).
        var grupos = bs.Select(i => ModeloLivre.GrupoEfetivo(m.Barras[i]))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        GrupoLivre atual = m.GrupoDa(m.Barras[bs[0]]);

        // Se as barras já são todas de um grupo inteiro, esse grupo só ganha o perfil.
        if (grupos.Count == 1 && m.Barras.Count(b => string.Equals(ModeloLivre.GrupoEfetivo(b), grupos[0],
            StringComparison.OrdinalIgnoreCase)) == bs.Count)
            return (new EdicaoLivre(m.ComGrupo(atual with { PerfilFixo = perfil, BarraRedonda = barraRedonda,
            Concreto = null }), Selecao.DeBarras(bs)), atual.Nome);

        GrupoLivre destino;
        string nome;

        // A null profile means the bars are set free into a group of their own with no fixed
        // profile.
        if (perfil != null)
        {
            // Pelo perfil: o grupo leva o nome do perfil.
            nome = perfil;
            // A group already named after the profile is reused, but its profile, round flag,
            // bought-part flag and concrete are overwritten.
            var existente = m.Grupos.FirstOrDefault(g => string.Equals(g.Nome, nome, StringComparison.OrdinalIgnoreCase))
                ?? atual with { Nome = nome };
            destino = existente with { PerfilFixo = perfil, BarraRedonda = barraRedonda, PecaComprada = false, Concreto = null };
        }
        else
        {
            // Solto: ganha um grupo próprio, herdando o resto do grupo de origem, com o primeiro nome livre.
            int n = 2;
            // Names already used by groups, or by bars' effective groups, are skipped. Numbering
            // starts at 2, giving for example "Vigas 2" or "Vigas 3".
            var usados = m.Grupos.Select(g => g.Nome).Concat(m.Barras.Select(ModeloLivre.GrupoEfetivo))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (usados.Contains($"{atual.Nome} {n}")) n++;
            nome = $"{atual.Nome} {n}";
            destino = atual with { Nome = nome, PerfilFixo = null, BarraRedonda = barraRedonda, PecaComprada = false, Concreto = null };
        }

        // Reatribui as barras ao grupo de destino. Suas cargas, por serem de barra (não de nó), vêm juntas.
        var barrasNovas = m.Barras.ToList();
        foreach (int i in bs)
            barrasNovas[i] = barrasNovas[i] with { Grupo = nome };

        var m2 = (m with { Barras = barrasNovas }).ComGrupo(destino);
        return (new EdicaoLivre(m2, Selecao.DeBarras(bs)), nome);
    }

    /// <summary>
    /// Entre dois nós põe <paramref name="partes"/> barras iguais (<b>1</b> liga os dois nós direto). Se já houver
    /// barra entre eles, só vale se as barras cobrirem o trecho inteiro: aí só se acrescentam os nós do meio.
    /// </summary>
    public static EdicaoLivre GerarEntreNos(ModeloLivre m, int noA, int noB, int partes, BarraLivre molde)
    {
        if (noA < 0 || noB < 0 || noA >= m.Nos.Count || noB >= m.Nos.Count || noA == noB)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Escolha dois nós diferentes.");
        if (partes < 1)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(noA, noB), "Pelo menos uma barra.");
        if (partes > 100)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(noA, noB), "Cem partes é o máximo.");
        Vetor3 a = m.Nos[noA].Posicao, b = m.Nos[noB].Posicao;
        double L = (b - a).Comprimento;
        if (L < 1e-3) return EdicaoLivre.Recusada(m, Selecao.DeNos(noA, noB), "Os dois nós estão no mesmo lugar.");

        // Tem barra entre os dois? Só pode se formarem a reta inteira.
        var entre = BarrasSobre(m, a, b).ToList();
        // The lengths of bars lying wholly on the segment are added up. Only when they total the
        // full distance (within 1 mm) is the span considered covered; then no direct bar is added
        // and only inner nodes are placed.
        double somaComprimentos = entre.Sum(m.Comprimento);
        var barras = new List<BarraLivre>(m.Barras);
        if (entre.Count == 0)
            barras.Add(molde with { A = noA, B = noB });
        else if (Math.Abs(somaComprimentos - L) > 1e-3)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(noA, noB),
                "Entre esses dois nós há barra só em parte do trecho: apague-a ou ligue o resto antes.");

        var nos = new List<NoLivre>(m.Nos);
        // An inner node is added only where no node already exists, so existing split points are
        // kept.
        for (int k = 1; k < partes; k++)
            if (NoEm(m, a + (k / (double)partes) * (b - a)) < 0)
                nos.Add(NoLivre.Em(a + (k / (double)partes) * (b - a)));

        var m2 = (m with { Nos = nos, Barras = barras }).Normalizado().Normalizado;
        return new EdicaoLivre(m2, Selecao.DeBarras(BarrasSobre(m2, a, b)));
    }

    /// <summary>
    /// <b>Parte</b> a barra onde se clicou, criando o nó ali. Recusa se o ponto cair numa das pontas.
    /// </summary>
    public static EdicaoLivre Partir(ModeloLivre m, int barra, Vetor3 p)
    {
        if (barra < 0 || barra >= m.Barras.Count) return new EdicaoLivre(m, Selecao.Vazia);
        var b = m.Barras[barra];
        Vetor3 a = m.Nos[b.A].Posicao, d = m.Nos[b.B].Posicao;
        double t = Distancia(m, barra, p).t;
        // The split point must be at least 1 mm from each end, measured along the bar.
        if (t * (d - a).Comprimento < 1e-3 || (1 - t) * (d - a).Comprimento < 1e-3)
            return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra), "O ponto está na ponta da barra: não há o que partir.");

        Vetor3 novo = a + t * (d - a);
        var nos = new List<NoLivre>(m.Nos) { NoLivre.Em(novo) };
        var m2 = (m with { Nos = nos }).Normalizado().Normalizado;
        // Only a node is added; the selection is that node, found again after normalizing.
        return new EdicaoLivre(m2, Selecao.DeNos(NoEm(m2, novo)));
    }

    /// <summary>
    /// <b>Une o nó</b>: as duas barras em linha que chegam nele viram uma só e o nó sai. Recusa se o nó for
    /// apoio, se as barras não estiverem em linha, se forem de grupos ou papéis diferentes, ou se houver carga
    /// no nó ou nelas — em vez de descartar a carga calado.
    /// </summary>
    public static EdicaoLivre Unir(ModeloLivre m, int no)
    {
        // The node must have exactly two bars, no locked support, both bars in line, the same
        // group and role, and no loads involved.
        if (no < 0 || no >= m.Nos.Count) return new EdicaoLivre(m, Selecao.Vazia);
        var chegam = Enumerable.Range(0, m.Barras.Count).Where(i => m.Barras[i].Toca(no)).ToList();
        if (chegam.Count != 2)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(no), "Só se une um nó com exatamente duas barras chegando nele.");
        if (m.Nos[no].Apoio.AlgumTravado)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(no), "O nó é um apoio: unir as barras tiraria o apoio.");

        var d1 = m.Barras[chegam[0]];
        var d2 = m.Barras[chegam[1]];
        // fim1 and fim2 are the far ends of each bar, taken regardless of which end (A or B)
        // touches the node.
        int fim1 = d1.A == no ? d1.B : d1.A, fim2 = d2.A == no ? d2.B : d2.A;
        Vetor3 u1 = (m.Nos[fim1].Posicao - m.Nos[no].Posicao).Normalizado();
        Vetor3 u2 = (m.Nos[fim2].Posicao - m.Nos[no].Posicao).Normalizado();
        // The two unit vectors point away from the node, so they are in line only when their dot
        // product is about -1 (opposite directions). Bars forming a kink give a value above -1 +
        // 1e-5 and are refused.
        if (u1.Ponto(u2) > -1 + 1e-5)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(no), "As duas barras não estão em linha.");

        // Barras de grupos (ou papéis) diferentes não se juntam: uma delas perderia o perfil.
        if (!string.Equals(ModeloLivre.GrupoEfetivo(d1), ModeloLivre.GrupoEfetivo(d2), StringComparison.OrdinalIgnoreCase) ||
            d1.Papel != d2.Papel)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(no),
                "As duas barras são de grupos diferentes — unir faria uma delas perder o perfil. " +
                "Ponha as duas no mesmo grupo antes.");

        // Carga no nó ou nas barras: a união não saberia para onde levá-la.
        if (m.Casos.Any(c => c.Cargas.Any(x => x switch
            {
                CargaNoNo n => n.No == no,
                CargaNaBarra b => b.Barra == chegam[0] || b.Barra == chegam[1],
                CargaPontual p => p.Barra == chegam[0] || p.Barra == chegam[1],
                _ => false,
            })))
            return EdicaoLivre.Recusada(m, Selecao.DeNos(no),
                "Há carga aplicada neste nó ou nestas barras: tire-a antes de unir, e aplique de novo na barra unida.");

        // A barra unida leva a seção da primeira e, em cada ponta, a liberação que aquela ponta já tinha.
        var liberacaoA = d1.A == fim1 ? d1.LiberacoesNoInicio : d1.LiberacoesNoFim;
        var liberacaoB = d2.A == fim2 ? d2.LiberacoesNoInicio : d2.LiberacoesNoFim;
        var unida = d1 with { A = fim1, B = fim2, LiberacoesNoInicio = liberacaoA, LiberacoesNoFim = liberacaoB };

        // Cada barra que fica vai inteira para o novo índice; as duas que se unem somem.
        var partes = new List<IReadOnlyList<(int, double, double)>>();
        // Every kept bar maps whole (fractions 0 to 1) to its new position in order. The two
        // joined bars map to nothing, which is why loads on them were refused above.
        int proxima = 0;
        for (int i = 0; i < m.Barras.Count; i++)
            partes.Add(i != chegam[0] && i != chegam[1]
                ? new[] { (proxima++, 0.0, 1.0) }
                : Array.Empty<(int, double, double)>());

        // Nodes above the removed one shift down by one, and the removed node maps to -1. For
        // example, with no = 3, node 5 becomes 4 and node 2 stays 2.
        var mapaNos = Enumerable.Range(0, m.Nos.Count).Select(i => i == no ? -1 : i > no ? i - 1 : i).ToList();
        var novas = m.Barras.Where((_, i) => i != chegam[0] && i != chegam[1]).ToList();
        // The joined bar is appended last, so it ends up at index novas.Count - 1, which is what
        // the selection uses.
        novas.Add(unida);
        // Remapping runs after the append so the joined bar's ends fim1 and fim2 are renumbered
        // too; neither is the removed node.
        novas = novas.Select(b => b with { A = mapaNos[b.A], B = mapaNos[b.B] }).ToList();
        var nos = m.Nos.Where((_, i) => i != no).ToList();

        var mapa = new ModeloLivre.Mapa(mapaNos, partes);
        var casos = m.Casos.Select(c => c with
        {
            Cargas = c.Cargas.SelectMany(x => ModeloLivre.Remapear(x, mapa)).ToList(),
        }).ToList();
        return new EdicaoLivre(m with { Nos = nos, Barras = novas, Casos = casos }, Selecao.DeBarras(novas.Count - 1));
    }

    /// <summary>
    /// Apaga o que está escolhido. As barras presas a um nó apagado vão junto, e os nós que ficariam sem
    /// barra nenhuma por causa disso também saem.
    /// </summary>
    public static EdicaoLivre Apagar(ModeloLivre m, Selecao sel)
    {
        var nosQueSaem = sel.Nos.Where(i => i >= 0 && i < m.Nos.Count).ToHashSet();
        var barrasQueSaem = sel.Barras.Where(i => i >= 0 && i < m.Barras.Count).ToHashSet();
        // Deleting a node also deletes every bar attached to it.
        for (int i = 0; i < m.Barras.Count; i++)
            if (nosQueSaem.Contains(m.Barras[i].A) || nosQueSaem.Contains(m.Barras[i].B))
                barrasQueSaem.Add(i);

        // usados holds the nodes still used by surviving bars. An end of a deleted bar that is not
        // in it would be left bare and is removed too. Nodes that were already free before this
        // call are kept.
        var usados = Enumerable.Range(0, m.Barras.Count).Where(k => !barrasQueSaem.Contains(k)).ToList()
            .SelectMany(k => new[] { m.Barras[k].A, m.Barras[k].B }).ToHashSet();
        foreach (int b in barrasQueSaem)
            foreach (int n in new[] { m.Barras[b].A, m.Barras[b].B })
                if (!usados.Contains(n))
                    nosQueSaem.Add(n);

        return Retirar(m, nosQueSaem, barrasQueSaem);
    }

    /// <summary>Tira nós e barras, renumera o resto e leva as cargas para os novos índices.</summary>
    private static EdicaoLivre Retirar(ModeloLivre m, HashSet<int> nosQueSaem, HashSet<int> barrasQueSaem)
    {
        // Removed nodes map to -1. The callers must also remove every bar that touches such a
        // node, or a kept bar would get the index -1.
        var novoIndice = new int[m.Nos.Count];
        var nos = new List<NoLivre>();
        for (int i = 0; i < m.Nos.Count; i++)
        {
            if (nosQueSaem.Contains(i))
                novoIndice[i] = -1;
            else
            {
                nos.Add(m.Nos[i]);
                novoIndice[i] = nos.Count - 1;
            }
        }

        // Bars that stay map whole to their new index; removed bars map to nothing, so Remapear
        // can drop or move their loads.
        var partes = new List<IReadOnlyList<(int, double, double)>>();
        var barras = new List<BarraLivre>();
        for (int i = 0; i < m.Barras.Count; i++)
        {
            if (barrasQueSaem.Contains(i))
                partes.Add(Array.Empty<(int, double, double)>());
            else
            {
                var b = m.Barras[i];
                barras.Add(b with { A = novoIndice[b.A], B = novoIndice[b.B] });
                partes.Add(new[] { (barras.Count - 1, 0.0, 1.0) });
            }
        }

        var mapa = new ModeloLivre.Mapa(novoIndice, partes);
        var casos = m.Casos.Select(c => c with
        {
            Cargas = c.Cargas.SelectMany(x => ModeloLivre.Remapear(x, mapa)).ToList(),
        }).ToList();
        return new EdicaoLivre(m with { Nos = nos, Barras = barras, Casos = casos }, Selecao.Vazia);
    }
    #endregion

    #region Mover, copiar, espelhar e girar
    /// <summary>Desloca o que está escolhido.</summary>
    public static EdicaoLivre Mover(ModeloLivre m, Selecao sel, Vetor3 delta) =>
        Transformar(m, sel, Transformacao3.Translacao(delta), false);

    /// <summary>Copia o que está escolhido <paramref name="vezes"/> vezes, cada cópia um passo além da anterior.</summary>
    public static EdicaoLivre Copiar(ModeloLivre m, Selecao sel, Vetor3 delta, int vezes = 1)
    {
        if (vezes > 400)
            return EdicaoLivre.Recusada(m, sel, "São cópias demais de uma vez (o máximo é 400).");
        var atual = m;
        var copias = Selecao.Vazia;
        // vezes of zero or less still makes one copy.
        for (int k = 1; k <= Math.Max(1, vezes); k++)
        {
            // Each copy is made from the original model m at k times the step, but is added onto
            // the model built so far. With delta = 2 m and vezes = 3, copies land at 2, 4 and 6 m.
            var ed = Transformar(m, sel, Transformacao3.Translacao(k * delta), true, atual);
            if (ed.Recusa is not null) return ed;
            // Normalizado can renumber, so the copies already gathered are found again in the new
            // model before adding this copy's selection.
            copias = Reencontrar(atual, copias, ed.Modelo).Mais(ed.Selecao);
            atual = ed.Modelo;
        }
        return new EdicaoLivre(atual, copias);
    }

    /// <summary>Espelha o que está escolhido pelo plano de <paramref name="ponto"/> e <paramref name="normal"/>.</summary>
    public static EdicaoLivre Espelhar(ModeloLivre m, Selecao sel, Vetor3 ponto, Vetor3 normal, bool copia) =>
        Transformar(m, sel, Transformacao3.Espelho(ponto, normal), copia);

    /// <summary>Gira o que está escolhido em torno do eixo que passa por <paramref name="ponto"/>.</summary>
    public static EdicaoLivre Girar(ModeloLivre m, Selecao sel, Vetor3 ponto, Vetor3 eixo, double anguloGraus, bool copia) =>
        Transformar(m, sel, Transformacao3.Rotacao(ponto, eixo, anguloGraus * Math.PI / 180), copia);

    /// <summary>Matriz de cópias em até três direções; no máximo 400 de uma vez.</summary>
    public static EdicaoLivre Matriz(ModeloLivre m, Selecao sel, Vetor3 d1, int n1, Vetor3 d2 = default, int n2 = 1,
        Vetor3 d3 = default, int n3 = 1)
    {
        n1 = Math.Max(1, n1);
        n2 = Math.Max(1, n2);
        n3 = Math.Max(1, n3);
        // The product is computed in long so large counts cannot overflow before the 400 limit is
        // checked.
        if ((long)n1 * n2 * n3 > 400)
            return EdicaoLivre.Recusada(m, sel, "São cópias demais de uma vez (o máximo é 400).");
        var atual = m;
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                for (int k = 0; k < n3; k++)
                {
                    // The cell at offset (0,0,0) is the original itself, so no copy is made there.
                    if (i == 0 && j == 0 && k == 0) continue;
                    var ed = Transformar(m, sel, Transformacao3.Translacao(i * d1 + j * d2 + k * d3), true, atual);
                    if (ed.Recusa is not null) return ed;
                    atual = ed.Modelo;
                }
        // The returned selection is the original selection found again in the result, not the
        // copies.
        return new EdicaoLivre(atual, Reencontrar(m, sel, atual));
    }

    /// <summary>
    /// Aplica <paramref name="t"/> ao que está escolhido. Sem cópia, os nós se movem e as cargas giram junto;
    /// com cópia, os nós e barras novos entram em <paramref name="base0"/> (ou no próprio modelo) com as cargas
    /// do que foi copiado.
    /// </summary>
    public static EdicaoLivre Transformar(ModeloLivre m, Selecao sel, Transformacao3 t, bool copia, ModeloLivre? base0 = null)
    {
        var envolvidos = sel.NosEnvolvidos(m);
        if (envolvidos.Count == 0)
            return EdicaoLivre.Recusada(m, sel, "Escolha antes o que vai ser transformado.");

        if (!copia)
        {
            var nos = m.Nos.ToList();
            foreach (int k in envolvidos)
                nos[k] = nos[k].ComPosicao(t.Aplicar(nos[k].Posicao));
            // As in the copy, a transform that inverts orientation negates the rotation of each
            // bar that moves whole, so the section is mirrored as well.
            var barras = m.Barras.Select(b => t.Inverte && envolvidos.Contains(b.A) && envolvidos.Contains(b.B)
                ? b with { GiroGraus = -b.GiroGraus } : b).ToList();
            var casos = m.Casos.Select(c => c with
            {
                Cargas = c.Cargas.Select(x => GirarCarga(x, m, sel, envolvidos, t)).ToList(),
            }).ToList();
            var movido = (m with { Nos = nos, Barras = barras, Casos = casos }).Normalizado().Normalizado;
            return new EdicaoLivre(movido, Reencontrar(m, sel, movido, t));
        }

        var origem = base0 ?? m;
        var nosCopia = origem.Nos.ToList();
        var barrasCopia = origem.Barras.ToList();
        var novoIndice = new Dictionary<int, int>();
        // Copied nodes are appended in ascending order of their original index, and novoIndice
        // maps each original node to its copy.
        foreach (int n in envolvidos.OrderBy(k => k))
        {
            nosCopia.Add(m.Nos[n].ComPosicao(t.Aplicar(m.Nos[n].Posicao)));
            novoIndice[n] = nosCopia.Count - 1;
        }
        var barraNova = new Dictionary<int, int>();
        foreach (int i in sel.Barras.Where(j => j >= 0 && j < m.Barras.Count).OrderBy(j => j))
        {
            var b = m.Barras[i];
            // Every end of a selected bar is in novoIndice, because the involved nodes include the
            // ends of the selected bars.
            var nova = b with { A = novoIndice[b.A], B = novoIndice[b.B] };
            // A transform that inverts orientation, such as a mirror, also negates the bar's
            // rotation so the section is mirrored as well.
            if (t.Inverte)
                nova = nova with { GiroGraus = -b.GiroGraus };
            barrasCopia.Add(nova);
            barraNova[i] = barrasCopia.Count - 1;
        }

        // As cargas do que foi copiado vão junto para a cópia, no caso de mesmo nome.
        CasoLivre ComCopias(CasoLivre c)
        {
            // Loads are read from m, not from the growing base, so each repeated copy only
            // duplicates the original's loads. The case is matched by exact name.
            var doOriginal = m.Casos.FirstOrDefault(x => x.Nome == c.Nome) ?? c;
            var copiadas = new List<CargaLivre>();
            foreach (var carga in doOriginal.Cargas)
            {
                switch (carga)
                {
                    // A node load is copied only when its node was chosen directly, not when the
                    // node was pulled in only as the end of a chosen bar.
                    case CargaNoNo n when novoIndice.ContainsKey(n.No) && sel.Nos.Contains(n.No):
                        copiadas.Add(n with { No = novoIndice[n.No], Forca = t.Linear(n.Forca), Momento = t.Linear(n.Momento) });
                        break;
                    case CargaNaBarra b when barraNova.ContainsKey(b.Barra):
                        // Loads in Local reference follow the bar's own axes, so only the bar
                        // index changes. Loads in other references have their vectors transformed.
                        copiadas.Add(b.Referencia != ReferenciaDaCarga3D.Local
                            ? b with { Barra = barraNova[b.Barra], WInicio = t.Linear(b.WInicio), WFim = t.Linear(b.WFim) }
                            : b with { Barra = barraNova[b.Barra] });
                        break;
                    case CargaPontual p when barraNova.ContainsKey(p.Barra):
                        copiadas.Add(p.Referencia != ReferenciaDaCarga3D.Local
                            ? p with { Barra = barraNova[p.Barra], P = t.Linear(p.P) }
                            : p with { Barra = barraNova[p.Barra] });
                        break;
                    // A load panel is copied only when all of its nodes are copied.
                    case PanoDeCarga pano when pano.Nos.All(novoIndice.ContainsKey):
                        copiadas.Add(pano with
                        {
                            Nos = pano.Nos.Select(k => novoIndice[k]).ToList(),
                            Vetor = t.Linear(pano.Vetor),
                            DirecaoDoVao = t.Linear(pano.DirecaoDoVao),
                        });
                        break;
                }
            }
            return c with { Cargas = c.Cargas.Concat(copiadas).ToList() };
        }

        var casosCopia = origem.Casos.Select(ComCopias).ToList();
        var resultado = (origem with { Nos = nosCopia, Barras = barrasCopia, Casos = casosCopia }).Normalizado().Normalizado;
        return new EdicaoLivre(resultado, Reencontrar(m, sel, resultado, t));
    }

    /// <summary>
    /// A carga que se move com o que está escolhido gira junto: a de nó sempre, a de barra só quando é global
    /// e a barra inteira se move, e a de pano quando todos os nós dele se movem.
    /// </summary>
    private static CargaLivre GirarCarga(CargaLivre x, ModeloLivre m, Selecao sel, HashSet<int> envolvidos, Transformacao3 t)
    {
        // A bar load turns only if both ends of the bar move; a bar that is only stretched keeps
        // its load direction.
        bool barraInteira(int j) =>
            j >= 0 && j < m.Barras.Count && envolvidos.Contains(m.Barras[j].A) && envolvidos.Contains(m.Barras[j].B);

        return x switch
        {
            CargaNoNo n when envolvidos.Contains(n.No) =>
                n with { Forca = t.Linear(n.Forca), Momento = t.Linear(n.Momento) },
            CargaNaBarra b when b.Referencia != ReferenciaDaCarga3D.Local && barraInteira(b.Barra) =>
                b with { WInicio = t.Linear(b.WInicio), WFim = t.Linear(b.WFim) },
            CargaPontual p when p.Referencia != ReferenciaDaCarga3D.Local && barraInteira(p.Barra) =>
                p with { P = t.Linear(p.P) },
            PanoDeCarga pano when pano.Nos.All(envolvidos.Contains) =>
                pano with { Vetor = t.Linear(pano.Vetor), DirecaoDoVao = t.Linear(pano.DirecaoDoVao) },
            _ => x,
        };
    }
    #endregion

    #region Escolher
    /// <summary>
    /// Escolhe pela janela da tela: os nós projetados dentro dela e as barras com as duas pontas dentro — ou,
    /// com <paramref name="tocando"/>, as que só cruzam a janela.
    /// </summary>
    public static Selecao NaJanela(ModeloLivre m, Func<Vetor3, (double, double)?> projetar,
        double x0, double y0, double x1, double y1, bool tocando)
    {
        double xa = Math.Min(x0, x1), xb = Math.Max(x0, x1);
        double ya = Math.Min(y0, y1), yb = Math.Max(y0, y1);
        // Edges count as inside, and the corners may be given in any order because they are sorted
        // above.
        bool dentro((double, double) p) => p.Item1 >= xa && p.Item1 <= xb && p.Item2 >= ya && p.Item2 <= yb;

        // projetar returns null for points that cannot be projected; such nodes, and bars with
        // such an end, are never chosen.
        var projetados = m.Nos.Select(n => projetar(n.Posicao)).ToList();
        var nos = new HashSet<int>();
        for (int i = 0; i < projetados.Count; i++)
            if (projetados[i] is { } p && dentro(p))
                nos.Add(i);

        var barras = new HashSet<int>();
        for (int i = 0; i < m.Barras.Count; i++)
            if (projetados[m.Barras[i].A] is { } pa && projetados[m.Barras[i].B] is { } pb
                && (dentro(pa) && dentro(pb) || tocando && SegmentoToca(pa, pb, xa, ya, xb, yb)))
                barras.Add(i);

        return new Selecao(nos, barras);
    }

    /// <summary>Se o segmento de <paramref name="a"/> a <paramref name="b"/> cruza o retângulo (recorte paramétrico).</summary>
    private static bool SegmentoToca((double, double) a, (double, double) b, double xa, double ya, double xb, double yb)
    {
        double t0 = 0, t1 = 1;
        // Each call clips the parameter range [t0,t1] against one edge of the rectangle. When p is
        // about 0, the segment is parallel to that edge and is kept only if it lies on the inner
        // side (q >= 0).
        bool Recortar(double p, double q)
        {
            if (Math.Abs(p) < 1e-15) return q >= 0;
            double r = q / p;
            if (p < 0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }
        double dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2;
        return Recortar(-dx, a.Item1 - xa) && Recortar(dx, xb - a.Item1)
            && Recortar(-dy, a.Item2 - ya) && Recortar(dy, yb - a.Item2);
    }

    /// <summary>Todas as barras do grupo.</summary>
    public static Selecao DoGrupo(ModeloLivre m, string grupo) => Selecao.DeBarras(
        Enumerable.Range(0, m.Barras.Count).Where(i => string.Equals(ModeloLivre.GrupoEfetivo(m.Barras[i]), grupo, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Todas as barras de <paramref name="papel"/>.</summary>
    public static Selecao DoPapel(ModeloLivre m, PapelLivre papel) => Selecao.DeBarras(
        Enumerable.Range(0, m.Barras.Count).Where(i => m.Barras[i].Papel == papel));

    /// <summary>Todos os nós e todas as barras.</summary>
    public static Selecao Tudo(ModeloLivre m) => new(
        new HashSet<int>(Enumerable.Range(0, m.Nos.Count)),
        new HashSet<int>(Enumerable.Range(0, m.Barras.Count)));

    /// <summary>Se a barra é vertical, horizontal ou inclinada.</summary>
    public static DirecaoDaBarra DirecaoDe(ModeloLivre m, int barra)
    {
        var b = m.Barras[barra];
        Vetor3 d = m.Nos[b.B].Posicao - m.Nos[b.A].Posicao;
        double comprimento = d.Comprimento;
        // A zero-length bar has no direction and is reported as inclined.
        if (comprimento < 1e-12) return DirecaoDaBarra.Inclinada;
        double vertical = Math.Abs(d.Z) / comprimento;
        // More than 0.999 of its length along Z (within about 2.6 degrees of vertical) counts as
        // vertical. Less than 0.001 counts as horizontal.
        if (vertical > 0.999) return DirecaoDaBarra.Vertical;
        return vertical < 0.001 ? DirecaoDaBarra.Horizontal : DirecaoDaBarra.Inclinada;
    }

    /// <summary>
    /// As barras que passam por todos os critérios do filtro. O perfil do grupo vem de
    /// <paramref name="perfilDoGrupo"/> quando houver, senão do perfil fixo do grupo.
    /// </summary>
    public static Selecao Filtrar(ModeloLivre m, FiltroDeBarras f, Func<string, string?>? perfilDoGrupo = null)
    {
        var sel = new HashSet<int>();
        for (int i = 0; i < m.Barras.Count; i++)
        {
            var b = m.Barras[i];
            string grupo = ModeloLivre.GrupoEfetivo(b);
            if (f.Grupo is { } g && !string.Equals(g, grupo, StringComparison.OrdinalIgnoreCase)) continue;
            if (f.Papel is { } papel && b.Papel != papel) continue;
            if (f.Perfil is { } perfil)
            {
                // A profile supplied by the caller takes precedence over the group's fixed
                // profile.
                string? doGrupo = perfilDoGrupo?.Invoke(grupo) ?? m.GrupoDa(b).PerfilFixo;
                if (!string.Equals(perfil, doGrupo, StringComparison.OrdinalIgnoreCase)) continue;
            }
            if (f.Direcao != DirecaoDaBarra.Qualquer && DirecaoDe(m, i) != f.Direcao) continue;
            double comprimento = m.Comprimento(i);
            // The 1e-9 slack keeps bars sitting exactly on a limit from being rejected by
            // rounding.
            if (f.ComprimentoMinimoM is { } minimo && comprimento < minimo - 1e-9) continue;
            if (f.ComprimentoMaximoM is { } maximo && comprimento > maximo + 1e-9) continue;
            if (f.NoPlano is { } noPlano && !(noPlano(m.Nos[b.A].Posicao) && noPlano(m.Nos[b.B].Posicao))) continue;
            sel.Add(i);
        }
        return Selecao.DeBarras(sel);
    }

    /// <summary>
    /// O contrário da seleção, entre o que está visível: as barras não escolhidas e os nós soltos (sem barra)
    /// não escolhidos.
    /// </summary>
    public static Selecao Inverter(ModeloLivre m, Selecao sel, Func<int, bool>? barraVisivel = null, Func<int, bool>? noVisivel = null)
    {
        var barras = Enumerable.Range(0, m.Barras.Count)
            .Where(i => !sel.Barras.Contains(i) && (barraVisivel?.Invoke(i) ?? true));
        // Only free nodes (with no bar) join the inverse, because nodes of bars come along with
        // their bars.
        var nos = Enumerable.Range(0, m.Nos.Count)
            .Where(i => !sel.Nos.Contains(i) && !m.Barras.Any(b => b.Toca(i)) && (noVisivel?.Invoke(i) ?? true))
            .ToHashSet();
        return new Selecao(nos, barras.ToHashSet());
    }

    /// <summary>As barras que tocam algum dos nós escolhidos.</summary>
    public static Selecao BarrasDosNos(ModeloLivre m, Selecao sel) => Selecao.DeBarras(
        Enumerable.Range(0, m.Barras.Count).Where(i => sel.Nos.Any(n => m.Barras[i].Toca(n))));

    /// <summary>Os nós em fila ao longo do eixo em que mais se espalham.</summary>
    public static IReadOnlyList<int> NaOrdemDaFila(ModeloLivre m, IEnumerable<int> nos)
    {
        var lista = nos.Where(i => i >= 0 && i < m.Nos.Count).Distinct().ToList();
        if (lista.Count < 2) return lista;
        var pontos = lista.Select(i => m.Nos[i].Posicao).ToList();
        double dx = pontos.Max(p => p.X) - pontos.Min(p => p.X);
        double dy = pontos.Max(p => p.Y) - pontos.Min(p => p.Y);
        double dz = pontos.Max(p => p.Z) - pontos.Min(p => p.Z);
        // On ties, X is preferred over Y, and Y over Z.
        Func<Vetor3, double> chave = dx >= dy && dx >= dz ? p => p.X : dy >= dz ? p => p.Y : p => p.Z;
        return lista.OrderBy(i => chave(m.Nos[i].Posicao)).ToList();
    }
    #endregion

    #region Cargas (guardadas num caso)
    /// <summary>Acrescenta as cargas ao caso, criando-o com <paramref name="tipoSeFaltar"/> se não existir.</summary>
    public static ModeloLivre AplicarCargas(ModeloLivre m, string caso, IEnumerable<CargaLivre> cargas,
        TipoDeCarga tipoSeFaltar = TipoDeCarga.Permanente)
    {
        var casos = m.Casos.ToList();
        // The case name is matched exactly, including letter case.
        int i = casos.FindIndex(c => c.Nome == caso);
        if (i < 0)
        {
            casos.Add(new CasoLivre(caso, tipoSeFaltar));
            i = casos.Count - 1;
        }
        casos[i] = casos[i] with { Cargas = casos[i].Cargas.Concat(cargas).ToList() };
        return m with { Casos = casos };
    }

    /// <summary>Tira do caso as cargas do que está escolhido (um pano sai só se todos os seus nós estiverem envolvidos).</summary>
    public static ModeloLivre TirarCargas(ModeloLivre m, string caso, Selecao sel)
    {
        var nos = sel.NosEnvolvidos(m);
        return m with
        {
            Casos = m.Casos.Select(c => c.Nome != caso ? c : c with
            {
                Cargas = c.Cargas.Where(x => x switch
                {
                    CargaNoNo n => !sel.Nos.Contains(n.No),
                    CargaNaBarra b => !sel.Barras.Contains(b.Barra),
                    CargaPontual p => !sel.Barras.Contains(p.Barra),
                    PanoDeCarga pano => !pano.Nos.All(nos.Contains),
                    _ => true,
                }).ToList(),
            }).ToList(),
        };
    }
    #endregion

    #region Ligar, estender e treliçar
    /// <summary>
    /// Estende (ou apara) a barra até a barra limite. Move-se a ponta do lado do clique; a ponta antiga que
    /// ficar sem barra, sem apoio e sem carga sai.
    /// </summary>
    public static EdicaoLivre Estender(ModeloLivre m, int barra, int limite, Vetor3 clique)
    {
        if (barra < 0 || limite < 0 || barra >= m.Barras.Count || limite >= m.Barras.Count || barra == limite)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Escolha a barra limite e depois a barra que vai até ela.");

        var b = m.Barras[barra];
        var lim = m.Barras[limite];
        Vetor3 p0 = m.Nos[b.A].Posicao, p1 = m.Nos[b.B].Posicao;
        Vetor3 q0 = m.Nos[lim.A].Posicao, q1 = m.Nos[lim.B].Posicao;
        Vetor3 u = p1 - p0, v = q1 - q0, w = p0 - q0;
        double uu = u.Ponto(u), uv = u.Ponto(v), vv = v.Ponto(v), uw = u.Ponto(w), vw = v.Ponto(w);
        double den = uu * vv - uv * uv;
        // The parallel test is relative to the squared lengths, so it does not depend on the
        // model's units or bar sizes.
        if (den < 1e-12 * uu * vv)
            return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra), "As duas barras são paralelas: não se encontram.");

        // These are the closest points between the two infinite lines. s is the fraction along
        // this bar (0 at A, 1 at B), and r is the fraction along the limit bar.
        double s = (uv * vw - vv * uw) / den;
        double r = (uu * vw - uv * uw) / den;
        Vetor3 encontro = p0 + s * u;
        // Skew lines still have closest points, so the two closest points must actually coincide
        // within 1 mm to count as a meeting.
        if ((encontro - (q0 + r * v)).Comprimento > 1e-3)
            return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra),
                "As duas barras não se encontram (não estão no mesmo plano): não há até onde estender.");
        if (r < -1e-6 || r > 1 + 1e-6)
            return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra),
                "O encontro fica fora da barra limite: estenda a barra limite antes, ou escolha outra.");
        if (Math.Abs(s) < 1e-9 || Math.Abs(s - 1) < 1e-9)
            return EdicaoLivre.Recusada(m, Selecao.DeBarras(barra), "A barra já chega no limite.");

        double tClique = (clique - p0).Ponto(u) / uu;
        bool moveA = s < 0 || s > 0 && s < 1 && tClique < s;

        var nos = m.Nos.ToList();
        nos.Add(NoLivre.Em(encontro));
        int novo = nos.Count - 1;
        var barras = m.Barras.ToList();
        barras[barra] = moveA ? b with { A = novo } : b with { B = novo };
        var m2 = m with { Nos = nos, Barras = barras };

        // The old end node is removed only if no bar touches it after the move, it has no support
        // and no node load. Retirar is safe here because no remaining bar refers to it.
        int velha = moveA ? b.A : b.B;
        if (!barras.Any(x => x.Toca(velha)) && nos[velha].Apoio == Apoio3D.Livre
            && !m.Casos.Any(c => c.Cargas.Any(x => x is CargaNoNo n && n.No == velha)))
            m2 = Retirar(m2, new HashSet<int> { velha }, new HashSet<int>()).Modelo;

        var resultado = m2.Normalizado().Normalizado;
        Vetor3 fixa = moveA ? p1 : p0;
        // Normalizado may renumber, so the result is found by geometry, from the fixed end to the
        // meeting point.
        return new EdicaoLivre(resultado, DeBarras(BarrasSobre(resultado, fixa, encontro)));
    }

    /// <summary>
    /// Liga os nós com barras do molde: em fila (cada um ao seguinte) ou em leque (o primeiro a todos os outros).
    /// Os pares já ligados ficam como estão.
    /// </summary>
    public static EdicaoLivre LigarNos(ModeloLivre m, IReadOnlyList<int> nos, bool emLeque, BarraLivre molde)
    {
        var validos = nos.Where(i => i >= 0 && i < m.Nos.Count).Distinct().ToList();
        if (validos.Count < 2)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(validos), "Escolha pelo menos dois nós.");

        List<(int, int)> pares = emLeque
            ? validos.Skip(1).Select(j => (validos[0], j)).ToList()
            : validos.Zip(validos.Skip(1), (a, b) => (a, b)).ToList();

        var barras = m.Barras.ToList();
        var feitas = new List<(Vetor3, Vetor3)>();
        foreach (var (de, ate) in pares)
        {
            if (!barras.Any(x => x.Liga(de, ate)))
            {
                barras.Add(molde with { A = de, B = ate });
                feitas.Add((m.Nos[de].Posicao, m.Nos[ate].Posicao));
            }
        }
        if (feitas.Count == 0)
            return EdicaoLivre.Recusada(m, Selecao.DeNos(validos), "Esses nós já estão ligados.");

        var r = (m with { Barras = barras }).Normalizado().Normalizado;
        return new EdicaoLivre(r, DeBarras(feitas.SelectMany(f => BarrasSobre(r, f.Item1, f.Item2))));
    }

    /// <summary>
    /// Treliça entre dois banzos: montantes (todos, ou só os das pontas na Warren) e diagonais no padrão
    /// escolhido, rotuladas no plano da treliça.
    /// </summary>
    public static EdicaoLivre TrelicaEntre(ModeloLivre m, int banzoDeCima, int banzoDeBaixo, int paineis,
        PadraoDaTrelica padrao, BarraLivre moldeDoMontante, BarraLivre moldeDaDiagonal)
    {
        if (banzoDeCima < 0 || banzoDeBaixo < 0 || banzoDeCima >= m.Barras.Count || banzoDeBaixo >= m.Barras.Count
            || banzoDeCima == banzoDeBaixo)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Escolha as duas barras (os banzos) da treliça.");
        if (paineis < 1 || paineis > 100)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "De 1 a 100 painéis.");

        var cima = m.Barras[banzoDeCima];
        var baixo = m.Barras[banzoDeBaixo];
        Vetor3 s0 = m.Nos[cima.A].Posicao, s1 = m.Nos[cima.B].Posicao;
        Vetor3 i0 = m.Nos[baixo.A].Posicao, i1 = m.Nos[baixo.B].Posicao;
        // Os dois banzos no mesmo sentido.
        if ((s1 - s0).Ponto(i1 - i0) < 0)
            (i0, i1) = (i1, i0);

        // The plane normal uses the start of the lower chord. If that point lies on the upper
        // chord's line, the other end is tried before giving up.
        Vetor3 normal = (s1 - s0).Vetorial(i0 - s0);
        if (normal.Comprimento < 1e-9)
            normal = (s1 - s0).Vetorial(i1 - s0);
        if (normal.Comprimento < 1e-9)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "As duas barras estão na mesma reta: não há treliça entre elas.");
        normal = normal.Normalizado();

        Vetor3 Cima(int k) => s0 + k / (double)paineis * (s1 - s0);
        Vetor3 Baixo(int k) => i0 + k / (double)paineis * (i1 - i0);

        var novas = new List<(Vetor3, Vetor3, BarraLivre)>();
        // Warren gets verticals only at the two ends. Verticals of zero length, where the chords
        // meet, are never made.
        bool todosOsMontantes = padrao != PadraoDaTrelica.Warren;
        for (int k = 0; k <= paineis; k++)
        {
            bool ponta = k == 0 || k == paineis;
            if ((todosOsMontantes || ponta) && (Cima(k) - Baixo(k)).Comprimento > 1e-3)
                novas.Add((Cima(k), Baixo(k), moldeDoMontante));
        }
        for (int k = 0; k < paineis; k++)
        {
            // Pratt and Howe mirror their diagonals about mid-span. With paineis = 4, panels 0 and
            // 1 are the first half and panels 2 and 3 the second. With 5 panels, the middle panel
            // (k = 2) counts as first half.
            bool primeiraMetade = 2 * k + 1 <= paineis;
            var (de, ate) = padrao switch
            {
                PadraoDaTrelica.Pratt => primeiraMetade ? (Cima(k), Baixo(k + 1)) : (Baixo(k), Cima(k + 1)),
                PadraoDaTrelica.Howe => primeiraMetade ? (Baixo(k), Cima(k + 1)) : (Cima(k), Baixo(k + 1)),
                _ => k % 2 == 0 ? (Cima(k), Baixo(k + 1)) : (Baixo(k), Cima(k + 1)),
            };
            novas.Add((de, ate, moldeDaDiagonal));
        }

        var nos = m.Nos.ToList();
        // Nodes are reused within Tol, including nodes added earlier in this same loop, so
        // verticals and diagonals share panel points.
        int NoDe(Vetor3 p)
        {
            for (int a = 0; a < nos.Count; a++)
                if ((nos[a].Posicao - p).Comprimento < Tol)
                    return a;
            nos.Add(NoLivre.Em(p));
            return nos.Count - 1;
        }

        var barras = m.Barras.ToList();
        foreach (var (p, q, molde) in novas)
        {
            var barra = molde with { A = NoDe(p), B = NoDe(q) };
            // The model with the grown node list is passed in because the new bar may refer to
            // nodes that m does not have yet.
            var rotula = RotulaNoPlano(m with { Nos = nos }, barra, normal);
            // The same release is applied at both ends.
            barras.Add(barra with { LiberacoesNoInicio = rotula, LiberacoesNoFim = rotula });
        }

        var r = (m with { Nos = nos, Barras = barras }).Normalizado().Normalizado;
        return new EdicaoLivre(r, DeBarras(novas.SelectMany(n => BarrasSobre(r, n.Item1, n.Item2))));
    }

    /// <summary>A liberação de giro que rotula a barra no plano de normal <paramref name="normal"/>.</summary>
    public static Liberacao RotulaNoPlano(ModeloLivre m, BarraLivre b, Vetor3 normal) =>
        Math.Abs(CalculoLivre.Referencia(m, b).Ponto(normal.Normalizado())) < 0.5 ? Liberacao.Mz : Liberacao.My;
    #endregion

    #region Extrair e inserir
    /// <summary>
    /// Um modelo só com o que está escolhido, com o canto mínimo na origem, com as cargas que continuam com
    /// dono e os grupos em uso.
    /// </summary>
    public static ModeloLivre Extrair(ModeloLivre m, Selecao sel)
    {
        var barras = sel.Barras.Where(i => i >= 0 && i < m.Barras.Count).OrderBy(i => i).ToList();
        var nos = sel.NosEnvolvidos(m).OrderBy(i => i).ToList();
        if (nos.Count == 0) return new ModeloLivre();

        // The minimum corner is taken over all involved nodes, so the extracted model starts at
        // the origin.
        var canto = new Vetor3(nos.Min(i => m.Nos[i].X), nos.Min(i => m.Nos[i].Y), nos.Min(i => m.Nos[i].Z));
        var mapaNo = nos.Select((n, k) => (n, k)).ToDictionary(x => x.n, x => x.k);
        var mapaBarra = barras.Select((b, k) => (b, k)).ToDictionary(x => x.b, x => x.k);

        var novosNos = nos.Select(i => m.Nos[i].ComPosicao(m.Nos[i].Posicao - canto)).ToList();
        var novasBarras = barras.Select(i => m.Barras[i] with { A = mapaNo[m.Barras[i].A], B = mapaNo[m.Barras[i].B] }).ToList();
        var casos = m.Casos.Select(c => c with
        {
            Cargas = c.Cargas.Select(x => x switch
            {
                CargaNoNo n when mapaNo.ContainsKey(n.No) => n with { No = mapaNo[n.No] },
                CargaNaBarra b when mapaBarra.ContainsKey(b.Barra) => b with { Barra = mapaBarra[b.Barra] },
                CargaPontual p when mapaBarra.ContainsKey(p.Barra) => p with { Barra = mapaBarra[p.Barra] },
                PanoDeCarga pano when pano.Nos.All(mapaNo.ContainsKey) =>
                    pano with { Nos = pano.Nos.Select(k => mapaNo[k]).ToList() },
                _ => (CargaLivre?)null,
            }).OfType<CargaLivre>().ToList(),
        }).ToList();

        var gruposUsados = novasBarras.Select(ModeloLivre.GrupoEfetivo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ModeloLivre
        {
            Nos = novosNos,
            Barras = novasBarras,
            Grupos = m.Grupos.Where(g => gruposUsados.Contains(g.Nome)).ToList(),
            Casos = casos,
            Opcoes = m.Opcoes,
        };
    }

    /// <summary>
    /// Insere outra estrutura em <paramref name="origem"/>, girada de <paramref name="giroZGraus"/> em torno de Z.
    /// Apoio que cai sobre o que já existe deixa de ser apoio; grupos, casos e planos de mesmo nome não se repetem.
    /// </summary>
    public static EdicaoLivre Inserir(ModeloLivre m, ModeloLivre outro, Vetor3 origem, double giroZGraus = 0)
    {
        if (outro.Nos.Count == 0 || outro.Barras.Count == 0)
            return EdicaoLivre.Recusada(m, Selecao.Vazia, "Não há o que inserir: a estrutura escolhida está vazia.");

        var t = Transformacao3.Rotacao(Vetor3.Zero, Vetor3.EixoZ, giroZGraus * Math.PI / 180);
        // The translation is set after building the rotation, so points are rotated about the
        // origin and then moved to origem.
        t = t with { T = origem };
        int n0 = m.Nos.Count, b0 = m.Barras.Count;

        var nos = m.Nos.ToList();
        foreach (var n in outro.Nos)
        {
            var p = t.Aplicar(n.Posicao);
            // The support test is made against the existing model only, and also catches points
            // that fall inside an existing bar.
            bool sobreOExistente = NoEm(m, p) >= 0 || BarraPor(m, p) >= 0;
            nos.Add(n.ComPosicao(p) with { Apoio = sobreOExistente ? Apoio3D.Livre : n.Apoio });
        }

        // Barra vertical gira junto com a estrutura inserida.
        bool vertical(BarraLivre b)
        {
            Vetor3 d = outro.Nos[b.B].Posicao - outro.Nos[b.A].Posicao;
            return d.Comprimento > 1e-12 && Math.Abs(d.Z) / d.Comprimento > 0.999;
        }
        var barras = m.Barras.ToList();
        barras.AddRange(outro.Barras.Select(b => b with
        {
            A = b.A + n0,
            B = b.B + n0,
            GiroGraus = vertical(b) ? b.GiroGraus + giroZGraus : b.GiroGraus,
        }));

        var usados = m.Grupos.Select(g => g.Nome).Concat(m.Barras.Select(ModeloLivre.GrupoEfetivo))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var grupos = m.Grupos.ToList();
        // Groups whose name is already in use are skipped, so inserted bars with that name take
        // the existing group's settings.
        grupos.AddRange(outro.Grupos.Where(g => !usados.Contains(g.Nome)));

        var casos = m.Casos.ToList();
        foreach (var c in outro.Casos)
        {
            var cargas = c.Cargas.Select(x => x switch
            {
                CargaNoNo n => n with { No = n.No + n0, Forca = t.Linear(n.Forca), Momento = t.Linear(n.Momento) },
                CargaNaBarra b => b.Referencia != ReferenciaDaCarga3D.Local
                    ? b with { Barra = b.Barra + b0, WInicio = t.Linear(b.WInicio), WFim = t.Linear(b.WFim) }
                    : b with { Barra = b.Barra + b0 },
                CargaPontual p => p.Referencia != ReferenciaDaCarga3D.Local
                    ? p with { Barra = p.Barra + b0, P = t.Linear(p.P) }
                    : p with { Barra = p.Barra + b0 },
                PanoDeCarga pano => pano with
                {
                    Nos = pano.Nos.Select(k => k + n0).ToList(),
                    Vetor = t.Linear(pano.Vetor),
                    DirecaoDoVao = t.Linear(pano.DirecaoDoVao),
                },
                _ => x,
            }).ToList();
            // Cases merge by name ignoring letter case, but planes are matched by exact name
            // below.
            int i = casos.FindIndex(x => string.Equals(x.Nome, c.Nome, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
                casos[i] = casos[i] with { Cargas = casos[i].Cargas.Concat(cargas).ToList() };
            else
                casos.Add(c with { Cargas = cargas });
        }

        var planos = m.Planos.ToList();
        foreach (var plano in outro.Planos.Where(p => planos.All(q => q.Nome != p.Nome)))
            planos.Add(plano with { Origem = t.Aplicar(plano.Origem), U = t.Linear(plano.U), V = t.Linear(plano.V) });

        var r = (m with { Nos = nos, Barras = barras, Grupos = grupos, Casos = casos, Planos = planos }).Normalizado().Normalizado;
        var selNos = outro.Nos.Select(n => NoEm(r, t.Aplicar(n.Posicao))).Where(k => k >= 0).ToHashSet();
        var selBarras = outro.Barras.SelectMany(b =>
            BarrasSobre(r, t.Aplicar(outro.Nos[b.A].Posicao), t.Aplicar(outro.Nos[b.B].Posicao))).ToHashSet();
        return new EdicaoLivre(r, new Selecao(selNos, selBarras));
    }
    #endregion

    #region Barras que passam por um ponto
    /// <summary>
    /// <b>Barras que ficam inteiras sobre o segmento</b> de <paramref name="a"/> a <paramref name="b"/>: as duas
    /// pontas da barra caem nele.
    /// </summary>
    public static IEnumerable<int> BarrasSobre(ModeloLivre m, Vetor3 a, Vetor3 b)
    {
        Vetor3 d = b - a;
        double l2 = d.Ponto(d);
        // A segment of zero length yields no bars at all.
        if (l2 < 1e-18) yield break;
        for (int i = 0; i < m.Barras.Count; i++)
            if (Sobre(m.Nos[m.Barras[i].A].Posicao) && Sobre(m.Nos[m.Barras[i].B].Posicao))
                yield return i;

        bool Sobre(Vetor3 p)
        {
            double t = (p - a).Ponto(d) / l2;
            // A bar end must project within the segment, with 1e-9 of slack, and lie within Tol of
            // it.
            if (t < -1e-9 || t > 1 + 1e-9) return false;
            return (p - (a + t * d)).Comprimento < Tol;
        }
    }

    private static Selecao DeBarras(IEnumerable<int> barras) => Selecao.DeBarras(barras);
    #endregion
}

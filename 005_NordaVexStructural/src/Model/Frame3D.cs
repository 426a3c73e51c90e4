using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Model;

/// <summary>
/// Pórtico tridimensional: nós com seis graus de liberdade, barras de seção constante com as mesmas
/// dezoito posições de liberação do elemento de viga 3D, casos e combinações de carga.
/// O modelo não sabe o que é um pilar nem uma viga: quem pede esse tipo de análise é o revisor.
/// </summary>
public sealed class Frame3D
{
    /// <summary>
    /// Ids start at 1 and are never reused: removing a node from the list leaves a gap rather than
    /// renumbering.
    /// </summary>
    private int _proximoNo = 1;
    private int _proximaBarra = 1;

    public List<No3D> Nos { get; } = new();
    public List<Barra3D> Barras { get; } = new();
    public List<CasoDeCarga3D> Casos { get; } = new();

    public No3D AcrescentarNo(double x, double y, double z, Apoio3D? apoio = null, string rotulo = "")
    {
        No3D n = new() { Id = _proximoNo++, X = x, Y = y, Z = z, Rotulo = rotulo };
        if (apoio is not null) n.Apoio = apoio.Value;
        Nos.Add(n);
        return n;
    }

    /// <summary>
    /// Nó nas coordenadas dadas: reaproveita o existente, dentro de <paramref name="tolerancia"/>.
    /// É assim que o importador do SAP amarra os nós espalhados entre as tabelas do arquivo.
    /// </summary>
    public No3D NoEm(double x, double y, double z, double tolerancia = 1e-6)
    {
        // Returns the first node within tolerance on all three axes, by list order, so with
        // overlapping nodes the earliest one wins. Each call is a linear scan of all nodes.
        foreach (No3D n in Nos)
            if (Math.Abs(n.X - x) < tolerancia && Math.Abs(n.Y - y) < tolerancia && Math.Abs(n.Z - z) < tolerancia)
                return n;
        return AcrescentarNo(x, y, z);
    }

    public Barra3D AcrescentarBarra(No3D a, No3D b, SteelProfile perfil, PapelDaBarra papel = PapelDaBarra.Outro, Vetor3? referencia = null)
    {
        Barra3D m = new() { Id = _proximaBarra++, Inicio = a, Fim = b, Perfil = perfil, Papel = papel, Referencia = referencia };
        Barras.Add(m);
        return m;
    }

    /// <summary>Barra com rigidezes informadas direto: é o caminho de quem sai do AutoCAD, do SAP ou do ETABS,
    /// que já calcularam as propriedades da seção e não têm a geometria de um perfil guardada.</summary>
    public Barra3D AcrescentarBarra(No3D a, No3D b, RigidezDaBarra rigidez, PapelDaBarra papel = PapelDaBarra.Outro, Vetor3? referencia = null)
    {
        Barra3D m = new() { Id = _proximaBarra++, Inicio = a, Fim = b, Rigidez = rigidez, Papel = papel, Referencia = referencia };
        Barras.Add(m);
        return m;
    }

    public CasoDeCarga3D Caso(CasoDeCarga caso)
    {
        // Lookup is by equality of the case object, so asking twice for the same case returns the
        // one already registered instead of a duplicate.
        CasoDeCarga3D? existente = Casos.FirstOrDefault(c => c.Caso == caso);
        if (existente is not null) return existente;
        CasoDeCarga3D novo = new() { Caso = caso };
        Casos.Add(novo);
        return novo;
    }

    public CasoDeCarga3D Caso(TipoDeCarga tipo, string nome)
    {
        // Here the match is by name only: an existing case with this name is returned even if its
        // type differs from the one passed.
        CasoDeCarga3D? caso = Casos.FirstOrDefault(c => c.Caso.Nome == nome);
        return caso is not null ? caso : Caso(new CasoDeCarga { Tipo = tipo, Nome = nome });
    }

    /// <summary>Os casos do modelo, em ordem: é a lista que a combinação e o envelope usam.</summary>
    public IReadOnlyList<CasoDeCarga> CasosParaCombinar => Casos.Select(c => c.Caso).ToList();

    public int GrausDeLiberdade => Nos.Count * 6;

    /// <summary>Diagnóstico antes da análise: o que ainda impede o modelo de ser resolvido, em português.
    /// No tridimensional os movimentos de corpo rígido são seis.</summary>
    public string? Problema()
    {
        if (Nos.Count < 2) return "O modelo precisa de pelo menos dois nós.";
        if (Barras.Count < 1) return "O modelo não tem barra nenhuma.";

        // Counts locked degrees of freedom plus spring directions with positive stiffness on free
        // degrees; a spring on an already locked degree is not counted twice. Fewer than six
        // cannot stop all rigid-body motion in space.
        int vinculos = Nos.Sum(n => n.Apoio.Travados + (n.Mola is MolaDeApoio3D mola ? Enumerable.Range(0, 6).Count(g => !n.Apoio.Trava(g) && mola.De(g) > 0) : 0));
        if (vinculos == 0) return "A estrutura não tem apoio nenhum — ela flutuaria.";
        if (vinculos < 6) return "A estrutura tem menos de seis vínculos: no espaço ela ainda pode transladar ou girar como um corpo rígido.";

        HashSet<int> emUso = new();
        foreach (Barra3D barra in Barras)
        {
            // The checks stop at the first problem, so only one message is returned even if
            // several apply.
            if (barra.Inicio == barra.Fim) return $"A barra {barra.Id} começa e termina no mesmo nó.";
            if (barra.Comprimento < 1e-9) return $"A barra {barra.Id} tem comprimento nulo.";
            emUso.Add(barra.Inicio.Id);
            emUso.Add(barra.Fim.Id);
        }
        foreach (No3D n in Nos)
            if (!emUso.Contains(n.Id)) return $"O nó {n.Id} não pertence a barra nenhuma.";

        return null;
    }

    /// <summary>
    /// Pórtico plano lido como pórtico tridimensional: os nós ganham Y = 0 com os graus de liberdade fora do plano
    /// travados, e as barras preservam as rótulas e as cargas de cada caso — com carga local rotacionada pelo ângulo da barra.
    /// </summary>
    public static Frame3D DoPortico(Frame2D portico)
    {
        Frame3D m = new();
        Dictionary<int, No3D> nos = new();
        Dictionary<Barra, Barra3D> barras;

        foreach (No no in portico.Nos)
        {
            // The plane's X stays X and the plane's Y becomes the 3D Z, with the 3D Y fixed at 0.
            No3D no3 = m.AcrescentarNo(no.X, 0, no.Y, rotulo: no.Rotulo);
            // The out-of-plane translation Y and rotations Rx and Rz are always locked; the plane
            // rotation maps to the 3D Y rotation slot.
            no3.Apoio = new Apoio3D(no.Apoio.X, true, no.Apoio.Y, true, no.Apoio.Rz, true);
            nos[no.Id] = no3;
        }

        barras = new();
        foreach (Barra barra in portico.Barras)
        {
            Barra3D barra3 = m.AcrescentarBarra(nos[barra.Inicio.Id], nos[barra.Fim.Id], barra.Perfil, barra.Papel);
            // O pórtico plano só libera o momento z.
            if (barra.RotulaNoInicio) barra3.LiberacoesNoInicio = Liberacao.Mz;
            if (barra.RotulaNoFim) barra3.LiberacoesNoFim = Liberacao.Mz;
            barras[barra] = barra3;
        }

        foreach (CasoDeCarga caso in portico.Casos)
        {
            CasoDeCarga3D caso3 = m.Caso(caso);
            foreach (CargaNodal nodal in caso.Nodais)
                caso3.Nodal(nos[nodal.No.Id], new Vetor3(nodal.Fx, 0, nodal.Fy), new Vetor3(0, -nodal.Mz, 0));
            foreach (CargaDistribuida carga in caso.Distribuidas)
            {
                Barra barra = carga.Barra;
                // For a local load the direction is rotated by the bar angle: at 90° a transversal
                // load points along (-1, 0, 0) and an axial one along (0, 0, 1).
                double cos = Math.Cos(barra.Angulo), sen = Math.Sin(barra.Angulo);
                Vetor3 Direcao() => carga.Referencia == ReferenciaDaCarga.Local
                    ? (carga.Transversal ? new Vetor3(-sen, 0, cos) : new Vetor3(cos, 0, sen))
                    : (carga.Transversal ? Vetor3.EixoZ : Vetor3.EixoX);
                Vetor3 w = Direcao();
                ReferenciaDaCarga3D referencia = carga.Referencia != ReferenciaDaCarga.Local
                    ? ReferenciaDaCarga3D.GlobalNoComprimento
                    : ReferenciaDaCarga3D.Local;
                // The direction is a unit vector, so start and end intensities scale it separately
                // and the shape of the trapezoid is kept.
                caso3.Trapezoidal(barras[barra], carga.WInicio * w, carga.WFim * w, referencia);
            }
            foreach (CargaConcentrada carga in caso.Concentradas)
            {
                Barra barra = carga.Barra;
                double cos = Math.Cos(barra.Angulo), sen = Math.Sin(barra.Angulo);
                Vetor3 transversal = carga.Referencia == ReferenciaDaCarga.Local
                    ? (carga.Transversal ? new Vetor3(-sen, 0, cos) : new Vetor3(cos, 0, sen))
                    : (carga.Transversal ? Vetor3.EixoZ : Vetor3.EixoX);
                // The concentrated load is passed without a reference, so it takes the default
                // global reference; the bar angle is already applied in the vector.
                caso3.Concentrada(barras[barra], carga.Distancia, carga.P * transversal);
            }
        }
        return m;
    }
}

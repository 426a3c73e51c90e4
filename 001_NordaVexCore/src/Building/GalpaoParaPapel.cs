namespace NordaVex.Core.Building;

/// <summary>
/// Os parâmetros do galpão de aço, tais como saem da caixa de diálogo: largura, comprimento, pé-direito, inclinação e o vão
/// entre um pórtico e o outro.
/// </summary>
public sealed class GalpaoParametros
{
    /// <summary>A largura do galpão, em metros: por ela vai a tesoura.</summary>
    public double LarguraM { get; set; } = 10;
    /// <summary>A comprida, em metros: por ela vão os pórticos.</summary>
    public double ComprimentoM { get; set; } = 20;
    /// <summary>Do chão (topo da fundação) até embaixo da tesoura, na cota de face do pilar.</summary>
    public double PeDireitoM { get; set; } = 5.50;
    /// <summary>O vão máximo entre um pórtico e o seguinte, em metros; o real sai do comprimento dividido em baias iguais.</summary>
    public double VaoEntrePorticosM { get; set; } = 5;
    /// <summary>Quantas águas tem a tesoura: uma ou duas.</summary>
    public int Aguas { get; set; } = 2;
    /// <summary>Sobe quanto a cada 100 cm, de um lado para o outro.</summary>
    public double InclinacaoPercentual { get; set; } = 10;
    /// <summary>A seção dos pilares: "20X30".</summary>
    public string SecaoDoPilar { get; set; } = "20X30";
    public bool ComPisoIndustrial { get; set; } = true;
    public bool ComEstacas { get; set; } = true;
    /// <summary>O espaçamento das terças, que é também o dos nós da tesoura, em metros.</summary>
    public double EspacamentoDasTercasM { get; set; } = 2;

    /// <summary>O perfil das barras da tesoura; "" é o padrão do galpão.</summary>
    public string PerfilDaTesoura { get; set; } = "";
    public string PerfilDaTerca { get; set; } = "";

    /// <summary>
    /// O perfil de cada grupo de barras da tesoura.
    /// </summary>
    public IReadOnlyList<PerfilDoGrupo> PerfisDaTesoura { get; set; } = [];

    /// <summary>
    /// Os vãos da tesoura, de um lado ao outro do galpão: vazio ou um item, um vão só; dois ou mais, um galpão geminado.
    /// A soma dos itens tem de bater com a largura.
    /// </summary>
    public IReadOnlyList<double> Vaos { get; set; } = [];

    /// <summary>Os vãos como o desenho os usa: os da tesoura, ou a largura inteira quando não há geminação.</summary>
    public IReadOnlyList<double> VaosEfetivos =>
        Vaos.Count > 1 ? Vaos : [LarguraM];

    /// <summary>O galpão tem mais de um vão de tesoura.</summary>
    public bool Geminado => Vaos.Count > 1;

    /// <summary>Pilares em cada pórtico: um por alinhamento, um a mais que os vãos.</summary>
    public int PilaresPorPortico => VaosEfetivos.Count + 1;

    /// <summary>O eixo de cada alinhamento de pilares, do canto até o fundo, em metros: os apoios e, no galpão geminado, os pilares do meio.</summary>
    public IReadOnlyList<double> AlinhamentosM
    {
        get
        {
            // The first alignment is at 0 and each span adds to the previous one. For example,
            // spans [8, 12] give 0, 8 and 20, which means three columns per frame.
            var eixos = new List<double> { 0 };
            foreach (double vao in VaosEfetivos)
            {
                eixos.Add(eixos[^1] + vao);
            }
            return eixos;
        }
    }

    /// <summary>O mesmo galpão com a tesoura de um vão só, na largura do vão dado, sem platibanda nem puxado.</summary>
    internal GalpaoParametros ComUmVao(double vaoM)
    {
        // This is a shallow copy. Lists, the roof truss and the foundation are shared with the
        // original, so only the fields reassigned below are independent.
        var copia = (GalpaoParametros)MemberwiseClone();
        copia.LarguraM = vaoM;
        copia.Vaos = [];
        // Each span is laid out as a standalone single-span shed, so the parapet and the lean-to
        // belong only to the whole shed.
        copia.PlatibandaM = 0;
        copia.Puxado = null;
        return copia;
    }

    /// <summary>A tesoura de um vão dado: a personalizada esticada até ele, ou a gerada para ele.</summary>
    internal TrussGeometry GeometriaDoVao(double vaoM)
    {
        // A custom truss that is present but empty is ignored, and the generated one is used
        // instead.
        if (TesouraPersonalizada is not { EhVazia: false } tesoura)
        {
            return TrussBuilder.Gerar(ParametrosDoVao(vaoM));
        }

        return tesoura.Esticar(vaoM);
    }

    /// <summary>Os parâmetros da tesoura de um desses vãos; no galpão geminado, sem beiral.</summary>
    internal TrussParameters ParametrosDoVao(double vaoM) =>
        Geminado ? ParametrosDaTesoura with { VaoM = vaoM, BeiralM = 0 }
                 : ParametrosDaTesoura with { VaoM = vaoM };

    /// <summary>A fundação do galpão: o bloco e as estacas.</summary>
    public FundacaoDoGalpaoParametros? Fundacao { get; set; }

    /// <summary>A telha do telhado e do puxado.</summary>
    public TelhaDoGalpao? Telha { get; set; }

    /// <summary>A massa linear das barras da tesoura, em kg por metro.</summary>
    public double MassaDaTesouraKgM { get; set; }

    /// <summary>A massa linear das terças, em kg por metro.</summary>
    public double MassaDaTercaKgM { get; set; }

    /// <summary>A tesoura inteira, como o usuário a desenhou na ferramenta; quando for <see langword="null"/>, o galpão traça a padrão.</summary>
    public TrussParameters? Tesoura { get; set; }

    /// <summary>O desenho da tesoura, as barras e os nós do CAD; quando existe e não está vazio, o galpão o estica até o vão, em vez de traçar a gerada.</summary>
    public TrussGeometry? TesouraPersonalizada { get; set; }

    /// <summary>Os parâmetros da tesoura do galpão: os do usuário, ou os padrão, com a largura, as águas, a inclinação e o espaçamento dos nós do galpão.</summary>
    public TrussParameters ParametrosDaTesoura
    {
        get
        {
            // When the user has drawn no truss, 0.2 m is the default height at the support.
            var tesoura = this.Tesoura ?? new TrussParameters { AlturaNoApoioM = 0.2 };
            // The shed's width, pitch count, slope and purlin spacing always replace the values in
            // the user's truss, so the two stay consistent.
            return tesoura with
            {
                VaoM = LarguraM, Aguas = Aguas,
                InclinacaoPercentual = InclinacaoPercentual, EspacamentoDosNosM = EspacamentoDasTercasM,
            };
        }
    }

    /// <summary>
    /// A geometria da tesoura a repetir nos pórticos: o que o usuário desenhou na ferramenta, esticado até a largura, ou a gerada de
    /// <see cref="ParametrosDaTesoura"/>.
    /// </summary>
    public TrussGeometry GeometriaDaTesoura
    {
        get
        {
            if (TesouraPersonalizada is not { EhVazia: false } tesoura)
            {
                return TrussBuilder.Gerar(ParametrosDaTesoura);
            }

            // The custom drawing is stretched to the full width. For a single span within a twin
            // shed, use GeometriaDoVao instead.
            return tesoura.Esticar(LarguraM);
        }
    }

    /// <summary>O puxado: uma água a mais de um lado, com os pilares a mais que ela apoia.</summary>
    public PuxadoDoGalpaoParametros? Puxado { get; set; }

    /// <summary>A altura da platibanda acima do pé-direito, em metros.</summary>
    public double PlatibandaM { get; set; }

    /// <summary>Pórticos ao longo do comprimento: um a mais que as baias.</summary>
    public int NumeroDePorticos => NumeroDeBaias + 1;

    /// <summary>Quantas baias o comprimento dá sem passar do vão entre pórticos; pelo menos uma.</summary>
    public int NumeroDeBaias =>
        VaoEntrePorticosM > 1e-9 ? System.Math.Max(1, (int)System.Math.Ceiling(ComprimentoM / VaoEntrePorticosM - 1e-9)) : 1;

    /// <summary>O espaçamento entre pórticos com que o galpão ficou, em metros.</summary>
    public double EspacamentoRealM => ComprimentoM / NumeroDeBaias;

    /// <summary>
    /// This counts every alignment of every frame, including the inner columns of a twin shed. The
    /// lean-to's outer columns are not included.
    /// </summary>
    public int NumeroDePilares => NumeroDePorticos * PilaresPorPortico;

    /// <summary>Por que o galpão ainda não dá para montar, com a mensagem pronta para o usuário; nulo se não houver nada a corrigir.</summary>
    public string? Problema()
    {
        // Only the first failed check is reported, in this order. Later limits assume the earlier
        // ones already passed.
        if (LarguraM < 2 || ComprimentoM < 2)
        {
            return "A largura e o comprimento têm de ter pelo menos 2 m.";
        }
        if (LarguraM > 60 || ComprimentoM > 300)
        {
            return "Galpão acima de 60 × 300 m foge do que este gerador cobre.";
        }
        if (PeDireitoM is < 2 or > 20)
        {
            return "O pé-direito tem de ficar entre 2 e 20 m.";
        }
        if (VaoEntrePorticosM < 1)
        {
            return "O vão entre pórticos tem de ter pelo menos 1 m.";
        }
        if (InclinacaoPercentual is < 0 or > 100)
        {
            return "A inclinação tem de ficar entre 0 e 100%.";
        }
        if (Aguas is not (1 or 2))
        {
            return "O galpão sai com uma ou com duas águas.";
        }
        // Spans are checked only when there are two or more. A single item is not compared with
        // the width, because it is ignored.
        if (Vaos.Count > 1)
        {
            if (Vaos.Any(v => v < 2))
            {
                return "Cada vão do galpão geminado tem de ter pelo menos 2 m.";
            }
            // The 1e-6 tolerance absorbs floating-point rounding in the sum of the spans.
            if (System.Math.Abs(Vaos.Sum() - LarguraM) > 1e-6)
            {
                return $"A soma dos vãos ({Vaos.Sum():0.##} m) tem de ser a largura do galpão ({LarguraM:0.##} m).";
            }
        }

        if (PlatibandaM is < 0 or > 4)
        {
            return "A platibanda tem de ter de 0 a 4 m acima do pé-direito.";
        }

        if (Puxado is { Lado: var lado, LarguraM: var largura } puxado)
        {
            if (lado is not (0 or 1))
            {
                return "O puxado fica de um lado (0) ou do outro (1) do galpão.";
            }
            if (largura is < 1 or > 12)
            {
                return "O puxado tem de sair de 1 a 12 m do pilar do galpão.";
            }
            // The outer column is the inner height less width × slope / 100. For example, 4 m less
            // 6 m at 10% leaves 3.40 m.
            if (puxado.AlturaDoPilarDeForaM < 1)
            {
                return "O pilar de fora do puxado ficaria com menos de 1 m: aumente a cota do apoio ou diminua a inclinação.";
            }
        }

        return null;
    }
}

/// <summary>O galpão montado: as contagens, as áreas e os elementos.</summary>
public sealed class GalpaoResultado
{
    public required GalpaoParametros Parametros { get; init; }
    public int Porticos { get; init; }
    public int Pilares { get; init; }
    public int Estacas { get; init; }
    public int Tesouras { get; init; }
    public int Tercas { get; init; }
    /// <summary>A área de cobertura, medida na inclinação.</summary>
    public double AreaDeCoberturaM2 { get; init; }
    /// <summary>A área em planta.</summary>
    public double AreaEmPlantaM2 { get; init; }
    public double CumeeiraM { get; init; }
    /// <summary>A altura da cumeeira, em metros.</summary>
    public double AlturaDaCumeeiraM { get; init; }
    /// <summary>O tipo das barras da tesoura.</summary>
    public required ElementType? TipoDaTesoura { get; init; }
    /// <summary>O tipo dos pilares.</summary>
    public required ElementType TipoDoPilar { get; init; }
    public List<BuildingElement> Elementos { get; } = new();
}

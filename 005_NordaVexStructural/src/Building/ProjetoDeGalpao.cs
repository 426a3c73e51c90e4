using NordaVex.Core.Building;
using NordaVex.Core.Hidro;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// Tudo que entra num projeto de galpão: a largura, os vãos, o pé-direito,
/// a tesoura, a cobertura, o vento e o material.
///
/// É a "fachada" do projeto: quem calcula, quem gera o modelo 3D e quem
/// relata trabalha com isto, e não com os parâmetros de cada peça.
/// Todos os valores estão em metros e em quilonewtons.
///
/// Quando <see cref="Vaos"/> tem mais de um vão o galpão é o que as
/// normas chamam de <b>geminado</b>: coberturas idênticas lado a lado.
/// </summary>
public sealed record ProjetoDeGalpao
{
    /// <summary>A largura do galpão, em metros.</summary>
    public double LarguraM { get; init; } = 15.0;

    /// <summary>
    /// Os vãos do galpão, em metros — um por vão do geminado.
    /// Vazio: vale a <see cref="LarguraM"/> sozinha.
    /// </summary>
    public IReadOnlyList<double> Vaos { get; init; } = [];

    /// <summary>
    /// <c>true</c> quando o galpão sai em vários vãos lado a lado.
    /// </summary>
    public bool Geminado => Vaos.Count > 1;

    /// <summary>
    /// Os vãos de verdade deste projeto: o que tiver em <see cref="Vaos"/>,
    /// ou o único vão de <see cref="LarguraM"/>.
    /// </summary>
    public IReadOnlyList<double> VaosEfetivos => Geminado ? Vaos : [LarguraM];

    /// <summary>Pilares por pórtico: um em cada eixo entre vãos, mais os dois das paredes.</summary>
    public int PilaresPorPortico => VaosEfetivos.Count + 1;

    /// <summary>Pilares do galpão inteiro, multiplicado pelos pórticos em paralelo.</summary>
    public int NumeroDePilares => PilaresPorPortico * NumeroDePorticos;

    /// <summary>O vão do galpão — o maior deles no geminado.</summary>
    public double MaiorVaoM => VaosEfetivos.Max();

    /// <summary>O comprimento do galpão, em metros.</summary>
    public double ComprimentoM { get; init; } = 30.0;

    /// <summary>
    /// O pé-direito do galpão, em metros.
    /// </summary>
    public double PeDireitoM { get; init; } = 5.5;

    /// <summary>O vão entre pórticos, em metros; o comprimento se divide em baias iguais (ver <see cref="EspacamentoRealM"/>).</summary>
    public double VaoEntrePorticosM { get; init; } = 5.0;

    /// <summary>Uma água ou duas.</summary>
    public int Aguas { get; init; } = 2;

    /// <summary>A inclinação da vertente, em porcentagem de rampa (10% ≈ 5,7°).</summary>
    public double InclinacaoPercentual { get; init; } = 10.0;

    /// <summary>O espaçamento das terças, em metros.</summary>
    public double EspacamentoDeTercasM { get; init; } = 1.42;

    /// <summary>A altura da tesoura no apoio, em metros.</summary>
    public double AlturaNoApoioM { get; init; } = 0.5;

    /// <summary>
    /// Os parâmetros da tesoura (forma, beiral, cocho…); o vão, as águas,
    /// a inclinação, a altura no apoio e o espaçamento dos nós vêm do
    /// projeto (ver <see cref="ParametrosDaTesoura"/>).
    /// </summary>
    public TrussParameters Tesoura { get; init; } = new();

    /// <summary>
    /// Uma tesoura desenhada à mão, esticada para cada vão.
    /// <b>Nula: gera-se a treliça pelos parâmetros.</b>
    /// </summary>
    public TrussGeometry? TesouraPersonalizada { get; init; }

    /// <summary>
    /// Como a tesoura se liga ao pilar: rígida ou rotulada.
    /// </summary>
    public LigacaoTesouraPilar Ligacao { get; init; }

    /// <summary>O peso próprio da cobertura (chapas, terças e isolamento), em kN/m².</summary>
    public double PesoDaCoberturaKnM2 { get; init; } = 0.10;

    /// <summary>A sobrecarga de pessoas, em kN/m².</summary>
    public double SobrecargaKnM2 { get; init; } = 0.25;

    /// <summary>O que os painéis solares pesam a mais, em kN/m².</summary>
    public double PaineisSolaresKnM2 { get; init; }

    /// <summary>O peso do forro (e o que sustenta), em kN/m².</summary>
    public double ForroKnM2 { get; init; }

    /// <summary>Carga pendurada na tesoura, em kN no total.</summary>
    public double CargaPenduradaKn { get; init; }

    /// <summary>
    /// Onde penduramos a carga, em metros.
    /// </summary>
    public double PosicaoDaCargaPenduradaM { get; init; }

    /// <summary>O vento do projeto.</summary>
    public DadosDeVento Vento { get; init; } = new();

    /// <summary>
    /// Os Cpe que o projetista trocou, pela chave do item — os que
    /// ficarem de fora valem o da norma. Vazio: vale a norma sozinha.
    /// </summary>
    public IReadOnlyDictionary<string, double> CpeEditados { get; init; } =
        new Dictionary<string, double>();

    /// <summary>
    /// O aço dos perfis do galpão.
    /// </summary>
    public SteelGrade AcoDosPerfis { get; init; } = SteelGrade.A36;

    /// <summary>
    /// Os perfis escolhidos à mão, por grupo de peças (banzos,
    /// diagonais, montantes…). O que ficar de fora o projeto escolhe.
    /// </summary>
    public IReadOnlyDictionary<string, SteelProfile> PerfisFixos { get; init; } =
        new Dictionary<string, SteelProfile>();

    /// <summary>
    /// Os tipos de perfil permitidos, por grupo de peças — o projeto
    /// escolhe só entre os que o engenheiro deixou marcado.
    /// </summary>
    public IReadOnlyDictionary<string, TiposDePerfil> TiposPorGrupo { get; init; } =
        new Dictionary<string, TiposDePerfil>();

    /// <summary>
    /// Os perfis permitidos por grupo de peças. O grupo sem lista usa o
    /// padrão (<see cref="PerfisPadraoDo"/>); <see cref="UsarListaDaFabrica"/>
    /// <c>false</c> dispensa a lista de todos.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> PerfisPermitidos { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// True by default; kept as an input of the design and not checked in Problema.
    /// </summary>
    public bool EncaixeNoBanzo { get; init; } = true;

    /// <summary>
    /// Usar a lista de perfis que vem do fabricante.
    /// Tirando a lista, qualquer perfil entra na otimização.
    /// </summary>
    public bool UsarListaDaFabrica { get; init; } = true;

    /// <summary>
    /// O perfil próprio da terça; <c>null</c> mantém o perfil escolhido
    /// à revelia.
    /// </summary>
    public SteelProfile? PerfilDaTerca { get; init; }

    /// <summary>
    /// <c>true</c>: a terça é contínua sobre os apoios; <c>false</c>: cada
    /// tramo apoia por si só.
    /// </summary>
    public bool TercaContinua { get; init; } = true;

    /// <summary>
    /// <c>true</c>: as terças pousam em cima do banzo.
    /// </summary>
    public bool TercaSobreOBanzo { get; init; } = true;

    /// <summary>
    /// True by default; kept as an input of the design and not checked in Problema.
    /// </summary>
    public bool BanzoComAlmaHorizontal { get; init; } = true;

    /// <summary>
    /// <c>true</c>: o topo do pilar fica travado fora do plano do pórtico.
    /// </summary>
    public bool TopoDoPilarTravadoEmZ { get; init; }

    /// <summary>
    /// Quantas linhas de corrente entram em cada vão. Negativo manda a
    /// conta (ver <see cref="LinhasDeCorrenteEfetivas"/>).
    /// </summary>
    public int LinhasDeCorrente { get; init; } = -1;

    /// <summary>
    /// De quantas em quantas terças entra um par de mãos francesas.
    /// </summary>
    public int MaosFrancesasACadaTercas { get; init; } = 2;

    /// <summary>
    /// O tipo de pilar (pré-moldado de concreto por padrão).
    /// </summary>
    public TipoDePilar TipoDePilar { get; init; } = TipoDePilar.PreMoldadoDeConcreto;

    /// <summary>A espessura B do pilar pré-moldado, em metros (20 cm por padrão).</summary>
    public double PilarBM { get; init; } = 0.20;

    /// <summary>A altura H do pilar pré-moldado, em metros (30 cm por padrão).</summary>
    public double PilarHM { get; init; } = 0.30;

    /// <summary>O concreto do pilar pré-moldado.</summary>
    public ConcreteGrade ConcretoDoPilar { get; init; } = ConcreteGrade.C35;

    /// <summary>O concreto do pilar na idade de içamento.</summary>
    public ConcreteGrade ConcretoNaIdadeDeIcamento { get; init; } = ConcreteGrade.C20;

    /// <summary>O aço da armadura do pilar pré-moldado (CA-50 ou CA-60).</summary>
    public RebarGrade AcoDaArmadura { get; init; } = RebarGrade.Ca50;

    /// <summary>A durabilidade do pilar: classe de agressividade do ambiente (NBR 6118) e controle do cobrimento.</summary>
    public DadosDeDurabilidade Durabilidade { get; init; } =
        new(ClasseDeAgressividade.II, ControleDoCobrimento.Fabrica, true);
    /// <summary>
    /// Has no initializer, so it holds the default of DadosDeIncendio until a caller sets it.
    /// </summary>
    public DadosDeIncendio Incendio { get; init; }

    /// <summary>
    /// A calha e o dreno do galpão.
    /// </summary>
    public DadosDaCalha Calha { get; init; } = new(
        "", 0.0, 0.400, 0.150, 0.005, 2);

    /// <summary>
    /// A umidade relativa do ambiente, em porcentagem.
    /// </summary>
    public double UmidadeRelativaPercentual { get; init; } = 75.0;

    /// <summary>
    /// A idade do concreto no carregamento, em dias.
    /// </summary>
    public double IdadeNoCarregamentoDias { get; init; } = 30.0;

    /// <summary>
    /// A interface do cálice (NBR 6118).
    /// </summary>
    public InterfaceDoCalice InterfaceDoCalice { get; init; } =
        InterfaceDoCalice.LisaOuComChaves;

    /// <summary>
    /// O coeficiente de fluência do concreto: <c>null</c> (o padrão)
    /// manda a conta; um número o substitui.
    /// </summary>
    public double? CoeficienteDeFluencia { get; init; }

    /// <summary>
    /// <c>true</c>: há contraventamento nas paredes; <c>false</c>: sem
    /// contraventamento.
    /// </summary>
    public bool ContraventamentoNasParedes { get; init; } = true;

    /// <summary>
    /// <c>true</c>: a base do pilar é engastada; <c>false</c>: rotulada.
    /// </summary>
    public bool BaseEngastada { get; init; } = true;

    /// <summary>
    /// O comprimento de travamento do pilar fora do pórtico, em metros.
    /// </summary>
    public double TravamentoDoPilarM { get; init; }

    /// <summary>
    /// <c>true</c>: o pilar vai fundado em estacas.
    /// </summary>
    public bool ComEstacas { get; init; } = true;

    /// <summary>O diâmetro da estaca, em metros (0,50 m por padrão).</summary>
    public double DiametroDaEstacaM { get; init; } = 0.5;

    /// <summary>O comprimento enterrado da estaca, em metros.</summary>
    public double ProfundidadeDaEstacaM { get; init; } = 2.0;

    /// <summary>A carga admissível da estaca (compressão), em kN.</summary>
    public double CargaAdmissivelDaEstacaKn { get; init; }

    /// <summary>
    /// As leituras SPT da sondagem do terreno.
    /// </summary>
    public IReadOnlyList<LeituraSpt> Sondagem { get; init; }

    /// <summary>O tipo de estaca da conta.</summary>
    public TipoDeEstaca TipoDeEstaca { get; init; }

    /// <summary>
    /// <c>true</c>: fechamento em placas de concreto entre os pilares.
    /// </summary>
    public bool FechamentoEmPlacas { get; init; }

    /// <summary>A altura da placa do fechamento, em metros.</summary>
    public double AlturaDaPlacaM { get; init; } = 2.5;

    /// <summary>A espessura da placa do fechamento, em metros.</summary>
    public double EspessuraDaPlacaM { get; init; }

    /// <summary>O divisor do limite de deslocamento horizontal da norma para o topo dos pilares.</summary>
    public const double DivisorDaNormaParaOTopo = 300.0;

    /// <summary>O divisor do limite de deslocamento horizontal no nível da ponte rolante.</summary>
    public const double DivisorNoNivelDaPonte = 500.0;

    /// <summary>
    /// O divisor do limite de deslocamento horizontal; <c>300</c> é o da
    /// norma para o topo dos pilares, e <c>500</c> o do nível da ponte rolante.
    /// </summary>
    public double DivisorDoDeslocamentoHorizontal { get; init; } = DivisorDaNormaParaOTopo;

    /// <summary>
    /// O divisor do limite da flecha da terça (<c>250</c> por padrão).
    /// </summary>
    public double DivisorDaFlechaDaTerca { get; init; } = 250.0;

    /// <summary>
    /// O acréscimo, em porcentagem, do peso das ligações.
    /// </summary>
    public double AcrescimoDeLigacoesPercentual { get; init; } = 10.0;

    /// <summary>
    /// Como as diagonais se ligam aos nós do banzo.
    /// </summary>
    public LigacaoDosNos LigacaoDosNos { get; init; }

    /// <summary>
    /// Em quantas peças a tesoura sai (zero: pelo caminhão).
    /// </summary>
    public int PecasDaTesoura { get; init; }

    /// <summary>
    /// Como as peças da tesoura se unem.
    /// </summary>
    public UniaoDasPecas UniaoDasPecas { get; init; }

    /// <summary>Classe de resistência dos parafusos da treliça (ASTM A325 ou A490).</summary>
    public string ClasseDoParafuso { get; init; } = "ASTM A325";

    /// <summary>Diâmetro nominal dos parafusos da treliça, em milímetros.</summary>
    public double DiametroDoParafusoMm { get; init; }

    /// <summary>Eletrodo das soldas.</summary>
    public string Eletrodo { get; init; } = "E70XX";

    /// <summary>A ponte rolante, se o galpão tiver uma. <c>null</c>, não tem.</summary>
    public DadosDaPonte? Ponte { get; init; }

    /// <summary>O mezanino, se o projeto tiver um. <c>null</c>, não tem.</summary>
    public DadosDoMezanino? Mezanino { get; init; }

    /// <summary>A platibanda, se o projeto tiver uma. <c>null</c>, não tem.</summary>
    public DadosDaPlatibanda? Platibanda { get; init; }

    /// <summary>O puxado, se o projeto tiver um. <c>null</c>, não tem.</summary>
    public DadosDoPuxado? Puxado { get; init; }

    /// <summary>A altura do pilar, em metros: o pé-direito mais a platibanda, se tiver uma.</summary>
    public double AlturaDoPilarM => PeDireitoM + (Platibanda?.AlturaM ?? 0.0);

    /// <summary>
    /// O divisor do deslocamento horizontal usado na conta.
    /// </summary>
    public double DivisorDoDeslocamentoEfetivo => DivisorDoDeslocamentoHorizontal;

    /// <summary>Baias: vãos de <see cref="VaoEntrePorticosM"/>, no mínimo um.</summary>
    public int NumeroDeBaias => VaoEntrePorticosM > 1e-9
        ? Math.Max(1, (int)Math.Ceiling(ComprimentoM / VaoEntrePorticosM - 1e-9))
        : 1;

    /// <summary>Pórticos em paralelo (um a mais que as baias).</summary>
    public int NumeroDePorticos => NumeroDeBaias + 1;

    /// <summary>O espaçamento real entre os pórticos: o comprimento dividido em baias iguais.</summary>
    public double EspacamentoRealM => ComprimentoM / NumeroDeBaias;

    /// <summary>A inclinação em graus, como a tesoura vê.</summary>
    public double InclinacaoGraus => Nbr6123.GrausDaInclinacao(InclinacaoPercentual);

    /// <summary>
    /// <c>true</c> quando a tesoura é a <b>alma cheia</b>. Nesse caso
    /// <see cref="Ligacao"/> não vale: a ligação é rígida.
    /// </summary>
    public bool AlmaCheia =>
        TesouraPersonalizada == null && Tesoura.Forma == FormaDaTesoura.AlmaCheia;

    /// <summary>
    /// A ligação de fato usada na conta e no desenho: rígida quando a alma
    /// é cheia, rotulada quando o pilar é pré-moldado de concreto; a
    /// escolhida, em todos os outros casos.
    /// </summary>
    public LigacaoTesouraPilar LigacaoEfetiva =>
        AlmaCheia ? LigacaoTesouraPilar.Rigida
        : TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? LigacaoTesouraPilar.Rotulada
        : Ligacao;

    /// <summary>
    /// As linhas de corrente de cada vão: as escolhidas, ou, com
    /// <see cref="LinhasDeCorrente"/> negativo, uma com o espaçamento
    /// entre pórticos em até 5,5 m, duas em até 8 m, três daí em diante.
    /// </summary>
    public int LinhasDeCorrenteEfetivas =>
        LinhasDeCorrente >= 0 ? LinhasDeCorrente
        : EspacamentoRealM <= 5.5 ? 1
        : EspacamentoRealM <= 8.0 ? 2 : 3;

    /// <summary>
    /// Os parâmetros da tesoura com o vão, as águas, a inclinação, a altura
    /// no apoio e o espaçamento dos nós do projeto.
    /// </summary>
    public TrussParameters ParametrosDaTesoura => Tesoura with
    {
        VaoM = LarguraM,
        Aguas = Aguas,
        InclinacaoPercentual = InclinacaoPercentual,
        AlturaNoApoioM = AlturaNoApoioM,
        EspacamentoDosNosM = EspacamentoDeTercasM,
    };

    /// <summary>
    /// A geometria da tesoura. Num galpão geminado sai uma por vão, lado a
    /// lado, sem beiral nem cocho.
    /// </summary>
    public TrussGeometry GeometriaDaTesoura
    {
        // Each read builds the truss anew from the current inputs; callers that need it repeatedly
        // should keep the result.
        get
        {
            // A single span uses LarguraM directly; Vaos is ignored even when it holds exactly one
            // value.
            if (!Geminado)
            {
                var curva = TesouraPersonalizada;
                // A hand-drawn truss that is empty counts as absent, so the truss is generated
                // from the parameters instead.
                return curva is { EhVazia: false }
                    ? curva.Esticar(LarguraM)
                    : TrussBuilder.Gerar(ParametrosDaTesoura);
            }

            // Beiral e cocho são do projeto, não de cada vão: cada tesoura sai
            // sem eles.
            var semBorda = ParametrosDaTesoura with { BeiralM = 0, CochoLarguraM = 0 };
            // Every span gets its own truss, stretched from the hand-drawn one or generated with
            // that span as VaoM, and the pieces are joined side by side in the order of Vaos.
            var ladoALado = TrussGeometry.LadoALado(Vaos.Select(v =>
                TesouraPersonalizada is { EhVazia: false } curva
                    ? curva.Esticar(v)
                    : TrussBuilder.Gerar(semBorda with { VaoM = v })).ToList());

            // The warning is added only when the project asked for an eaves or gutter width, since
            // each twin truss is built with both at zero; a single-span building keeps them.
            return Tesoura.BeiralM > 1e-9 || Tesoura.CochoLarguraM > 1e-9
                ? ladoALado with
                {
                    Avisos =
                    [
                        .. ladoALado.Avisos,
                        "Galpão geminado: o beiral e o cocho da calha ficam de fora nesta versão.",
                    ],
                }
                : ladoALado;
        }
    }

    /// <summary>A altura total do galpão: o pé-direito mais o ponto mais alto da tesoura.</summary>
    public double AlturaTotalM
    {
        get
        {
            // The geometry is rebuilt on every read, since GeometriaDaTesoura is computed and not
            // stored.
            var geometria = GeometriaDaTesoura;
            // An empty geometry adds nothing, and a truss entirely below zero adds nothing either,
            // so the total height never falls below the clear height.
            return PeDireitoM + (geometria.EhVazia ? 0.0 : Math.Max(0.0, geometria.MaxY));
        }
    }

    /// <summary>
    /// A altura do pilar sobre a largura do galpão (zero sem largura).
    /// </summary>
    public double AlturaSobreLargura =>
        LarguraM > 1e-9 ? AlturaDoPilarM / LarguraM : 0.0;

    /// <summary>O nome do grupo de peças dos pilares.</summary>
    public const string GrupoDosPilares = "Pilares";

    /// <summary>
    /// Os tipos admitidos de perfil de um grupo de peças quando não foi
    /// pedido outro.
    /// </summary>
    public static TiposDePerfil TiposPadraoDo(string grupo) => grupo switch
    {
        "Banzo superior" or "Banzo inferior" =>
            TiposDePerfil.USimples | TiposDePerfil.Ue
            | TiposDePerfil.CaixaDeU | TiposDePerfil.DuplaCantoneira,

        "Viga" or "Mísula" or "Mísula da cumeeira" => TiposDePerfil.PerfilI,

        GrupoDosPilares => TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI,

        "Puxado — viga" => TiposDePerfil.Ue | TiposDePerfil.TuboRetangular
            | TiposDePerfil.PerfilI,

        "Puxado — pilar" => TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI,

        _ => TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.DuplaCantoneira
            | TiposDePerfil.Cantoneira | TiposDePerfil.UEncaixe,
    };

    /// <summary>
    /// A lista padrão de perfis de um grupo quando o projeto não pediu
    /// outra, ou <c>null</c> para os grupos sem lista.
    /// </summary>
    public static IReadOnlyList<string>? PerfisPadraoDo(string grupo) => grupo switch
    {
        "Banzo superior" or "Banzo inferior" => PerfisDaFlex.Banzos,

        "Diagonais" or "Montantes" => PerfisDaFlex.Alma,

        _ => null,
    };

    /// <summary>
    /// Os tipos admitidos de um grupo: os escolhidos, ou o conjunto
    /// <see cref="TiposPadraoDo"/> quando o grupo ainda não tem escolha.
    /// </summary>
    public TiposDePerfil TiposDo(string grupo) =>
        TiposPorGrupo.TryGetValue(grupo, out var tipos) && tipos != TiposDePerfil.Nenhum
            ? tipos : TiposPadraoDo(grupo);

    /// <summary>
    /// A lista de perfis que o grupo usa na otimização, ou <c>null</c>:
    /// nenhuma quando <see cref="UsarListaDaFabrica"/> é <c>false</c> ou a
    /// lista do projeto está vazia, a do projeto quando tem, e por último
    /// a padrão.
    /// </summary>
    public IReadOnlyList<string>? PerfisPermitidosDo(string grupo)
    {
        // With the manufacturer list disabled, every group returns null and any profile enters the
        // optimisation, even groups with their own list.
        if (!UsarListaDaFabrica)
        {
            return null;
        }

        // A group present in PerfisPermitidos with an empty list also returns null, which differs
        // from an absent group, which falls back to the default list.
        return PerfisPermitidos.TryGetValue(grupo, out var lista)
            ? lista.Count > 0 ? lista : null
            : PerfisPadraoDo(grupo);
    }

    /// <summary>
    /// <c>true</c> para todos os grupos, menos as diagonais e os montantes.
    /// </summary>
    public static bool GrupoPrincipal(string grupo) =>
        grupo is not ("Diagonais" or "Montantes");

    /// <summary>
    /// O perfil que o projetista escolheu para o grupo, ou <c>null</c> se
    /// ele ainda não fez essa escolha (o projeto segue pelos critérios).
    /// </summary>
    public SteelProfile? PerfilFixoDo(string grupo) =>
        PerfisFixos.TryGetValue(grupo, out var perfil) ? perfil : null;

    /// <summary>
    /// Checks the inputs in a fixed order and stops at the first failure, so a project with several
    /// errors reports only one at a time.
    /// </summary>
    public string? Problema()
    {
        // Problema returns the message of the first invalid input, or the wind check result at the
        // end; null means every rule shown here passed.
        if (LarguraM is < 4 or > 60)
        {
            return "A largura tem de ficar entre 4 e 60 m.";
        }

        if (ComprimentoM is < 4 or > 300)
        {
            return "O comprimento tem de ficar entre 4 e 300 m.";
        }

        if (PeDireitoM is < 2 or > 20)
        {
            return "O pé-direito tem de ficar entre 2 e 20 m.";
        }

        // Only a lower bound: the bay count is derived from this spacing, and a value of at least
        // 2 m keeps NumeroDeBaias away from its zero-spacing fallback.
        if (VaoEntrePorticosM < 2)
        {
            return "O vão entre pórticos tem de ter pelo menos 2 m.";
        }

        if (Aguas is not (1 or 2))
        {
            return "O galpão sai com uma ou com duas águas.";
        }

        // The crane, parapet and lean-to checks receive this project or run alone, and their
        // message is returned as is; the first failing rule wins, so the order of the checks
        // decides which message the user sees.
        if (Ponte?.Problema(this) is { } problemaDaPonte)
        {
            return problemaDaPonte;
        }

        if (Platibanda?.Problema() is { } problemaDaPlatibanda)
        {
            return problemaDaPlatibanda;
        }

        // A parapet rises above the roof, so a positive eaves width is refused; the gutter trough
        // width is not checked here.
        if (Platibanda is not null && Tesoura.BeiralM > 1e-9)
        {
            return "Com platibanda não há beiral: a parede sobe acima da cobertura. Zere o beiral (o cocho da calha pode ficar).";
        }

        if (Puxado?.Problema(this) is { } problemaDoPuxado)
        {
            return problemaDoPuxado;
        }

        // The mezzanine rules apply only when one is present; a null mezzanine skips them all.
        var mez = Mezanino;
        if (mez is not null)
        {
            if (TipoDePilar != TipoDePilar.PreMoldadoDeConcreto)
            {
                return "O mezanino é pré-moldado e apoia em consolo de concreto: use pilar pré-moldado.";
            }

            // In a twin building the mezzanine sits against an outer wall, so its depth is limited
            // by the first span when IndiceDoLado is zero and by the last span otherwise.
            var vaoDaBorda = Geminado
                ? (mez.IndiceDoLado == 0 ? VaosEfetivos[0] : VaosEfetivos[^1])
                : LarguraM;
            // The mezzanine must be at least 2 m deep and leave at least 1 m of the edge span
            // free; e.g. a 15 m span allows 2 to 14 m.
            if (mez.ProfundidadeM < 2 || mez.ProfundidadeM > vaoDaBorda - 1)
            {
                return Geminado
                    ? $"A profundidade do mezanino tem de ficar entre 2 m e o vão da ponta ({vaoDaBorda:0.##} m) menos 1 m."
                    : "A profundidade do mezanino tem de ficar entre 2 m e a largura do galpão menos 1 m.";
            }

            // The floor level must be at least 2 m high and at least 1 m below the clear height;
            // e.g. a clear height of 5.5 m allows 2 to 4.5 m.
            if (mez.CotaDoPisoM < 2 || mez.CotaDoPisoM > PeDireitoM - 1)
            {
                return "O piso do mezanino tem de ficar entre 2 m e o pé-direito menos 1 m.";
            }

            var p = Ponte;
            // The two corbels are refused when their levels are less than 0.5 m apart, whichever
            // of them is higher.
            if (p is not null && Math.Abs(p.CotaDoApoioM - mez.CotaDoPisoM) < 0.5)
            {
                return "O piso do mezanino está colado ao apoio da ponte rolante: afaste os dois consolos.";
            }
        }

        // Nestas formas a inclinação não conta.
        if (Tesoura.Forma is not (FormaDaTesoura.Plana or FormaDaTesoura.AlmaCheia)
            && InclinacaoPercentual is < 2 or > 100)
        {
            return "A inclinação tem de ficar entre 2 e 100%.";
        }

        if (EspacamentoDeTercasM is < 0.3 or > 3.5)
        {
            return "O espaçamento das terças tem de ficar entre 0,3 e 3,5 m.";
        }

        // These rules apply only when there are two or more spans; a single value in Vaos is not a
        // twin building and is not checked here.
        if (Geminado)
        {
            if (Vaos.Count > 6)
            {
                return "O galpão geminado vai até seis vãos.";
            }

            if (Vaos.Any(v => v is < 4 or > 60))
            {
                return "Cada vão do geminado tem de ficar entre 4 e 60 m.";
            }

            // The sum is compared within 1e-6 m, so spans of 12.5 and 17.5 m require a width of
            // exactly 30 m; this tolerance absorbs floating-point rounding of the sum.
            if (Math.Abs(Vaos.Sum() - LarguraM) > 1e-6)
            {
                return $"No galpão geminado a largura tem de ser a soma dos vãos ({Vaos.Sum():0.##} m).";
            }

            if (Ponte is not null)
            {
                return "A ponte rolante ainda não vale no galpão geminado (o mezanino vale, encostado numa parede de fora).";
            }

            if (Tesoura.Forma == FormaDaTesoura.Shed)
            {
                return "O shed já é uma cobertura de vários dentes: use um vão só.";
            }

            if (Calha.Problema() is { } problemaDaCalha)
            {
                return problemaDaCalha;
            }
        }

        // Without a hand-drawn truss each span is checked with its own width, so a twin building
        // with spans of 12 and 18 m checks the parameters twice; the hand-drawn truss is checked
        // once, as the assembled geometry.
        if (TesouraPersonalizada is null)
        {
            foreach (var vao in VaosEfetivos)
            {
                var problemaDoVao = (ParametrosDaTesoura with { VaoM = vao }).Problema();
                if (problemaDoVao is not null)
                {
                    return Geminado ? $"Vão de {vao:0.##} m: {problemaDoVao}" : problemaDoVao;
                }
            }
        }
        else if (GeometriaDaTesoura.Problema() is { } problemaDaTesoura)
        {
            return "Tesoura desenhada à mão: " + problemaDaTesoura;
        }

        // A twin building needs one support per wall plus one per inner axis, e.g. three spans
        // give four supports; a shape whose supports sit at different heights yields a different
        // count and is refused.
        if (Geminado && GeometriaDaTesoura.Apoios.Count != Vaos.Count + 1)
        {
            return "Esta forma de tesoura não se emenda lado a lado (os apoios não ficam na mesma altura): escolha outra forma, ou um vão só.";
        }

        if (TipoDePilar == TipoDePilar.PreMoldadoDeConcreto
            && (PilarBM < 0.10 || PilarHM < 0.10))
        {
            return "A seção do pilar pré-moldado tem de ter pelo menos 10 cm em cada lado.";
        }

        // A pinned truss-to-column joint with a pinned base would leave the frame without lateral
        // stiffness; LigacaoEfetiva is used, so a precast column always counts as pinned here.
        if (!BaseEngastada && LigacaoEfetiva == LigacaoTesouraPilar.Rotulada)
        {
            return "Com a tesoura rotulada no pilar, a base tem de ser engastada — senão nada segura o pórtico contra o vento.";
        }

        // Only the upper bound is checked, because a negative count selects the automatic rule in
        // LinhasDeCorrenteEfetivas.
        if (LinhasDeCorrente > 6)
        {
            return "São no máximo seis linhas de corrente por vão.";
        }

        // Zero is allowed and means the piece count follows the truck; one to eight fixes it.
        if (PecasDaTesoura is < 0 or > 8)
        {
            return "A tesoura vai em 1 a 8 peças (zero: pelo caminhão).";
        }

        if (AcrescimoDeLigacoesPercentual is < 0 or > 50)
        {
            return "O acréscimo de ligações tem de ficar entre 0 e 50%.";
        }

        if (CargaPenduradaKn < 0)
        {
            return "A carga pendurada não pode ser negativa.";
        }

        // The roof, live and hanging loads are checked separately; only these two are grouped
        // under one message.
        if (PaineisSolaresKnM2 < 0 || ForroKnM2 < 0)
        {
            return "As cargas não podem ser negativas.";
        }

        return Vento.Problema();
    }
}

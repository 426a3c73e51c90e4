using NordaVex.Core.Building;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// Resistências de cálculo dos meios de ligação da NBR 8800:2008 (6.2 e 6.3) e o dimensionamento
/// da chapa de base do pilar com seus chumbadores. Metros, kN e kPa.
/// </summary>
public static class Nbr8800Connections
{
    /// <summary>γa1 (escoamento) e γa2 (ruptura) da tabela 3; γw2 do metal da solda (6.2.5.1).</summary>
    private const double GamaA1 = SteelGrade.GamaA1, GamaA2 = SteelGrade.GamaA2, GamaW2 = 1.35;

    /// <summary>A chapa de base dimensionada: medidas (m), chumbadores e a tração em cada um (kN).</summary>
    public sealed record ChapaDeBase
    {
        /// <summary>Medida na direção da altura do perfil (plano do momento).</summary>
        public double Comprimento { get; init; }
        /// <summary>Medida na direção da largura das mesas.</summary>
        public double Largura { get; init; }
        public double Espessura { get; init; }
        public int Chumbadores { get; init; }
        public double DiametroDoChumbador { get; init; }
        public double DiametroDoFuro { get; init; }
        /// <summary>Distância do eixo do pilar às linhas de chumbadores, na direção do comprimento.</summary>
        public double PosicaoX { get; init; }
        /// <summary>Distância do eixo do pilar aos chumbadores, na direção da largura.</summary>
        public double PosicaoY { get; init; }
        public double TracaoPorChumbador { get; init; }
        /// <summary>Comprimento de ancoragem do chumbador com gancho no concreto.</summary>
        public double ComprimentoDeAncoragem { get; init; }
    }

    private static double Area(double d) => Math.PI * d * d / 4;

    /// <summary>6.3.3.1: F_t,Rd = 0,75·A_b·f_ub/γa2.</summary>
    public static double TracaoDoParafuso(double d, ClasseDeParafuso classe)
        => 0.75 * Area(d) * classe.Fub / GamaA2;

    /// <summary>6.3.3.2 (NBR 8800:2024): F_v,Rd = 0,45·A_b·f_ub/γa2 por plano com a rosca no plano de corte (e sempre
    /// nos parafusos comuns e barras rosqueadas); 0,563·A_b·f_ub/γa2 fora da rosca nos de alta resistência.</summary>
    public static double CisalhamentoDoParafuso(double d, ClasseDeParafuso classe, bool comRoscaNoPlano, int planos = 1)
        => planos * (comRoscaNoPlano || !classe.AltaResistencia ? 0.45 : 0.563) * Area(d) * classe.Fub / GamaA2;

    /// <summary>O item da norma do cisalhamento do parafuso.</summary>
    public static string ItemDoCisalhamento(ClasseDeParafuso classe)
        => classe.AltaResistencia ? "NBR 8800:2024, 6.3.3.2-a" : "NBR 8800:2024, 6.3.3.2-b";

    /// <summary>6.3.3.3, com a deformação do furo limitada: F_c,Rd = 1,2·l_f·t·f_u/γa2 ≤ 2,4·d_b·t·f_u/γa2.</summary>
    public static double PressaoDeContato(double db, double t, double lf, SteelGrade aco)
        => Math.Min(1.2 * lf * t * aco.Fu, 2.4 * db * t * aco.Fu) / GamaA2;

    /// <summary>6.2.5.1, tabela 8: resistência do filete de perna <paramref name="perna"/> por metro, o menor
    /// entre o metal da solda (0,6·f_w na garganta 0,707·perna, γw2) e o metal-base (0,6·f_u na perna, γa2).</summary>
    public static (double PorMetro, string Criterio) FiletePorMetro(double perna, Eletrodo eletrodo, SteelGrade aco)
    {
        double solda = 0.6 * eletrodo.Fw * 0.707 * perna / GamaW2;
        double baseMetal = 0.6 * aco.Fu * perna / GamaA2;
        return solda <= baseMetal
            ? (solda, $"metal da solda: 0,6·{eletrodo.Fw / 1000:0} MPa·0,707·{perna * 1000:0.#} mm/1,35")
            : (baseMetal, $"metal-base: 0,6·{aco.Fu / 1000:0} MPa·{perna * 1000:0.#} mm/1,35");
    }

    private static readonly double[] Bitolas = [0.016, 0.019, 0.022, 0.025, 0.032, 0.038, 0.044, 0.050];

    /// <summary>
    /// Chapa de base de pilar I com quatro chumbadores (dois de cada lado das mesas): a pressão no concreto
    /// (NBR 8800:2008, 6.6.5, σ_c,Rd = f_ck/(γc·γn)), a espessura da chapa em balanço (plastificação,
    /// t = l·√(2·σ·γa1/f_y)), a tração e o cortante nos chumbadores (6.3.3.1, 6.3.3.2 e 6.3.3.4) e a ancoragem
    /// com gancho no concreto (NBR 6118). Compressão, tração e cortante em kN, momento em kN·m.
    /// </summary>
    public static (ChapaDeBase Chapa, ResultadoDaVerificacao Verificacao) DimensionarChapaDeBase(
        double alturaDoPerfil, double larguraDoPerfil, double compressao, double tracao, double cortante, double momento,
        ConcreteGrade concreto, SteelGrade aco, ClasseDeParafuso classe, string nome)
    {
        var ver = new ResultadoDaVerificacao { Peca = nome, Perfil = "chapa de base" };
        double L = Acima(alturaDoPerfil + 0.20, 0.01), B = Acima(larguraDoPerfil + 0.10, 0.01);
        double x = L / 2 - 0.05, y = B / 2 - 0.05;
        double sigmaRd = concreto.Fck / (1.4 * 1.4);
        double n = Math.Max(compressao, 0), e = n > 1e-9 ? Math.Abs(momento) / n : double.PositiveInfinity;
        double sigma, tracaoNaLinha;
        if (e <= L / 6)
        {
            // Núcleo central: diagrama trapezoidal, sem tração nos chumbadores.
            sigma = n / (B * L) * (1 + 6 * e / L);
            tracaoNaLinha = 0;
        }
        else
        {
            // Bloco retangular de tensões σ_c,Rd com comprimento Y; os chumbadores tracionados equilibram o
            // resto (momento tomado na linha de chumbadores).
            double f = x, q = sigmaRd * B, a = f + L / 2;
            double disc = a * a - 2 * (Math.Abs(momento) + n * f) / q;
            double Y = disc >= 0 ? a - Math.Sqrt(disc) : L;
            sigma = disc >= 0 ? sigmaRd : double.PositiveInfinity;
            tracaoNaLinha = Math.Max(q * Y - n, 0);
        }
        // Arrancamento: a tração axial divide-se pelas duas linhas e o momento é resistido pelo binário 2·x.
        tracaoNaLinha = Math.Max(tracaoNaLinha, tracao / 2 + Math.Abs(momento) / (2 * x));
        const int chumbadores = 4;
        double tPorChumbador = tracaoNaLinha / (chumbadores / 2);
        double vPorChumbador = Math.Abs(cortante) / chumbadores;
        double d = Bitolas.FirstOrDefault(b => Interacao(tPorChumbador, vPorChumbador, b, classe) <= 1, Bitolas[^1]);

        double m = (L - 0.95 * alturaDoPerfil) / 2, nb = (B - 0.8 * larguraDoPerfil) / 2, l = Math.Max(m, nb);
        double sigmaChapa = double.IsFinite(sigma) ? Math.Min(sigma, sigmaRd) : sigmaRd;
        double tMin = l * Math.Sqrt(2 * sigmaChapa * GamaA1 / aco.Fy);
        double t = ElementosDeLigacao.EspessuraComercial(Math.Max(tMin, 0.016));
        double uso = Math.Clamp(tPorChumbador / Math.Max(TracaoDoParafuso(d, classe), 1e-9), 0.3, 1.0);
        double ancoragem = Acima(RebarDetailing.AncoragemNecessaria(d * 1000, concreto.Fck / 1000, CategoriaDoVergalhao.CA25,
            true, uso, true, 1.4) / 1000, 0.05);

        ver.Acrescentar("Pressão no concreto sob a chapa", "NBR 8800:2008, 6.6.5", double.IsFinite(sigma) ? sigma / 1000 : 1e9,
            sigmaRd / 1000, "MPa", $"chapa {L * 1000:0} × {B * 1000:0} mm, N = {n:0.#} kN, M = {Math.Abs(momento):0.#} kN·m");
        ver.Acrescentar("Espessura da chapa de base", "NBR 8800:2008, 5.4.2", tMin, t, "m",
            $"balanço l = {l * 1000:0} mm, σ = {sigmaChapa / 1000:0.##} MPa");
        ver.Acrescentar("Tração no chumbador", "NBR 8800:2008, 6.3.3.1", tPorChumbador, TracaoDoParafuso(d, classe), "kN",
            $"{chumbadores} chumbadores ø{d * 1000:0} mm {classe.Nome}");
        ver.Acrescentar("Tração e cortante no chumbador", "NBR 8800:2008, 6.3.3.4", Interacao(tPorChumbador, vPorChumbador, d, classe), 1, "—",
            $"V = {vPorChumbador:0.##} kN por chumbador");
        var chapa = new ChapaDeBase
        {
            Comprimento = L, Largura = B, Espessura = t, Chumbadores = chumbadores, DiametroDoChumbador = d,
            DiametroDoFuro = d + 0.008, PosicaoX = x, PosicaoY = y, TracaoPorChumbador = tPorChumbador,
            ComprimentoDeAncoragem = ancoragem,
        };
        return (chapa, ver);
    }

    /// <summary>6.3.3.4: (F_t,Sd/F_t,Rd)² + (F_v,Sd/F_v,Rd)² ≤ 1.</summary>
    private static double Interacao(double t, double v, double d, ClasseDeParafuso classe)
        => Math.Pow(t / TracaoDoParafuso(d, classe), 2) + Math.Pow(v / CisalhamentoDoParafuso(d, classe, true), 2);

    private static double Acima(double v, double passo) => Math.Ceiling(v / passo - 1e-9) * passo;
}

/// <summary>
/// Forças localizadas nas mesas e na alma de perfis I (NBR 8800:2008/2024, 5.7), e a força cortante da alma
/// (5.4.3) usada no painel de alma. Metros, kN e kPa.
/// </summary>
public static class Nbr8800ForcasLocalizadas
{
    private const double GamaA1 = SteelGrade.GamaA1, E = SteelGrade.E;

    /// <summary>5.7.2: a flexão local da mesa é dispensada quando a largura carregada é menor que 0,15·b_f.</summary>
    public static bool DispensaFlexaoLocalDaMesa(double larguraCarregada, double larguraDaMesa)
        => larguraCarregada < 0.15 * larguraDaMesa;

    /// <summary>5.7.2: F_Rd = 6,25·t_f²·f_y/γa1, pela metade a menos de 10·t_f da extremidade.</summary>
    public static double FlexaoLocalDaMesa(double tf, double fy, double distanciaAExtremidade)
        => (distanciaAExtremidade < 10 * tf ? 0.5 : 1.0) * 6.25 * tf * tf * fy / GamaA1;

    /// <summary>5.7.3: F_Rd = 1,10·(5k + l_n)·f_y·t_w/γa1; (2,5k + l_n) a até d da extremidade.</summary>
    public static double EscoamentoLocalDaAlma(double k, double ln, double tw, double fy, double d, double distanciaAExtremidade)
        => 1.10 * ((distanciaAExtremidade > d ? 5 : 2.5) * k + ln) * fy * tw / GamaA1;

    /// <summary>5.7.4: enrugamento da alma, com as três expressões conforme a distância à extremidade e l_n/d.</summary>
    public static double EnrugamentoDaAlma(double d, double tw, double tf, double ln, double fy, double distanciaAExtremidade)
    {
        double raiz = Math.Sqrt(E * fy * tf / tw), razao = Math.Pow(tw / tf, 1.5);
        if (distanciaAExtremidade >= d / 2)
            return 0.66 * tw * tw * (1 + 3 * (ln / d) * razao) * raiz / GamaA1;
        return ln / d <= 0.2
            ? 0.33 * tw * tw * (1 + 3 * (ln / d) * razao) * raiz / GamaA1
            : 0.33 * tw * tw * (1 + (4 * ln / d - 0.2) * razao) * raiz / GamaA1;
    }

    /// <summary>5.7.9.5: dimensões mínimas do enrijecedor — b_s + t_w/2 ≥ b_f/3, t_s ≥ t_f/2 e b_s/t_s ≤ 0,56·√(E/f_y).
    /// Null quando atende.</summary>
    public static string? ProblemaDoEnrijecedor(double b, double t, double twPilar, double larguraDaMesaQueChega,
        double espessuraDaMesaQueChega, double fy = 250000)
    {
        if (b + twPilar / 2 < larguraDaMesaQueChega / 3 - 1e-9)
            return $"largura {b * 1000:0} mm + t_w/2 menor que b_f/3 = {larguraDaMesaQueChega / 3 * 1000:0} mm";
        if (t < espessuraDaMesaQueChega / 2 - 1e-9)
            return $"espessura {t * 1000:0.#} mm menor que t_f/2 = {espessuraDaMesaQueChega / 2 * 1000:0.#} mm";
        if (b / t > 0.56 * Math.Sqrt(E / fy))
            return $"b/t = {b / t:0.#} acima de 0,56·√(E/f_y) = {0.56 * Math.Sqrt(E / fy):0.#}";
        return null;
    }

    /// <summary>5.4.3.1: V_Rd da alma de área A_w, altura h e espessura t_w (k_v = 5), pela verificação do cortante
    /// de <see cref="Nbr8800Check"/> numa seção que é só essa alma.</summary>
    public static double CortanteDaAlma(double aw, double h, double tw, double fy)
    {
        var r = new ResultadoDaVerificacao { Peca = "Alma", Perfil = "" };
        Nbr8800Check.Cortante(r, new SteelProfile
        {
            Nome = "Alma", Familia = FamiliaDePerfil.PerfilI, Aco = new SteelGrade("", fy, fy),
            P = new SectionProperties { A = aw, Aw = aw, Altura = h, Largura = tw, Espessura = tw, Ix = 0, Iy = 0, WxSup = 0, WxInf = 0,
                WyDir = 0, WyEsq = 0, J = 0, Cw = 0, Ysup = 0, Yinf = 0, Xdir = 0, Xesq = 0 },
        }, 0);
        return r.Verificacoes[0].Resistente;
    }

    /// <summary>5.7.7: cisalhamento do painel de alma do pilar (A_w = d_c·t_w), reduzido por (1,4 − N/N_y)
    /// quando a normal passa de 0,4·N_y.</summary>
    public static double CisalhamentoDoPainel(double dc, double h, double tw, double fy, double nSd, double nEscoamento)
        => CortanteDaAlma(dc * tw, h, tw, fy) * (nSd > 0.4 * nEscoamento ? 1.4 - nSd / nEscoamento : 1.0);
}

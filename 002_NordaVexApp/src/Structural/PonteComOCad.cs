using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Licenca;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;

namespace NordaVex.App.Structural;

/// <summary>
/// A <i>ponte</i> entre o calculador e o desenho: monta os parâmetros do galpão e o
/// <see cref="PerfisCalculados"/> numa ida só. <b>Fica no app</b>: o calculador foi pra
/// <c>NordaVex.Structural</c>, que vira biblioteca sem WPF nenhum.
/// </summary>
public static class PonteComOCad
{
    /// <summary>
    /// O projeto + o resultado guardados pra montar o desenho depois: o desenho
    /// nasce <b>por pedido</b> do técnico, não no momento do cálculo.
    /// </summary>
    internal static GalpaoCalculado? Pendente { get; set; }

    /// <summary>Há um galpão calculado guardado pra desenhar?</summary>
    public static bool TemGalpaoCalculado => Pendente is not null;

    /// <summary>
    /// Monta os parâmetros do desenho e os perfis a partir do cálculo guardado: os pesos de aço saem de
    /// <see cref="GalpaoCalculado.PerfilDosBanzos"/> &amp; cia., e os parâmetros, do projeto.
    /// <c>null</c> se não há cálculo guardado.
    /// </summary>
    public static (GalpaoParametros Parametros, PerfisCalculados Perfis)? DoCalculo()
    {
        // Pattern match copies Pendente once, so every field below is read from the same
        // calculation even if Pendente is replaced meanwhile; with nothing stored the caller gets
        // null, not empty parameters.
        if (Pendente is not { } c) return null;
        var p = c.Projeto;

        // Computed once and shared: the drawing parameters and the returned profiles hold the same
        // group list, so the drawn truss and the material weights agree.
        var grupos = PerfisDosGrupos(c);
        var parametros = new GalpaoParametros
        {
            LarguraM = p.LarguraM,
            ComprimentoM = p.ComprimentoM,
            PeDireitoM = p.PeDireitoM,
            VaoEntrePorticosM = p.VaoEntrePorticosM,
            Aguas = p.Aguas,
            InclinacaoPercentual = p.InclinacaoPercentual,
            EspacamentoDasTercasM = p.EspacamentoDeTercasM,
            ComEstacas = p.ComEstacas,
            SecaoDoPilar = SecaoDoCatalogo(p.PilarBM, p.PilarHM),
            // Geminado: os vãos de verdade. Vazio, o motor gera pelo pé — que, pra simples, é o vão único.
            Vaos = p.Geminado ? [.. p.Vaos] : [],
            PlatibandaM = p.Platibanda?.AlturaM ?? 0d,
            Puxado = p.Puxado is { } pu ? new PuxadoDoGalpaoParametros(pu.Lado, pu.LarguraM, pu.CotaEfetivaM(p), pu.InclinacaoPercentual) : null,
            Tesoura = p.ParametrosDaTesoura,
            TesouraPersonalizada = p.TesouraPersonalizada,
            // Os perfis de CADA grupo: a tesoura desenhada toma os perfis pelo grupo nomeado.
            PerfisDaTesoura = grupos,
            // Fundação projetada, quando há: o bloco e as estacas vão junto pro desenho.
            Fundacao = c.Fundacao is { } f ? new FundacaoDoGalpaoParametros(f.Bloco.Comprimento, f.Bloco.Largura, f.Bloco.Altura, [.. f.Bloco.Posicoes], f.Diametro, f.Comprimento) : null
        };

        // Only three named profiles travel in the positional fields; any further groups reach the
        // caller through Grupos alone.
        var perfis = new PerfisCalculados(c.PerfilDosBanzos.Nome, c.PerfilDasTravas.Nome, c.PerfilDaTerca.Nome,
            c.PerfilDosBanzos.MassaPorMetro, c.PerfilDasTravas.MassaPorMetro, c.PerfilDaTerca.MassaPorMetro,
            c.MassaDeAco, c.Aproveitamento, c.Passa)
        {
            // Os perfis e pesos de CADA grupo.
            Grupos = grupos
        };
        return (parametros, perfis);
    }

    /// <summary>
    /// Os perfis de cada grupo pra tesoura DESENHADA.
    /// </summary>
    internal static List<PerfilDoGrupo> PerfisDosGrupos(GalpaoCalculado c) => c.PerfisParaODesenho();

    /// <summary>
    /// A seção de pilar do projeto; se sair do catálogo, cai pra seção do catálogo de área mais parecida.
    /// </summary>
    private static string SecaoDoCatalogo(double b, double h)
    {
        // Builds the catalogue key from metres in centimetres, e.g. 0.2 × 0.4 m gives "20X40"; the
        // "0" format rounds, so 0.195 m also yields "20".
        var chave = $"{b * 100d:0}X{h * 100d:0}";
        if (ErpGalpao.SecoesDePilar.ContainsKey(chave)) return chave;
        var area = b * h;
        // Fallback picks the catalogue section whose B·H is closest to the project's area, e.g.
        // 0.2 × 0.45 = 0.09 m²; on a tie the earlier catalogue entry wins. An empty catalogue
        // would make First throw.
        return ErpGalpao.SecoesDePilar.OrderBy(s => Math.Abs(s.Value.W * s.Value.D - area)).First().Key;
    }

    /// <summary>
    /// Descarta o cálculo guardado (abriu outro projeto): o desenho desse não é do projeto aberto.
    /// </summary>
    public static void Limpar()
    {
        // Only the stored calculation is dropped; pending traces, a pending drawing and the
        // open-time request are left as they are.
        Pendente = null;
    }

    /// <summary>
    /// Traços que vêm da importação de um legado, esperando pra serem montados no desenho do projeto.
    /// </summary>
    internal static TracosDoCad? TracosPendentes { get; set; }

    /// <summary>
    /// O desenho pronto esperando pra ser montado no desenho do projeto.
    /// </summary>
    internal static DesenhoGerado? DesenhoPendente { get; set; }

    /// <summary>
    /// O pedido de desenhar o galpão <b>ao entrar no projeto</b>.
    /// </summary>
    internal static bool DesenharGalpaoAoAbrir { get; set; }

    /// <summary>Toma o desenho pendente (consumindo o pedido) — chamado pela janela ao abrir o projeto.</summary>
    internal static DesenhoGerado? TomarDesenhoPendente()
    {
        // Read then clear, so a second call returns null and the same drawing is never placed
        // twice.
        var d = DesenhoPendente;
        DesenhoPendente = null;
        return d;
    }

    /// <summary>Os traços de barra importados, a escala em metros por unidade e de onde vieram.</summary>
    internal sealed record TracosDoCad(IReadOnlyList<TracoDeBarra> Tracos, double MetrosPorUnidade, string Origem);
}

using NordaVex.Structural.Design;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>Uma longarina: a peça horizontal do fechamento (parede de telhas, painel sanduíche).</summary>
public sealed record LongarinaDimensionada(string Nome, double VaoM, double EspacamentoM, double ComprimentoTotalM,
    SteelProfile Perfil, ResultadoDaVerificacao Verificacao)
{
    /// <summary>Massa das longarinas aqui desenhadas, em kg.</summary>
    public double MassaKg => ComprimentoTotalM * Perfil.MassaPorMetro;

    /// <summary>A ligação desta longarina com o pilar.</summary>
    public LigacaoProjetada? Ligacao { get; init; }
}

/// <summary>
/// Verifica as longarinas do fechamento (as barras horizontais que seguram a chapa) pela flexão e pela
/// deformação sob o <b>vento de pressão sobre a parede</b> e o peso do fechamento — a carga que <i>comanda</i>
/// a sua seção.
/// </summary>
public static class Longarinas
{
    /// <summary>Peso do fechamento (telha sobre as longarinas), em kN/m² de parede: 0,10, a telha costurada.</summary>
    public const double PesoDoFechamentoKnM2 = 0.10;

    /// <summary>Dimensiona as longarinas das paredes laterais e, havendo vão de empena, as das empenas; o espaçamento mínimo é 0,5 m.</summary>
    public static IReadOnlyList<LongarinaDimensionada> Dimensionar(GalpaoCalculado c, double espacamentoM, double vaoDaEmpenaM)
    {
        // Only options derived from the project are used for every rail connection, so both wall
        // groups share the same bolt and plate settings.
        var p = c.Projeto;
        var opcoesDasLigacoes = OpcoesDasLigacoes.Do(p);
        var vento = c.Modelo.Vento;
        // Spacing is clamped to at least 0.5 m; a zero or negative spacing would otherwise make
        // the line count below divide by zero or go negative.
        var sp = Math.Max(0.5, espacamentoM);
        var (caA, caC, caB) = Nbr6123.CoeficientesDasParedes(vento.AlturaDasParedesM, p.LarguraM, p.ComprimentoM, true);
        // Starts at zero and keeps the largest absolute net coefficient, so suction and pressure
        // are treated alike and the rail is sized for the worst sign.
        double cpOmin = 0;
        foreach (var caso in vento.Casos)
        {
            // Only windward and side faces are scanned here, then the three wall coefficients from
            // Nbr6123 are added against every internal pressure case.
            foreach (var f in vento.Faces.Where(f => f.Tipo is TipoDeFace.ParedeEsquerda or TipoDeFace.ParedeDireita or TipoDeFace.Fechamento))
                cpOmin = Math.Max(cpOmin, Math.Abs(vento.Cpe(f, caso) - caso.Cpi));
            foreach (var cp in new[] { caA, caC, caB }) cpOmin = Math.Max(cpOmin, Math.Abs(cp - caso.Cpi));
        }
        // Line load per rail in kN/m: net coefficient times dynamic pressure times tributary
        // height. Example: 1.0 × 0.8 kN/m² × 1.5 m = 1.2 kN/m.
        var pVento = cpOmin * vento.Pressao * sp;
        var pPeso = PesoDoFechamentoKnM2 * sp;
        // Rows per wall, rounded up and never fewer than one; 6.0 m high at 1.5 m spacing gives 4
        // rows.
        var vaos = Math.Max(1, (int)Math.Ceiling(p.PeDireitoM / sp));           // número de linhas por parede
        var lista = new List<LongarinaDimensionada>();
        // Total length counts both long walls, each carrying every row along the full building
        // length.
        lista.Add(Uma("Longarinas das paredes laterais", p.EspacamentoRealM, sp, 2.0 * vaos * p.ComprimentoM, pVento, pPeso, p.AcoDosPerfis, cpOmin, opcoesDasLigacoes));
        // Gable rails are added only for a positive span; the tolerance keeps a zero from
        // floating-point input out.
        if (vaoDaEmpenaM > 1e-6)
            lista.Add(Uma("Longarinas das empenas", vaoDaEmpenaM, sp, 2.0 * vaos * p.LarguraM, pVento, pPeso, p.AcoDosPerfis, cpOmin, opcoesDasLigacoes));
        return lista;
    }

    /// <summary>
    /// Sizes one rail group: builds the factored actions, walks the catalogue in order, then
    /// designs the end connection.
    /// </summary>
    private static LongarinaDimensionada Uma(string nome, double vao, double esp, double comprimentoTotal,
        double w, double g, Materials.SteelGrade aco, double cp, OpcoesDasLigacoes opcoesDasLigacoes)
    {
        // Bi-apoiada nos pilares, com uma linha de corrente no meio do vão (contraventada em z no meio).
        var combinacao = new EsforcosDeCalculo(0, 0, 1.4 * w * vao * vao / 8.0, 1.25 * g * (vao / 2) * (vao / 2) / 8.0, 1.4 * w * vao / 2.0);
        // Both stay null only if the candidate list is empty; then the indexing below throws on an
        // empty list.
        ResultadoDaVerificacao? stats = null; SteelProfile? perfil = null;
        // A primeira candidata que passa é a longarina desenhada; se nenhuma passa, fica a última.
        var candidatos = ProfileCatalog.Candidatos(FamiliaDePerfil.FormadoAFrio)
            .Where(x => x.PecaDobrada?.Familia is FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.Z
                     && x.Composto == null && ProfileCatalog.AtendeEspessuraMinima(x, principal: false)).ToList();
        // Candidates are assumed ordered so the first that passes is the preferred one; the order
        // comes from the catalogue.
        foreach (var cand in candidatos)
        {
            var r = SteelCheck.Verificar(Barra(cand, vao), combinacao, nome);
            if (r.Passa) { stats = r; perfil = cand; break; }
            stats = r; perfil = cand;
        }
        // Reached only when no candidate was checked at all.
        perfil ??= candidatos[^1];
        stats ??= SteelCheck.Verificar(Barra(perfil, vao), combinacao, nome);
        stats.Avisos.Add($"Vão de {vao:0.##} m entre pilares, longarinas a cada {esp:0.##} m; vento com Cp líquido {cp:0.##} (o pior de parede), peso do fechamento de {PesoDoFechamentoKnM2:0.##} kN/m² no "
                       + "eixo fraco, uma linha de corrente no meio do vão. Combinação 1,4·V + 1,25·G.");
        // A ponta da longarina no pilar: ligada pela sua Vz (a do vento), ao eixo forte.
        var segurePorPilar = 2 * Math.Max(1, (int)Math.Round(comprimentoTotal / vao));
        var ligacao = LigacoesDoGalpao.Aba("Ponta da " + nome.ToLowerInvariant().Replace("longarinas", "longarina") + " no pilar", perfil!,
            1.4 * w * vao / 2.0, 1.25 * g * vao / 2.0, segurePorPilar, opcoesDasLigacoes,
            Building.TipoDeLigacao.Longarina, "longarina", "pilar");
        return new LongarinaDimensionada(nome, vao, esp, comprimentoTotal, perfil!, stats) { Ligacao = ligacao };
    }

    /// <summary>
    /// Temporary bar with negative ids so it never collides with model nodes; lateral and torsional
    /// free lengths are half the span, matching the mid-span sag rod.
    /// </summary>
    private static Barra Barra(SteelProfile? perfil, double vao) => new()
    { Id = -1, Inicio = new No { Id = -1, X = 0.0, Y = 0.0 }, Fim = new No { Id = -2, X = vao, Y = 0.0 },
      Perfil = perfil!, Papel = PapelDaBarra.Terca, LyLivre = vao / 2.0, LbLivre = vao / 2.0 };
}

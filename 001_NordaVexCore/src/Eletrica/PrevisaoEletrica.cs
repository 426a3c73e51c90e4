using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Eletrica;

/// <summary>Categorias de ambiente que a NBR 5410:2004 trata de forma diferente (nos locais de habitação).</summary>
public enum AmbienteDeHabitacao
{
    /// <summary>Sala, dormitório, cômodos de permanência prolongada — 5 VA/m², mínimo de 2 tomadas de 600 VA.</summary>
    SalaOuDormitorio,
    /// <summary>Banheiros, subsolos, garagens e áreas externas cobertas — 1 tomada de 600 VA a cada 5 m ou fração do perímetro.</summary>
    Banheiro,
    /// <summary>Cozinhas, copas, áreas de serviço e lavanderias — no mínimo 3 tomadas de 600 VA (2 para a bancada + a de geladeira).</summary>
    CozinhaCopaServicoLavanderia,
    /// <summary>Varandas e outras áreas sociais <i>fora</i> da economia doméstica — 1 tomada de 600 VA a cada 5 m² (ou fração).</summary>
    Varanda,
    /// <summary>Qualquer outro ambiente que não se enquadre nas regras acima.</summary>
    Outro
}
// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES

/// <summary>Resultado de <see cref="PrevisaoEletrica.Prever"/> para um ambiente.</summary>
public sealed record PrevisaoDoAmbiente(
    string Nome,
    AmbienteDeHabitacao Categoria,
    /// <summary>Área do ambiente (m²).</summary>
    double AreaM2,
    /// <summary>Perímetro do ambiente (m).</summary>
    double PerimetroM,
    /// <summary>Carga de iluminação prevista pela NBR 5410:2004 para a área do ambiente.</summary>
    int PontosDeIluminacaoPrevistos,
    /// <summary>Quantidade de tomada de uso geral prevista pela regra da NBR 5410:2004 para esta categoria.</summary>
    int TomadasUsoGeraisPrevistas,
    /// <summary>Potência atribuída aos pontos de tomada deste ambiente (VA).</summary>
    double PotenciaTomadasVA,
    /// <summary>Quantidade de tomada de uso geral que o projetista já desenhou neste ambiente.</summary>
    int TomadasUsoGeraisLancadas,
    /// <summary>Quantidade de tomada de uso específico (TUE) que o projetista já desenhou neste ambiente.</summary>
    int TomadasUsoEspecificasLancadas,
    /// <summary>Tomadas de uso geral previstas − lançadas (≥ 0): o quanto <i>ainda falta</i> lançar.</summary>
    int FaltamLancar);
#endif

/// <summary>
/// Calcula, para cada <i>ambiente</i> do projeto, os pontos elétricos <b>previstos</b> pela NBR 5410:2004 (item 4.2.1.2.2) — e os
/// compara com o que o projetista já desenhou, deixando claro <i>o que ainda falta lançar</i>.
///
/// Regras de quantidade mínima (<b>NBR 5410:2004, item 4.2.1.2.2</b>):
/// <list type="bullet">
///   <item><description><b>Sala/dormitório (local de habitação):</b> iluminação <u>5 VA/m²</u>; tomadas — no mínimo <u>2</u>; cada uma com
///   no mínimo <u>600 VA</u>.</description></item>
///   <item><description><b>Cozinha/copa/área de serviço/lavanderia:</b> iluminação <u>5 VA/m²</u>; — no mínimo <u>3 tomadas de 600 VA</u>,
///   sendo no mínimo <u>2 tomadas para a bancada</u> e <u>1 tomada para geladeira</u>.</description></item>
///   <item><description><b>Banheiro/subsolo/garagem/área (todas as demais dependências):</b> iluminação <u>5 VA/m²</u>; tomadas — no
///   mínimo <u>1 por cada 5 m de perímetro ou fração, e 600 VA por tomada</u>.</description></item>
///   <item><description><b>Varanda/sacada/terraço (outras áreas de lazer, fora da economia doméstica):</b> iluminação <u>5 VA/m²</u>;
///   tomadas — no mínimo <u>1 por cada 5 m² de área ou fração</u>, com no mínimo <u>600 VA</u> por tomada.</description></item>
/// </list>
///
/// <b>Como o ambiente é classificado:</b> pelo <i>nome</i> cadastrado no projeto (ex.: «Sala», «Quarto 1», «Banheiro», «Cozinha»,
/// «Área de serviço»).
///
/// <b>⚠ Esta é uma <i>previsão mínima</i> — um <b>estimador de projeto</b>, não um dimensionador vinculante.</b>
/// Não substitui o dimensionamento real de iluminância e de circuitos.
/// Use a previsão para <i>não esquecer</i> tomada/ponto no cômodo: marcar os que <i>faltam</i> é o sinal que o usuário usa para decidir.
/// </summary>
public static class PrevisaoEletrica
{
    /// <summary>Classifica um ambiente pelo <b>nome</b> cadastrado no projeto, segundo a NBR 5410 (4.2.1.2.2).</summary>
    public static AmbienteDeHabitacao Classificar(string nome)
    {
        // Names are lowercased and stripped of accents first, so «Área de Serviço» matches the key
        // "area de servico" and «Suíte» matches "suite".
        var n = Normalizar(nome);
        // banheiro, lavabo, WC e áreas molhadas internas.
        if (Tem(n, "banheiro", "wc", "lavabo", "sanitario"))
            return AmbienteDeHabitacao.Banheiro;
        // cozinha e cômodos de serviço (copa, área de serviço, lavanderia).
        if (Tem(n, "cozinha", "copa", "servico", "lavanderia", "area de servico"))
            return AmbienteDeHabitacao.CozinhaCopaServicoLavanderia;
        // varanda/sacada/terraço: área social fora da economia doméstica.
        if (Tem(n, "varanda", "sacada", "terraco"))
            return AmbienteDeHabitacao.Varanda;
        // Order matters: matching is by substring, so the wet-area and kitchen checks run first.
        // «Sala de banho» becomes Banheiro and «Copa» never reaches this line. Because "servico"
        // is tested before "sala", a name containing both counts as kitchen/service.
        if (Tem(n, "sala", "dormitorio", "quarto", "suite"))
            return AmbienteDeHabitacao.SalaOuDormitorio;
        // Anything unmatched, including an empty name, lands here.
        return AmbienteDeHabitacao.Outro;
    }

    /// <summary>
    /// Nível de iluminância residencial (Em, em lux) que o projeto assume como <b>referência de projeto</b> para o ambiente.
    /// Valores típicos para uso residencial; conferir com o memorial de cálculo do projeto.
    /// </summary>
    public static double IluminanciaResidencialDeReferenciaLux(string nome)
    {
        // These checks are separate from Classificar and differ from it: "escritorio" only matters
        // here, and a name that contains "copa" falls through to the generic 100 lux.
        var n = Normalizar(nome);
        // Cozinha is tested before "servico" so that «Cozinha e serviço» gets 300 lux, not 200.
        if (Tem(n, "cozinha")) return 300;
        if (Tem(n, "servico", "lavanderia", "escritorio")) return 200;
        if (Tem(n, "sala", "dormitorio", "quarto", "suite", "banheiro", "lavabo", "wc")) return 150;
        return 100; // referência genérica de projeto
    }

    /// <summary>
    /// Calcula a previsão de pontos para cada ambiente.
    /// </summary>
    /// <param name="ambientes">ambientes desenhados na planta; os de área nula são ignorados.</param>
    /// <param name="lancados">dado o nome DESTE ambiente, devolve (pontos de luz, tomadas de uso geral) que o
    ///   projetista já lançou nele — o saldo «falta lançar» considera as de uso geral.</param>
    public static IReadOnlyList<PrevisaoDoAmbiente> Prever(
        IEnumerable<AmbienteParaPrevisao> ambientes,
        Func<string, (int Luzes, int TomadasUsoGerais)> lancados)
    {
        // Rooms with zero or negative area are dropped before both the project-wide sum and the
        // per-room rows, so they neither produce a row nor add to the count.
        var lista = ambientes.Where(a => a.AreaM2 > 0).ToList();
        // soma das tomadas previstas em salas/dormitórios e banheiros: acima de 6, entra no cálculo da potência das tomadas
        var muitasTomadasEmSalaOuBanheiro = lista
            .Where(a => Classificar(a.Nome) is AmbienteDeHabitacao.SalaOuDormitorio or AmbienteDeHabitacao.Banheiro)
            .Sum(a => Nbr5410.NumeroDeTomadas(Classificar(a.Nome), a.AreaM2, a.PerimetroM)) > 6;
        var linhas = new List<PrevisaoDoAmbiente>();
        foreach (var a in lista)
        {
            var cat = Classificar(a.Nome);
            var nTom = Nbr5410.NumeroDeTomadas(cat, a.AreaM2, a.PerimetroM);
            // The callback is invoked once per room with the room name. Two rooms with the same
            // name receive the same drawn counts.
            var (luzLanc, tomLanc) = lancados(a.Nome);
            linhas.Add(new PrevisaoDoAmbiente(
                a.Nome,
                cat,
                a.AreaM2,
                a.PerimetroM,
                Nbr5410.CargaDeIluminacaoVA(a.AreaM2), // pontos de luz NÃO entram na conta de tomadas
                nTom,
                Nbr5410.PotenciaDasTomadasVA(cat, nTom, muitasTomadasEmSalaOuBanheiro),
                luzLanc,
                tomLanc,
                Math.Max(0, nTom - tomLanc)));
        }
        return linhas;
    }

    /// <summary>
    /// Calcula os pontos de tomada distribuídos uniformemente ao longo do contorno do ambiente.
    /// </summary>
    /// <param name="contorno">contorno do ambiente, em qualquer sentido.</param>
    /// <param name="quantas">quantidade de pontos a distribuir — use a previsão NBR 5410 4.2.1.2.2 (acima).</param>
    /// <param name="recuo">afastamento do eixo da parede para o interior do ambiente (m).</param>
    /// <param name="afastamentoDosCantos">cada ponto fica a pelo menos essa distância das quinas (m), quando a parede comporta. Default 0.</param>
    /// <returns>lista de (posição, rotação em radianos medida a partir do eixo X — direção oposta ao interior, APONTANDO PARA A PAREDE).</returns>
    public static List<(Point2 Posicao, double RotacaoRad)> PontosDeTomada(
        IReadOnlyList<Point2> contorno, int quantas, double recuo, double afastamentoDosCantos = 0)
    {
        var saida = new List<(Point2, double)>();
        // With fewer than 3 vertices there is no enclosed area and no inside side, so nothing is
        // placed.
        if (quantas <= 0 || contorno.Count < 3) return saida;

        // sentido do contorno: a área com sinal diz se anda-se no anti-horário (+) ou no horário (−), para saber de que lado fica O INTERIOR do ambiente
        var area2 = 0.0;
        for (int i = 0; i < contorno.Count; i++)
        {
            var a = contorno[i]; var b = contorno[(i + 1) % contorno.Count];
            // This is the shoelace sum, which gives twice the signed area. Example: square
            // (0,0),(1,0),(1,1),(0,1) gives +2, counter-clockwise.
            area2 += a.X * b.Y - b.X * a.Y;
        }
        // A degenerate outline (area2 = 0) is treated as counter-clockwise.
        var sinal = area2 < 0 ? -1 : 1; // multiplicador do vetor perpendicular, para que ele aponte para o interior

        var perim = 0.0;
        for (int i = 0; i < contorno.Count; i++)
            perim += contorno[i].DistanceTo(contorno[(i + 1) % contorno.Count]);
        // A zero perimeter would make the step 0 and the while loop below would never advance.
        if (perim <= 1e-9) return saida;

        // Example: 12 m perimeter with 4 outlets gives a step of 3 m, so targets fall at 1.5, 4.5,
        // 7.5 and 10.5 m.
        var passo = perim / quantas;   // distância uniforme ao longo do contorno entre pontos consecutivos
        // o primeiro ponto cai no MEIO do primeiro passo, não na primeira quina
        var alvo = passo / 2;
        var acumulado = 0.0;

        var qtd = 0;
        // Zero-length segments are skipped but still add 0 to acumulado, so the distances along
        // the outline stay consistent.
        for (int i = 0; i < contorno.Count && qtd < quantas; i++)
        {
            var a = contorno[i];
            var b = contorno[(i + 1) % contorno.Count];
            var len = a.DistanceTo(b);
            if (len <= 1e-12) continue;

            var ux = (b.X - a.X) / len; // direção unitária ao longo do segmento
            var uy = (b.Y - a.Y) / len;
            var nx = -uy * sinal;       // perpendicular para o INTERIOR do ambiente
            var ny = ux * sinal;

            // The 1e-9 tolerance keeps a target that lands exactly on the last vertex from being
            // lost to rounding.
            while (qtd < quantas && alvo <= acumulado + len + 1e-9)
            {
                // o afastamento do canto só existe quando o segmento comporta dois afastamentos; em paredes mais curtas, vale a posição sem ajuste
                var tBase = alvo - acumulado;
                // Example: wall 3 m with 0.3 m clearance clamps t to [0.3, 2.7]. On a 0.5 m wall
                // (≤ 0.6) t is left as is. The clamp can pull two points on the same wall onto the
                // same spot.
                var t = afastamentoDosCantos > 0 && len > 2 * afastamentoDosCantos
                    ? Math.Clamp(tBase, afastamentoDosCantos, len - afastamentoDosCantos)
                    : tBase;
                // The point is slid along the wall by t and pushed inward by recuo. A negative
                // recuo would place it outside the room.
                var pos = new Point2(a.X + ux * t + nx * recuo, a.Y + uy * t + ny * recuo);
                // a rotação que aponta o bloco PARA A PAREDE (oposta ao vetor interior)
                var rot = Math.Atan2(-ny, -nx);
                saida.Add((pos, GeometryUtils.NormalizeAngle(rot)));
                qtd++;
                alvo += passo;
            }
            acumulado += len;
        }
        return saida;
    }

    private static bool Tem(string n, params string[] chaves) => chaves.Any(n.Contains);

    /// <summary>Normaliza (caixa baixa + sem acentos) para a comparação acima.</summary>
    private static string Normalizar(string s)
    {
        var f = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in f)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }
}

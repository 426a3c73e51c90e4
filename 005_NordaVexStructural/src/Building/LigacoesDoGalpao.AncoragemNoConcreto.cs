using System.Collections.Immutable;
using NordaVex.Core;
using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Building;

// As ligações do galpão no ELU: a ancoragem dos chumbadores no concreto, a armadura de
// suspensão em volta deles e a ação das barras nos nós.
public static partial class LigacoesDoGalpao
{
    // A suspensão pelo aço dos chumbadores (NBR 6118): quantos ramos de CA-50 e de que bitola,
    // a menor área que segura a tração pelo aço, ancora-se no cone — ℓ1 = hef − r/1,5 − 0,05 a
    // partir do fundo dos chumbadores (9.3.2.1) — e ancora além dele, na espessura que sobra.
    // Havendo cortante, ramos de ø10 em volta dos chumbadores, do lado da borda.
    internal static string ArmaduraDeSuspensao(
        ResultadoDaVerificacao r, double nEd, double vEd, double hef, double espessura,
        double fck, int chumbadores, string onde, string comoSao,
        Action<SuspensaoDaAncoragem> registrar = null)
    {
        double fyd = RebarGrade.Ca50.Fyd;
        // The cone radius r is fixed at 0.10 m and the cover at 0.05 m, the same 0,10 and 0,05
        // recorded by registrar below; change them together. With hef = 0.40, ℓ1 = 0.40 − 0.0667 −
        // 0.05 ≈ 0.283 m.
        double l1 = hef - 0.1 / 1.5 - 0.05;
        // What is left under the cone bottom (hef − r/1,5) down to the cover; it can go negative
        // when the block is shallow, so the reports clamp it at zero.
        double l2 = espessura - (hef - 0.1 / 1.5) - 0.05;
        (double fi, int n, double fbd, double lb)? escolhido = null;
        bool cabe = false;
        // At most four legs per anchor, and never fewer than four in total, even with zero
        // anchors.
        int nMax = Math.Max(4, 4 * chumbadores);
        foreach (double fi in new[] { 8e-3, 10e-3, 12.5e-3, 16e-3 })
        {
            double area = Math.PI * fi * fi / 4;
            double fbd = RebarDetailing.Fbd(fck / 1000.0, CategoriaDoVergalhao.CA50, fi * 1000.0,
                true, 1.4) * 1000.0;
            // Legs needed both for steel yield and for bond over ℓ1; when ℓ1 is not positive, bond
            // is impossible, the count becomes infinite and this bar size is skipped. The 1e-9
            // keeps an exact ratio such as 4.0000000001 from rounding up to 5.
            int nMin = (int)Math.Ceiling(Math.Max(nEd / (area * fyd), l1 > Folga
                ? nEd / (l1 * Math.PI * fi * fbd) : double.PositiveInfinity) - 1e-9);
            if (nMin > nMax) continue;
            // Legs go around the anchors in pairs, so the count is rounded up to an even number,
            // and at least 2.
            int n0 = Math.Max(2, nMin + nMin % 2);        // por volta dos chumbadores: 2, 4, 6...
            for (int n = n0; n <= nMax; n += 2)
            {
                // Stress ratio used to reduce the required anchorage length, kept within 0.3 and
                // 1.0.
                double sigma = Math.Clamp(nEd / (n * area * fyd), 0.3, 1.0);
                double lb = RebarDetailing.AncoragemNecessaria(fi * 1000.0, fck / 1000.0,
                    CategoriaDoVergalhao.CA50, true, sigma, true, 1.4) / 1000.0;
                bool cabeAgora = lb <= l2 + 1e-9;
                double area2 = n * area;
                // A choice that anchors within l2 always beats one that does not; between equals,
                // the smaller steel area wins. Smaller bar sizes are tried first, so ties keep the
                // thinner bar.
                bool melhor = escolhido is null
                    || cabeAgora && !cabe
                    || cabeAgora == cabe && area2 < escolhido.Value.n
                        * Math.PI * escolhido.Value.fi * escolhido.Value.fi / 4 - 1e-12;
                if (melhor) { escolhido = (fi, n, fbd, lb); cabe = cabeAgora; }
                if (cabeAgora) break;                     // o menor aço com que ancora
            }
        }
        // When no size fits within nMax, the report falls back to ø16 with nMax legs and an
        // infinite ℓb, so the "além do cone" check fails visibly.
        var (fiE, nE, fbdE, lbE) = escolhido
            ?? (16e-3, nMax, RebarDetailing.Fbd(fck / 1000.0, CategoriaDoVergalhao.CA50, 16.0,
                true, 1.4) * 1000.0, double.PositiveInfinity);
        double area1 = Math.PI * fiE * fiE / 4;
        registrar?.Invoke(new SuspensaoDaAncoragem(fiE, nE, 0.10, 0.05));

        string arranjo = $"{nE} ramos ø{fiE * 1000.0:0.#} CA-50 ({comoSao} a {10.0:0} cm dos chumbadores)";
        r.Acrescentar("Armadura de suspensão no " + onde + " — aço",
            "NBR 6118:2014 (As·fyd); armadura de suspensão (hipótese)", nEd,
            nE * area1 * fyd, "kN",
            $"{arranjo}; NEd = a maior tração do grupo");
        r.Acrescentar("Armadura de suspensão no " + onde + " — ancoragem no cone",
            "NBR 6118:2014, 9.3.2.1; armadura de suspensão (hipótese)", nEd,
            Math.Max(0.0, l1) * Math.PI * fiE * fbdE * nE, "kN",
            $"ℓ1 = hef − r/1,5 − cobrimento = {Mm(Math.Max(0.0, l1))}, fbd = {fbdE / 1000.0:0.##} MPa");
        r.Acrescentar("Armadura de suspensão no " + onde + " — ancoragem além do cone",
            "NBR 6118:2014, 9.4.2 (com gancho); armadura de suspensão (hipótese)", lbE, Math.Max(0.0, l2),
            "m", $"ℓb,nec = {Mm(lbE)}; disponível além do cone = {Mm(Math.Max(0.0, l2))}");

        if (vEd <= 1e-9) return arranjo;
        double areaV = Math.PI * 10e-3 * 10e-3 / 4;
        // Shear legs are always ø10, at least 2, rounded up to an even count like the tension
        // legs.
        int nV = Math.Max(2, (int)Math.Ceiling(vEd / (areaV * fyd) - 1e-9));
        nV += nV % 2;
        r.Acrescentar("Armadura de suspensão no " + onde + " — cortante",
            "NBR 6118:2014 (As·fyd); armadura de suspensão (hipótese)", vEd,
            nV * areaV * fyd, "kN",
            $"{nV} ramos ø10 CA-50 em volta dos chumbadores, do lado da borda; VEd = o maior cortante");
        return $"{arranjo}; e {nV} ramos ø10 em volta dos chumbadores para o cortante";
    }

    // Quando o chumbador desce, o primeiro grupo de parafusos fica mais comprido, também no resumo.
    internal static void ChumbadorMaisFundo(LigacaoProjetada lig, double hefAntes, double hefDepois)
    {
        // Only a deeper anchor lengthens the bolts; a shallower or equal hef leaves them
        // unchanged.
        if (hefDepois <= hefAntes + 1e-9 || lig.Parafusos.Count == 0) return;
        ParafusosDaLigacao p = lig.Parafusos[0];
        double acrescimo = hefDepois - hefAntes;
        double comprimento = p.Comprimento + acrescimo;
        // The summary is edited by exact text match on the old length in whole millimetres; if the
        // summary formats it differently, only the stored length changes.
        lig.Resumo = lig.Resumo.Replace(
            $"× {p.Comprimento * 1000.0:0} mm", $"× {comprimento * 1000.0:0} mm", StringComparison.Ordinal);
        lig.Parafusos[0] = p with { Comprimento = comprimento };
    }

    // O cone e a quebra da borda da EN 1992-4 não cobrem os chumbadores do topo do pilar:
    // eles ficam com a armadura de suspensão do topo, cujas distâncias são as da NBR 9062.
    internal static bool SubstituidoPelaArmadura(ModoVerificado m) =>
        m.V.Nome.StartsWith("Cone", StringComparison.Ordinal)
        || m.V.Nome.StartsWith("Quebra da borda", StringComparison.Ordinal)
        || m.V.Nome.StartsWith("Interação no concreto", StringComparison.Ordinal);

    // As barras do pilar como armadura de suspensão: quando o concreto sozinho não segura os
    // chumbadores do topo do pilar, o chumbador desce (até 1,20 m ou um terço do pilar) para que
    // as barras longitudinais a até 0,75·hef dele suspendam a tração abaixo do cone. Devolve a
    // profundidade final dos chumbadores.
    internal static double VerificarNoTopoDoPilar(
        LigacaoProjetada lig, LigacaoAcoConcreto modelo, IEnumerable<EsforcosNaAncoragem> esforcos,
        SecaoRetangular secao, RebarGrade aco, double alturaDoPilar, double centroX = 0.0)
    {
        List<EsforcosNaAncoragem> lista = esforcos.ToList();
        double prof = modelo.Chumbador.Hef;
        if (secao is null || secao.As <= 1e-9)
        {
            VerificarNoConcreto(lig, modelo, lista, "topo do pilar");
            return prof;
        }
        if (modelo.Posicoes.Count == 0) return prof;
        modelo = modelo with { Nome = lig.Nome };

        ResultadoDaVerificacao r = lig.Verificacao;
        AncoragemVerificada v = ConcretoNaLigacao.Pior(modelo, lista);
        if (v is null) return prof;
        // Only concrete-family modes decide whether the anchor must move; steel modes of the bolts
        // do not.
        bool segura = v.Modos.Where(m => m.Familia == FamiliaDoModo.Concreto).All(m => m.V.Passa);
        lig.Ancoragem = v;
        if (segura)                                  // o concreto-só já segura: não movemos nada
        {
            ConcretoNaLigacao.Acrescentar(r, v, "topo do pilar", null);
            return prof;
        }

        // Bars are taken as equal, with porFace on each of two faces, so the diameter is derived
        // from As; for example As = 8.04e-4 with 2 per face gives 2.01e-4 per bar, about ø16.
        int porFace = Math.Max(2, secao.BarrasPorFace);
        double areaDaBarra = secao.As / (2 * porFace);
        double phi = Math.Sqrt(4.0 * areaDaBarra / Math.PI);
        double d = secao.DLinha;
        double fbd = RebarDetailing.Fbd(
            secao.Concreto.Fck / 1000.0, CategoriaDoVergalhao.CA50, phi * 1000.0, false, 1.4) * 1000.0;
        double maiorTracao = ConcretoNaLigacao.MaiorTracaoDoGrupo(modelo, lista);
        // Never shallower than the current hef, even when a third of the column is less than it.
        double hefMax = Math.Max(prof, Math.Min(1.2, alturaDoPilar / 3.0)); // até 1,20 m ou um terço do pilar
        double desce = prof;
        // As barras do pilar a até 0,75·hef de algum chumbador (BarrasPorFace em cada uma das duas faces, a d' das
        // bordas): a tração que o aço delas leva (As·fyd) e a que a aderência acima do cone leva (π·ϕ·ℓ1·fbd).
        (double Ft, double Fg, int Barras) MovidosPelaArmadura(double hef)
        {
            int n = 0;
            double fgTotal = 0;
            for (int face = -1; face <= 1; face += 2)
                for (int i = 0; i < porFace; i++)
                {
                    double x = -secao.B / 2 + d + i * (secao.B - 2 * d) / Math.Max(1, porFace - 1), y = face * (secao.H / 2 - d);
                    double dist = modelo.Posicoes.Min(q => Math.Sqrt(Math.Pow(q.X + centroX - x, 2) + Math.Pow(q.Y - y, 2)));
                    if (dist > 0.75 * hef) continue;
                    n++;
                    fgTotal += Math.PI * phi * Math.Max(0, hef - dist / 1.5 - secao.Cobrimento) * fbd;
                }
            return (n * areaDaBarra * aco.Fyd, fgTotal, n);
        }
        // Evaluated once at the current depth so that ft, fg and barras hold values even if the
        // loop does not run.
        var (ft, fg, barras) = MovidosPelaArmadura(desce);
        // Deepens in 5 cm steps until some bar is reached and both the steel and the bond capacity
        // cover the largest group tension; if none works, it stops at the last step at or below
        // hefMax.
        for (double deslocar = prof; deslocar <= hefMax + 1e-9; deslocar += 0.05)
        {
            desce = deslocar;
            (ft, fg, barras) = MovidosPelaArmadura(desce);
            if (barras > 0 && maiorTracao <= Math.Min(ft, fg) + 1e-9) break;
        }
        if (Math.Abs(desce - prof) > 1e-9)
        {
            // The concrete modes are rechecked at the new depth, because cone and edge resistances
            // depend on hef.
            modelo = modelo with { Chumbador = modelo.Chumbador with { Hef = desce } };
            v = ConcretoNaLigacao.Pior(modelo, lista);
        }
        lig.Ancoragem = v;
        // Cone, edge and interaction modes are left out of the report here because the column
        // rebar covers them. They are listed only in the warning below.
        ConcretoNaLigacao.Acrescentar(r, v, "topo do pilar", m => !SubstituidoPelaArmadura(m));
        string barrasDaSuspensao = $"{barras} de {2 * porFace} barras ø{phi * 1000.0:0.#} do pilar a até 0,75·hef = {desce * 750.0:0} mm de um chumbador";
        r.Acrescentar("Suspensão pela armadura do pilar — aço",
            "NBR 6118:2014 (As·fyd); armadura de suspensão (hipótese)", maiorTracao, ft, "kN",
            $"{barrasDaSuspensao}; NEd = a maior tração do grupo");
        r.Acrescentar("Suspensão pela armadura do pilar — ancoragem acima do cone",
            "NBR 6118:2014, 9.3.2.1 (fbd, má aderência); armadura de suspensão (hipótese)", maiorTracao, fg, "kN",
            $"{barrasDaSuspensao}; ℓ1 = hef − r/1,5 − cobrimento, fbd = {fbd / 1000.0:0.##} MPa");
        if (desce > prof + 1e-9)
            r.Avisos.Add($"O chumbador desce a {desce * 100.0:0} cm no pilar (a NBR 6118 pedia {prof * 100.0:0}) para alcançar a " +
                $"armadura longitudinal dele, que suspende a tração abaixo do cone.");
        var substituidos = v.Modos.Where(SubstituidoPelaArmadura).Where(m => m.Familia == FamiliaDoModo.Concreto)
            .Select(m => $"{m.V.Nome} {m.V.Aproveitamento:P0}").ToList();
        if (substituidos.Count > 0)
            r.Avisos.Add("No topo do pilar, o cone e a borda da EN 1992-4 ficam com a armadura do " +
                "pilar (suspensão, hipótese do programa) e com as distâncias da NBR 9062; sem " +
                "armadura nenhuma eles dariam: " + string.Join("; ", substituidos) + ".");
        return desce;
    }

    // Verifica a ancoragem dos chumbadores no concreto pela pior combinação de esforços e avisa
    // quando algum modo de ruptura do concreto não passa.
    internal static void VerificarNoConcreto(
        LigacaoProjetada lig, LigacaoAcoConcreto modelo, IEnumerable<EsforcosNaAncoragem> esforcos,
        string onde)
    {
        if (modelo.Posicoes.Count == 0) return;
        modelo = modelo with { Nome = lig.Nome };
        AncoragemVerificada v = ConcretoNaLigacao.Pior(modelo, esforcos);
        if (v is null) return;
        lig.Ancoragem = v;
        ConcretoNaLigacao.Acrescentar(lig.Verificacao, v, onde, null);
        // v is already non-null here; the result only controls whether the warning is added.
        bool temArranjo = v is not null &&
            v.Modos.Where(m => m.Familia == FamiliaDoModo.Concreto).All(m => m.V.Passa);
        if (!temArranjo)
            lig.Verificacao.Avisos.Add(
                $"O concreto não segura os chumbadores ({onde}): aumente as bordas ou a altura, afaste os chumbadores, " +
                $"aprofunde-os ou ponha armadura de suspensão em volta deles (estribos ancorados além do cone) — a " +
                $"armadura de suspensão não é calculada pelo programa.");
    }

    // A ação da barra que chega ao nó, nas coordenadas globais: a força e o momento da seção
    // da ponta da barra ligada ao nó, com o sinal de quem age sobre o nó.
    internal static AcaoNoNo? AcaoDaBarraNoNo(ModeloLivreCalculado c, ResultadoDaAnalise3D r, int barra, int no)
    {
        // Which end of the member touches the node picks both the first or last segment and the
        // first or last section.
        bool aInicio = c.Modelo.Barras[barra].A == no;
        IReadOnlyList<Barra3D> trechos = c.Trechos[barra];
        Barra3D t = aInicio ? trechos[0] : trechos[^1];
        // An inactive member, or one with no results, yields null rather than a zero action.
        if (!r.Esforcos.TryGetValue(t.Id, out EsforcosDaBarra3D e) || !e.Ativa || e.Secoes.Count == 0) return null;
        SecaoDaBarra3D s = aInicio ? e.Secoes[0] : e.Secoes[^1];
        var (eixo, y, z) = t.Eixos();

        // A força e o momento da barra no nó, nos eixos locais dela.
        Vetor3 forca = aInicio ? new(s.N, -s.Vy, -s.Vz) : new(-s.N, s.Vy, s.Vz);
        Vetor3 momentoNoTubo = aInicio ? new(s.T, s.My, s.Mz) : new(-s.T, -s.My, -s.Mz);
        // Local components are mapped to global by the member's axis triad (eixo, y, z).
        return new AcaoNoNo(forca.X * eixo + forca.Y * y + forca.Z * z,
            momentoNoTubo.X * eixo + momentoNoTubo.Y * y + momentoNoTubo.Z * z);
    }
}

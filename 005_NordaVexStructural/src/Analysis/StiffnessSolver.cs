using NordaVex.Structural.Model;
using System.Linq;

namespace NordaVex.Structural.Analysis;

/// <summary>
/// Resolve o pórtico plano pelo método da rigidez direta. Rótulas nas extremidades das barras são
/// tratadas por condensação estática do grau de liberdade de rotação no elemento.
///
/// ESFORÇOS INTERNOS. O resultado traz, além das reações nos apoios, para cada barra N, V e o momento
/// em estações ao longo dela, todos no sistema LOCAL da barra, e a flecha da barra em relação à corda
/// entre as suas extremidades.
///
/// O momento inclui a parcela da carga distribuída, que o torna uma curva ao longo da barra, e as
/// parcelas das cargas pontuais aplicadas antes de cada estação.
/// </summary>
public static class StiffnessSolver
{
    /// <summary>Estações ao longo de cada barra para desenhar o diagrama, incluindo as duas extremidades.</summary>
    public const int EstacoesPorBarra = 21;

    public static ResultadoDaAnalise Resolver(Frame2D modelo, Combinacao combinacao)
    {
        string? problema = modelo.Problema();
        if (problema is not null)
            throw new ModeloInstavelException(problema);

        int n = modelo.Nos.Count;
        Dictionary<int, int> indiceDoNo = new(n);
        // Node ids may be arbitrary; this gives each one its position in the list, which sets the
        // row of its DOFs.
        for (int i = 0; i < n; i++) indiceDoNo[modelo.Nos[i].Id] = i;

        int gl = 3 * n;
        double[,] K = new double[gl, gl];
        double[] F = new double[gl];

        Dictionary<int, DadosDaBarra> dadosBarra = new(modelo.Barras.Count);
        foreach (Barra barra in modelo.Barras)
        {
            DadosDaBarra d = Montar(barra, combinacao);
            dadosBarra[barra.Id] = d;

            int i0 = indiceDoNo[barra.Inicio.Id] * 3, i1 = indiceDoNo[barra.Fim.Id] * 3;
            // These map the member's six local DOFs to the global vector: three per node, in the
            // order ux, uy, rz.
            int[] mapa = { i0, i0 + 1, i0 + 2, i1, i1 + 1, i1 + 2 };
            for (int a = 0; a < 6; a++)
            {
                // The fixed-end vector is stored already negated, so subtracting it here adds the
                // equivalent nodal loads.
                F[mapa[a]] -= d.FfGlobal[a];
                for (int b = 0; b < 6; b++)
                    K[mapa[a], mapa[b]] += d.KGlobal[a, b];
            }
        }

        foreach (CasoDeCarga caso in modelo.Casos)
        {
            double fator = combinacao.Fator(caso);
            // Cases whose factor is effectively zero are skipped. The same tolerance is used when
            // collecting member loads, so both sides agree on which cases count.
            if (Math.Abs(fator) < 1e-12) continue;
            foreach (CargaNodal c in caso.Nodais)
            {
                int m = indiceDoNo[c.No.Id] * 3;
                F[m] += fator * c.Fx;
                F[m + 1] += fator * c.Fy;
                F[m + 2] += fator * c.Mz;
            }
        }

        // ──── Graus de liberdade livres ────
        bool[] livre = new bool[gl];
        double escalaK = 0;
        for (int i = 0; i < gl; i++) escalaK = Math.Max(escalaK, Math.Abs(K[i, i]));
        // A zero largest diagonal would make every relative tolerance below zero as well, so this
        // case is stopped here first.
        if (escalaK < 1e-30)
            throw new ModeloInstavelException("A estrutura não tem rigidez nenhuma.");

        for (int i = 0; i < n; i++)
        {
            Apoio ap = modelo.Nos[i].Apoio;
            livre[i * 3] = !ap.X;
            livre[i * 3 + 1] = !ap.Y;
            livre[i * 3 + 2] = !ap.Rz;
        }
        // Rotação de nó onde todas as barras chegam rotuladas: sem rigidez, sai do sistema.
        for (int i = 0; i < n; i++)
        {
            int rz = i * 3 + 2;
            // The threshold is relative to the largest diagonal, so it works the same whatever the
            // units are. A free rotation with no stiffness would give a zero pivot in LDLᵀ and be
            // reported as a mechanism, so it is fixed instead, but only if no moment is applied
            // there.
            if (livre[rz] && Math.Abs(K[rz, rz]) < 1e-9 * escalaK)
            {
                // A moment applied to a rotation with no stiffness has nothing to balance it;
                // fixing the DOF would silently discard that load.
                if (Math.Abs(F[rz]) > 1e-6 * escalaK)
                    throw new ModeloInstavelException(
                        $"O nó {modelo.Nos[i].Id} recebe momento aplicado mas todas as barras que " +
                        $"chegam nele estão rotuladas: não há o que equilibre esse momento.");
                livre[rz] = false;
            }
        }

        List<int> livres = new(gl);
        for (int i = 0; i < gl; i++) if (livre[i]) livres.Add(i);
        int dm = livres.Count;
        // With no free DOF there is nothing to solve; the method reports this as an instability
        // instead of returning only reactions.
        if (dm == 0)
            throw new ModeloInstavelException("Todos os graus de liberdade estão travados.");

        double[,] kll = new double[dm, dm];
        double[] ff = new double[dm];
        for (int a = 0; a < dm; a++)
        {
            ff[a] = F[livres[a]];
            for (int b = 0; b < dm; b++)
                kll[a, b] = K[livres[a], livres[b]];
        }

        // Fatoração LDLᵀ da matriz dos graus de liberdade livres.
        double[] ul = ResolverLdlt(kll, ff, escalaK, modelo, livres, indiceDoNo);

        double[] uGlobal = new double[gl];
        for (int a = 0; a < dm; a++) uGlobal[livres[a]] = ul[a];

        // ──── Deslocamentos por nó ────
        Dictionary<int, (double ux, double uy, double rz)> deslocamentos = new(n);
        foreach (No no in modelo.Nos)
        {
            int m = indiceDoNo[no.Id] * 3;
            deslocamentos[no.Id] = (uGlobal[m], uGlobal[m + 1], uGlobal[m + 2]);
        }

        // ──── Esforços em cada barra: leitura no sistema LOCAL ────
        Dictionary<int, EsforcosDaBarra> esforcos = new(modelo.Barras.Count);
        foreach (Barra barra in modelo.Barras)
        {
            DadosDaBarra d = dadosBarra[barra.Id];
            int i0 = indiceDoNo[barra.Inicio.Id] * 3, i1 = indiceDoNo[barra.Fim.Id] * 3;
            double[] ug =
            {
                uGlobal[i0], uGlobal[i0 + 1], uGlobal[i0 + 2],
                uGlobal[i1], uGlobal[i1 + 1], uGlobal[i1 + 2],
            };
            esforcos[barra.Id] = Esforcos(barra, d, ug);
        }

        // ──── Reações de apoio: R = K·u − F, nos GDL travados ────
        List<Reacao> reacoes = new();
        foreach (No no in modelo.Nos)
        {
            if (!no.Apoio.AlgumTravado) continue;
            int m = indiceDoNo[no.Id] * 3;
            double[] reac = new double[3];
            for (int a = 0; a < 3; a++)
            {
                double soma = 0;
                // The reaction is taken from the assembled K, which already holds the condensed
                // member stiffnesses, and from F, which already holds the fixed-end loads. So R
                // balances the member loads as well as the nodal ones.
                for (int b = 0; b < gl; b++) soma += K[m + a, b] * uGlobal[b];
                reac[a] = soma - F[m + a];
            }
            // Only the restrained directions are reported; the rest of the residual on a free DOF
            // is solver noise and is set to 0.
            reacoes.Add(new Reacao(no,
                no.Apoio.X  ? reac[0] : 0,
                no.Apoio.Y  ? reac[1] : 0,
                no.Apoio.Rz ? reac[2] : 0));
        }

        return new ResultadoDaAnalise
        {
            Combinacao = combinacao,
            Deslocamentos = deslocamentos,
            Esforcos = esforcos,
            Reacoes = reacoes,
        };
    }

    /// <summary>Uma análise por combinação.</summary>
    public static IReadOnlyList<ResultadoDaAnalise> ResolverTodas(
        Frame2D modelo, IReadOnlyList<Combinacao> combinacoes)
    {
        // Each combination rebuilds and factors the whole system; any unstable combination throws
        // and stops the others.
        return combinacoes.Select(c => Resolver(modelo, c)).ToList();
    }

    // ───────────────────────── Elemento ─────────────────────────

    private sealed class DadosDaBarra
    {
        /// <summary>K da barra ANTES da condensação — guardado para pós-processar os esforços.</summary>
        public required double[,] KLocalCheia { get; init; }
        public required double[] FfLocalCheia { get; init; }
        public required double[,] KGlobal { get; init; }
        public required double[] FfGlobal { get; init; }
        public required double[,] T { get; init; }
        /// <summary>Índices LOCAIS que foram condensados (rótulas) — onde o momento é zero.</summary>
        public required int[] Condensados { get; init; }
        /// <summary>Carga distribuída nos eixos locais, axial e transversal, nas duas extremidades.
        /// Entra no cálculo de N, V e M ao longo da barra.</summary>
        public required double WaInicio { get; init; }
        public required double WaFim { get; init; }
        public required double WtInicio { get; init; }
        public required double WtFim { get; init; }
        /// <summary>Forças pontuais ao longo da barra: (distância, P, é ⊥ ao eixo). Somam um salto de
        /// esforço que o diagrama precisa mostrar.</summary>
        public required IReadOnlyList<(double Distancia, double P, bool Transversal)> Pontuais { get; init; }
    }

    private static DadosDaBarra Montar(Barra barra, Combinacao combinacao)
    {
        double L = barra.Comprimento;
        double E = Materials.SteelGrade.E;
        double A = barra.Perfil.P.A;
        double I = barra.InerciaNoPlano;

        double[,] kl = new double[6, 6];
        double ea_l = E * A / L;
        kl[0, 0] = ea_l; kl[0, 3] = -ea_l;
        kl[3, 0] = -ea_l; kl[3, 3] = ea_l;

        double ei = E * I;
        double a = 12 * ei / (L * L * L);
        double b = 6 * ei / (L * L);
        double c = 4 * ei / L;
        double d = 2 * ei / L;
        kl[1, 1] =  a;  kl[1, 2] =  b;  kl[1, 4] = -a;  kl[1, 5] =  b;
        kl[2, 1] =  b;  kl[2, 2] =  c;  kl[2, 4] = -b;  kl[2, 5] =  d;
        kl[4, 1] = -a;  kl[4, 2] = -b;  kl[4, 4] =  a;  kl[4, 5] = -b;
        kl[5, 1] =  b;  kl[5, 2] =  d;  kl[5, 4] = -b;  kl[5, 5] =  c;

        // ──── Engastamento perfeito — TODAS as cargas da combinação, K local ────
        var (waI, waF, wtI, wtF, pontuais) = CargasLocais(barra, combinacao);
        double[] ffOriginal = Engastamento(L, waI, waF, wtI, wtF, pontuais);

        // Clone before condensing: the end forces need the six-DOF matrix and vector, including
        // the rows of the released rotations.
        double[,] klCheia = (double[,])kl.Clone();
        double[] ffCheia = (double[])ffOriginal.Clone();

        List<int> condensados = new(2);
        if (barra.RotulaNoInicio) condensados.Add(2);
        if (barra.RotulaNoFim)    condensados.Add(5);
        // Condensation changes kl and ffOriginal in place, which is why the full copies are taken
        // just above; the end forces are later rebuilt from those copies, not from the condensed
        // ones.
        foreach (int r in condensados) Condensar(kl, ffOriginal, r);

        // ──── Rotação para coordenadas globais ────
        double cos = Math.Cos(barra.Angulo);
        double sen = Math.Sin(barra.Angulo);
        double[,] T = new double[6, 6];
        T[0, 0] = cos; T[0, 1] = sen;
        T[1, 0] = -sen; T[1, 1] = cos;
        T[2, 2] = 1;
        T[3, 3] = cos; T[3, 4] = sen;
        T[4, 3] = -sen; T[4, 4] = cos;
        T[5, 5] = 1;

        // kg = Tᵀ·k·T. T is orthogonal, so its transpose is its inverse, and ffg = Tᵀ·f brings the
        // local vector into global axes.
        double[,] kg = Multiplicar(Transpor(T), Multiplicar(kl, T));
        double[] ffg = MultiplicarVetor(Transpor(T), ffOriginal);
        return new DadosDaBarra
        {
            KLocalCheia = klCheia, FfLocalCheia = ffCheia,
            KGlobal = kg, FfGlobal = ffg, T = T,
            Condensados = condensados.ToArray(),
            WaInicio = waI, WaFim = waF, WtInicio = wtI, WtFim = wtF, Pontuais = pontuais
        };
    }

    /// <summary>
    /// As cargas da barra, somadas NOS EIXOS LOCAIS com o fator de cada caso na combinação. Cargas dadas
    /// em referência global são decompostas segundo a inclinação da barra.
    /// </summary>
    private static (double waI, double waF, double wtI, double wtF,
        IReadOnlyList<(double Distancia, double P, bool Transversal)> Pontuais)
        CargasLocais(Barra barra, Combinacao combinacao)
    {
        double cos = Math.Cos(barra.Angulo), sen = Math.Sin(barra.Angulo);
        double waI = 0, waF = 0, wtI = 0, wtF = 0;
        List<(double, double, bool)> pontuais = new();

        foreach (KeyValuePair<CasoDeCarga, double> par in combinacao.Fatores)
        {
            double fator = par.Value;
            if (Math.Abs(fator) < 1e-12) continue;

            foreach (CargaDistribuida q in par.Key.Distribuidas)
            {
                if (q.Barra != barra) continue;
                double qi = fator * q.WInicio, qf = fator * q.WFim;
                if (q.Referencia == ReferenciaDaCarga.Local)
                {
                    if (q.Transversal) { wtI += qi; wtF += qf; } else { waI += qi; waF += qf; }
                    continue;
                }

                // Referência GLOBAL.
                if (q.Referencia == ReferenciaDaCarga.GlobalProjetada)
                {
                    // Carga por metro de projeção: convertida para metro de barra.
                    qi *= Math.Abs(cos); qf *= Math.Abs(cos);
                }
                if (q.Transversal)
                {
                    // A global load is split along the member's axes. For a member at 90°, cos = 0
                    // and sen = 1, so a transverse global load becomes entirely axial.
                    waI += qi * sen; waF += qf * sen;
                    wtI += qi * cos; wtF += qf * cos;
                }
                else
                {
                    waI += qi * cos; waF += qf * cos;
                    wtI += -qi * sen; wtF += -qf * sen;
                }
            }

            foreach (CargaConcentrada p in par.Key.Concentradas)
            {
                if (p.Barra != barra) continue;
                double P = fator * p.P;
                if (p.Referencia == ReferenciaDaCarga.Local)
                    pontuais.Add((p.Distancia, P, p.Transversal));
                else if (p.Transversal)
                {
                    // Each global point load adds two local entries, one transverse and one axial,
                    // at the same distance.
                    pontuais.Add((p.Distancia, P * cos, true));
                    pontuais.Add((p.Distancia, P * sen, false));
                }
                else
                {
                    pontuais.Add((p.Distancia, P * cos, false));
                    pontuais.Add((p.Distancia, -P * sen, true));
                }
            }
        }

        return (waI, waF, wtI, wtF, pontuais);
    }

    /// <summary>
    /// Reações de engastamento perfeito da barra nos eixos locais, para carga distribuída trapezoidal
    /// (axial e transversal) e cargas pontuais. O vetor é devolvido com o sinal trocado.
    /// </summary>
    private static double[] Engastamento(
        double L, double waI, double waF, double wtI, double wtF,
        IReadOnlyList<(double Distancia, double P, bool Transversal)> pontuais)
    {
        double[] r = new double[6];

        // Parte AXIAL da distribuída — trapézio wi→wf:
        //     Fi = L·(2·waI + waF)/6      Fj = L·(waI + 2·waF)/6
        r[0] =  L * (2 * waI + waF) / 6;
        r[3] =  L * (waI + 2 * waF) / 6;

        // Parte TRANSVERSAL da distribuída: trapézio como soma de um uniforme com um triangular.
        r[1] =  L * (7 * wtI + 3 * wtF) / 20;
        r[4] =  L * (3 * wtI + 7 * wtF) / 20;
        r[2] =  L * L * (3 * wtI + 2 * wtF) / 60;
        r[5] = -L * L * (2 * wtI + 3 * wtF) / 60;

        // Cargas PONTUAIS: P·b/L e P·a/L no caso axial; no caso transversal os cortantes
        // P·b²·(L + 2a)/L³ e P·a²·(L + 2b)/L³ e os momentos P·a·b²/L², −P·a²·b/L².
        foreach (var (a, p, trans) in pontuais)
        {
            // Positions outside the member are clamped to its ends. For example a = 12 with L = 10
            // puts the whole load on the far end.
            double A = Math.Clamp(a, 0, L), Bb = L - A;
            if (!trans)
            {
                r[0] += p * Bb / L;
                r[3] += p * A / L;
            }
            else
            {
                r[1] +=  p * Bb * Bb * (L + 2 * A) / (L * L * L);
                r[4] +=  p * A * A * (L + 2 * Bb) / (L * L * L);
                r[2] +=  p * A * Bb * Bb / (L * L);
                r[5] += -p * A * A * Bb / (L * L);
            }
        }

        // Every entry is negated before returning, so the caller subtracts this vector from the
        // nodal loads to get the equivalent loads, and the element end forces add it back as k·u +
        // f.
        for (int a = 0; a < 6; a++) r[a] = -r[a];
        return r;
    }

    /// <summary>Condensa o GDL <paramref name="c"/> da matriz elementar; a equação some.</summary>
    private static void Condensar(double[,] k, double[] f, int c)
    {
        double pivo = k[c, c];
        // A pivot that is already zero means the DOF has no stiffness to condense, so the matrix
        // is left as it is.
        if (Math.Abs(pivo) < 1e-30) return;   // já era nulo
        for (int i = 0; i < 6; i++)
        {
            if (i == c) continue;
            double mult = k[i, c] / pivo;
            f[i] -= mult * f[c];
            for (int j = 0; j < 6; j++)
            {
                if (j == c) continue;
                k[i, j] -= mult * k[c, j];
            }
        }
        // Zeroing the row, the column and f[c] leaves the released rotation with no stiffness in
        // the element, so a node reached only by released ends ends up with a zero diagonal, which
        // the solver then drops.
        for (int a = 0; a < 6; a++) { k[a, c] = 0; k[c, a] = 0; }
        f[c] = 0;
    }

    // ───────────────────────── Esforços ─────────────────────────

    /// <summary>
    /// N, V e M nas estações da barra e a flecha — tudo medido no sistema LOCAL.
    ///
    /// Os esforços nas extremidades vêm da matriz da barra antes da condensação, com os deslocamentos
    /// dos GDL rotulados recuperados localmente. Ao longo da barra somam-se a parcela da carga
    /// distribuída e a das cargas pontuais já ultrapassadas.
    /// </summary>
    private static EsforcosDaBarra Esforcos(Barra barra, DadosDaBarra d, double[] ug)
    {
        double L = barra.Comprimento;

        // ul = T·ug, the reverse of the rotation used in assembly.
        double[] ul = MultiplicarVetor(d.T, ug);

        // Membro liberado: os graus de liberdade condensados são obtidos localmente e acrescentados ao
        // vetor de deslocamento usado na recuperação de esforços do elemento.
        if (d.Condensados.Length > 0)
        {
            int nc = d.Condensados.Length;
            double[,] sistema = new double[nc, nc];
            double[] residuo = new double[nc];
            for (int a = 0; a < nc; a++)
            {
                int local = d.Condensados[a];
                double soma = d.FfLocalCheia[local];
                for (int b = 0; b < 6; b++)
                    if (!d.Condensados.Contains(b))
                        soma += d.KLocalCheia[local, b] * ul[b];
                residuo[a] = -soma;

                for (int b = 0; b < nc; b++)
                    sistema[a, b] = d.KLocalCheia[local, d.Condensados[b]];
            }

            // If that small system is singular, ResolverPequeno returns zeros, and the released
            // rotations are then left at zero.
            double[] solucao = ResolverPequeno(sistema, residuo);
            for (int a = 0; a < nc; a++)
                ul[d.Condensados[a]] = solucao[a];
        }

        // F = k·u + f_engastamento, nos seis GDL originais do elemento.
        double[] esf = new double[6];
        for (int a = 0; a < 6; a++)
        {
            double soma = d.FfLocalCheia[a];
            for (int b = 0; b < 6; b++) soma += d.KLocalCheia[a, b] * ul[b];
            esf[a] = soma;
        }

        List<SecaoDaBarra> secoes = new(EstacoesPorBarra);
        for (int i = 0; i < EstacoesPorBarra; i++)
        {
            double xi = L * i / (EstacoesPorBarra - 1);

            double wa = d.WaInicio + (d.WaFim - d.WaInicio) * (xi / L);
            double wt = d.WtInicio + (d.WtFim - d.WtInicio) * (xi / L);

            // Each of these is the area of the trapezoid from 0 to xi. For example, with wtI = 2,
            // wtF = 4 and L = 10, at xi = 5 wt = 3 and the area is 5·(2+3)/2 = 12.5.
            double corda_a = xi * (d.WaInicio + wa) / 2;
            double corda_t = xi * (d.WtInicio + wt) / 2;
            // This is the moment of that trapezoid about the station: xi²·(2·w0 + w(xi))/6. With
            // w0 = 2, w(xi) = 3 and xi = 5 it gives 25·7/6 ≈ 29.17.
            double poligonal = xi * xi * (2 * d.WtInicio + wt) / 6;

            double naP = 0, vtP = 0, mtP = 0;
            foreach (var (a, p, trans) in d.Pontuais)
            {
                // A point load exactly at the station already counts there, within 1e-12, so the
                // jump shows up at that station.
                if (a > xi + 1e-12) continue;
                if (trans) { vtP += p; mtP += p * (xi - a); }
                else       { naP += p; }
            }

            // N at the station is the start-end axial force plus the axial load up to xi; the sign
            // is flipped so that the reading follows the sign used for the diagram.
            double nc = -(esf[0] + corda_a + naP);
            double vc =   esf[1] + corda_t + vtP;

            // M is built from the start-end moment and shear plus the loads already passed, so the
            // value at xi = L should match the far-end moment from esf.
            double M = (-esf[2] + esf[1] * xi + poligonal + mtP);

            secoes.Add(new SecaoDaBarra(xi, nc, vc, M));
        }

        // Flecha da barra deformada: maior desvio em relação à corda entre as suas extremidades.
        double flecha = FlechaEmRelacaoACorda(barra, d, ul, esf);

        return new EsforcosDaBarra
        {
            Barra = barra,
            Secoes = secoes,
            DeslocamentosGlobais = ug,
            Flecha = flecha,
        };
    }

    /// <summary>
    /// Avalia a barra deformada com os polinômios cúbicos nos deslocamentos transversais do elemento,
    /// mais a flecha de viga biengastada sob a média da carga transversal distribuída, e devolve o
    /// maior desvio em relação à corda entre os deslocamentos transversais das extremidades.
    /// </summary>
    private static double FlechaEmRelacaoACorda(
        Barra barra, DadosDaBarra d, double[] ul, double[] fl)
    {
        double L = barra.Comprimento;
        double ei = Materials.SteelGrade.E * barra.InerciaNoPlano;
        if (ei < 1e-30 || L < 1e-12) return 0;

        double v1 = ul[1], r1 = ul[2];
        double v2 = ul[4], r2 = ul[5];

        double maior = 0;
        const int amostras = 40;
        // Only interior samples are taken, since the chord and the cubic meet at both ends.
        for (int i = 1; i < amostras; i++)
        {
            double x = L * i / amostras;
            double t = x / L;

            // These are the Hermite cubic shape functions. At t = 0, h1 = 1 and the others are 0;
            // at t = 1, h3 = 1.
            double h1 =  1 - 3 * t * t + 2 * t * t * t;
            double h2 =  L * (t - 2 * t * t + t * t * t);
            double h3 =  3 * t * t - 2 * t * t * t;
            double h4 =  L * ( -t * t + t * t * t );

            double w = h1 * v1 + h2 * r1 + h3 * v2 + h4 * r2;

            double wm = (d.WtInicio + d.WtFim) / 2;
            // This adds the midspan-shaped deflection of a fixed-fixed beam under the average
            // transverse load, w·x²(L−x)²/(24EI), on top of the end-displacement cubic. At midspan
            // this is wL⁴/(384EI).
            w += wm * x * x * (L - x) * (L - x) / (24 * ei);

            double corda = v1 + (v2 - v1) * t;
            maior = Math.Max(maior, Math.Abs(w - corda));
        }

        return maior;
    }

    // ───────────────────────── LDLᵀ ─────────────────────────

    /// <summary>
    /// Fatoração LDLᵀ da matriz de rigidez dos graus de liberdade livres, seguida das substituições
    /// direta e inversa. Um pivô praticamente nulo indica mecanismo: a exceção nomeia o nó e o
    /// movimento que ficou sem resistência.
    /// </summary>
    private static double[] ResolverLdlt(
        double[,] k, double[] f, double escala,
        Frame2D modelo, List<int> mapaLivres, Dictionary<int, int> indiceDoNo)
    {
        int n = f.Length;
        double[,] l = new double[n, n];
        double[] d = new double[n];

        for (int j = 0; j < n; j++)
        {
            double soma = k[j, j];
            for (int i = 0; i < j; i++) soma -= l[j, i] * l[j, i] * d[i];
            d[j] = soma;

            // The pivot test is relative to the stiffness scale, like the one above; with no
            // pivoting, a near-zero pivot means the free DOF in column j has no stiffness, and
            // that column is mapped back to a node and a direction.
            if (Math.Abs(d[j]) < 1e-10 * escala)
            {
                var (motivo, no) = DescreverMecanismo(modelo, mapaLivres, indiceDoNo, j);
                throw new ModeloInstavelException(motivo, no);
            }

            l[j, j] = 1;
            for (int i = j + 1; i < n; i++)
            {
                soma = k[i, j];
                for (int t = 0; t < j; t++) soma -= l[i, t] * d[t] * l[j, t];
                l[i, j] = soma / d[j];
            }
        }

        double[] y = new double[n];
        for (int i = 0; i < n; i++)
        {
            double soma = f[i];
            for (int t = 0; t < i; t++) soma -= l[i, t] * y[t];
            y[i] = soma;
        }
        // This divides by D between the forward substitution (L·y = f) and the back substitution
        // (Lᵀ·u = y).
        for (int i = 0; i < n; i++) y[i] /= d[i];

        double[] u = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double soma = y[i];
            for (int t = i + 1; t < n; t++) soma -= l[t, i] * u[t];
            u[i] = soma;
        }
        return u;
    }

    /// <summary>
    /// Nomeia o nó e o movimento que sobrou livre — em vez de jogar o número de coluna da matriz
    /// positiva semi-definida na cara do usuário.
    /// </summary>
    private static (string motivo, No no) DescreverMecanismo(
        Frame2D modelo, List<int> mapaLivres, Dictionary<int, int> indiceDoNo, int iLivre)
    {
        int glOriginal = mapaLivres[iLivre];
        // Global DOFs are numbered three per node, so the quotient is the node index and the
        // remainder the direction: 0 = x, 1 = y, 2 = rotation.
        int indiceNo = glOriginal / 3;
        int dof = glOriginal % 3;

        // This is a linear search over the nodes; it runs only on the error path.
        No no = modelo.Nos.FirstOrDefault(x => indiceDoNo[x.Id] == indiceNo)!;
        string onde = no is null ? "algum nó" : $"o nó {no.Id} ({no.X:0.##}, {no.Y:0.##})";
        string qual = dof switch
        {
            0 => "deslocar-se na horizontal",
            1 => "deslocar-se na vertical",
            _ => "girar",
        };

        return (
            $"A estrutura é um mecanismo: {onde} pode {qual} sem que nada resista. " +
            "Confira se as barras se encontram no MESMO nó, se há apoio suficiente, e se não há rótulas demais no mesmo ponto.",
            no);
    }

    private static double[] ResolverPequeno(double[,] a, double[] b)
    {
        int n = b.Length;
        double[,] m = (double[,])a.Clone();
        double[] r = (double[])b.Clone();

        for (int k = 0; k < n; k++)
        {
            int piv = k;
            for (int i = k + 1; i < n; i++)
                if (Math.Abs(m[i, k]) > Math.Abs(m[piv, k])) piv = i;
            // A column that is zero under this tolerance makes the whole answer a zero vector
            // rather than an exception.
            if (Math.Abs(m[piv, k]) < 1e-30) return new double[n];

            if (piv != k)
            {
                for (int j = 0; j < n; j++)
                    (m[k, j], m[piv, j]) = (m[piv, j], m[k, j]);
                (r[k], r[piv]) = (r[piv], r[k]);
            }

            for (int i = k + 1; i < n; i++)
            {
                double fator = m[i, k] / m[k, k];
                for (int j = k; j < n; j++) m[i, j] -= fator * m[k, j];
                r[i] -= fator * r[k];
            }
        }

        double[] x = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double s = r[i];
            for (int j = i + 1; j < n; j++) s -= m[i, j] * x[j];
            x[i] = s / m[i, i];
        }
        return x;
    }

    // ───────────────────────── Utilitários ─────────────────────────

    private static double[,] Transpor(double[,] a)
    {
        int r = a.GetLength(0), c = a.GetLength(1);
        double[,] t = new double[c, r];
        for (int i = 0; i < r; i++)
            for (int j = 0; j < c; j++) t[j, i] = a[i, j];
        return t;
    }

    private static double[,] Multiplicar(double[,] a, double[,] b)
    {
        int r = a.GetLength(0), m = a.GetLength(1), c = b.GetLength(1);
        double[,] res = new double[r, c];
        for (int i = 0; i < r; i++)
            for (int k = 0; k < m; k++)
            {
                double av = a[i, k];
                // Zero entries are skipped because T is mostly zeros.
                if (av == 0) continue;
                for (int j = 0; j < c; j++) res[i, j] += av * b[k, j];
            }
        return res;
    }

    private static double[] MultiplicarVetor(double[,] a, double[] v)
    {
        int r = a.GetLength(0), c = a.GetLength(1);
        double[] res = new double[r];
        for (int i = 0; i < r; i++)
        {
            double s = 0;
            for (int j = 0; j < c; j++) s += a[i, j] * v[j];
            res[i] = s;
        }
        return res;
    }
}

using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Structural.Model
{
    /// <summary>
    /// Coeficientes e combinações de projeto por ABNT NBR 8681:2003 — Ações e segurança nas
    /// estruturas. As ponderações (γ) e as combinações normais para ELU, e as combinações
    /// freqüentes e quase-permanentes para ELS, seguem a norma brasileira.
    /// </summary>
    /// <remarks>
    /// Ações permanentes (peso próprio e demais permanentes) recebem γ e não são minoradas
    /// pelos fatores de combinação; as demais variáveis são minoradas por ψ.
    /// </remarks>
    public static class Nbr8681
    {
        // γ — ponderação das ações.
        /// <summary>γ das ações permanentes de peso próprio de estruturas metálicas (1,25).</summary>
        public const double GamaPesoProprioMetalico = 1.25;
        /// <summary>γ do peso próprio pré-moldado (1,30).</summary>
        public const double GamaPesoProprioPreMoldado = 1.30;
        /// <summary>γ das demais ações permanentes (1,35).</summary>
        public const double GamaPermanente = 1.35;
        /// <summary>γ das ações permanentes favoráveis à segurança (1,00).</summary>
        public const double GamaPermanenteFavoravel = 1.00;
        /// <summary>γ da sobrecarga de cobertura/pavimento (1,50).</summary>
        public const double GamaSobrecarga = 1.50;
        /// <summary>γ da ação do vento (1,40).</summary>
        public const double GamaVento = 1.40;

        // ψ — fatores de combinação.
        /// <summary>ψ₀ da sobrecarga (0,8).</summary>
        public const double Psi0Sobrecarga = 0.8;
        /// <summary>ψ₀ do vento (0,6).</summary>
        public const double Psi0Vento = 0.6;
        /// <summary>ψ₁ da sobrecarga (0,7).</summary>
        public const double Psi1Sobrecarga = 0.7;
        /// <summary>ψ₁ do vento (0,3).</summary>
        public const double Psi1Vento = 0.3;
        /// <summary>ψ₂ da sobrecarga (0,6).</summary>
        public const double Psi2Sobrecarga = 0.6;
        /// <summary>ψ₂ do vento (0,0).</summary>
        public const double Psi2Vento = 0.0;
        /// <summary>γ da ponte rolante.</summary>
        public const double GamaPonte = 1.50;
        /// <summary>ψ₀ da ponte rolante.</summary>
        public const double Psi0Ponte = 0.7;
        /// <summary>ψ₁ da ponte rolante.</summary>
        public const double Psi1Ponte = 0.6;
        /// <summary>ψ₂ da ponte rolante.</summary>
        public const double Psi2Ponte = 0.4;

        /// <summary>
        /// Only PesoProprio and Permanente count as permanent. Every other type is treated as
        /// variable.
        /// </summary>
        private static bool EhPermanente(TipoDeCarga t) => t is TipoDeCarga.PesoProprio or TipoDeCarga.Permanente;

        /// <summary>
        /// Both wind directions are treated alike for factors and grouping.
        /// </summary>
        private static bool EhVento(TipoDeCarga t) => t is TipoDeCarga.Vento0 or TipoDeCarga.Vento90;

        /// <summary>
        /// Gama de uma ação para combinação, pelo tipo. O peso próprio usa o coeficiente
        /// de estrutura pré-moldada quando aplicável.
        /// </summary>
        private static double GamaDe(TipoDeCarga t, bool preMoldado) => t switch
        {
            TipoDeCarga.PesoProprio => preMoldado ? GamaPesoProprioPreMoldado : GamaPesoProprioMetalico,
            TipoDeCarga.Permanente => GamaPermanente,
            TipoDeCarga.Sobrecarga => GamaSobrecarga,
            TipoDeCarga.Vento0 or TipoDeCarga.Vento90 => GamaVento,
            TipoDeCarga.VariavelEspecial => GamaPonte,
            TipoDeCarga.PonteRolante => GamaPonte,
            _ => GamaSobrecarga,
        };

        /// <summary>ψ₀ do caso: explícito ou pelo padrão do tipo.</summary>
        private static double Psi0De(CasoDeCarga c) => c.Coeficientes is { } f ? f.Psi0 : Psi0De(c.Tipo);

        /// <summary>ψ₁ do caso: explícito ou pelo padrão do tipo.</summary>
        private static double Psi1De(CasoDeCarga c) => c.Coeficientes is { } f ? f.Psi1 : Psi1De(c.Tipo);

        /// <summary>ψ₂ do caso: explícito ou pelo padrão do tipo.</summary>
        private static double Psi2De(CasoDeCarga c) => c.Coeficientes is { } f ? f.Psi2 : Psi2De(c.Tipo);

        /// <summary>
        /// Types not listed, including the permanent ones, get ψ₀ = 0, so they add nothing as
        /// companions unless the case carries explicit Coeficientes.
        /// </summary>
        private static double Psi0De(TipoDeCarga t) => t switch
        {
            TipoDeCarga.Sobrecarga => Psi0Sobrecarga,
            TipoDeCarga.Vento0 or TipoDeCarga.Vento90 => Psi0Vento,
            TipoDeCarga.VariavelEspecial => Psi0Ponte,
            TipoDeCarga.PonteRolante => Psi0Ponte,
            _ => 0.0,
        };

        /// <summary>
        /// As with ψ₀, unlisted types default to ψ₁ = 0.
        /// </summary>
        private static double Psi1De(TipoDeCarga t) => t switch
        {
            TipoDeCarga.Sobrecarga => Psi1Sobrecarga,
            TipoDeCarga.Vento0 or TipoDeCarga.Vento90 => Psi1Vento,
            TipoDeCarga.VariavelEspecial => Psi1Ponte,
            TipoDeCarga.PonteRolante => Psi1Ponte,
            _ => 0.0,
        };

        /// <summary>
        /// ψ₂ — a fração da parte variável da combinação quase permanente.
        /// </summary>
        private static double Psi2De(TipoDeCarga t) => t switch
        {
            TipoDeCarga.Sobrecarga => Psi2Sobrecarga,
            TipoDeCarga.Vento0 or TipoDeCarga.Vento90 => Psi2Vento,
            TipoDeCarga.VariavelEspecial => Psi2Ponte,
            TipoDeCarga.PonteRolante => Psi2Ponte,
            _ => 0.0,
        };

        /// <summary>
        /// Gera as combinações de projeto a partir dos casos de carga, conforme o tipo
        /// de cada caso (permanente / variável, vento, ponte).
        /// </summary>
        public static IReadOnlyList<Combinacao> Gerar(IReadOnlyList<CasoDeCarga> casos, bool preMoldado = false)
        {
            List<Combinacao> combinacoes = new();
            // Every case lands in exactly one of these lists. VariavelEspecial and any type not
            // named here end up in naoVentos and use that type's default factors.
            List<CasoDeCarga> permanentes = casos.Where(c => EhPermanente(c.Tipo)).ToList();
            List<CasoDeCarga> variaveis = casos.Where(c => !EhPermanente(c.Tipo)).ToList();
            List<CasoDeCarga> ventos = variaveis.Where(v => EhVento(v.Tipo)).ToList();
            List<CasoDeCarga> ponte = variaveis.Where(v => v.Tipo == TipoDeCarga.PonteRolante).ToList();
            List<CasoDeCarga> naoVentos = variaveis.Where(v => !EhVento(v.Tipo) && v.Tipo != TipoDeCarga.PonteRolante).ToList();
            // The leading null makes every loop that walks this array emit one combination without
            // a crane and then one per crane case. With 2 wind and 1 crane case, the wind loop
            // below yields 2 × 2 = 4 combinations.
            CasoDeCarga?[] principal = [null, .. ponte];

            // This counter is shared with AdicionarEluNormal and the favourable-dead-load loop, so
            // ELU names stay sequential across all ultimate combinations.
            int n = 1;

            // ELU Normal: γ·permanente + γ·variável principal + γ·ψ₀·(outras variáveis).
            foreach (CasoDeCarga v in ventos)
            {
                foreach (CasoDeCarga p in principal)
                {
                    // Wind is the principal action here. No second wind case is ever added, so two
                    // wind directions never appear in the same combination.
                    AdicionarEluNormal(v, null, p);
                }
            }
            foreach (CasoDeCarga principal2 in naoVentos)
            {
                foreach (CasoDeCarga p in principal)
                {
                    AdicionarEluNormal(principal2, null, p);
                }

                foreach (CasoDeCarga v1 in ventos)
                {
                    foreach (CasoDeCarga v2 in principal)
                    {
                        // Each non-wind principal is paired with every wind case as a companion,
                        // and each of those with every crane option. With N non-wind, W wind and C
                        // crane cases, this loop gives N·(C+1)·(W+1) combinations.
                        AdicionarEluNormal(principal2, v1, v2);
                    }
                }
            }

            // ELU com a ponte rolante como variável principal.
            foreach (CasoDeCarga vento in ponte)
            {
                // A crane as principal is never joined by another crane case, because crane cases
                // are not in naoVentos and the crane companion argument is null.
                AdicionarEluNormal(vento, null, null);
                foreach (CasoDeCarga p2 in ventos)
                {
                    AdicionarEluNormal(vento, p2, null);
                }
            }

            // ELU com vento principal e permanentes favoráveis à segurança.
            foreach (CasoDeCarga vento in variaveis.Where(v => EhVento(v.Tipo)))
            {
                // This combination holds only the permanent cases at 1.00 and the wind at 1.40. No
                // other variable action is added.
                Combinacao c = new()
                {
                    Nome = $"ELU {n:00} (PP favorável)",
                    Estado = EstadoLimite.Ultimo,
                    Principal = vento,
                };
                foreach (CasoDeCarga p in permanentes)
                {
                    c.Fatores[p] = GamaPermanenteFavoravel;
                }
                c.Fatores[vento] = GamaVento;
                combinacoes.Add(c);
                n++;
            }

            // ELS Freqüente: variável principal 1,0; demais 1,0·ψ₁.
            int m = 1;
            foreach (CasoDeCarga v in ventos)
            {
                foreach (CasoDeCarga p in principal)
                {
                    AdicionarElsFrequente(v, null, p);
                }
            }
            foreach (CasoDeCarga principal2 in naoVentos)
            {
                foreach (CasoDeCarga p in principal)
                {
                    AdicionarElsFrequente(principal2, null, p);
                }

                foreach (CasoDeCarga v1 in ventos)
                {
                    foreach (CasoDeCarga v2 in principal)
                    {
                        AdicionarElsFrequente(principal2, v1, v2);
                    }
                }
            }
            foreach (CasoDeCarga vento in ponte)
            {
                AdicionarElsFrequente(vento, null, null);
                foreach (CasoDeCarga v in ventos)
                {
                    AdicionarElsFrequente(vento, v, null);
                }
            }

            // ELS Quase permanente: permanentes + ψ₂ das demais variáveis.
            if (permanentes.Count > 0)
            {
                Combinacao qp = new()
                {
                    Nome = "ELS QP",
                    Estado = EstadoLimite.Servico,
                };
                foreach (CasoDeCarga p in permanentes)
                {
                    qp.Fatores[p] = 1.0;
                }
                // Crane cases are left out of the quasi-permanent combination.
                foreach (CasoDeCarga v in variaveis.Where(v => v.Tipo != TipoDeCarga.PonteRolante))
                {
                    double psi2 = Psi2De(v);
                    // Factors at or near zero are skipped rather than stored as 0. With the
                    // default ψ₂ = 0.0, wind never appears in this combination.
                    if (psi2 > 1e-9)
                    {
                        qp.Fatores[v] = psi2;
                    }
                }
                combinacoes.Add(qp);
            }

            // The list order is normal ELU, favourable ELU, frequent ELS, then quasi-permanent
            // ELS.
            return combinacoes;

            void AdicionarEluNormal(CasoDeCarga principal, CasoDeCarga? ventoAcompanhante, CasoDeCarga? ponteAcompanhante)
            {
                Combinacao c = new()
                {
                    Nome = $"ELU {n:00}",
                    Estado = EstadoLimite.Ultimo,
                    Principal = principal,
                };
                foreach (CasoDeCarga p in permanentes)
                {
                    // Self-weight takes 1.30 when preMoldado is set and 1.25 otherwise. Other
                    // permanent actions take 1.35.
                    c.Fatores[p] = GamaDe(p.Tipo, preMoldado: preMoldado);
                }
                // Fatores is keyed by case, so the principal's full γ is never overwritten by the
                // companion loop, which skips it by reference.
                c.Fatores[principal] = GamaDe(principal.Tipo, preMoldado: preMoldado);
                // Every other non-wind variable always accompanies the principal. Only the wind
                // and crane companions vary between combinations.
                foreach (CasoDeCarga outra in naoVentos)
                {
                    // Identity is by reference, so two distinct cases with equal contents both
                    // appear.
                    if (!ReferenceEquals(outra, principal))
                    {
                        // An accompanying live load with default factors gets 1.50 × 0.8 = 1.20.
                        c.Fatores[outra] = GamaDe(outra.Tipo, preMoldado: preMoldado) * Psi0De(outra);
                    }
                }
                if (ventoAcompanhante is not null && !ReferenceEquals(ventoAcompanhante, principal))
                {
                    // The wind companion factor is 1.40 × ψ₀, which is 0.84 with default factors.
                    // The case's own Coeficientes are used when present.
                    c.Fatores[ventoAcompanhante] = (GamaVento * Psi0De(ventoAcompanhante)) / 1.0;
                }
                if (ponteAcompanhante is not null && !ReferenceEquals(ponteAcompanhante, principal))
                {
                    // The crane companion factor with default factors is 1.50 × 0.7 = 1.05.
                    c.Fatores[ponteAcompanhante] = GamaPonte * Psi0De(ponteAcompanhante);
                }
                combinacoes.Add(c);
                n++;
            }

            // Frequent combinations mirror the ELU loops but use m, so ELS numbering restarts at
            // 01.
            void AdicionarElsFrequente(CasoDeCarga principal, CasoDeCarga? ventoAcompanhante, CasoDeCarga? ponteAcompanhante)
            {
                Combinacao c = new()
                {
                    Nome = $"ELS {m:00}",
                    Estado = EstadoLimite.Servico,
                    Principal = principal,
                };
                foreach (CasoDeCarga p in permanentes)
                {
                    // Permanent actions enter service combinations unfactored.
                    c.Fatores[p] = 1.0;
                }
                c.Fatores[principal] = 1.0;
                foreach (CasoDeCarga outra in naoVentos)
                {
                    if (!ReferenceEquals(outra, principal))
                    {
                        // An accompanying live load with default factors gets ψ₁ = 0.7.
                        c.Fatores[outra] = Psi1De(outra);
                    }
                }
                if (ventoAcompanhante is not null && !ReferenceEquals(ventoAcompanhante, principal))
                {
                    // The wind companion takes the case's ψ₁, which is 0.3 with default
                    // factors.
                    c.Fatores[ventoAcompanhante] = Psi1De(ventoAcompanhante);
                }
                if (ponteAcompanhante is not null && !ReferenceEquals(ponteAcompanhante, principal))
                {
                    // The crane companion takes the case's ψ₁, which is 0.6 with default factors.
                    c.Fatores[ponteAcompanhante] = Psi1De(ponteAcompanhante);
                }
                combinacoes.Add(c);
                m++;
            }
        }
    }

    /// <summary>
    /// ψ₀, ψ₁ e ψ₂ de um caso de carga — coeficientes de combinação atribuídos a um caso
    /// específico. <c>Psi0</c> minora a ação nas combinações últimas (ELU); <c>Psi1</c> nas
    /// combinações freqüentes; <c>Psi2</c> nas combinações quase permanentes.
    /// </summary>
    public readonly record struct FatoresPsi(double Psi0, double Psi1, double Psi2);
}

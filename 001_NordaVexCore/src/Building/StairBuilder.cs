using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building
{
    /// <summary>
    /// Resultado do cálculo de UMA escada ou rampa — em metros.
    /// <para><b>Referências da NBR 9050, todas marcadas "a conferir".</b> Os limites usados
    /// (espelho 16–18 cm, piso 28–32 cm, Blondel 63–65 cm, rampa até 1:12) são os parâmetros
    /// que a norma usa; este leitor NÃO percorre tabelas da norma, e cada aviso sai marcado
    /// para a conferência humana.</para>
    /// </summary>
    public sealed record GeometriaDaEscada(
        bool Rampa,
        double AlturaVencidaM,
        double ComprimentoEmPlantaM,
        double ComprimentoInclinadoM,
        double LarguraM,
        int Espelhos,
        double EspelhoM,
        double PisoM,
        double InclinacaoPercentual,
        double Blondel,
        double EspessuraDaLajeM,
        double VolumeM3,
        double AreaInclinadaM2,
        IReadOnlyList<string> Avisos);

    /// <summary>Cálculo e desenho de escadas e rampas (NBR 9050). <b>Puro</b> — sem atributos;
    /// as unidades de trabalho chegam pelo parâmetro.</summary>
    public static class StairBuilder
    {
        /// <summary>0,18 m de espelho: o topo do limite da NBR 9050, <b>a conferir</b>.</summary>
        public const double EspelhoMaximoM = 0.18;

        /// <summary>0,16 m de espelho: o fundo do limite, <b>a conferir</b>.</summary>
        public const double EspelhoMinimoM = 0.16;

        /// <summary>O espelho-alvo do volteio (17,5 cm), <b>a conferir</b>.</summary>
        public const double EspelhoAlvoM = 0.175;

        /// <summary>0,28 m de piso: o fundo do limite, <b>a conferir</b>.</summary>
        public const double PisoMinimoM = 0.28;

        /// <summary>0,32 m de piso: o topo do limite, <b>a conferir</b>.</summary>
        public const double PisoMaximoM = 0.32;

        /// <summary>
        /// Limits for 2 × riser + tread (Blondel), in metres, to be checked.
        /// </summary>
        public const double BlondelMinimoM = 0.63;
        public const double BlondelMaximoM = 0.65;

        /// <summary>1:12, o limite usual de rampa acessível (NBR 9050, <b>a conferir</b>).</summary>
        public const double RampaMaximaPercentual = 100.0 / 12;

        /// <summary>A laje suposta entre um pavimento e o seguinte, em metros — 15 cm de
        /// concreto; a título de referência, <b>a conferir</b>.</summary>
        public const double LajeSupostaM = 0.15;

        /// <summary>A altura a vencer pela escada, em metros: a declarada na propria escada;
        /// senão a do tipo; senão a distância até o pavimento de cima; senão o pé-direito mais
        /// a laje suposta (15 cm). Sem pavimento conhecido, 2,95 m.</summary>
        public static double AlturaVencidaM(BuildingModel modelo, StairElement e)
        {
            if (e.AlturaM > 0) return e.AlturaM;
            if (e.Tipo.AlturaM > 0) return e.Tipo.AlturaM;

            // The storey is matched by name, ignoring case. If no name matches, the fixed 2.95 m
            // below is used.
            var nivel = modelo.Pavimentos.FirstOrDefault(p =>
                string.Equals(p.Nome, e.Pavimento, StringComparison.OrdinalIgnoreCase));
            if (nivel is null) return 2.95;

            // Takes the lowest storey strictly above this one; the 1e-6 keeps storeys at the same
            // level from counting.
            var superior = modelo.Pavimentos
                .Where(p => p.CotaM > nivel.CotaM + 1e-6)
                .OrderBy(p => p.CotaM)
                .FirstOrDefault();
            // Example: with no storey above and a 2.80 m ceiling height, 2.80 + 0.15 = 2.95 m.
            return superior is not null ? superior.CotaM - nivel.CotaM : nivel.PeDireitoM + LajeSupostaM;
        }

        /// <summary>O número de espelhos para o desnível: o mais perto do volteio (17,5 cm),
        /// no mínimo 2, aumentado se o espelho passar do máximo.</summary>
        public static int EspelhosParaOdesnivel(double desnivelM)
        {
            // Rounds to the riser count nearest the 17.5 cm target, never below 2. Example: 2.95 m
            // / 0.175 = 16.86, so 17 risers of 17.35 cm.
            var espelhos = Math.Max(2, (int)Math.Round(desnivelM / EspelhoAlvoM));
            // Rounding down can leave a riser above 18 cm; the count is then raised to the
            // smallest one that stays within 18 cm. Example: 0.53 m / 0.175 = 3.03 gives 3 risers
            // of 17.67 cm, which passes; 0.55 m / 0.175 = 3.14 gives 3 risers of 18.33 cm, so
            // Ceiling(0.55 / 0.18) = 4 risers of 13.75 cm.
            if (desnivelM / espelhos > EspelhoMaximoM)
                espelhos = (int)Math.Ceiling(desnivelM / EspelhoMaximoM);
            return espelhos;
        }

        /// <summary>Calcula o desenho da escada: os espelhos, o piso, a inclinação, Blondel e
        /// o volume de concreto da laje em escadaria (a área inclinada vezes a espessura +
        /// a cunha entre patamares, a título de referência). <b>Puro</b>: a unidade de
        /// trabalho chega por <paramref name="metrosPorUnidade"/>.</summary>
        public static GeometriaDaEscada Calcular(BuildingModel modelo, StairElement e,
                                                 double metrosPorUnidade)
        {
            return Calcular(e, AlturaVencidaM(modelo, e), metrosPorUnidade);
        }

        /// <summary>A mesma conta, com a altura já escolhida (util para prévia na GUI).</summary>
        public static GeometriaDaEscada Calcular(StairElement e, double alturaVencidaM,
                                                 double metrosPorUnidade)
        {
            var avisos = new List<string>();
            bool rampa = e.EhRampa;
            // A negative height is treated as 0 so the roots and ratios below stay defined.
            double desnivel = Math.Max(alturaVencidaM, 0);
            double comprimento = e.Comprimento * metrosPorUnidade; // em planta
            double largura = e.LarguraEfetivaM;
            // Without a type thickness, ramps fall back to 10 cm and stairs to 12 cm.
            double espessura = e.Tipo.EspessuraM > 0
                ? e.Tipo.EspessuraM
                : rampa ? 0.10 : 0.12;

            // A zero length would divide by zero in the slope and tread maths, so a zeroed result
            // with one warning is returned here.
            if (comprimento < 1e-6)
            {
                avisos.Add("O pé e o topo estão no mesmo ponto: a escada não tem comprimento.");
                return new GeometriaDaEscada(rampa, desnivel, 0, desnivel, largura,
                    0, 0, 0, 0, 0, espessura, 0, 0, avisos);
            }

            if (rampa)
            {
                // Slope as a percentage of plan length. Example: 0.5 m over 6 m gives 8.33 %,
                // right at the 1:12 limit.
                double inclinacao = desnivel / comprimento * 100;
                double inclinado = Math.Sqrt(comprimento * comprimento + desnivel * desnivel);
                if (inclinacao > RampaMaximaPercentual + 1e-6)
                    avisos.Add($"Rampa de {inclinacao:0.0}%: acima de " +
                        $"{RampaMaximaPercentual:0.00}% (1:12), o limite usual para rampa " +
                        $"acessível (NBR 9050 — valor a conferir). Para {desnivel:0.00} m de " +
                        $"desnível, o comprimento mínimo é {desnivel / (1.0 / 12):0.0} m.");

                return new GeometriaDaEscada(true, desnivel, comprimento, inclinado, largura,
                    0, 0, 0, inclinacao, 0, espessura, largura * inclinado * espessura,
                    largura * inclinado, avisos);
            }

            // Escada: o desnível dividido pelos espelhos dá o espelho; o comprimento em planta
            // dividido pelos pisos dá o piso.
            var espelhos = EspelhosParaOdesnivel(desnivel);
            // A fixed count of 2 or more overrides the computed one without any clamp, so the
            // riser warnings below are what flag a bad manual value.
            if (e.EspelhosFixos >= 2) espelhos = e.EspelhosFixos; // o número digitado pelo usuário
            double espelho = desnivel / espelhos;
            // One tread fewer than risers, so at least 1 tread is always left, since risers are
            // never fewer than 2. Example: 17 risers over 4.48 m in plan give 16 treads of 28 cm.
            int pisos = espelhos - 1; // o patamar de chegada só se conta uma vez
            double piso = comprimento / pisos;
            double blondel = 2 * espelho + piso;

            if (espelho > EspelhoMaximoM + 1e-6 || espelho < EspelhoMinimoM - 1e-6)
                avisos.Add($"Espelho de {espelho * 100:0.0} cm: fora de {EspelhoMinimoM * 100:0} " +
                    $"a {EspelhoMaximoM * 100:0} cm (referência da NBR 9050, a conferir).");
            if (piso < PisoMinimoM - 1e-6)
                avisos.Add($"Piso de {piso * 100:0.0} cm: abaixo de {PisoMinimoM * 100:0} cm. " +
                    $"Alongue a escada para {pisos * PisoMinimoM:0.00} m ou mais " +
                    $"(referência da NBR 9050, a conferir).");
            else if (piso > PisoMaximoM + 1e-6)
                avisos.Add($"Piso de {piso * 100:0.0} cm: acima de {PisoMaximoM * 100:0} cm. " +
                    $"Encurte a escada (referência da NBR 9050, a conferir).");
            if (blondel < BlondelMinimoM - 1e-6 || blondel > BlondelMaximoM + 1e-6)
                avisos.Add($"2 × espelho + piso = {blondel * 100:0} cm: fora de " +
                    $"{BlondelMinimoM * 100:0} a {BlondelMaximoM * 100:0} cm " +
                    $"(fórmula de Blondel; referência, a conferir).");

            // A cunha dos degraus sobre a laje: pisos · espelho · piso / 2.
            double alturaCunha = pisos * espelho;
            double inclinadoEscada = Math.Sqrt(comprimento * comprimento + alturaCunha * alturaCunha);
            // Slab volume plus the triangular step wedges, each tread × riser / 2 across the
            // width. Example: 1.2 m wide, 0.12 m thick, 16 treads of 0.28 × 0.1735 m give about
            // 1.2 × (4.99 × 0.12 + 0.389) ≈ 1.19 m³.
            double volume = largura * (inclinadoEscada * espessura
                                       + pisos * espelho * piso / 2);

            return new GeometriaDaEscada(false, desnivel, comprimento, inclinadoEscada, largura,
                espelhos, espelho, piso, desnivel / comprimento * 100, blondel, espessura,
                volume, largura * inclinadoEscada, avisos);
        }

        /// <summary>Os quatro cantos do corpo da escada, em coordenadas do desenho: meia
        /// largura para cada lado do eixo do início ao fim. Sem comprimento ou sem escala,
        /// a lista volta vazia.</summary>
        public static Point2[] Cantos(StairElement e, double metrosPorUnidade)
        {
            double comprimento = e.Comprimento;
            // The length is divided out below to get the unit direction, and the scale converts
            // the width, so both must be non-zero.
            if (comprimento < 1e-12 || metrosPorUnidade < 1e-12)
                return Array.Empty<Point2>();

            double ux = (e.Fim.X - e.Inicio.X) / comprimento;
            double uy = (e.Fim.Y - e.Inicio.Y) / comprimento;
            // Rotates the axis direction 90° to the left. The corners run start-left, start-right,
            // end-right, end-left, giving a closed outline.
            double px = -uy, py = ux;
            // The width is in metres and is converted to drawing units before halving. Example:
            // 1.2 m at 0.01 m per unit gives 60 units per side.
            double meia = e.LarguraEfetivaM / metrosPorUnidade / 2;
            return new[]
            {
                new Point2(e.Inicio.X + px * meia, e.Inicio.Y + py * meia),
                new Point2(e.Inicio.X - px * meia, e.Inicio.Y - py * meia),
                new Point2(e.Fim.X - px * meia, e.Fim.Y - py * meia),
                new Point2(e.Fim.X + px * meia, e.Fim.Y + py * meia),
            };
        }
    }
}

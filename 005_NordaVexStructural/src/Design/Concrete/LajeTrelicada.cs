using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// # Laje treliçada — dimensionamento como <b>viga T</b>
///
/// 1. <b>Momento positivo</b> do vão: a nervura é viga T e a <b>capa é a mesa de compressão</b>.
///    A armadura que a armadura inferior da treliça não cobre vira <b>reforço da nervura</b>
///    (até 2 barras por nervura; se não couber, é aviso para aumentar a altura).
/// 2. <b>Momento negativo</b> sobre o apoio: nervura retangular de largura <c>b</c> + armadura mínima.
/// 3. <b>Cortante</b> da nervura sem estribo (VRd1), com a armadura da treliça + reforço.
/// 4. <b>Flecha</b> do vão: inércia da seção T + Branson, limite ℓ/250.
/// 5. <b>Aço de reforço por m²</b> de laje (barras de reforço + costura sobre os apoios contínuos).
/// </summary>
public static class LajeTrelicada
{
    /// <summary>Dimensiona uma laje treliçada do catálogo.</summary>
    /// <param name="t">Tipo da laje (do catálogo)</param>
    /// <param name="vao">metros</param>
    /// <param name="continuaEsq">a laje continua do lado esquerdo do apoio — gera negativo</param>
    /// <param name="continuaDir">idem, do lado direito</param>
    /// <param name="cargaExtraKnM2">revestimento, contrapiso, parede...</param>
    /// <param name="sobrecargaKnM2">carga variável</param>
    /// <param name="c">classe do concreto</param>
    /// <param name="classeDeAgressividade">até II = 25 mm, III ou mais = 35 mm de cobrimento</param>
    public static ResultadoDaLajeTrelicada Dimensionar(TipoDeLajeTrelicada t, double vao,
        bool continuaEsq, bool continuaDir, double cargaExtraKnM2, double sobrecargaKnM2,
        ConcreteGrade c, int classeDeAgressividade = 2)
    {
        var avisos = new List<string>();
        double intereixo = t.IntereixoM, b = t.LarguraDaNervuraM, H = t.AlturaTotalM, mesa = t.CapaM;
        double gk = t.PesoKnM2 + cargaExtraKnM2, qk = sobrecargaKnM2;
        double cobrimento = classeDeAgressividade >= 3 ? 0.035 : 0.025;
        double d = H - cobrimento - 0.0025;

        // demandas por nervura (carga por m² × intereixo)
        double qSd = 1.4 * (gk + qk) * intereixo;           // carga permanente + sobrecarga variável
        double qFreq = (gk + 0.3 * qk) * intereixo;         // frequente ψ1 = 0,3 — flecha
        double L = vao;
        double M = qSd * L * L / 8d;                        // vão
        double Mneg = (continuaEsq || continuaDir) ? qSd * L * L / 12d : 0.0;

        // # 1. POSITIVO NO VÃO — a nervura é VIGA T: a MESA É A CAPA.
        var flexaoNoVao = VigaContinua.Flexao(M, intereixo, d, 0.03, c, RebarGrade.Ca50);
        double Astrac = flexaoNoVao.AsTracao;

        // The compressed depth is the neutral axis depth times Lambda (the rectangular stress
        // block), so this checks that the compression zone stays inside the topping and that
        // treating the flange as a rectangle of width intereixo holds.
        bool cabeNaMesa = flexaoNoVao.XSobreD * d * c.Lambda <= mesa + 1e-9;
        if (!cabeNaMesa)
        {
            avisos.Add($"a linha neutra passa da capa ({flexaoNoVao.XSobreD * d * 100d:0.0} cm > "
                     + $"{mesa * 100d:0.0} cm): a nervura é T de verdade — aumente a altura");
        }

        if (flexaoNoVao.ComDupla) avisos.Add("o positivo pede armadura dupla: aumente a altura");

        // reforço da nervura: o que a armadura inferior da treliça (CA-60, equivalente em CA-50) não cobre
        double asTrelica = t.Trelica.AsInferiorCm2 * 1e-4 * (RebarGrade.Ca60.Fyd / RebarGrade.Ca50.Fyd);
        double faltaReforco = Math.Max(0d, Astrac - asTrelica);
        double redondoPositivo = 0d;
        int barrasReforco = 0;
        if (faltaReforco > 1e-9)
        {
            // Tries diameters from small to large and stops at the first that needs at most two
            // bars per rib.
            foreach (double diametro in new[] { 6.3, 8d, 10d, 12.5 })
            {
                var barra = new RebarSize(diametro);
                // The 1e-9 stops a rounding excess from pushing a quantity that is just exact up
                // to one more bar.
                int quantidade = (int)Math.Ceiling(faltaReforco / barra.Area - 1e-9);
                if (quantidade <= 2)
                {
                    redondoPositivo = diametro;
                    barrasReforco = quantidade;
                    break;
                }
            }
            // No diameter fits in two bars, so 12.5 mm is kept with however many bars are needed,
            // and a warning is added.
            if (redondoPositivo == 0d)
            {
                redondoPositivo = 12.5;
                barrasReforco = (int)Math.Ceiling(faltaReforco / new RebarSize(12.5).Area);
                avisos.Add($"a nervura pede {barrasReforco} barras de 12,5 mm além da treliça: use uma laje mais alta");
            }
        }

        // # 2. NEGATIVO SOBRE O APOIO — a nervura é viga RETANGULAR de largura b (mesa tracionada)
        double Asapoio = 0.0;
        if (Mneg > 0.0)
        {
            var apoio = VigaContinua.Flexao(Mneg, b, d, 0.03, c, RebarGrade.Ca50);
            double minimo = VigaContinua.ArmaduraMinima(b, H, d, c, RebarGrade.Ca50);
            // The rib steel is spread over intereixo to give cm² per metre of slab, in the same
            // unit as the other slab steel.
            Asapoio = Math.Max(apoio.AsTracao, minimo) / intereixo * 10_000d;   // cm²/m de laje
            if (apoio.ComDupla)
                avisos.Add("o negativo sobre o apoio pede armadura dupla na nervura: aumente a altura ou a largura da nervura");
        }

        // # 3. CORTANTE DA NERVURA — sem estribo (VRd1)
        double vsd = qSd * L / 2d * ((continuaEsq || continuaDir) ? 1.15 : 1.0);   // VSd cresce com o engaste
        double fctd = c.FctkInf / 1.4;
        // Undoes the CA-60 to CA-50 scaling to get the real truss area; rho1 is capped at 0.02.
        double rho1 = Math.Min((asTrelica / (RebarGrade.Ca60.Fyd / RebarGrade.Ca50.Fyd)
                               + barrasReforco * new RebarSize(Math.Max(redondoPositivo, 1d)).Area) / (b * d), 0.02);
        // Height factor for shear: 1.6 − d with d in metres, never below 1.
        double kAltura = Math.Max(1d, 1.6 - d);
        double vrd1 = 0.25 * fctd * kAltura * (1.2 + 40d * rho1) * b * d;
        bool cortantePassa = vsd <= vrd1 + 1e-9;
        if (!cortantePassa)
            avisos.Add($"o cortante da nervura ({vsd:0.0} kN) passa do que ela resiste sem estribo ({vrd1:0.0} kN)");

        // armadura positiva efetiva: treliça + reforço
        double asApos = asTrelica + barrasReforco * new RebarSize(Math.Max(redondoPositivo, 0d)).Area;

        // # 4. FLECHA DO VÃO — a nervura é T: inércia pela T
        double Ecs = c.Ecs;
        double alphaE = 2.1e8 / Ecs;                                          // Es = 210 GPa
        double ATlv = intereixo * mesa + b * (H - mesa);                      // mesa + nervura
        double yl = (intereixo * mesa * mesa / 2d + b * (H - mesa) * (mesa + (H - mesa) / 2)) / ATlv;
        double Itl = intereixo * Math.Pow(mesa, 3) / 12d + intereixo * mesa * Math.Pow(yl - mesa / 2, 2)
                   + b * Math.Pow(H - mesa, 3) / 12d + b * (H - mesa) * Math.Pow(mesa + (H - mesa) / 2 - yl, 2);
        // The 1.2 factor raises the cracking moment for the T section. Mr is the moment above
        // which Branson starts mixing in the cracked inertia.
        double Mr = 1.2 * c.Fctm * Itl / (H - yl);
        // Cracked neutral axis of a rectangle of width intereixo, from the root of intereixo·x²/2
        // = αE·As·(d − x).
        double xl = (-alphaE * asApos + Math.Sqrt(Math.Pow(alphaE * asApos, 2) + 2 * intereixo * alphaE * asApos * d))
                   / intereixo;
        double Icl = intereixo * Math.Pow(xl, 3) / 3d + alphaE * asApos * Math.Pow(d - xl, 2);
        double Ma = qFreq * L * L / 8d;
        double fr = Ma <= Mr ? 1.0 : Math.Pow(Mr / Ma, 3);
        // Branson with exponent 3; Min keeps Ieq from going above the uncracked inertia.
        double Ieq = Math.Min(Itl, fr * Itl + (1d - fr) * Icl);
        double psi2 = VigaContinuaServico.AlfaF(0d, 1.0, 70d);
        // Simply supported elastic deflection, 5qL⁴/384EI, multiplied by (1 + AlfaF) to account
        // for creep.
        double delta = 5d * qFreq * Math.Pow(L, 4) / (384d * Ecs * Ieq) * (1d + psi2);
        double limite = L / 250d;
        bool fletks = delta <= limite + 1e-12;
        if (!fletks) avisos.Add($"flecha {delta * 1000d:0.0} mm acima de ℓ/250 = {limite * 1000d:0.0} mm");
        if (L > 4.0) avisos.Add("vão acima de 4 m: a nervura de travamento (transversal) não é calculada — detalhe pelo fabricante");

        // # 5. AÇO DE REFORÇO POR m² — barras da nervura (com 20 cm de espera em cada apoio) + costura
        double kgReforco = barrasReforco * new RebarSize(Math.Max(redondoPositivo, 0d)).MassaPorMetro
                           * (L + 0.4) / (intereixo * L);
        int costuras = (continuaEsq ? 1 : 0) + (continuaDir ? 1 : 0);
        // Each continuous support gets 25 cm of top steel at a density of 7850 kg/m³; Asapoio is
        // in cm²/m, and 1e-4 converts it to m²/m.
        double kgCostura = costuras > 0 ? costuras * Asapoio * 1e-4 * 7850.0 * 0.25 : 0.0;

        return new ResultadoDaLajeTrelicada(t, L, M, Mneg, Astrac * 10_000d,
            t.Trelica.AsInferiorCm2, redondoPositivo, barrasReforco, Asapoio,
            vsd, vrd1, cortantePassa, delta, limite, fletks, cabeNaMesa, avisos)
        {
            AcoDeReforcoKgPorM2 = kgReforco + kgCostura
        };
    }

    /// <summary>
    /// Percorre o catálogo na ordem dele e devolve o 1º tipo que passa. Quando
    /// <paramref name="minimo"/> é informado, os tipos mais baixos que ele são pulados.
    /// Se nada passar, devolve a última tentativa (o relatório dela explica o porquê).
    /// </summary>
    public static ResultadoDaLajeTrelicada Escolher(double vao, bool continuaEsq, bool continuaDir,
        double cargaExtraKnM2, double sobrecargaKnM2, ConcreteGrade c,
        int classe = 2,
        TipoDeLajeTrelicada? minimo = null)
    {
        ResultadoDaLajeTrelicada? ultima = null;
        foreach (var t in CatalogoDeLajesTrelicadas.Todas)
        {
            // Types lower than minimo are skipped; the tolerance keeps a type with the same height
            // from being skipped because of floating-point error.
            if (minimo != null && t.AlturaTotalM < minimo.AlturaTotalM - 1e-9) continue;
            ultima = Dimensionar(t, vao, continuaEsq, continuaDir, cargaExtraKnM2, sobrecargaKnM2, c, classe);
            if (ultima.Passa) return ultima;
        }
        return ultima!;
    }
}

namespace NordaVex.Structural.Sections;

public static class ThinWalledSection
{
    // ----------------------------------------------------------------
    // Entra com UMA linha média — uma seqüência de pontos ligados por
    // segmentos retos — e uma espessura t. Todos os segmentos têm a
    // mesma espessura aqui (chapa dobrada é assim). Saem as propriedades
    // da seção:
    //
    //   A     área
    //   Ix,Iy momentos de inércia
    //   Ixy   produto de inércia (Ixy = ∫xy dA)
    //   J     torção de St. Venant: J = Σ len·t³/3
    //   Cw    empenamento (seção aberta), do diagrama setorial
    //   W(z)  módulos de resistência de fibra extrema (superior e inferior)
    //
    // Filetes de concordância entre mesas e alma ficam de fora.
    //
    // X0/Y0=centro de torção, Aw=alma p/ cisalhamento.
    // ----------------------------------------------------------------
    public static SectionProperties Calcular(
        IReadOnlyList<PontoDaSecao> linhaMedia,
        double t,
        double alturaExterna,
        double larguraExterna,
        double areaDaAlma = 0)
    {
        // ====================================================================
        // ThinWalledSection — Seção de paredes finas (linha média)
        //
        // Entrada: polígono da linha média (X, Y), espessura uniforme t, e as
        //          dimensões externas (altura e largura).
        // Saída: A, Ix/Iy/Ixy, W(z), J (St. Venant) e Cw (empenamento), Aw pra
        //        cisalhamento. Tudo no referencial dos eixos centrais.
        // ====================================================================

        if (linhaMedia.Count < 2)
            throw new ArgumentException(
                "A linha média precisa de pelo menos dois pontos.", nameof(linhaMedia));
        // Zero or negative t would make A zero or negative, and the centroid and every property
        // after it would be meaningless.
        if (t <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(t), "A espessura tem de ser positiva.");

        // --------------------------------------------------------------------
        // Liga os pontos em segmentos retos: área e momentos estáticos.
        // --------------------------------------------------------------------
        int n = linhaMedia.Count - 1;       // número de segmentos
        // A is the centre-line length times t. Example: two legs of 100 and 50 with t = 2 give A =
        // 300.
        double A = 0;       // área
        double sx = 0;      // produto estático Q_y
        double sy = 0;      // produto estático Q_x

        for (int i = 0; i < n; i++)
        {
            double x1 = linhaMedia[i].X;
            double y1 = linhaMedia[i].Y;
            double x2 = linhaMedia[i + 1].X;
            double y2 = linhaMedia[i + 1].Y;

            double comp = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            // Coincident consecutive points add nothing to A or the first moments; skipping them
            // keeps repeated vertices harmless.
            if (comp < 1e-12) continue;  // segmento degenerado, ignora

            A += t * comp;
            sx += t * comp * (x1 + x2) / 2;
            sy += t * comp * (y1 + y2) / 2;
        }

        // Reached when every segment was degenerate. Dividing by A for the centroid would
        // otherwise give NaN.
        if (A < 1e-12)
            throw new ArgumentException("A linha média tem comprimento nulo.", nameof(linhaMedia));

        // --------------------------------------------------------------------
        // Centróide: leva a origem para ele.
        // --------------------------------------------------------------------
        double cx = sx / A;
        double cy = sy / A;

        // Everything from here on uses p, in centroidal coordinates, so Ix, Iy and Ixy come out
        // about the centroid without a parallel-axis term.
        var p = new PontoDaSecao[linhaMedia.Count];
        for (int i = 0; i < linhaMedia.Count; i++)
            p[i] = new PontoDaSecao(linhaMedia[i].X - cx, linhaMedia[i].Y - cy);

        // --------------------------------------------------------------------
        // Inércias nos eixos centrais. Por segmento entram duas parcelas: a da
        // linha média e a da espessura da fita (t³/12 na direção transversal).
        // --------------------------------------------------------------------
        (double Ix, double Iy, double Ixy) = Inercias(p, t);

        // --------------------------------------------------------------------
        // Torção St. Venant: J = (1/3)·Σ len·t³.
        // --------------------------------------------------------------------
        double J = 0;
        // Segment lengths are unchanged by the shift, so J matches a sum over the original points.
        // Degenerate segments add zero.
        for (int i = 0; i < n; i++)
        {
            double comp = Distancia(p[i], p[i + 1]);
            J += comp * t * t * t / 3;
        }

        // --------------------------------------------------------------------
        // Eixos principais — o eixo forte se acha pelo ângulo que zera Ixy.
        // --------------------------------------------------------------------
        double angulo = (Math.Abs(Ix - Iy) < 1e-18 && Math.Abs(Ixy) < 1e-18)
            ? 0
            : 0.5 * Math.Atan2(-2 * Ixy, Ix - Iy);

        // --------------------------------------------------------------------
        // Empenamento — calculado em eixos principais: gira o polígono de −α,
        // tira o diagrama setorial com polo no centróide, daí o centro de
        // torção e, com polo nele, o Cw.
        // --------------------------------------------------------------------
        double cosA = Math.Cos(angulo);
        // These are kept to rotate the shear centre back from principal axes further down.
        double sinA = Math.Sin(angulo);
        var pR = Girar(p, -angulo);

        (double Ix_R, double Iy_R, _) = Inercias(pR, t);

        // The first pass uses the centroid as pole. Its only use is the product integrals Q and R
        // that locate the shear centre.
        double[] omegaR = Setorial(pR, new PontoDaSecao(0, 0));

        double Q = 0;       // ∫ ω·x dA
        double R = 0;       // ∫ ω·y dA
        for (int i = 0; i < n; i++)
        {
            double comp = Distancia(pR[i], pR[i + 1]);
            if (comp < 1e-12) continue;

            // Exact integral of a product of two linear functions over the segment, the same
            // (2,1,1,2)/6 weights as Ixy in Inercias.
            Q += t * comp * (2 * omegaR[i] * pR[i].X + omegaR[i] * pR[i + 1].X
                           + omegaR[i + 1] * pR[i].X + 2 * omegaR[i + 1] * pR[i + 1].X) / 6.0;
            R += t * comp * (2 * omegaR[i] * pR[i].Y + omegaR[i] * pR[i + 1].Y
                           + omegaR[i + 1] * pR[i].Y + 2 * omegaR[i + 1] * pR[i + 1].Y) / 6.0;
        }

        // In principal axes Ixy is zero, so each shear-centre coordinate comes from one product
        // integral. A zero inertia (all points on one line) leaves that coordinate at zero.
        double ZCentroX = Ix_R > 1e-18 ? R / Ix_R : 0;
        double ZCentroY = Iy_R > 1e-18 ? -Q / Iy_R : 0;

        // The second pass, with the pole at the shear centre, is the diagram Cw is built from. The
        // same pR must be used so the pole and the points share axes.
        double[] omega = Setorial(pR, new PontoDaSecao(ZCentroX, ZCentroY));

        // Média do diagrama setorial — subtraída para que ∫ω dA dê zero.
        double OmegaInt = 0;
        for (int i = 0; i < n; i++)
        {
            double comp = Distancia(pR[i], pR[i + 1]);
            OmegaInt += t * comp * (omega[i] + omega[i + 1]) / 2;
        }
        // Cw needs ω measured from its mean. A constant shift in ω would otherwise add A·shift² to
        // Cw.
        double omegaMedio = OmegaInt / A;

        // Cw = integral de (ω - ω-med)² dA por segmento reto:
        //   ∫₀ᴸ (a + (c - a)·s/L)² t ds = t·L·(a² + a·c + c²)/3
        double Cw = 0;
        for (int i = 0; i < n; i++)
        {
            double comp = Distancia(pR[i], pR[i + 1]);
            if (comp < 1e-12) continue;

            double omega1 = omega[i] - omegaMedio;
            double omega2 = omega[i + 1] - omegaMedio;
            Cw += t * comp * (omega1 * omega1 + omega1 * omega2 + omega2 * omega2) / 3;
        }
        // The sum of squares is never negative, so this only guards against rounding.
        if (Cw < 0) Cw = 0;

        // --------------------------------------------------------------------
        // Centro de torção
        // --------------------------------------------------------------------

        double X0;
        double Y0;

        // Devolve para os eixos centrais sem giro — o polígono foi girado de
        // −α para os cálculos em eixo principal; aqui volta girando de α.
        // Y = X(sinα) + Y(cosα)
        X0 = ZCentroX * cosA - ZCentroY * sinA;
        // Inverse of the −α rotation, so X0 and Y0 share the centroidal axes with Ix, Iy and Ixy.
        // Without it they would be principal-axis coordinates.
        Y0 = ZCentroX * sinA + ZCentroY * cosA;

        // - Área da alma p/ cisalhamento -

        double areaDeCisalhamento = areaDaAlma > 0 ? areaDaAlma : t * alturaExterna;

        // - Módulos de Resistência Elásticos Superior e Inferior -

        double minY = double.MaxValue, maxY = double.MinValue;
        double minX = double.MaxValue, maxX = double.MinValue;
        foreach (var ponto in p)
        {
            minY = Math.Min(minY, ponto.Y);
            maxY = Math.Max(maxY, ponto.Y);
            minX = Math.Min(minX, ponto.X);
            maxX = Math.Max(maxX, ponto.X);
        }

        // Extreme fibre distances add t/2 to the furthest centre-line point. Example: maxY = 48
        // and t = 2 give ySup = 49.
        double ySup = maxY + t / 2;      // eixo até a face superior externa
        double yInf = -minY + t / 2;     // eixo até a face inferior externa

        double xSup = maxX + t / 2;      // eixo até a face direita externa
        double xInf = -minX + t / 2;     // eixo até a face esquerda externa

        return new SectionProperties
        {
            A = A,
            Ix = Ix,
            Iy = Iy,
            Ixy = Ixy,
            WxSup = ySup > 1e-12 ? Ix / ySup : 0,
            WxInf = yInf > 1e-12 ? Ix / yInf : 0,
            WyDir = xSup > 1e-12 ? Iy / xSup : 0,
            WyEsq = xInf > 1e-12 ? Iy / xInf : 0,
            J = J,
            Cw = Cw,
            X0 = X0,
            Y0 = Y0,
            Altura = alturaExterna,
            Largura = larguraExterna,
            Espessura = t,
            Ysup = ySup,
            Yinf = yInf,
            Xdir = xSup,
            Xesq = xInf,
            Aw = areaDeCisalhamento,
        };
    }


    // ====================================================================
    // Helpers locais — nunca saem daqui. Não tem sentido o caller ver.
    // ====================================================================

    private static double Distancia(PontoDaSecao a, PontoDaSecao b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    // Inércia de um polígono de paredes finas na direção de x, y e Ixy.
    private static (double Ix, double Iy, double Ixy) Inercias(PontoDaSecao[] p, double t)
    {
        // Coordinates must already be centroidal or rotated centroidal; no parallel-axis term is
        // added here.
        int n = p.Length - 1;
        double Ix = 0, Iy = 0, Ixy = 0;
        for (int i = 0; i < n; i++)
        {
            double x1 = p[i].X, y1 = p[i].Y;
            double x2 = p[i + 1].X, y2 = p[i + 1].Y;
            double dx = x2 - x1, dy = y2 - y1;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-12) continue;

            // parcela da linha média
            Ix += t * L * (y1 * y1 + y1 * y2 + y2 * y2) / 3.0;
            Iy += t * L * (x1 * x1 + x1 * x2 + x2 * x2) / 3.0;
            Ixy += t * L * (2 * x1 * y1 + x1 * y2 + x2 * y1 + 2 * x2 * y2) / 6.0;

            // The own-thickness term of the strip. It depends on direction: a horizontal segment
            // (dy = 0) adds L·t³/12 to Ix and nothing to Iy.
            double rx = t * t * t / 12.0;       // parcela da espessura da fita
            Ix += rx * dx * dx / L;
            Iy += rx * dy * dy / L;
            Ixy += -rx * dx * dy / L;
        }
        return (Ix, Iy, Ixy);
    }

    // Rotaciona o polígono em torno da origem — usado pra levar aos eixos principais
    // antes de chamar Setorial.
    private static PontoDaSecao[] Girar(PontoDaSecao[] p, double angulo)
    {
        double cos = Math.Cos(angulo);
        double sin = Math.Sin(angulo);
        var r = new PontoDaSecao[p.Length];
        for (int i = 0; i < p.Length; i++)
            r[i] = new PontoDaSecao(p[i].X * cos - p[i].Y * sin, p[i].X * sin + p[i].Y * cos);
        return r;
    }

    // Diagrama setorial linear — nas retas, 0 no primeiro vértice.
    // Acumula, segmento a segmento, o dobro da área varrida pelo raio a partir do polo.
    private static double[] Setorial(PontoDaSecao[] p, PontoDaSecao polo)
    {
        int n = p.Length;
        var w = new double[n];
        w[0] = 0;

        for (int i = 0; i < n - 1; i++)
        {
            // The cross product is twice the area of the triangle from the pole along the segment,
            // so ω grows linearly along each straight piece and the sign follows the walking
            // direction.
            double dx = p[i].X - polo.X, dy = p[i].Y - polo.Y;    // vetor do polo até p[i]
            double tx = p[i + 1].X - p[i].X, ty = p[i + 1].Y - p[i].Y; // tangente do segmento
            w[i + 1] = w[i] + (dx * ty - dy * tx);              // integra o ângulo varrido
        }
        return w;
    }
}

using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// As forças da ligação, partidas entre os chumbadores por equilíbrio: com chapa rígida, a deformação em cada
/// ponto varia linearmente com a posição na chapa; o concreto não traciona onde a chapa descola; e a compressão
/// no concreto é a solução que devolve o esforço axial e os dois momentos da base.
/// </summary>
public readonly record struct ForcaNoChumbador(double N, double Vx, double Vy)
{
    /// <summary>
    /// Resultant shear on one anchor. For example, Vx = 3 and Vy = 4 give 5.
    /// </summary>
    public double V => Math.Sqrt(Vx * Vx + Vy * Vy);
}

public sealed record DistribuicaoDasForcas(
    IReadOnlyList<ForcaNoChumbador> Forcas,
    double Compressao,
    /// <summary>Centro da compressão no concreto, medido do <b>centro da chapa</b> (como o momento da ligação).</summary>
    double XDaCompressao,
    double YDaCompressao,
    double AreaComprimida,
    double TensaoMaxima,
    string? Problema)
{
    /// <summary>
    /// Returns 0 when no strip is in compression, instead of dividing by zero.
    /// </summary>
    public double TensaoMedia => AreaComprimida > 1e-12 ? Compressao / AreaComprimida : 0;
    public double TracaoTotal => Forcas.Sum(f => Math.Max(0, f.N));
}

public static class DistribuicaoNaChapa
{
    /// <summary>
    /// With 40 strips each way, a 400 × 400 mm plate is split into 1600 cells of 10 × 10 mm.
    /// </summary>
    private const int Malha = 40; // faixas em cada direção da chapa

    /// Módulo de elasticidade do aço do chumbador, em kPa.
    public const double Es = 2.1e8;

    /// <summary>Módulo de elasticidade do concreto, em kPa (22·((fck+8)/10)<sup>0,3</sup> GPa).</summary>
    public static double Ecm(double fckMPa) => 22000d * Math.Pow((fckMPa + 8) / 10d, 0.3) * 1e3;

    /// <summary>
    /// Finds the strain plane of the rigid plate under N, Mx and My, with concrete acting only in
    /// compression and anchors only in tension. Shear and torsion are then shared out separately.
    /// Positions are measured from the centre of the plate.
    /// </summary>
    public static DistribuicaoDasForcas Calcular(
        IReadOnlyList<PosicaoDoChumbador> chumbadores, Chumbador chumbador, ChapaDaAncoragem chapa,
        ElementoDeConcreto concreto, EsforcosNaAncoragem e,
        Func<double, double, bool>? naAreaEfetiva = null)
    {
        // Com a área efetiva desenhada, uma malha mais fina para o contorno dela não ficar de fora.
        int n = naAreaEfetiva is null ? Malha : 80;
        int nch = chumbadores.Count;
        // If no resisting area is given, the gross area of the diameter is used instead.
        double areaChumbador = chumbador.AreaResistente > 1e-12 ? chumbador.AreaResistente : Math.PI / 4 * chumbador.Diametro * chumbador.Diametro;
        // Axial stiffness of one anchor per unit of strain. The anchor length is not included.
        double es = Es * areaChumbador;
        // Sobre porcas, sem graute: a chapa não apoia no concreto e os chumbadores levam tração e compressão.
        bool sobrePorcas = chapa.SobrePorcasSemGraute;
        double ec = Ecm(concreto.FckMPa);
        double dx = chapa.Largura / n;
        double dy = chapa.Altura / n;
        double areaFaixa = dx * dy;

        // Faixas da chapa que podem comprimir o concreto: a chapa inteira ou só a área efetiva desenhada.
        List<(double X, double Y)> fx = new(n * n);
        // For a plate on nuts without grout, no strips are created, so only the anchors carry
        // load.
        if (!sobrePorcas)
        {
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    double x = -chapa.Largura / 2 + (i + 0.5) * dx;
                    double y = -chapa.Altura / 2 + (j + 0.5) * dy;
                    if (naAreaEfetiva is null || naAreaEfetiva(x, y)) fx.Add((x, y));
                }
        }

        // Iteração: só ficam as faixas comprimidas e os chumbadores tracionados, até o conjunto não mudar.
        double[] u = new double[3]; // u, psi, phi: deformação na origem, rotação em x e rotação em y
        // Every strip and anchor starts active. Each pass then drops the ones whose sign of strain
        // does not match their role and adds back the ones that do.
        bool[] fxTem = new bool[fx.Count], chTem = new bool[nch];
        Array.Fill(fxTem, true);
        Array.Fill(chTem, true);
        double[] f = [e.N, e.Mx, e.My];
        string? problema = null;

        for (int it = 0; it < 200; it++)
        {
            double[,] k = new double[3, 3];
            void Somar(double rigidez, double cy, double cz)
            {
                // Uses the same vector as Deformacao, strain = u + psi·y − phi·x. The terms must
                // stay in step with it, or the stiffness and the strains will not agree.
                double[] d = [1, cz, -cy];
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        k[i, j] += rigidez * d[i] * d[j];
            }
            for (int i = 0; i < fx.Count; i++)
                if (fxTem[i]) Somar(ec * areaFaixa, fx[i].X, fx[i].Y);
            for (int i = 0; i < nch; i++)
                if (chTem[i]) Somar(es, chumbadores[i].X, chumbadores[i].Y);

            double[]? sol = Resolver(k, f);
            if (sol is null)
            {
                problema = "a chapa gira sem nada que a segure: os chumbadores tracionados não seguram este momento (estão alinhados, ou não há chumbador do lado que puxa).";
                break;
            }
            u = sol;
            double[] uF = u;

            bool mudou = false;
            for (int i = 0; i < fx.Count; i++)
            {
                // A strip is active only while its strain is negative, meaning the concrete is in
                // compression.
                bool tem = Deformacao(uF, fx[i].X, fx[i].Y) < 0;
                if (tem != fxTem[i]) { fxTem[i] = tem; mudou = true; }
            }
            for (int i = 0; i < nch; i++)
            {
                // On nuts without grout, every anchor stays active so it can carry compression as
                // well as tension.
                bool tem = sobrePorcas || Deformacao(uF, chumbadores[i].X, chumbadores[i].Y) > 0;
                if (tem != chTem[i]) { chTem[i] = tem; mudou = true; }
            }
            if (!mudou) break;
            // If the active set is still changing after 200 passes, the last solution is kept and
            // flagged as not converged.
            if (it == 199) problema = "a repartição na chapa não convergiu.";
        }

        // A força axial em cada chumbador, pela sua deformação.
        double[] ns = new double[nch];
        for (int i = 0; i < nch; i++)
        {
            double d = Deformacao(u, chumbadores[i].X, chumbadores[i].Y);
            // Anchors that are on the compressed side of a bearing plate get zero force, not a
            // negative one.
            ns[i] = sobrePorcas ? es * d : Math.Max(0, es * d);
        }

        // Reação do concreto: resultante, centro, área comprimida e tensão máxima.
        double compressao = 0, somaX = 0, somaY = 0, areaComp = 0, tensMax = 0;
        for (int i = 0; i < fx.Count; i++)
        {
            double deform = Deformacao(u, fx[i].X, fx[i].Y);
            if (deform >= 0) continue;
            // Compressive strain is negative, so the sign is flipped here to give a positive
            // contact stress.
            double ti = -ec * deform;
            compressao += ti * areaFaixa;
            somaX += ti * areaFaixa * fx[i].X;
            somaY += ti * areaFaixa * fx[i].Y;
            areaComp += areaFaixa;
            tensMax = Math.Max(tensMax, ti);
        }

        // O corte: parte igual para cada chumbador, mais a torção em torno do centro dos chumbadores.
        double xc = 0, yc = 0;
        foreach (PosicaoDoChumbador c in chumbadores)
        {
            xc += c.X; yc += c.Y;
        }
        // Math.Max keeps a list with no anchors from causing a division by zero.
        xc /= Math.Max(1, nch); yc /= Math.Max(1, nch);
        double x2 = 0;
        foreach (PosicaoDoChumbador c in chumbadores)
        {
            x2 += (c.X - xc) * (c.X - xc) + (c.Y - yc) * (c.Y - yc);
        }
        // Torsion is taken about the centroid of the anchors, so the moment of the shear about the
        // plate centre is moved there too.
        double me = e.Mz - xc * e.Vy + yc * e.Vx;

        ForcaNoChumbador[] forcas = new ForcaNoChumbador[nch];
        for (int i = 0; i < nch; i++)
        {
            double vx = e.Vx / nch, vy = e.Vy / nch;
            if (x2 > 1e-12)
            {
                // Elastic share of the torsion. With four anchors at (±0.1, ±0.1), x2 = 0.08. With
                // me = 8, the anchor at (0.1, 0.1) gets vx −10 and vy +10.
                vx += -me * (chumbadores[i].Y - yc) / x2;
                vy += me * (chumbadores[i].X - xc) / x2;
            }
            else if (Math.Abs(me) > 1e-9 && problema is null)
                problema = "um chumbador só não segura torção.";

            forcas[i] = new ForcaNoChumbador(ns[i], vx, vy);
        }
        return new DistribuicaoDasForcas(forcas, compressao,
            compressao > 1e-9 ? somaX / compressao : 0,
            compressao > 1e-9 ? somaY / compressao : 0,
            areaComp, tensMax, problema);
    }

    private static double Deformacao(double[] u, double x, double y) => u[0] + u[1] * y - u[2] * x;

    /// <summary>Gauss com pivotamento parcial; devolve null se o sistema não tem solução ou se ela não confere o equilíbrio.</summary>
    private static double[]? Resolver(double[,] k, double[] b)
    {
        double diag = Math.Max(Math.Abs(k[0, 0]), Math.Max(Math.Abs(k[1, 1]), Math.Abs(k[2, 2])));
        // A system with no stiffness is accepted only under zero load, and then returns zero
        // strain.
        if (diag <= 0) return b.All(v => Math.Abs(v) < 1e-12) ? new double[3] : null;

        // Um pouco de rigidez na diagonal, para o sistema quase singular não estourar.
        double cor = diag * 1e-10;
        double[,] m = new double[3, 4];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++) m[i, j] = k[i, j] + (i == j ? cor : 0);
            m[i, 3] = b[i];
        }
        for (int col = 0; col < 3; col++)
        {
            int piv = col;
            for (int i = col + 1; i < 3; i++) if (Math.Abs(m[i, col]) > Math.Abs(m[piv, col])) piv = i;
            if (Math.Abs(m[piv, col]) < 1e-300) return null;
            if (piv != col) for (int j = 0; j < 4; j++) (m[col, j], m[piv, j]) = (m[piv, j], m[col, j]);
            for (int i = col + 1; i < 3; i++)
            {
                double f = m[i, col] / m[col, col];
                for (int j = col; j < 4; j++) m[i, j] -= f * m[col, j];
            }
        }
        var x = new double[3];
        for (int i = 2; i >= 0; i--)
        {
            double s = m[i, 3];
            for (int j = i + 1; j < 3; j++) s -= m[i, j] * x[j];
            x[i] = s / m[i, i];
        }
        if (!x.All(double.IsFinite)) return null;

        // Conferência do equilíbrio no sistema original.
        double escala = Math.Max(1e-9, b.Max(Math.Abs));
        for (int i = 0; i < 3; i++)
        {
            double r = -b[i];
            for (int j = 0; j < 3; j++) r += k[i, j] * x[j];
            if (Math.Abs(r) > 1e-6 * escala) return null;
        }
        return x;
    }
}

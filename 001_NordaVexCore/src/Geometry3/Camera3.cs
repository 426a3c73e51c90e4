namespace NordaVex.Core.Geometry3;

/// <summary>
/// O olho sobre a cena 3D. Tudo em coordenadas do mundo.
/// </summary>
public sealed class Camera3
{
    public enum Vista
    {
        Isometrica,
        Topo,
        Frente,
        Fundo,
        Esquerda,
        Direita,
        Base,
    }

    /// <summary>Para onde o olho olha — é ao redor disso que se gira.</summary>
    public Point3 Alvo { get; set; } = Point3.Origem;

    /// <summary>Distância do olho ao alvo, em unidades do desenho.</summary>
    public double Distancia { get; set; } = 20;

    /// <summary>Rotação em torno do Z do mundo, em radianos.</summary>
    public double Azimute { get; set; } = -2.2;

    /// <summary>Inclinação, em radianos, positiva olha de cima para baixo.</summary>
    public double Elevacao { get; set; } = 0.45;

    /// <summary>Abertura vertical da lente, em radianos.</summary>
    public double Abertura { get; set; } = 0.61;

    public bool Perspectiva { get; set; } = true;

    /// <summary>
    /// This is just under π/2 (about 89°). Frente then never lines up with ParaCima, which keeps
    /// the cross product in Direita from being zero.
    /// </summary>
    private const double ElevacaoMaxima = 1.5533;

    /// <summary>De onde se olha: o sentido do alvo para o olho.</summary>
    public Point3 DirecaoDoOlho => new(
        Math.Cos(Elevacao) * Math.Cos(Azimute),
        Math.Cos(Elevacao) * Math.Sin(Azimute),
        Math.Sin(Elevacao));

    public Point3 Olho => Alvo + DirecaoDoOlho * Distancia;

    /// <summary>Para onde a câmera olha — o inverso da direção do olho.</summary>
    public Point3 Frente => -DirecaoDoOlho;
    /// <summary>
    /// This depends on Elevacao staying below ±π/2. At the pole the cross product vanishes and
    /// Normalizado has nothing to scale.
    /// </summary>
    public Point3 Direita => Point3.Vetorial(Frente, Point3.ParaCima).Normalizado;
    public Point3 Cima => Point3.Vetorial(Direita, Frente).Normalizado;

    /// <summary>Muda o mundo para os eixos da câmera, com o Z para o fundo da tela.</summary>
    public Transform3 Matriz() => Transform3.DaBase(Direita, Cima, Frente, Olho);

    /// <summary>
    /// Pixels por unidade do desenho na profundidade do alvo — para mover, cercar
    /// e desenhar a grade, que pertencem a esse plano. A escala não é a mesma para
    /// tudo: dentro da cena é perspectiva.
    /// </summary>
    public double EscalaNoAlvo(double alturaPx)
        => alturaPx / 2 / Math.Max(Distancia * Math.Tan(Abertura / 2), 1e-9);

    /// <summary>
    /// Tudo de uma vez: a matriz e as constantes de uma passada só.
    ///
    /// Projetar chama a matriz, as tangentes e os senos — e uma nuvem são
    /// <i>milhões</i> de pontos. Aqui se paga uma vez por desenho.
    /// </summary>
    public Projecao Preparar(double larguraPx, double alturaPx)
        => new(Matriz(), EscalaNoAlvo(alturaPx), Distancia, Perspectiva,
               larguraPx / 2, alturaPx / 2);

    /// <inheritdoc cref="Projecao.Projetar"/>
    public PontoNaTela Projetar(Point3 mundo, double larguraPx, double alturaPx)
        => Preparar(larguraPx, alturaPx).Projetar(mundo);

    /// <summary>A reta que passa pelo pixel e pelo olho; o clique escolhe onde ela bate.</summary>
    public Raio3 RaioDoPixel(double pixelX, double pixelY, double larguraPx, double alturaPx)
    {
        // The floor stops the division below from producing infinities when the viewport height is
        // zero.
        double e = Math.Max(EscalaNoAlvo(alturaPx), 1e-12);
        double x = (pixelX - larguraPx / 2) / e;
        // Screen Y grows downward, world-up grows upward, hence the sign flip.
        double y = -(pixelY - alturaPx / 2) / e;
        return Perspectiva
            ? new Raio3(Olho, (Direita * x + Cima * y + Frente * Distancia).Normalizado)
            : new Raio3(Olho + Direita * x + Cima * y, Frente);
    }

    public void Orbitar(double dAzimute, double dElevacao)
    {
        Azimute += dAzimute;
        // Only elevation is clamped. Azimuth grows without bound, and sin/cos absorb whole turns.
        Elevacao = Math.Clamp(Elevacao + dElevacao, -ElevacaoMaxima, ElevacaoMaxima);
    }

    /// <summary>Anda o alvo no plano da tela; o olho vem junto, à mesma distância.</summary>
    public void Deslocar(double dxPixels, double dyPixels, double alturaPx)
    {
        double e = EscalaNoAlvo(alturaPx);
        if (e < 1e-12) return;
        // The signs differ because screen Y points down. A drag in pixels moves the target by
        // pixels / scale on the target plane.
        Alvo = Alvo - Direita * (dxPixels / e) + Cima * (dyPixels / e);
    }

    public void Aproximar(double fator)
    {
        // The negated comparison also rejects NaN, not just zero and negative factors.
        if (!(fator > 1e-6)) return;
        // The bounds keep the eye from collapsing onto the target or flying off to where the scale
        // underflows.
        Distancia = Math.Clamp(Distancia / fator, 0.05, 1e7);
    }

    /// <summary>Enquadra a caixa inteira — o "zoom tudo" do 3D.</summary>
    public void Enquadrar(BoundingBox3 caixa)
    {
        if (!caixa.TemConteudo) return;
        Alvo = caixa.Centro;
        // The floor stops a point or an empty-sized box from zooming in to distance zero.
        double raio = Math.Max(caixa.Raio, 0.5);
        // The sphere is fitted to the half-aperture with 5% margin. For example, radius 10 at
        // aperture 0.61 gives 10 / sin(0.305) · 1.05 ≈ 35.
        Distancia = raio / Math.Max(Math.Sin(Abertura / 2), 1e-6) * 1.05;
    }

    /// <summary>Gira o azimute em passos de 90°.</summary>
    public void GirarEmPassos(int passos) => Azimute += passos * Math.PI / 2;

    public void PorEm(Vista vista)
    {
        (Azimute, Elevacao) = vista switch
        {
            Vista.Topo => (-Math.PI / 2, ElevacaoMaxima),
            Vista.Base => (-Math.PI / 2, -ElevacaoMaxima),
            Vista.Frente => (-Math.PI / 2, 0.0),
            Vista.Fundo => (Math.PI / 2, 0.0),
            Vista.Esquerda => (Math.PI, 0.0),
            Vista.Direita => (0.0, 0.0),
            _ => (-2.2, 0.45),
        };
    }

    /// <summary>
    /// A matriz, a escala e a distância são do quadro, não do ponto — e uma
    /// nuvem são <i>milhões</i> de pontos. Aqui se calculam uma vez e se
    /// projeta com elas cada ponto.
    /// </summary>
    public readonly record struct Projecao(Transform3 Vista, double Escala,
                                           double Distancia, bool Perspectiva,
                                           double CentroX, double CentroY)
    {
        /// <summary>
        /// O ponto do mundo, nos eixos da câmera, com a profundidade preservada.
        /// </summary>
        public Point3 ParaCamera(Point3 mundo) => Vista.Aplicar(mundo);

        public PontoNaTela DaCamera(Point3 c)
        {
            if (!Perspectiva)
                return new PontoNaTela(CentroX + c.X * Escala, CentroY - c.Y * Escala, c.Z);
            // Points at or behind the eye have no valid projection. They collapse to the screen
            // centre, keeping their depth so callers can discard them.
            if (c.Z < 1e-6) return new PontoNaTela(CentroX, CentroY, c.Z);
            // Scale falls with depth, relative to the target plane. For example, Escala 100,
            // Distancia 20 and Z 40 gives f = 50 pixels per unit.
            double f = Escala * Distancia / c.Z;
            return new PontoNaTela(CentroX + c.X * f, CentroY - c.Y * f, c.Z);
        }

        public PontoNaTela Projetar(Point3 mundo) => DaCamera(ParaCamera(mundo));
    }
}

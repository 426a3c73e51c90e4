using NordaVex.App.Rendering3;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Building;
using static NordaVex.Structural.Building.GalpaoEspacial;
using static NordaVex.Structural.Building.GalpaoEstrutural;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>
/// O galpão completo como sólido: cada barra vira um prisma da própria
/// seção, as correntes entram como barras redondas e a telha é esticada
/// entre os pórticos, afastada dos banzos.
///
/// Cada elemento é de um material, e o material pinta: aço, concreto, telha.
/// </summary>
internal static class Galpao3DSolido
{
    private static readonly Guid Estrutura = Guid.NewGuid();
    private static readonly Guid Concreto = Guid.NewGuid();
    private static readonly Guid Telha = Guid.NewGuid();

    // Uma cor por faixa de aproveitamento, de 5 em 5 %, e a última para o que
    // passa de 100 % — o mesmo mapa do diagrama do pórtico.
    private static readonly Guid[] Faixas = Enumerable.Range(0, 22).Select(_ => Guid.NewGuid()).ToArray();

    private static readonly Dictionary<Guid, SKColor> CoresDasFaixas =
        Faixas.Select((g, k) => (g, k)).ToDictionary(x => x.g,
            x => PorticoRenderer.CorDoAproveitamento(x.k == 21 ? 1.5 : x.k * 0.05));

    public static readonly SKColor CorDaAresta = new(110, 116, 128);

    /// <summary>A faixa de cor de um aproveitamento; acima de 100 % é a última.</summary>
    private static Guid FaixaDe(double aproveitamento)
        => aproveitamento > 1.000000001
            ? Faixas[21]
            : Faixas[Math.Clamp((int)Math.Round(aproveitamento / 0.05), 0, 20)];

    /// <summary>A cor de cada face: a da faixa de aproveitamento, senão a do material.</summary>
    public static SKColor? Cor(Face3 face)
    {
        // Band ids are checked first because they are what bars carry when painted by utilisation.
        if (CoresDasFaixas.TryGetValue(face.Elemento, out var cor)) return cor;
        if (face.Elemento == Estrutura) return new SKColor(180, 188, 198);
        if (face.Elemento == Concreto) return new SKColor(207, 201, 189);
        if (face.Elemento == Telha) return new SKColor(218, 222, 227);
        // Null leaves an unknown element to the renderer's default colour.
        return null;
    }

    /// <summary>
    /// Monta as barras como sólidos, pintadas pelo aproveitamento quando houver
    /// e senão pelo material, mais as correntes; com `comTelha`, também a telha.
    /// </summary>
    public static Mesh3 Montar(ModeloEspacial m, bool comTelha, Func<Barra3D, double?>? aproveitamento = null)
    {
        var malha = new Mesh3();
        var subida = SubidaDasTercas(m);

        foreach (Barra3D barra in m.Modelo.Barras)
        {
            // Diaphragm bars only carry the sheeting in the analysis; drawing them as prisms would
            // duplicate the roof.
            if (barra.Grupo == "Telha (diafragma)") continue; // a telha é chapa

            var contorno = Secao(barra.Perfil);
            var (_, ey, ez) = barra.Eixos();
            var material = barra.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente ? Concreto : Estrutura;
            double? ap = aproveitamento?.Invoke(barra);
            // When a utilisation is given, the band colour replaces the material colour.
            Guid pintura = ap.HasValue ? FaixaDe(ap.Value) : material;

            // Espelha a seção quando a aba precisa apontar para o outro lado.
            bool vira = SolidoDasBarras.AbaPrecisaVirar(barra, DirecaoDaAba(barra));

            // O banzo de seção girada usa os próprios eixos e não espelha; a
            // terça sobe para correr sobre o banzo, quando é o caso.

            var inicio = barra.Inicio.Posicao;
            var fim = barra.Fim.Posicao;

            Vetor3 ey2 = ey, ez2 = ez;
            if (EixosDoBanzoAberto(barra) is { } banzo)
            {
                (ey2, ez2) = banzo;
                // Rotated chords already have their flange set by their own axes, so mirroring
                // here would turn it back the wrong way.
                vira = false;
            }
            else if (barra.Papel == PapelDaBarra.Terca &&
                     subida.TryGetValue(Chave(barra.Inicio.Posicao), out var subidaIni))
            {
                inicio = Mais(inicio, subidaIni);
                // If the far end has no lift of its own, the start's lift is reused so the purlin
                // is not tilted.
                fim = Mais(fim, subida.TryGetValue(Chave(barra.Fim.Posicao), out var subidaFim) ? subidaFim : subidaIni);
            }

            foreach (var extensao in contorno)
            {
                Extrudar(malha, inicio, fim, ey2, ez2, vira ? SolidoDasBarras.Espelhada(extensao) : extensao, pintura, FaceKind.Estrutura);
            }
        }

        AcrescentarCorrentes(malha, m, subida);

        if (comTelha)
        {
            AcrescentarTelha(malha, m);
        }

        return malha;
    }

    /// <summary>O lado para onde aponta a aba da seção; nulo deixa deduzir.</summary>
    private static Vetor3? DirecaoDaAba(Barra3D b) => b.Papel switch
    {
        PapelDaBarra.Terca => Vetor3.EixoZ,
        _ when b.SecaoGirada => Vetor3.EixoX,
        _ when b.Referencia.HasValue || b.Papel == PapelDaBarra.Contraventamento => null,
        _ => Vetor3.EixoY,
    };

    /// <summary>
    /// As correntes de `CorrentesDoGalpao`, como barras redondas de oito lados,
    /// com diâmetro mínimo de 6 mm.
    /// </summary>
    private static void AcrescentarCorrentes(Mesh3 malha, ModeloEspacial m, Dictionary<(double x, double z), Vetor3> subida)
    {
        // The diameter is in mm, and dividing by 2000 gives the radius in metres. Example: a 10 mm
        // rod gives 0.005 m.
        double raio = Math.Max(CorrentesDoGalpao.DiametroMm(m), 6) / 2000.0;
        List<Point2> contorno = Enumerable.Range(0, 8)
            .Select(k => new Point2(raio * Math.Cos(Math.PI * k / 4), raio * Math.Sin(Math.PI * k / 4))).ToList();

        foreach (var t in CorrentesDoGalpao.Trechos(m))
        {
            // Sobe junto com a terça, quando ela corre sobre o banzo.
            var a = subida.TryGetValue(Chave(t.A), out var sa) ? Mais(t.A, sa) : t.A;
            var b = subida.TryGetValue(Chave(t.B), out var sb) ? Mais(t.B, sb) : t.B;
            var d = Menos(b, a).Normalizado();
            // The reference axis is Z unless the rod is nearly along Z, which would make the
            // projection degenerate; then X is used.
            Vetor3 referencia = Math.Abs(d.Z) > 0.9 ? Vetor3.EixoX : Vetor3.EixoZ;
            var ey = (referencia - referencia.Ponto(d) * d).Normalizado();
            var ez = d.Vetorial(ey);
            Extrudar(malha, a, b, ey, ez, contorno, Estrutura, FaceKind.Estrutura);
        }
    }

    /// <summary>A chave do nó no plano XZ, arredondada para juntar as pontas
    /// sem esbarrar em diferença de float.</summary>
    private static (double x, double z) Chave(Vetor3 p) => (Math.Round(p.X, 3), Math.Round(p.Z, 3));

    /// <summary>
    /// Os eixos do banzo de seção girada, com a aba virada conforme o papel
    /// do banzo. Nulo para as outras barras.
    /// </summary>
    internal static (Vetor3 ey, Vetor3 ez)? EixosDoBanzoAberto(Barra3D b)
    {
        if (b.Papel is not (PapelDaBarra.BanzoSuperior or PapelDaBarra.BanzoInferior) || !b.SecaoGirada) return null;

        var d = Menos(b.Fim.Posicao, b.Inicio.Posicao);
        double ln = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        // A zero-length chord has no direction; returning null makes it use its ordinary axes
        // instead of dividing by zero.
        if (ln < 1e-9) return null;

        d = Vezes(d, 1.0 / ln);
        var ey = Vetor3.EixoY.Vetorial(d);
        // A chord running along Y gives Y×d near zero, so no side can be chosen and the bar falls
        // back to its own axes.
        if (Math.Abs(ey.Z) < 1e-9 && Math.Abs(ey.X) < 1e-9) return null;

        ey = ey.Normalizado();
        bool ehBanzoDeCima = b.Papel == PapelDaBarra.BanzoSuperior;
        // Flip ey so the open side of the U faces -Z (down, into the truss) for the top chord
        // (BanzoSuperior) and +Z for the bottom chord (BanzoInferior); the section's depth axis
        // ey×d then follows from it.
        if ((ey.Z < 0) != ehBanzoDeCima) ey = Vezes(ey, -1);
        return (ey.Vetorial(d), ey);
    }

    private static double ProfundidadeDoBanzo(Barra3D banzo)
        => EixosDoBanzoAberto(banzo) is not null ? banzo.Perfil.P.Largura : banzo.Perfil.P.Altura;

    /// <summary>O banzo de cima: o primeiro banzo, ou a barra sem
    /// referência quando não há banzo.</summary>
    private static Barra3D? BanzoDeCima(ModeloEspacial m) =>
        m.Modelo.Barras.FirstOrDefault(b => b.Papel == PapelDaBarra.BanzoSuperior)
        ?? m.Modelo.Barras.FirstOrDefault(b => b.Papel == PapelDaBarra.Montante && b.Referencia is null);

    /// <summary>
    /// Quanto cada terça sobe, por nó, para correr sobre o banzo: meia
    /// profundidade do banzo mais meia altura da terça, na normal da terça.
    /// </summary>
    private static Dictionary<(double, double), Vetor3> SubidaDasTercas(ModeloEspacial m)
    {
        var subidas = new Dictionary<(double, double), Vetor3>();
        if (!m.Plano.Projeto.TercaSobreOBanzo || BanzoDeCima(m) is not { } banzo) return subidas;

        double sobe = ProfundidadeDoBanzo(banzo) / 2;
        foreach (var b in m.Modelo.Barras.Where(b => b.Papel == PapelDaBarra.Terca && b.Referencia.HasValue))
        {
            var n = b.Referencia.Value.Normalizado();
            // The stored reference can point either way; it is flipped so that the purlin always
            // moves up off the chord.
            if (n.Z < 0) n = Vezes(n, -1);
            // Example: a 200 mm chord depth and a 150 mm purlin height raise the purlin by 0.10 +
            // 0.075 = 0.175 m along the upward normal.
            var s = Vezes(n, sobe + b.Perfil.P.Altura / 2);
            // Both ends are keyed by their XZ position, so the tie rods and the other purlins
            // meeting at that point pick up the same lift; if several purlins share a node, the
            // last one written wins.
            subidas[Chave(b.Inicio.Posicao)] = s;
            subidas[Chave(b.Fim.Posicao)] = s;
        }
        return subidas;
    }

    /// <summary>
    /// Quanto a telha fica afastada do eixo do banzo: com a terça sobre o
    /// banzo, metade do banzo mais a terça inteira; senão, metade do maior
    /// dos dois. Mais um centímetro de folga.
    /// </summary>
    private static double AfastamentoDaTelha(ModeloEspacial m, Barra3D banzo)
    {
        double w = m.Plano.PerfilDaTerca.P.Altura;
        double h = ProfundidadeDoBanzo(banzo);
        // Example: with the purlin on the chord, a 0.2 m chord and a 0.15 m purlin give 0.1 + 0.15
        // + 0.01 = 0.26 m.
        return (m.Plano.Projeto.TercaSobreOBanzo ? h / 2 + w : Math.Max(h, w) / 2) + 0.01;
    }

    /// <summary>As barras dadas, como sólidos pintados pelo material.</summary>
    public static Mesh3 MontarBarras(IEnumerable<Barra3D> barras)
    {
        var malha = new Mesh3();
        foreach (var b in barras)
        {
            var (_, ey, ez) = b.Eixos();
            var contorno = Secao(b.Perfil);
            var material = b.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente ? Concreto : Estrutura;
            foreach (var extensao in contorno)
                Extrudar(malha, b.Inicio.Posicao, b.Fim.Posicao, ey, ez, extensao, material, FaceKind.Estrutura);
        }
        return malha;
    }

    public static Mesh3 MontarTelha(ModeloEspacial m)
    {
        var malha = new Mesh3();
        // A single sheet per bay keeps the separate roof mesh light, since it is drawn over the
        // structure as its own layer.
        AcrescentarTelha(malha, m, placa: 0);
        return malha;
    }

    /// <summary>
    /// Desenha o galpão já montado, pintado por `Cor`: a estrutura por baixo
    /// e, vista de cima, a telha em separado por cima dela.
    /// </summary>
    public static void Desenhar(SKCanvas canvas, ModeloEspacial m, Vista vista, Camera3 camera, float largura, float altura, bool fundoClaro)
    {
        // Acima da inclinação do telhado a telha vai por cima da estrutura;
        // abaixo dela, a malha completa vai de uma vez.
        double alfa = Math.Atan(m.Plano.Projeto.InclinacaoPercentual / 100.0);
        // The 0.05 rad margin keeps the sheeting from switching layers right at the roof pitch.
        // Example: a 10 % slope gives alfa ≈ 0.0997, so the roof is drawn on top only above about
        // 0.15 rad of elevation.
        bool comTelha = vista.Telha is not null && camera.Elevacao > alfa + 0.05;
        // Below the threshold the combined mesh is drawn in one pass, so sheeting and steel are
        // depth-sorted together rather than the roof being painted over the frame.
        var baixo = vista.Telha is not null && !comTelha ? vista.Completa : vista.Estrutura;

        SceneRenderer3.Desenhar(canvas, baixo, camera, largura, altura, Modo3D.Sombreado, fundoClaro,
            false, null, Cor, CorDaAresta, true);

        if (comTelha)
            SceneRenderer3.Desenhar(canvas, vista.Telha, camera, largura, altura, Modo3D.Sombreado, fundoClaro,
                false, null, Cor);
    }

    public static Vista MontarVista(ModeloEspacial m, bool comTelha, Func<Barra3D, double?>? aproveitamento = null)
        => new(Estrutura: Montar(m, false, aproveitamento),
               Telha: comTelha ? MontarTelha(m) : null,
               Completa: comTelha ? Montar(m, true, aproveitamento) : null);

    /// <summary>
    /// Telha esticada entre pórticos vizinhos, afastada dos banzos da
    /// envoltória, em placas de `placa` metros ao longo do vão; placa zero
    /// faz uma só.
    /// </summary>
    private static void AcrescentarTelha(Mesh3 malha, ModeloEspacial m, double placa = 0.75)
    {
        var modelo = m.Plano.Modelo;
        // Só as barras da envoltória do pórtico levam telha.
        var indices = new HashSet<int>();
        foreach (var b in modelo.Portico.Barras)
            if (modelo.BarraDaGeometria.TryGetValue(b.Id, out int k) &&
                modelo.Geometria.Barras[k].Envoltoria)
                indices.Add(modelo.Portico.Barras.IndexOf(b));

        for (int p = 0; p + 1 < m.BarrasDosPorticos.Count; p++)
        {
            var pa = m.BarrasDosPorticos[p];
            var pb = m.BarrasDosPorticos[p + 1];
            foreach (int i in indices)
            {
                // Frames can hold different numbers of bars; an index missing from either frame
                // has no partner to span to, so it is skipped.
                if (i >= pa.Count || i >= pb.Count) continue;

                var banzoA = pa[i];
                var banzoB = pb[i];
                double afasta = AfastamentoDaTelha(m, banzoA);

                // Para fora do telhado, que é o plano deles; sem isso, chutar
                // o sinal punha meia placa atravessada dentro do banzo.
                var eixoDoBanzo = Menos(banzoA.Fim.Posicao, banzoA.Inicio.Posicao);
                var vaoAteB = Menos(banzoB.Inicio.Posicao, banzoA.Inicio.Posicao);
                // The roof normal comes from this chord and the span to the next frame, and it is
                // forced to point upward. Guessing the sign instead would leave half a sheet
                // buried inside the chord.
                var normal = eixoDoBanzo.Vetorial(vaoAteB).Normalizado();
                if (normal.Z < 0) normal = Vezes(normal, -1);

                var deslocA = Vezes(normal, afasta);

                var inicio = Mais(banzoA.Inicio.Posicao, deslocA);
                var fim = Mais(banzoA.Fim.Posicao, deslocA);
                // Both frames use frame A's offset, so each strip stays a flat quad parallel to
                // the chord pair.
                var inicioB = Mais(banzoB.Inicio.Posicao, deslocA);
                var fimB = Mais(banzoB.Fim.Posicao, deslocA);

                double comprimento = Math.Sqrt(vaoAteB.X * vaoAteB.X + vaoAteB.Y * vaoAteB.Y + vaoAteB.Z * vaoAteB.Z);
                // Zero or negative `placa` gives a single sheet. Otherwise the span is split into
                // whole sheets, at least one. Example: a 5 m span with 0.75 m sheets gives
                // ceil(6.67) = 7 strips.
                int placas = placa <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(comprimento / placa));

                for (int t = 0; t < placas; t++)
                {
                    double t0 = (double)t / placas;
                    double t1 = (double)(t + 1) / placas;

                    int[] faixa =
                    [
                        malha.Acrescentar(P(Entre(inicio, inicioB, t0))),
                        malha.Acrescentar(P(Entre(fim, fimB, t0))),
                        malha.Acrescentar(P(Entre(fim, fimB, t1))),
                        malha.Acrescentar(P(Entre(inicio, inicioB, t1))),
                    ];
                    malha.Acrescentar(new Face3(faixa, Telha, FaceKind.Cobertura, true));
                }
            }
        }
    }

    /// <summary>O contorno da seção no plano YZ das barras, centrado no eixo.</summary>
    internal static List<List<Point2>> Secao(SteelProfile p) => SolidoDasBarras.Secao(p);

    /// <summary>
    /// Levanta o contorno pelo eixo da barra como um prisma só.
    /// </summary>
    private static void Extrudar(Mesh3 malha, Vetor3 a, Vetor3 b, Vetor3 y, Vetor3 z,
        List<Point2> contorno, Guid elemento, FaceKind especie)
        => SolidoDasBarras.Extrudar(malha, a, b, y, z, contorno, elemento, especie);

    private static Point3 P(Vetor3 v) => new(v.X, v.Y, v.Z);
    private static Vetor3 Entre(Vetor3 a, Vetor3 b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    private static Vetor3 Mais(Vetor3 a, Vetor3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static Vetor3 Menos(Vetor3 a, Vetor3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static Vetor3 Vezes(Vetor3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    /// <summary>As malhas prontas para desenhar: só a estrutura, só a telha e as duas juntas.</summary>
    public sealed record Vista(Mesh3 Estrutura, Mesh3? Telha, Mesh3? Completa);
}

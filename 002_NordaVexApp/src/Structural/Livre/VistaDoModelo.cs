using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre;

/// <summary>O <see cref="ModeloLivre"/> desenhado — qual ponto do universo cai em que pixel, o zoom, o giro, o enquadrar — e o <b>por onde se mira</b>: a <see cref="Camera"/> na órbita, ou a vista plana de uma <see cref="ModoDaVista"/> e de um <see cref="PlanoDeTrabalho"/></summary>
public sealed class VistaDoModelo
{
    private double _centroU;
    private double _centroV;

    /// <summary>A câmera da órbita</summary>
    public NordaVex.Core.Geometry3.Camera3 Camera { get; } = new() { Azimute = -2.2, Elevacao = 0.45, Perspectiva = false };
    private double _escala = 60;
    /// <summary>A largura útil do desenho</summary>
    public double Largura { get; private set; } = 800;
    /// <summary>A altura útil do desenho</summary>
    public double Altura { get; private set; } = 600;
    /// <summary>O modo da vista</summary>
    public ModoDaVista Modo { get; set; } = ModoDaVista.TresD;
    /// <summary>A côta do plano — em planta, frente ou lateral, o valor no eixo perpendicular; no plano de trabalho, o deslocamento ao longo da normal</summary>
    public double Cota { get; set; }
    /// <summary>O plano de trabalho em uso no modo plano</summary>
    public PlanoDeTrabalho? PlanoAtual { get; private set; }
    // A projeção preparada à parte, guardada pela assinatura da câmera e do tamanho
    private NordaVex.Core.Geometry3.Camera3.Projecao _projecao;
    /// <summary>A assinatura da câmera e do tamanho com que a projeção foi preparada</summary>
    private (double, double, double, double, double, double, double, bool, double, double) _chaveDaProjecao;
    private NordaVex.Core.Geometry3.Camera3.Projecao Projecao
    {
        get
        {
            var chave = (
                Camera.Alvo.X, Camera.Alvo.Y, Camera.Alvo.Z,
                Camera.Distancia, Camera.Azimute, Camera.Elevacao, Camera.Abertura,
                Camera.Perspectiva, Largura, Altura);
            // The projection is rebuilt only when a camera field or the size changes; any new
            // field that affects Preparar must join the key, or stale projections are reused.
            if (chave.Item1 != _chaveDaProjecao.Item1 || chave.Item2 != _chaveDaProjecao.Item2 || chave.Item3 != _chaveDaProjecao.Item3 ||
                chave.Item4 != _chaveDaProjecao.Item4 || chave.Item5 != _chaveDaProjecao.Item5 || chave.Item6 != _chaveDaProjecao.Item6 ||
                chave.Item7 != _chaveDaProjecao.Item7 ||
                chave.Item8 != _chaveDaProjecao.Item8 || chave.Item9 != _chaveDaProjecao.Item9 ||
                chave.Item10 != _chaveDaProjecao.Item10)
            {
                _projecao = Camera.Preparar(Largura, Altura);
                _chaveDaProjecao = chave;
            }

            return _projecao;
        }
    }

    /// <summary>A escala do modo — na órbita, a da câmera no alvo; nas vistas planas, a própria</summary>
    public double Escala => Modo == ModoDaVista.TresD ? Camera.EscalaNoAlvo(Altura) : _escala;
    /// <summary>Em vista plana fixa, a interação segue 2D — sem órbita</summary>
    public bool EhPlana => Modo != ModoDaVista.TresD;

    /// <summary>Dimensiona o espaço útil do desenho</summary>
    public void Preparar(double largura, double altura)
    {
        // The size is floored at 1 px so that halving and the framing formulas never work with
        // zero or negative sizes.
        Largura = Math.Max(largura, 1);
        Altura = Math.Max(altura, 1);
    }

    /// <summary>As coordenadas no sistema do plano corrente — <c>(u, v)</c> no plano, <c>w</c> no eixo perpendicular</summary>
    public (double U, double V, double W) NoPlano(Vetor3 p)
        => Modo switch
        {
            ModoDaVista.Plano when PlanoAtual is { } plano
            => ((p - plano.Origem).Ponto(plano.U), (p - plano.Origem).Ponto(plano.V),
                (p - plano.Origem).Ponto(plano.Normal)),
            ModoDaVista.Planta => (p.X, p.Y, p.Z),
            ModoDaVista.Frente => (p.X, p.Z, p.Y),
            ModoDaVista.Lateral => (p.Y, p.Z, p.X),
            _ => (p.X, p.Y, p.Z)
        };

    /// <summary>Monta de volta o ponto a partir das coordenadas do plano, na côta corrente</summary>
    public Vetor3 DoPlano(double u, double v) => Modo switch
    {
        ModoDaVista.Plano when PlanoAtual is { } plano => plano.Origem + u * plano.U + v * plano.V + Cota * plano.Normal,
        ModoDaVista.Planta => new(u, v, Cota),
        ModoDaVista.Frente => new(u, Cota, v),
        ModoDaVista.Lateral => new(Cota, u, v),
        _ => new(u, v, 0)
    };

    /// <summary>O ponto está no plano da vista? Na órbita, todos estão; nas vistas planas, 1 mm o limiar</summary>
    public bool NoPlanoDaVista(Vetor3 p) => !EhPlana || Math.Abs(NoPlano(p).W - Cota) < 0.001;

    /// <summary>A normal do plano corrente</summary>
    public Vetor3 Normal => Modo switch
    {
        ModoDaVista.Plano when PlanoAtual is { } plano => plano.Normal,
        ModoDaVista.Planta => Vetor3.EixoZ,
        ModoDaVista.Frente => Vetor3.EixoY,
        ModoDaVista.Lateral => Vetor3.EixoX,
        _ => Vetor3.EixoZ
    };

    /// <summary>O nome do plano de desenho corrente — legenda e mensagens</summary>
    public string NomeDoPlano => Modo switch
    {
        ModoDaVista.Planta => $"planta em z = {Cota:0.###} m",
        ModoDaVista.Frente => $"frente em y = {Cota:0.###} m",
        ModoDaVista.Lateral => $"lateral em x = {Cota:0.###} m",
        ModoDaVista.Plano when PlanoAtual is { } plano
        => "plano “" + plano.Nome + "”" + (Math.Abs(Cota) > 1e-9 ? $" + {Cota:0.###} m" : ""),
        _ => "3D"
    };

    /// <summary>O ponto do universo na tela — a projeção da câmera na órbita; nas vistas planas, 2D, a profundidade a coordenada que <i>não</i> se vê</summary>
    public (double X, double Y, double Depth)? Projetar(Vetor3 p)
    {
        if (Modo == ModoDaVista.TresD)
        {
            var projetado = Projecao.Projetar(new NordaVex.Core.Geometry3.Point3(p.X, p.Y, p.Z));
            // Atrás da câmera em perspectiva, o ponto não existe
            if (Camera.Perspectiva && projetado.Profundidade < 1e-6) return null;
            return (projetado.X, projetado.Y, projetado.Profundidade);
        }

        var (u, v, w) = NoPlano(p);
        // Screen Y grows downward, so v is subtracted; the depth is -w so that points with larger
        // perpendicular coordinates count as nearer.
        return (Largura / 2 + (u - _centroU) * _escala,
            Altura / 2 - (v - _centroV) * _escala,
            -w);
    }

    /// <summary>O ponto na tela, profundidade descartada</summary>
    public (double X, double Y)? ProjetarXY(Vetor3 p)
    {
        if (Projetar(p) is not { } xyd) return null;
        return (xyd.X, xyd.Y);
    }

    /// <summary>O ponto sob o pixel — nas vistas planas, no plano corrente, na <c>Cota</c>; na órbita, <see langword="null"/></summary>
    public Vetor3? PontoDaTela(double x, double y)
    {
        if (!EhPlana) return null;
        // This is the inverse of the flat branch of Projetar, so the two must change together; the
        // same formula appears in Zoom.
        var u = _centroU + (x - Largura / 2) / _escala;
        var v = _centroV - (y - Altura / 2) / _escala;
        return DoPlano(u, v);
    }

    /// <summary>O ponto sob o pixel no nível <c>z</c> — na órbita, o raio do pixel cortado no plano horizontal desse nível (<see langword="null"/> se o raio for quase horizontal); nas vistas planas, o ponto do plano corrente</summary>
    public Vetor3? PontoNoNivel(double x, double y, double z)
    {
        if (EhPlana) return PontoDaTela(x, y);

        var raio = Camera.RaioDoPixel(x, y, Largura, Altura);
        // A ray under about 3° from horizontal would meet the level far away or not at all, so it
        // is refused instead of giving a distant point.
        if (Math.Abs(raio.Direcao.Z) < 0.05) return null;

        var ponto = raio.InterseccaoComZ(z);
        return ponto is { } c ? new Vetor3(c.X, c.Y, c.Z) : null;
    }

    /// <summary>Gira a órbita</summary>
    public void Orbitar(double dx, double dy)
    {
        if (Modo != ModoDaVista.TresD) return;
        // Screen drag is turned into radians at 0.01 per pixel; dx is negated so that dragging
        // right turns the model the same way.
        Camera.Orbitar(-dx * 0.01, dy * 0.01);
    }

    /// <summary>Desloca o desenho</summary>
    public void Deslocar(double dx, double dy)
    {
        if (Modo == ModoDaVista.TresD)
        {
            Camera.Deslocar(dx, dy, Altura);
            return;
        }

        // Dragging moves the centre against the drag, so the drawing follows the cursor; dy is
        // added because screen Y points down.
        _centroU -= dx / _escala;
        _centroV += dy / _escala;
    }

    /// <summary>Zoom em torno do ponto — multiplica a <b>escala</b> (<c>fator &gt; 1</c> amplia)</summary>
    public void Zoom(double fator, double x, double y)
    {
        if (Modo == ModoDaVista.TresD)
        {
            Camera.Aproximar(fator);
            return;
        }

        // The model point under the cursor is taken before the scale changes and the centre is
        // then solved so that the same point stays under the same pixel after the zoom.
        var u = _centroU + (x - Largura / 2) / _escala;
        var v = _centroV - (y - Altura / 2) / _escala;
        // The scale is clamped to 0.5–20000 px per metre, so repeated zooms cannot reach zero or
        // overflow; near a limit, the zoom stops while the cursor point stays fixed.
        _escala = Math.Clamp(_escala * fator, 0.5, 20000);
        _centroU = u - (x - Largura / 2) / _escala;
        _centroV = v + (y - Altura / 2) / _escala;
    }

    /// <summary>Enquadra a estrutura inteira na vista corrente</summary>
    public void Enquadrar(ModeloLivre m)
    {
        var pontos = m.Nos.Select(n => n.Posicao).ToList();
        // An empty model is framed as a 6 × 4 × 3 m box from the origin, so the view still has a
        // usable scale.
        if (pontos.Count == 0) pontos = [Vetor3.Zero, new Vetor3(6, 4, 3)];

        if (Modo == ModoDaVista.TresD)
        {
            var caixa = NordaVex.Core.Geometry3.BoundingBox3.Vazia;
            foreach (var p in pontos) caixa.Incluir(new NordaVex.Core.Geometry3.Point3(p.X, p.Y, p.Z));
            Camera.Enquadrar(caixa);
        }
        else
        {
            // Nas vistas planas, os nós do próprio plano, quando há ao menos dois
            var emModelo = pontos.Where(NoPlanoDaVista).ToList();
            if (emModelo.Count >= 2) pontos = emModelo;
            var achatados = pontos.Select(NoPlano).ToList();
            var usMin = achatados.Min(p => p.U);
            var usMax = achatados.Max(p => p.U);
            var vsMin = achatados.Min(p => p.V);
            var vsMax = achatados.Max(p => p.V);
            var vaoU = Math.Max(usMax - usMin, 1);
            var vaoV = Math.Max(vsMax - vsMin, 1);
            // The 120 px leaves a 60 px margin on each side; e.g. an 800×600 view with a 10 m by 5
            // m span gives min(680/10, 480/5) = 68 px per metre. The spans are floored at 1 m so
            // that a single node or a line of nodes does not divide by zero.
            _escala = Math.Clamp(Math.Min((Largura - 120) / vaoU, (Altura - 120) / vaoV), 0.5, 20000);
            _centroU = (usMin + usMax) / 2;
            _centroV = (vsMin + vsMax) / 2;
        }
    }

    /// <summary>Ao plano de trabalho — e enquadra nele</summary>
    public void IrParaOPlano(PlanoDeTrabalho plano, ModeloLivre m)
    {
        PlanoAtual = plano;
        Modo = ModoDaVista.Plano;
        // Cota must be reset before framing, since Enquadrar keeps the nodes at this level.
        Cota = 0;
        Enquadrar(m);
    }

    /// <summary>Os eixos das guias — no plano de trabalho, os seus <c>U</c> e <c>V</c>; nos demais modos, os do mundo</summary>
    public IReadOnlyList<(Vetor3 Eixo, string Rotulo)> EixosDasGuias
        => Modo == ModoDaVista.Plano && PlanoAtual is { } plano
            ? [(plano.U, "U"), (plano.V, "V")]
            : [(Vetor3.EixoX, "X"), (Vetor3.EixoY, "Y"), (Vetor3.EixoZ, "Z")];

    /// <summary>Troca o modo de vista — em vista plana, pelo <b>plano do ponto dado</b>, quando há um: a sua coordenada perpendicular vira a côta; e enquadra</summary>
    public void IrPara(ModoDaVista modo, Vetor3? peloPonto, ModeloLivre m)
    {
        Modo = modo;
        // Cota is set after Modo, because NoPlano reads the new mode to choose which coordinate is
        // perpendicular; in orbit the old Cota is kept.
        if (modo != ModoDaVista.TresD && peloPonto is { } ponto) Cota = NoPlano(ponto).W;
        Enquadrar(m);
    }
}

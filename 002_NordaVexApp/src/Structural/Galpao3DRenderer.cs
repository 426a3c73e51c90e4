using NordaVex.Core.Geometry3;
using NordaVex.Structural.Building;
using static NordaVex.Structural.Building.GalpaoEspacial;
using NordaVex.Structural.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.App.Structural;

/// <summary>O redesenhador do Galpão 3D: recolhe as barras do modelo,
/// ordena por profundidade e as desenha. Também responde ao contrário — dado um
/// ponto do ecrã, qual barra está sob ele.</summary>
internal sealed class Galpao3DRenderer
{
    public SKColor Fundo { get; set; } = SKColors.White;
    public SKColor Tinta { get; set; } = new(34, 38, 51);
    public SKColor Apagado { get; set; } = new(153, 159, 176);

    /// <summary>A câmara — a mesma para desenhar e para acertar o clique.</summary>
    public Camera3 Camera { get; } = new() { Azimute = -2.3, Elevacao = 0.42 };

    /// <summary>O galpão já enquadrado. Lembrar qual é impede o reenquadramento a
    /// cada quadro; sem esta memória, a câmara se reiniciaria a cada renderização.</summary>
    private ModeloEspacial? _enquadrado;

    /// <summary>Enquadra o galpão na câmara, mas apenas quando ele muda.</summary>
    public void EnquadrarSeNovo(ModeloEspacial m)
    {
        // Compared by reference, so a new model instance reframes even when its contents are
        // equal, and changes made to the same instance do not.
        if (ReferenceEquals(_enquadrado, m)) return;
        _enquadrado = m;
        Enquadrar(m);
    }

    /// <summary>Enquadra o galpão na câmara pela caixa que envolve os seus nós.</summary>
    public void Enquadrar(ModeloEspacial m)
    {
        var caixa = BoundingBox3.Vazia;
        foreach (var n in m.Modelo.Nos) caixa.Incluir(new Point3(n.X, n.Y, n.Z));
        Camera.Enquadrar(caixa);
    }

    private static float Espessura(Barra3D b) => b.Papel switch
    {
        PapelDaBarra.Viga          => 3.2f,
        PapelDaBarra.Diagonal      => 1.2f,
        PapelDaBarra.Terca         => 1.6f,
        _                          => 2.2f,
    };

    /// <summary>Desenha a cena 3D.</summary>
    public void Desenhar(
        SKCanvas canvas, SKRect area,
        ModeloEspacial m,
        IReadOnlyDictionary<int, double>? aproveitamentos,
        int? realce,
        string faixa,
        float escalaDoTraco = 1f)
    {
        canvas.Clear(Fundo);
        // The background is still cleared when the area is too small to project into.
        if (area.Width < 2 || area.Height < 2) return;

        var proj = Camera.Preparar(area.Width, area.Height);
        var tela = new Dictionary<int, PontoNaTela>(m.Modelo.Nos.Count);
        foreach (var n in m.Modelo.Nos)
            tela[n.Id] = proj.Projetar(new Point3(n.X, n.Y, n.Z));

        var ordenadas = m.Modelo.Barras
            .Where(b => b.Grupo != "Telha (diafragma)")
            .Select(b => (b, prof: (tela[b.Inicio.Id].Profundidade + tela[b.Fim.Id].Profundidade) / 2.0))
            .Where(x => tela[x.b.Inicio.Id].Profundidade > 1e-6 && tela[x.b.Fim.Id].Profundidade > 1e-6)
            .OrderByDescending(x => x.prof);

        using var tinta = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };

        // Primeiro as correntes do galpão, em cinza fino; o aço é desenhado por cima.
        tinta.Color = Apagado;
        tinta.StrokeWidth = 1f * escalaDoTraco;
        tinta.PathEffect = null;
        // Drawn before the steel so the members paint over these thin grey lines.
        foreach (var t in CorrentesDoGalpao.Trechos(m))
        {
            var pa = proj.Projetar(new Point3(t.A.X, t.A.Y, t.A.Z));
            var pb = proj.Projetar(new Point3(t.B.X, t.B.Y, t.B.Z));
            if (pa.Profundidade <= 1e-6 || pb.Profundidade <= 1e-6) continue;
            canvas.DrawLine(area.Left + (float)pa.X, area.Top + (float)pa.Y,
                            area.Left + (float)pb.X, area.Top + (float)pb.Y, tinta);
        }

        foreach (var (b, _) in ordenadas)
        {
            var pa = tela[b.Inicio.Id];
            var pb = tela[b.Fim.Id];
            // Com aproveitamento medido, a cor dele; sem ele, cinza para os cabos
            // de corrente e a tinta para o resto.
            var aco = aproveitamentos != null && aproveitamentos.TryGetValue(b.Id, out var a)
                ? a
                : (double?)null;
            tinta.Color = aco.HasValue
                ? PorticoRenderer.CorDoAproveitamento(aco.Value)
                : b.Perfil.Familia == NordaVex.Structural.Sections.FamiliaDePerfil.BarraRedonda ? Apagado : Tinta;
            // The chosen member is drawn 2.4× wider in this pass and is then drawn again below.
            tinta.StrokeWidth = Espessura(b) * escalaDoTraco * (realce == b.Id ? 2.4f : 1f);
            // Tension-only members are dashed, with the dash size scaled along with the stroke.
            tinta.PathEffect = b.SoTracao ? SKPathEffect.CreateDash(new[] { 6f * escalaDoTraco, 4f * escalaDoTraco }, 0) : null;
            canvas.DrawLine(area.Left + (float)pa.X, area.Top + (float)pa.Y,
                            area.Left + (float)pb.X, area.Top + (float)pb.Y, tinta);
        }

        if (realce is int idRealce)
        {
            var b = m.Modelo.Barras.FirstOrDefault(x => x.Id == idRealce);
            if (b is not null)
            {
                var pa = tela[b.Inicio.Id];
                var pb = tela[b.Fim.Id];
                tinta.PathEffect = null;
                // Um halo por baixo e o traço realçado por cima: a barra
                // destacada precisa de dois planos para não se perder entre as outras.
                tinta.Color = Tinta;
                // The outer halo is 3.4× the member width; the core drawn next is 2×, so a dark
                // rim shows around it.
                tinta.StrokeWidth = Espessura(b) * escalaDoTraco * 3.4f;
                canvas.DrawLine(area.Left + (float)pa.X, area.Top + (float)pa.Y, area.Left + (float)pb.X, area.Top + (float)pb.Y, tinta);
                // With no measured utilisation, the core takes the background colour and the
                // member shows as a hollow outline.
                tinta.Color = aproveitamentos != null && aproveitamentos.TryGetValue(idRealce, out var ar)
                    ? PorticoRenderer.CorDoAproveitamento(ar) : Fundo;
                tinta.StrokeWidth = Espessura(b) * escalaDoTraco * 2f;
                canvas.DrawLine(area.Left + (float)pa.X, area.Top + (float)pa.Y, area.Left + (float)pb.X, area.Top + (float)pb.Y, tinta);
            }
        }

        if (!string.IsNullOrEmpty(faixa))
        {
            using var fonte = new SKFont(SKTypeface.Default, 13 * escalaDoTraco);
            using var tc = new SKPaint { IsAntialias = true, Color = new SKColor(232, 80, 10) };
            // The label is drawn last so nothing covers it.
            canvas.DrawText(faixa, area.Left + 12 * escalaDoTraco, area.Top + 22 * escalaDoTraco, SKTextAlign.Left, fonte, tc);
        }
    }

    /// <summary>A barra sob um ponto do ecrã, a menos de <paramref name="tolerancia"/>
    /// pixels de alguma aresta, e a de menor profundidade entre elas (a mais próxima da câmara).</summary>
    public Barra3D? BarraEm(ModeloEspacial m, SKRect area, double x, double y, double tolerancia = 10)
    {
        var proj = Camera.Preparar(area.Width, area.Height);
        var tela = new Dictionary<int, PontoNaTela>(m.Modelo.Nos.Count);
        foreach (var n in m.Modelo.Nos)
            tela[n.Id] = proj.Projetar(new Point3(n.X, n.Y, n.Z));

        Barra3D? melhor = null;
        // The search starts at the tolerance, so a member is only picked if it comes close enough
        // to beat it.
        var melhorDist = tolerancia;
        var melhorProf = double.MaxValue;
        foreach (var b in m.Modelo.Barras)
        {
            if (b.Grupo == "Telha (diafragma)") continue;
            var a = tela[b.Inicio.Id]; var c = tela[b.Fim.Id];
            // Ends at or behind the camera plane do not project usefully, so such members can
            // never be picked. The drawing skips them the same way.
            if (a.Profundidade <= 1e-6 || c.Profundidade <= 1e-6) continue;
            var dx = c.X - a.X; var dy = c.Y - a.Y;
            var len2 = dx * dx + dy * dy;
            // Projects the click onto the segment: t is clamped to 0..1, so the nearest point
            // stays between the two ends. A zero-length segment uses t = 0, its start node. For
            // example, a = (0,0), c = (10,0) and a click at (4,3) give t = 0.4 and d = 3.
            var t = len2 < 1e-12 ? 0 : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / len2, 0, 1);
            var px = a.X + t * dx; var py = a.Y + t * dy;
            var d = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            // Depth is interpolated along the screen segment at the same t, not exactly in 3D,
            // which is enough to break ties.
            var prof = a.Profundidade + t * (c.Profundidade - a.Profundidade);
            // Distances within 0.5 px of the best so far count as a tie, and the one nearer the
            // camera wins. This lets a front member take the click where it crosses one behind it.
            if (d < melhorDist - 0.5 || (Math.Abs(d - melhorDist) <= 0.5 && prof < melhorProf))
            { melhorDist = d; melhorProf = prof; melhor = b; }
        }
        return melhor;
    }
}

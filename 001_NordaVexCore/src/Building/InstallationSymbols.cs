/*
 * Turns an installation symbol kind into ordinary drawing entities appended to a caller-supplied
 * list, and gives each kind a short label. Desenhar defines every symbol in a local frame where
 * one unit equals half the requested size. It maps points through one rotate, scale and translate
 * helper, and builds lines, circles, arcs, polylines and solid hatches on the given layer, using
 * that layer's color. A switch picks the recipe per kind, and the switch and socket families share
 * helpers. The list is never cleared and nothing is returned, so the caller receives the new
 * entities appended after whatever it already held.
 */
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Building;

/// <summary>
/// Símbolos de instalação desenhados no projeto (NBR 6492/NM ISO 128-1). Cada
/// símbolo vira geometria comum do projeto, com a sua <see cref="Entity.Layer"/>
/// e as suas cores — entrando na cotagem, nos quadros e na lista automaticamente.
/// </summary>
public static class InstallationSymbols
{
    /// <summary>Diâmetro do símbolo em milímetros, na planta impressa.</summary>
    public const double TamanhoNoPapelMm = 4.0;

    /// <summary>
    /// Desenha <paramref name="simbolo"/> em (<paramref name="centro"/>), no mundo,
    /// girado em radianos. <paramref name="tamanho"/> é o diâmetro do símbolo em
    /// unidades do desenho. As entidades vêm sem espessura (o normal da planta) e
    /// na cor da camada.
    /// </summary>
    public static void Desenhar(SymbolKind simbolo, Point2 centro, double rotacao,
        double tamanho, Layer camada, List<Entity> saida)
    {
        // A kind of Nenhum or a zero or negative size adds nothing to saida. Enum values with no
        // case in the switch below also add nothing.
        if (simbolo == SymbolKind.Nenhum || tamanho <= 0)
        {
            return;
        }
        // Local coordinates are in radii, so recipes may reach past the nominal diameter. For
        // example, the fluorescent box spans x from -2.2 to 2.2, which is 4.4 radii, or 2.2 times
        // tamanho.
        double raio = tamanho / 2;
        // Sine and cosine are computed once here and shared by every call to Mundo.
        double cos = Math.Cos(rotacao);
        double sen = Math.Sin(rotacao);
        // Coordenada local do símbolo → mundo, girando com a rotação do símbolo.
        Point2 Mundo(double x, double y) =>
            new(centro.X + (x * raio * cos) - (y * raio * sen),
                centro.Y + (x * raio * sen) + (y * raio * cos));

        // Both ends go through Mundo, so straight strokes turn and scale with the symbol.
        void Trecho(double x1, double y1, double x2, double y2) =>
            saida.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = Mundo(x1, y1), End = Mundo(x2, y2) });
        // The center is always centro, with only the radius scaled. Rings are therefore concentric
        // and unaffected by rotation, and no recipe can place an off-center circle.
        void Anel(double raioLocal) =>
            saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = centro, Radius = raioLocal * raio });
        // The local angles get rotacao added, in the same radians, so arcs stay aligned with the
        // rotated strokes from Mundo.
        void Arco(double raioLocal, double de, double ate) =>
            saida.Add(new ArcEntity
            {
                Layer = camada,
                Color = camada.Color,
                Center = centro,
                Radius = raioLocal * raio,
                StartAngle = de + rotacao,
                EndAngle = ate + rotacao,
            });
        // Vertices are mapped in the order given. fechada decides whether the last vertex joins
        // back to the first.
        void Traco(bool fechada, params (double x, double y)[] pontos)
        {
            PolylineEntity poli = new()
            {
                Layer = camada,
                Color = camada.Color,
                IsClosed = fechada,
            };
            foreach ((double x, double y) in pontos)
            {
                poli.Vertices.Add(new PolylineVertex(Mundo(x, y)));
            }
            saida.Add(poli);
        }
        // The corners form a single solid loop, mapped through Mundo like every other point.
        void Preenchido(params (double x, double y)[] pontos) =>
            saida.Add(new HatchEntity
            {
                Layer = camada,
                Color = camada.Color,
                IsSolid = true,
                Loops = { pontos.Select(t => Mundo(t.x, t.y)).ToList() },
            });
        // Anel do interruptor com a haste e um risco transversal por tecla.
        void Interruptor(int teclas)
        {
            // The small ring of radius 0.42 leaves room for the stem and ticks outside it.
            Anel(0.42);
            // d is about 0.297, which puts the stem's start on the ring at 45 degrees, so the stem
            // runs diagonally out to (1.25, 1.25).
            double d = 0.42 / Math.Sqrt(2);
            Trecho(d, d, 1.25, 1.25);
            for (int i = 0; i < teclas; i++)
            {
                // Each tick is centered on the stem point (y, y) and steps 0.32 back toward the
                // ring. With three keys the ticks sit at 1.25, 0.93 and 0.61, all still outside
                // the ring.
                double y = 1.25 - (i * 0.32);
                // The stroke runs at right angles to the diagonal stem and reaches 0.3 either way
                // along both axes.
                Trecho(y - 0.3, y + 0.3, y + 0.3, y - 0.3);
            }
        }
        void Tomada(int preenchimento)
        {
            // The half-circle sits above the baseline diameter, and the stem drops 1.6 radii below
            // it.
            Arco(1, 0, Math.PI);
            Trecho(-1, 0, 1, 0);
            Trecho(0, 0, 0, -1.6);
            // A value of 2 or more fills the whole rectangle above the baseline, 1 fills only its
            // left half, and 0 or less leaves it empty. The fill is a rectangle, so it covers the
            // arc's bounding box rather than the half-disc itself.
            if (preenchimento >= 2)
            {
                Preenchido((-1, 0), (1, 0), (1, 1), (-1, 1));
            }
            else if (preenchimento == 1)
            {
                Preenchido((-1, 0), (0, 0), (0, 1), (-1, 1));
            }
        }

        // Each case appends its own entities in the order drawn. Any kind without a case falls
        // through with nothing added.
        switch (simbolo)
        {
            case SymbolKind.LuzTeto:
                Anel(1);
                for (int i = 0; i < 4; i++)
                {
                    // The four rays point at 45, 135, 225 and 315 degrees, from the ring at radius
                    // 1 out to radius 1.55.
                    double a = Math.PI / 4 + (i * Math.PI / 2);
                    Trecho(Math.Cos(a), Math.Sin(a), Math.Cos(a) * 1.55, Math.Sin(a) * 1.55);
                }
                break;

            case SymbolKind.LuzParede:
                Arco(1, 0, Math.PI);
                Trecho(-1, 0, 1, 0);
                for (int i = 0; i < 3; i++)
                {
                    // The three rays point at 45, 90 and 135 degrees. They stay above the
                    // baseline, on the arc side.
                    double a = Math.PI / 4 + (i * Math.PI / 4);
                    Trecho(Math.Cos(a), Math.Sin(a), Math.Cos(a) * 1.55, Math.Sin(a) * 1.55);
                }
                break;

            case SymbolKind.Spot:
                Anel(0.9);
                // The filled square is 0.7 radii wide. Because it goes through Mundo, it turns
                // with the symbol, while the ring around it stays unchanged.
                Preenchido((-0.35, -0.35), (0.35, -0.35), (0.35, 0.35), (-0.35, 0.35));
                break;

            case SymbolKind.LuminariaFluorescente:
                Traco(fechada: true, (-2.2, -0.45), (2.2, -0.45), (2.2, 0.45), (-2.2, 0.45));
                Trecho(-2.2, 0, 2.2, 0);
                break;

            case SymbolKind.InterruptorSimples:
                Interruptor(teclas: 1);
                break;

            case SymbolKind.InterruptorDuplo:
                Interruptor(teclas: 2);
                break;

            case SymbolKind.InterruptorTriplo:
                Interruptor(teclas: 3);
                break;

            case SymbolKind.InterruptorParalelo:
                Interruptor(teclas: 1);
                // An extra short stroke branches from the stem tip to one side.
                Trecho(1.25, 1.25, 1.75, 1.05);
                break;

            case SymbolKind.InterruptorIntermediario:
                Interruptor(teclas: 1);
                // Strokes go to both sides of the stem tip and mirror each other across the stem's
                // diagonal.
                Trecho(1.25, 1.25, 1.75, 1.05);
                Trecho(1.25, 1.25, 1.05, 1.75);
                break;

            case SymbolKind.TomadaBaixa:
                Tomada(preenchimento: 0);
                break;

            case SymbolKind.TomadaMedia:
                Tomada(preenchimento: 1);
                break;

            case SymbolKind.TomadaAlta:
                Tomada(preenchimento: 2);
                break;

            case SymbolKind.TomadaEspecifica: // TUE: alta + "barrinha" embaixo
                Tomada(preenchimento: 2);
                // The short bar lies 0.15 below the stem's end at -1.6, so the two do not touch.
                Trecho(-0.25, -1.75, 0.25, -1.75);
                break;

            case SymbolKind.PontoDeAr:
                Traco(fechada: true, (-1.5, -0.8), (1.5, -0.8), (1.5, 0.8), (-1.5, 0.8));
                Trecho(-1.5, 0.25, 1.5, 0.25);
                // Two parallel slanted strokes run from the box's bottom edge up to the inner line
                // at y = 0.25.
                Trecho(-0.9, -0.8, -0.5, 0.25);
                Trecho(0.1, -0.8, 0.5, 0.25);
                break;

            case SymbolKind.CondensadoraDeAr: // caixa com as lâminas do leque
                Traco(fechada: true, (-1.6, -1), (1.6, -1), (1.6, 1), (-1.6, 1));
                // With i running from -1 to 1, vertical strokes fall at x = -0.7, 0 and 0.7, each
                // stopping 0.3 short of the box edges.
                for (int i = -1; i <= 1; i++)
                {
                    Trecho(i * 0.7, -0.7, i * 0.7, 0.7);
                }
                break;

            case SymbolKind.PontoDeGas: // nó em losango vazado
                Anel(1);
                // The diamond's corners at 0.6 stay inside the unit ring.
                Traco(fechada: true, (0, -0.6), (0.6, 0), (0, 0.6), (-0.6, 0));
                break;

            case SymbolKind.MedidorDeGas: // caixinha do medidor engatada no nó do gás
                Traco(fechada: true, (-1.4, -1), (1.4, -1), (1.4, 1), (-1.4, 1));
                Anel(0.6);
                // The stroke is about 0.594 long, so it ends just inside the ring of radius 0.6.
                Trecho(0, 0, 0.42, 0.42);
                break;

            case SymbolKind.PontoHidraulico:
                Anel(1);
                // Two zigzag lines of three strokes each sit 0.5 apart vertically inside the ring.
                Trecho(-0.6, 0.2, -0.2, 0.45);
                Trecho(-0.2, 0.45, 0.2, 0.2);
                Trecho(0.2, 0.2, 0.6, 0.45);
                Trecho(-0.6, -0.3, -0.2, -0.05);
                Trecho(-0.2, -0.05, 0.2, -0.3);
                Trecho(0.2, -0.3, 0.6, -0.05);
                break;

            case SymbolKind.PontoDeDados:
                // The triangle points up, and its stem hangs from the middle of the base down to
                // -1.4.
                Traco(fechada: true, (0, 1), (-1, -0.8), (1, -0.8));
                Trecho(0, -0.8, 0, -1.4);
                break;

            case SymbolKind.PontoDeTv:
                Anel(1);
                Trecho(-1, 0, 1, 0);
                Trecho(0, -1, 0, 1);
                break;

            case SymbolKind.PontoWifi:
                Anel(1);
                Anel(0.62);
                Anel(0.24);       // nó do ponto
                break;

            case SymbolKind.RackDeRede: // caixa dividida em U de rack
                Traco(fechada: true, (-1.6, -1.2), (1.6, -1.2), (1.6, 1.2), (-1.6, 1.2));
                // Horizontal dividers at y = -0.7, 0 and 0.7 run across the full box width.
                for (int i = -1; i <= 1; i++)
                {
                    Trecho(-1.6, i * 0.7, 1.6, i * 0.7);
                }
                break;

            case SymbolKind.CameraCftv: // corpo da câmera + lente
                Traco(fechada: true, (-1.2, -0.7), (0.5, -0.7), (0.5, 0.7), (-1.2, 0.7));
                // The lens triangle's apex touches the body's right edge at (0.5, 0) and widens
                // outward to x = 1.4.
                Traco(fechada: true, (0.5, 0), (1.4, 0.8), (1.4, -0.8));
                break;

            case SymbolKind.Interfone:
                Anel(1);
                Trecho(-0.55, 0.35, 0.55, 0.35);
                Trecho(0, 0.35, 0, -0.65);
                break;

            case SymbolKind.SensorDeAlarme: // losango do sensor, nó no centro
                // The diamond's corners at 1.1 reach past the nominal radius of 1.
                Traco(fechada: true, (0, 1.1), (1.1, 0), (0, -1.1), (-1.1, 0));
                Anel(0.3);
                break;

            case SymbolKind.ModuloDeAutomacao:
                Traco(fechada: true, (-1.3, -1), (1.3, -1), (1.3, 1), (-1.3, 1));
                // Two strokes meet at the apex (0, 0.6), and a crossbar at y = -0.15 joins them.
                Trecho(-0.6, -0.6, 0, 0.6);
                Trecho(0, 0.6, 0.6, -0.6);
                Trecho(-0.3, -0.15, 0.3, -0.15);
                break;

            case SymbolKind.SensorDePresenca:
                Anel(1);
                Anel(0.4);
                // Each stroke spans the gap between the inner and outer rings along the horizontal
                // axis.
                Trecho(-1, 0, -0.4, 0);
                Trecho(0.4, 0, 1, 0);
                break;

            case SymbolKind.MotorDeCortina: // trilho + duas folhas se abrindo
                Traco(fechada: true, (-1.6, -0.6), (1.6, -0.6), (1.6, 0.6), (-1.6, 0.6));
                // Each group forms an arrowhead whose tip sits at ±1.2 and points outward, toward
                // the nearer end of the box.
                Trecho(-1.2, 0, -0.5, 0);
                Trecho(-1.2, 0, -0.8, 0.3);
                Trecho(-1.2, 0, -0.8, -0.3);
                Trecho(1.2, 0, 0.5, 0);
                Trecho(1.2, 0, 0.8, 0.3);
                Trecho(1.2, 0, 0.8, -0.3);
                break;

            case SymbolKind.CentralDeAutomacao: // caixa da central + anel do barramento
                Traco(fechada: true, (-1.8, -1.2), (1.8, -1.2), (1.8, 1.2), (-1.8, 1.2));
                Anel(0.6);                            // barramento da central
                // The strokes run inward from the box sides and stop at ±0.7, leaving a gap before
                // the ring of radius 0.6.
                Trecho(-1.8, -0.7, -0.7, -0.7);
                Trecho(0.7, -0.7, 1.8, -0.7);
                break;

            case SymbolKind.QuadroDeDistribuicao:
                Traco(fechada: true, (-2.4, -1), (2.4, -1), (2.4, 1), (-2.4, 1));
                // Only the left half of the box, up to x = 0, is filled solid.
                Preenchido((-2.4, -1), (0, -1), (0, 1), (-2.4, 1));
                break;
        }
    }

    /// <summary>Descrição curta de cada símbolo, para a paleta e as dicas.</summary>
    public static string Descrever(SymbolKind simbolo) => simbolo switch
    {
        SymbolKind.LuzTeto => "Ponto de luz no teto",
        SymbolKind.LuzParede => "Arandela (ponto de luz na parede)",
        SymbolKind.Spot => "Spot / luminária embutida",
        SymbolKind.LuminariaFluorescente => "Luminária fluorescente",
        SymbolKind.InterruptorSimples => "Interruptor simples",
        SymbolKind.InterruptorDuplo => "Interruptor de 2 teclas",
        SymbolKind.InterruptorTriplo => "Interruptor de 3 teclas",
        SymbolKind.InterruptorParalelo => "Interruptor paralelo (three-way)",
        SymbolKind.InterruptorIntermediario => "Interruptor intermediário (four-way)",
        SymbolKind.TomadaBaixa => "Tomada baixa (h = 0,30 m)",
        SymbolKind.TomadaMedia => "Tomada média (h = 1,10 m)",
        SymbolKind.TomadaAlta => "Tomada alta (h = 2,00 m)",
        SymbolKind.TomadaEspecifica => "Tomada de uso específico (TUE)",
        SymbolKind.PontoDeAr => "Ponto de ar-condicionado (evaporadora)",
        SymbolKind.CondensadoraDeAr => "Condensadora de ar-condicionado",
        SymbolKind.PontoDeGas => "Ponto de gás",
        SymbolKind.MedidorDeGas => "Medidor de gás",
        SymbolKind.PontoHidraulico => "Ponto de aparelho hidrossanitário",
        SymbolKind.PontoDeDados => "Ponto de dados (RJ45)",
        SymbolKind.PontoDeTv => "Ponto de TV (coaxial)",
        SymbolKind.PontoWifi => "Ponto de acesso Wi-Fi",
        SymbolKind.RackDeRede => "Rack / centro de distribuição de rede",
        SymbolKind.CameraCftv => "Câmera de CFTV",
        SymbolKind.Interfone => "Interfone / porteiro",
        SymbolKind.SensorDeAlarme => "Sensor de alarme",
        SymbolKind.ModuloDeAutomacao => "Módulo de automação (relé, dimmer)",
        SymbolKind.SensorDePresenca => "Sensor de presença",
        SymbolKind.MotorDeCortina => "Motor de cortina / persiana",
        SymbolKind.CentralDeAutomacao => "Central de automação",
        SymbolKind.QuadroDeDistribuicao => "Quadro de distribuição",
        _ => "",
    };
}

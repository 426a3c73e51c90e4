/*
 * Builds the 2D plan entities for one storey of a building model and returns them as a single
 * list. Gerar first passes the storey's walls with non-zero length through WallJoiner.Resolver and
 * draws each adjusted outline. It then walks every element of the storey again and dispatches it
 * by runtime type to a drawing routine. Each routine appends to the shared output list and gets
 * its layers from the document through LayerStandard.GarantirCamadaPorNome. After each element,
 * Marcar stamps the entities added since an index recorded beforehand with that element's id.
 * Metre values are turned into drawing units by dividing by MetrosPorUnidade.
 */
using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Gera, a partir do <see cref="BuildingModel"/> e de um pavimento, as entidades 2D que formam a
/// PLANTA: paredes com vãos, estrutura, escadas, pisos e telhados, móveis, terreno, ambientes e
/// instalações.
/// </summary>
public static class PlanGenerator
{
    /// <summary>
    /// Cached pt-BR culture, which writes decimals with a comma. It formats room areas, elevations
    /// and earthwork volumes.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Sufixo do nome da planta quando ele é derivado do modelo.
    /// </summary>
    public const string SufixoDeModelo = " (modelo)";

    /// <summary>
    /// Room label made of two texts centred on the room. The first is the name, falling back to the
    /// upper-cased type name and prefixed by the number when there is one. The second is the area,
    /// or "(ABERTO)" for open rooms.
    /// </summary>
    private static void DesenharAmbiente(RoomElement ambiente, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        var camada = LayerStandard.GarantirCamadaPorNome(documento, ambiente.Tipo.Camada);
        // The name text is 1.1× the annotation height and sits 0.3 of that above the centre. The
        // area text is 0.8 of it and sits 1.1 of it below, so the two lines never overlap.
        double altura = opcoes.AlturaDaAnotacao * 1.1;
        var centro = ambiente.Centro;

        // An empty name falls back to the type name, so the label is never blank.
        string nome = ambiente.Nome.Length > 0 ? ambiente.Nome : ambiente.Tipo.Nome.ToUpperInvariant();
        if (ambiente.Numero.Length > 0) nome = ambiente.Numero + " · " + nome;

        double met = opcoes.MetrosPorUnidade;
        // Area is stored in drawing units squared, so it is multiplied by the metres-per-unit
        // factor twice. For example, 40000 units² at 0.01 m/unit gives 40000 × 0.0001 = 4,00 m².
        string area = ambiente.Aberto
            ? "(ABERTO)"
            : (ambiente.Area * met * met).ToString("0.00", PtBr) + " m²";

        saida.Add(Texto(camada, nome, new Point2(centro.X, centro.Y + altura * 0.3), altura));
        saida.Add(Texto(camada, area, new Point2(centro.X, centro.Y - altura * 1.1), altura * 0.8));
    }

    public static List<Entity> Gerar(BuildingModel modelo, Level pavimento, Document documento, PlanOptions opcoes)
    {
        var saida = new List<Entity>();
        double m = opcoes.MetrosPorUnidade;

        // Paredes primeiro e JUNTAS: o contorno de cada uma depende dos vizinhos — por isso vão ao
        // WallJoiner antes de desenhar.
        foreach (var contorno in WallJoiner.Resolver(modelo.Do(pavimento).OfType<WallElement>().Where(p => p.Comprimento > 1e-9).ToList(), m))
        {
            // The count is recorded before drawing so that Marcar stamps only the entities this
            // wall produced.
            int desde = saida.Count;
            DesenharParede(contorno, documento, opcoes, saida);
            // The wall id goes only to entities still without an owner. Opening entities were
            // already stamped with their own opening id inside DesenharParede, so they keep that
            // id.
            Marcar(saida, desde, contorno.Parede.Id);
        }

        // This second pass also visits the walls. The switch has no wall case, so walls draw
        // nothing here, and Marcar then loops over zero new entities.
        foreach (var elemento in modelo.Do(pavimento))
        {
            int desde = saida.Count;
            switch (elemento)
            {
                case ColumnElement pilar: DesenharPilar(pilar, documento, m, saida); break;
                case BeamElement viga: DesenharViga(viga, documento, m, saida); break;
                case StairElement escada: DesenharEscada(escada, modelo, documento, opcoes, saida); break;
                case AreaElement area: DesenharArea(area, documento, saida); break;
                case TrussElement tesoura: DesenharTesoura(tesoura, documento, m, saida); break;
                case PurlinElement terca: DesenharTerca(terca, documento, saida); break;
                case PileElement estaca: DesenharEstaca(estaca, documento, m, saida); break;
                case FurnitureElement movel: DesenharMovel(movel, documento, opcoes, saida); break;
                case TerrainElement terreno: DesenharTerreno(terreno, documento, opcoes, saida); break;
                case RoomElement ambiente: DesenharAmbiente(ambiente, documento, opcoes, saida); break;
                case DeviceElement ponto: DesenharPonto(ponto, modelo, documento, opcoes, saida); break;
                case NetworkElement rede: DesenharRede(rede, modelo, documento, opcoes, saida); break;
            }
            // Stamps whatever the matched drawing routine appended, including symbol entities
            // added by InstallationSymbols. Element types with no case add nothing.
            Marcar(saida, desde, elemento.Id);
        }
        return saida;
    }

    /// <summary>
    /// Carimba com o dono as entidades que o elemento desenhou. Só as que vêm SEM dono; se já
    /// trazem um, prevalece.
    /// </summary>
    private static void Marcar(List<Entity> saida, int desde, Guid dono)
    {
        // Only indices from desde to the current end are touched, which are the entities appended
        // since that index was recorded.
        for (int i = desde; i < saida.Count; i++)
        {
            if (saida[i].OwnerElement == null) saida[i].OwnerElement = dono;
        }
    }

    /// <summary>
    /// Desenha uma parede a partir do seu contorno JÁ AJUSTADO: as duas faces, as cabeceiras onde
    /// não há parede encostada e os vãos.
    /// </summary>
    private static void DesenharParede(WallOutline contorno, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Walls are drawn from the outline after joining, not from the bare wall. The left and
        // right faces may start and end at different parameters (EsquerdaDe and DireitaDe, for
        // example) because neighbouring walls trim or extend them.
        var parede = contorno.Parede;
        var camadaDaParede = LayerStandard.GarantirCamadaPorNome(documento, parede.Tipo.Camada);
        double m = opcoes.MetrosPorUnidade;

        // A FACE recorta-se nos vãos: o corte de cada face é o próprio intervalo do vão.
        var buracos = IntervalosDosVaos(parede, m);
        // The same opening intervals cut both faces, since each opening is measured along the wall
        // axis. Each remaining piece becomes a line between the face points at its two parameters.
        foreach (var (de, ate) in Recortar(contorno.EsquerdaDe, contorno.EsquerdaAte, buracos))
        {
            saida.Add(Linha(camadaDaParede, contorno.NaEsquerda(de), contorno.NaEsquerda(ate)));
        }
        foreach (var (de, ate) in Recortar(contorno.DireitaDe, contorno.DireitaAte, buracos))
        {
            saida.Add(Linha(camadaDaParede, contorno.NaDireita(de), contorno.NaDireita(ate)));
        }
        // Cabeceira só onde a ponta não está fechada por outra parede.
        if (!contorno.InicioFechado) saida.Add(Linha(camadaDaParede, contorno.NaEsquerda(contorno.EsquerdaDe), contorno.NaDireita(contorno.DireitaDe)));
        // The end cap does the same between the final parameters of both faces.
        if (!contorno.FimFechado) saida.Add(Linha(camadaDaParede, contorno.NaEsquerda(contorno.EsquerdaAte), contorno.NaDireita(contorno.DireitaAte)));

        // Openings are drawn after the faces and stamped with their own id at once. The later
        // Marcar call in Gerar therefore does not overwrite them with the wall id.
        foreach (var vao in parede.Vaos)
        {
            int desde = saida.Count;
            DesenharVao(contorno, vao, documento, opcoes, saida);
            Marcar(saida, desde, vao.Id);
        }

        // O hachurado é só apresentação, por isso é opcional.
        if (opcoes.HachurarParedes)
        {
            // The hatch lives on its own layer, FLEX-HACHURA, and takes that layer's colour rather
            // than the wall layer's. Its single loop is the full adjusted outline.
            var hachura = new HatchEntity
            {
                Layer = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-HACHURA"),
                PatternName = "ANSI31", PatternScale = 1.0,
            };
            hachura.Loops.Add(contorno.Contorno());
            hachura.Color = hachura.Layer.Color;
            saida.Add(hachura);
        }
    }

    /// <summary>
    /// Aberturas de uma parede, em unidades do desenho: o intervalo de cada vão pela sua largura
    /// efetiva, em ordem ao longo da parede.
    /// </summary>
    internal static List<(double DeM, double AteM)> IntervalosDosVaos(WallElement parede, double metrosPorUnidade)
        => parede.Vaos
                 .Select(v => { double meia = v.LarguraEfetivaM / metrosPorUnidade / 2d; return (De: v.Posicao - meia, Ate: v.Posicao + meia); })
                 .Where(x => x.Ate > x.De)
                 .OrderBy(x => x.De)
                 .ToList();

    /// <summary>Os trechos de <c>[de, ate]</c> que ficam de fora dos buracos, em ordem. Buracos vêm ordenados.</summary>
    internal static List<(double De, double Ate)> Recortar(double de, double ate, List<(double DeM, double AteM)> buracos)
    {
        // Walks along [de, ate] with a cursor and emits the gap before each hole. For de=0, ate=10
        // and holes (2,3),(5,6): the first hole adds (0,2) and moves the cursor to 3, the second
        // adds (3,5) and moves it to 6, and the tail adds (6,10). Hole values here are in drawing
        // units along the wall, as produced by IntervalosDosVaos.
        var trechos = new List<(double De, double Ate)>();
        double cursor = de;
        foreach (var (bDe, bAte) in buracos)
        {
            // A hole that ends at or before the cursor is skipped. This also covers a hole lying
            // entirely inside a previous one.
            if (bAte <= cursor) continue;
            // Holes arrive sorted by start, so once one begins at or past the end, no later hole
            // can cut this span.
            if (bDe >= ate) break;
            // The piece is clamped to ate because a hole may start inside the span and stick out
            // past its end.
            if (bDe > cursor) trechos.Add((cursor, Math.Min(bDe, ate)));
            // Max keeps the cursor from moving backwards when one hole ends inside a wider earlier
            // one.
            cursor = Math.Max(cursor, bAte);
        }
        if (cursor < ate) trechos.Add((cursor, ate));
        // Pieces shorter than a millionth of the span are dropped. When de equals ate this
        // threshold is zero, and no piece survives anyway because the cursor never falls below
        // ate.
        double minimo = Math.Abs(ate - de) * 1e-6;
        return trechos.Where(t => t.Ate - t.De > minimo).ToList();
    }

    /// <summary>
    /// Draws an opening across the wall. There are two jambs from the left face to the right face
    /// at the opening's edges, then either a door leaf or window lines. An effective width of zero
    /// or less draws nothing, not even jambs.
    /// </summary>
    private static void DesenharVao(WallOutline contorno, OpeningElement vao, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        double m = opcoes.MetrosPorUnidade;
        // The effective width is in metres and becomes drawing units here. t0 and t1 are the
        // positions of the opening's two edges along the wall.
        double largura = vao.LarguraEfetivaM / m;
        if (largura <= 0) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-ESQUADRIA");
        // As ombreiras atravessam a espessura plena da parede.
        double t0 = vao.Posicao - largura / 2;
        double t1 = vao.Posicao + largura / 2;
        saida.Add(Linha(camada, contorno.NaEsquerda(t0), contorno.NaDireita(t0)));
        saida.Add(Linha(camada, contorno.NaEsquerda(t1), contorno.NaDireita(t1)));

        // For doors, only the jambs are mandatory; the leaf and its swing arc depend on
        // DesenharFolhaDaPorta.
        if (vao.EhPorta)
        {
            if (opcoes.DesenharFolhaDaPorta) DesenharFolha(contorno, vao, camada, t0, t1, largura, saida);
        }
        else
        {
            // Janela: as duas linhas de fechamento e a linha central.
            saida.Add(Linha(camada, contorno.NaEsquerda(t0), contorno.NaEsquerda(t1)));
            saida.Add(Linha(camada, contorno.NaDireita(t0), contorno.NaDireita(t1)));
            // The centre line joins the midpoints of the two jambs, so it stays midway between the
            // faces even when the faces are trimmed differently.
            var meio0 = contorno.NaEsquerda(t0).MidPoint(contorno.NaDireita(t0));
            var meio1 = contorno.NaEsquerda(t1).MidPoint(contorno.NaDireita(t1));
            saida.Add(Linha(camada, meio0, meio1));
        }
    }

    /// <summary>
    /// Draws the door leaf as a line standing perpendicular to the wall, with the full opening
    /// width as its length. It also draws the swing arc centred on the hinge point with that same
    /// radius.
    /// </summary>
    private static void DesenharFolha(WallOutline contorno, OpeningElement vao, Layer camada, double t0, double t1, double largura, List<Entity> saida)
    {
        var parede = contorno.Parede;
        var direcao = parede.Direcao;
        var normal = parede.NormalEsquerda;
        // lado +1 means the leaf stands toward NormalEsquerda and starts on the left face; -1
        // means the opposite normal and the right face.
        int lado = vao.AbreParaEsquerda ? 1 : -1;
        // The hinge is at t0 when the hinge is at the start, otherwise at t1.
        double dobradica = vao.DobradicaNoInicio ? t0 : t1;

        // A folha nasce encostada na ombreira, na face para onde a porta abre.
        var raiz = lado > 0 ? contorno.NaEsquerda(dobradica) : contorno.NaDireita(dobradica);
        var ponta = new Point2(raiz.X + normal.X * largura * lado, raiz.Y + normal.Y * largura * lado);
        saida.Add(Linha(camada, raiz, ponta));

        double anguloPonta = Math.Atan2(ponta.Y - raiz.Y, ponta.X - raiz.X);
        // fechada is where the leaf tip would rest when shut: one width along the wall from the
        // hinge toward the other jamb. That is forward along Direcao for a start hinge and
        // backward otherwise.
        var fechada = new Point2(
            raiz.X + direcao.X * (vao.DobradicaNoInicio ? largura : -largura),
            raiz.Y + direcao.Y * (vao.DobradicaNoInicio ? largura : -largura));
        double anguloFechada = Math.Atan2(fechada.Y - raiz.Y, fechada.X - raiz.X);

        (double de, double ate) = GeometryUtils.NormalizeAngle(anguloFechada - anguloPonta) <= Math.PI
            ? (anguloPonta, anguloFechada)
            : (anguloFechada, anguloPonta);
        saida.Add(new ArcEntity { Layer = camada, Color = camada.Color, Center = raiz, Radius = largura, StartAngle = de, EndAngle = ate });
    }

    /// <summary>
    /// Column footprint: a rectangle rotated by Rotacao about the centre, drawn as a closed
    /// polyline plus a solid hatch over the same corners.
    /// </summary>
    private static void DesenharPilar(ColumnElement pilar, Document documento, double m, List<Entity> saida)
    {
        var camada = LayerStandard.GarantirCamadaPorNome(documento, pilar.Tipo.Camada);
        // The half-size on the local y axis comes from EspessuraM. The half-size on the local x
        // axis comes from LarguraM, falling back to EspessuraM when LarguraM is not positive,
        // which gives a square.
        double setor = pilar.Tipo.EspessuraM / m / 2d;
        double face = (pilar.Tipo.LarguraM > 0 ? pilar.Tipo.LarguraM : pilar.Tipo.EspessuraM) / m / 2d;
        double cos = Math.Cos(pilar.Rotacao), sen = Math.Sin(pilar.Rotacao);

        // Rotates a local offset (dx, dy) by the column's angle and adds the centre. For example,
        // at a rotation of 90° the offset (1, 0) lands at centre + (0, 1).
        Point2 Canto(double dx, double dy)
            => new(pilar.Centro.X + dx * cos - dy * sen, pilar.Centro.Y + dx * sen + dy * cos);

        var contorno = new List<Point2> { Canto(-face, -setor), Canto(face, -setor), Canto(face, setor), Canto(-face, setor) };
        saida.Add(Polilinha(camada, contorno, fechada: true));
        var hachura = new HatchEntity { Layer = camada, Color = camada.Color, IsSolid = true };
        hachura.Loops.Add(contorno);
        saida.Add(hachura);
    }

    private static void DesenharViga(BeamElement viga, Document documento, double m, List<Entity> saida)
    {
        // Very short beams are skipped before the division by their length below.
        if (viga.Comprimento < 1e-9) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, viga.Tipo.Camada);
        double meia = viga.Tipo.EspessuraM / m / 2d;
        double comp = viga.Comprimento;
        // Unit vector from start to end. Its left perpendicular (−y, x) is used to push the edges
        // out by half the thickness on each side.
        var direcao = new Point2((viga.Fim.X - viga.Inicio.X) / comp, (viga.Fim.Y - viga.Inicio.Y) / comp);
        var normal = new Point2(-direcao.Y, direcao.X);

        Point2 Canto(Point2 origem, int lado)
            => new(origem.X + normal.X * meia * lado, origem.Y + normal.Y * meia * lado);

        // As duas bordas longas da viga, tracejadas.
        foreach (int lado in new[] { 1, -1 })
        {
            var borda = Linha(camada, Canto(viga.Inicio, lado), Canto(viga.Fim, lado));
            borda.LineTypeName = "Tracejada";
            saida.Add(borda);
        }
    }

    /// <summary>
    /// Tesoura: o eixo tracejado e uma marca transversal em cada ponto de terça.
    /// </summary>
    private static void DesenharTesoura(TrussElement tesoura, Document documento, double m, List<Entity> saida)
    {
        // A near-zero span draws nothing.
        if (tesoura.Vao < 1e-9) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, tesoura.Tipo.Camada);
        var linhaEixo = Linha(camada, tesoura.Inicio, tesoura.Fim);
        linhaEixo.LineTypeName = "Tracejada";
        saida.Add(linhaEixo);

        var dir = tesoura.Direcao;
        var normal = new Point2(-dir.Y, dir.X);
        // Each purlin tick reaches 0,10 m to each side of the axis, converted to drawing units.
        double meioTijolo = 0.1 / m;   // 0,10 m para cada lado do eixo
        foreach (var ponto in tesoura.Geometria(m).PontosDeTerca())
        {
            // Each purlin point's X is divided by the metres-per-unit factor to get its distance
            // from Inicio along the axis in drawing units.
            double t = ponto.X / m;
            var centro = new Point2(tesoura.Inicio.X + dir.X * t, tesoura.Inicio.Y + dir.Y * t);
            saida.Add(Linha(camada,
                new Point2(centro.X + normal.X * meioTijolo, centro.Y + normal.Y * meioTijolo),
                new Point2(centro.X - normal.X * meioTijolo, centro.Y - normal.Y * meioTijolo)));
        }
    }

    /// <summary>Terça: uma linha tracejada do início ao fim.</summary>
    private static void DesenharTerca(PurlinElement terca, Document documento, List<Entity> saida)
    {
        // Near-zero lengths draw nothing.
        if (terca.Comprimento < 1e-9) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, terca.Tipo.Camada);
        var linha = Linha(camada, terca.Inicio, terca.Fim);
        linha.LineTypeName = "Tracejada";
        saida.Add(linha);
    }

    /// <summary>Estaca: um círculo tracejado com o diâmetro da estaca.</summary>
    private static void DesenharEstaca(PileElement estaca, Document documento, double m, List<Entity> saida)
    {
        var camada = LayerStandard.GarantirCamadaPorNome(documento, estaca.Tipo.Camada);
        // The radius is half the diameter in metres, converted to drawing units.
        saida.Add(new CircleEntity
        {
            Layer = camada,
            Color = camada.Color,
            Center = estaca.Centro,
            Radius = estaca.DiametroM / 2d / m,
            LineTypeName = "Tracejada",
        });
    }

    /// <summary>
    /// A PLANTA da escada: o contorno, os espelhos intermediários (fora da rampa), a seta da subida
    /// e o texto com espelhos e piso — ou a inclinação, na rampa.
    /// </summary>
    private static void DesenharEscada(StairElement escada, BuildingModel modelo, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Draws nothing unless StairBuilder.Cantos returns exactly four corners.
        double m = opcoes.MetrosPorUnidade;
        var cantos = StairBuilder.Cantos(escada, m);
        if (cantos.Length != 4) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, escada.Tipo.Camada);
        // calc supplies the riser count and sizes, the ramp flag and the slope used for the riser
        // lines and the label.
        var calc = StairBuilder.Calcular(modelo, escada, m);

        saida.Add(Polilinha(camada, cantos, fechada: true));
        double comprimento = escada.Comprimento;
        // fim holds the unit vector from Inicio to Fim, and normal is its left perpendicular.
        var fim = new Point2((escada.Fim.X - escada.Inicio.X) / comprimento, (escada.Fim.Y - escada.Inicio.Y) / comprimento);
        var normal = new Point2(-fim.Y, fim.X);
        double meiaTrilha = escada.LarguraEfetivaM / m / 2d;

        // Os espelhos intermediários, igualmente espaçados ao longo do eixo.
        if (!calc.Rampa && calc.Espelhos > 2)
        {
            // The Espelhos−1 divisions are spaced evenly along the axis, and only the inner ones
            // get a line. For example, 5 risers give 4 divisions and lines at 1/4, 2/4 and 3/4 of
            // the length. Ramps, and flights with 2 or fewer risers, get none.
            int divisoes = calc.Espelhos - 1;
            for (int i = 1; i < divisoes; i++)
            {
                double t = comprimento * i / divisoes;
                var ce = new Point2(escada.Inicio.X + fim.X * t, escada.Inicio.Y + fim.Y * t);
                saida.Add(Linha(camada, new Point2(ce.X + normal.X * meiaTrilha, ce.Y + normal.Y * meiaTrilha), new Point2(ce.X - normal.X * meiaTrilha, ce.Y - normal.Y * meiaTrilha)));
            }
        }

        // The up arrow is inset from both ends by the smaller of 8% of the length and a quarter of
        // the walking width.
        double b = Math.Min(comprimento * 0.08, meiaTrilha * 0.5);
        Point2 inicio = new Point2(escada.Inicio.X + fim.X * b, escada.Inicio.Y + fim.Y * b);
        Point2 ponta = new Point2(escada.Fim.X - fim.X * b, escada.Fim.Y - fim.Y * b);
        saida.Add(Linha(camada, inicio, ponta));
        // Each barb goes back along the axis by lSeta and sideways by half of that, one to each
        // side of the tip.
        double lSeta = Math.Min(meiaTrilha * 0.45, comprimento * 0.1);
        saida.Add(Linha(camada, ponta, new Point2(ponta.X - fim.X * lSeta + normal.X * lSeta * 0.5, ponta.Y - fim.Y * lSeta + normal.Y * lSeta * 0.5)));
        saida.Add(Linha(camada, ponta, new Point2(ponta.X - fim.X * lSeta - normal.X * lSeta * 0.5, ponta.Y - fim.Y * lSeta - normal.Y * lSeta * 0.5)));

        var cultura = new CultureInfo("pt-BR");
        // Ramps show the slope percentage. Stairs show the riser count and the riser and tread
        // sizes converted from metres to centimetres. When the foot of the flight is raised above
        // zero, the label adds that elevation.
        string descrever = calc.Rampa
            ? "RAMPA " + calc.InclinacaoPercentual.ToString("0.0", cultura) + "%"
            : $"SOBE · {calc.Espelhos} esp. {(calc.EspelhoM * 100d).ToString("0.0", cultura)} × piso {(calc.PisoM * 100d).ToString("0.0", cultura)}"
              + (escada.CotaDoPeM > 1e-6 ? " · do patamar (+" + escada.CotaDoPeM.ToString("0.00", cultura) + " m)" : "");

        // O texto nunca fica de cabeça para baixo: acima de 90° gira meia volta e troca de lado.
        double escala = opcoes.AlturaDaAnotacao;
        double angulo = Math.Atan2(fim.Y, fim.X);
        // The text width is estimated at 0.7 of the text height per character.
        double largura = descrever.Length * escala * 0.7;
        var meio = inicio;
        double lado = 1d;
        // When the axis points more than 90° away from +x, the text is turned half a turn so it
        // still reads upright. It moves to the other side of the axis, and its anchor moves
        // forward by the estimated width so the flipped text covers the same stretch.
        if (Math.Abs(angulo) > Math.PI / 2 + 1e-9)
        {
            angulo += Math.PI;
            lado = -1d;
            meio = new Point2(inicio.X + fim.X * largura, inicio.Y + fim.Y * largura);
        }
        saida.Add(new TextEntity
        {
            Layer = camada,
            Color = camada.Color,
            Value = descrever,
            Position = new Point2(meio.X + lado * normal.X * escala * 0.6, meio.Y + lado * normal.Y * escala * 0.6),
            Height = escala,
            Rotation = angulo,
        });
    }

    /// <summary>
    /// Piso: o contorno e os furos viram polilinhas na camada do tipo. Forro vai em linha
    /// tracejada. Telhado desenha também as arestas entre as águas.
    /// </summary>
    private static void DesenharArea(AreaElement area, Document documento, List<Entity> saida)
    {
        // Areas with fewer than three points draw nothing. Holes with fewer than three points are
        // skipped individually below.
        if (area.Contorno.Count < 3) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, area.Tipo.Camada);
        var contorno = Polilinha(camada, area.Contorno, fechada: true);
        // Only ceiling areas (Forro) get a dashed outline; every other kind is solid.
        if (area.Tipo.Especie == ElementKind.Forro) contorno.LineTypeName = "Tracejada";
        saida.Add(contorno);
        foreach (var furo in area.Furos)
        {
            if (furo.Count >= 3) saida.Add(Polilinha(camada, furo, fechada: true));
        }
        // Areas with roof planes also get the edges between the planes.
        if (area.TemAgua) DesenharAguas(area, camada, saida);
    }

    /// <summary>
    /// As águas do telhado em planta: as arestas entre águas, sem repetir as que já estão no
    /// contorno do piso nem as que outra água já desenhou.
    /// </summary>
    private static void DesenharAguas(AreaElement area, Layer camada, List<Entity> saida)
    {
        // With fewer than two planes there is no edge between planes, so only the outline already
        // drawn remains.
        var aguas = RoofBuilder.Aguas(area.Contorno, area.InclinacoesEfetivas());
        if (aguas.Count < 2) return;
        // The tolerance scales with the area's size: 1e-4 of its largest extent, but never below
        // 1e-9. For example, an outline 20 units wide gives 0.002.
        double folga = Math.Max(EscalaDo(area.Contorno) * 1e-4, 1e-9);
        var feitas = new List<(Point2 De, Point2 Ate)>();
        foreach (var agua in aguas)
        {
            for (int i = 0; i < agua.Contorno.Count; i++)
            {
                var a = agua.Contorno[i];
                // Walks each plane's edges, wrapping from the last vertex back to the first.
                var b = agua.Contorno[(i + 1) % agua.Contorno.Count];
                // Skips degenerate edges, edges lying on the floor outline (which is already
                // drawn), and edges already drawn for a neighbouring plane.
                if (a.DistanceTo(b) < folga || NoContorno(area.Contorno, a, b, folga) || JaDesenhada(feitas, a, b, folga)) continue;
                // The edge is recorded before drawing so that the next plane sharing it finds it
                // in feitas.
                feitas.Add((a, b));
                saida.Add(Linha(camada, a, b));
            }
        }
    }

    /// <summary>Maior medida do contorno: referência de escala para a tolerância.</summary>
    private static double EscalaDo(IReadOnlyList<Point2> contorno)
    {
        var caixa = BoundingBox.Vazia;
        foreach (var p in contorno) caixa.Incluir(p);
        // An empty outline yields 1, so the tolerance still has a finite base.
        return caixa.TemConteudo ? Math.Max(caixa.Largura, caixa.Altura) : 1d;
    }

    /// <summary>Uma aresta do contorno de água que <b>está</b> no contorno do piso — nada a desenhar.</summary>
    private static bool NoContorno(IReadOnlyList<Point2> contorno, Point2 a, Point2 b, double folga)
    {
        // Only the edge's midpoint is tested: the edge counts as on the outline when that midpoint
        // is within the tolerance of any outline segment, including the closing one.
        var meio = a.MidPoint(b);
        for (int i = 0; i < contorno.Count; i++)
        {
            var p = contorno[i];
            var q = contorno[(i + 1) % contorno.Count];
            if (GeometryUtils.DistanceToSegment(meio, p, q) <= folga) return true;
        }
        return false;
    }

    /// <summary>A mesma linha já desenhada por uma água anterior (a aresta corta duas águas).</summary>
    private static bool JaDesenhada(List<(Point2 De, Point2 Ate)> feitas, Point2 a, Point2 b, double folga)
    {
        foreach (var (de, ate) in feitas)
        {
            // Endpoints are compared in both orders, because the same edge is traversed in
            // opposite directions by the two planes that share it.
            bool iguais = a.DistanceTo(de) <= folga && b.DistanceTo(ate) <= folga;
            bool invertidas = a.DistanceTo(ate) <= folga && b.DistanceTo(de) <= folga;
            if (iguais || invertidas) return true;
        }
        return false;
    }

    /// <summary>
    /// A tomada/luminária na planta: o símbolo do tipo na posição, com um rótulo ao lado quando o
    /// ponto está num circuito, tem comando ou altura fora da padrão.
    /// </summary>
    private static void DesenharPonto(DeviceElement ponto, BuildingModel modelo, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Draws the type's symbol through InstallationSymbols.Desenhar, which appends to the same
        // list. Then it adds one text made of the circuit tag, the command and the height, joined
        // by spaces.
        var camada = LayerStandard.GarantirCamadaPorNome(documento, ponto.Tipo.Camada);
        double tamanho = opcoes.TamanhoDoSimbolo;
        InstallationSymbols.Desenhar(ponto.Tipo.Simbolo, ponto.Posicao, ponto.Rotacao, tamanho, camada, saida);

        var rotulo = new List<string>();
        // A device whose circuit is not found simply gets no circuit tag.
        var circuito = modelo.BuscarCircuito(ponto.CircuitoId);
        if (circuito != null) rotulo.Add(circuito.Etiqueta);
        if (ponto.Comando.Length > 0) rotulo.Add(ponto.Comando);
        // A ALTURA entra no rótulo só quando difere da padrão do tipo.
        if (Math.Abs(ponto.AlturaDeMontagemM - ponto.Tipo.AlturaM) > 0.005 && ponto.AlturaDeMontagemM > 0)
        {
            rotulo.Add($"h={ponto.AlturaDeMontagemM:0.00}");
        }
        // When no part applies, no text is added.
        if (rotulo.Count == 0) return;
        saida.Add(new TextEntity
        {
            Layer = camada,
            Color = camada.Color,
            Value = string.Join(" ", rotulo),
            Position = new Point2(ponto.Posicao.X + tamanho * 0.75, ponto.Posicao.Y + tamanho * 0.35),
            Height = opcoes.AlturaDaAnotacao,
        });
    }

    /// <summary>
    /// A rede na planta: o caminho, uma marca inclinada por condutor no meio do trecho mais longo e
    /// as etiquetas dos circuitos ao lado.
    /// </summary>
    private static void DesenharRede(NetworkElement rede, BuildingModel modelo, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Paths with fewer than two points draw nothing. With no conductors, only the path is
        // drawn.
        if (rede.Caminho.Count < 2) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, rede.Tipo.Camada);
        saida.Add(Polilinha(camada, rede.Caminho, fechada: false));

        int qtd = rede.Condutores.Sum(c => c.Quantidade);
        if (qtd <= 0) return;

        // Finds the longest segment, keeping the first on ties. Because maior starts at −1, the
        // first segment always wins at least once, so melhor is at least 1 and melhor−1 is a valid
        // index.
        int melhor = 0;
        double maior = -1;
        for (int i = 1; i < rede.Caminho.Count; i++)
        {
            double c = rede.Caminho[i - 1].DistanceTo(rede.Caminho[i]);
            if (c > maior) { maior = c; melhor = i; }
        }
        var de = rede.Caminho[melhor - 1]; var ate = rede.Caminho[melhor];
        // When every segment is zero length, the ticks and label are skipped because the division
        // below would be undefined.
        if (maior <= 1e-9) return;

        var dir = new Point2((ate.X - de.X) / maior, (ate.Y - de.Y) / maior);
        var normal = new Point2(-dir.Y, dir.X);
        double s = opcoes.TamanhoDoSimbolo;
        double espaco = s * 0.35, alcance = s * 0.45;
        var meio = de.MidPoint(ate);

        // Ticks are centred on the segment midpoint. For example, 3 conductors at spacing 0.35·s
        // sit at −0.35·s, 0 and +0.35·s along the segment.
        double primeiro = -(qtd - 1) * espaco / 2d;
        for (int k = 0; k < qtd; k++)
        {
            double t = primeiro + k * espaco;
            var centro = new Point2(meio.X + dir.X * t, meio.Y + dir.Y * t);
            // Each tick runs from one side of the path to the other and leans by half its reach
            // against the path direction, so all ticks are parallel slashes.
            var p1 = new Point2(centro.X + normal.X * alcance - dir.X * alcance * 0.5, centro.Y + normal.Y * alcance - dir.Y * alcance * 0.5);
            var p2 = new Point2(centro.X - normal.X * alcance + dir.X * alcance * 0.5, centro.Y - normal.Y * alcance + dir.Y * alcance * 0.5);
            saida.Add(Linha(camada, p1, p2));
        }

        // Tags come from the network's circuit ids, skipping ids that are not found and empty
        // tags, and are joined with commas. The text sits 1.6 reaches off the path on the left
        // side.
        string etiquetas = string.Join(",", rede.Circuitos
            .Select(id => modelo.BuscarCircuito(id)?.Etiqueta)
            .Where(e => e != null && e.Length > 0));
        if (etiquetas.Length == 0) return;
        saida.Add(new TextEntity
        {
            Layer = camada,
            Color = camada.Color,
            Value = etiquetas,
            Position = new Point2(meio.X + normal.X * alcance * 1.6, meio.Y + normal.Y * alcance * 1.6),
            Height = opcoes.AlturaDaAnotacao,
        });
    }

    /// <summary>
    /// Each entity copies its colour from its layer at creation time.
    /// </summary>
    private static LineEntity Linha(Layer camada, Point2 a, Point2 b)
        => new() { Layer = camada, Color = camada.Color, Start = a, End = b };

    private static PolylineEntity Polilinha(Layer camada, IEnumerable<Point2> pontos, bool fechada)
    {
        var polilinha = new PolylineEntity { Layer = camada, Color = camada.Color, IsClosed = fechada };
        // Every vertex is added with 0 as its second argument.
        foreach (var p in pontos) polilinha.Vertices.Add(new PolylineVertex(p, 0d));
        return polilinha;
    }

    /// <summary>
    /// Móvel ou louça: o contorno e um desenho interno conforme o prefixo do tipo, com o nome do
    /// tipo quando cabe na largura.
    /// </summary>
    private static void DesenharMovel(FurnitureElement movel, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Furniture and fixtures are drawn in local coordinates in metres, centred on the piece,
        // with the sides at ±mx and ±my. Zero-size pieces, or a near-zero unit factor, draw
        // nothing.
        double m = opcoes.MetrosPorUnidade;
        double largura = movel.LarguraEmM;
        double profundidade = movel.ProfundidadeEmM;
        if (largura <= 0 || profundidade <= 0 || m < 1e-12) return;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, movel.Tipo.Camada);

        // Maps a local point in metres to a drawing point through the piece's own placement.
        Point2 P(double x, double y) => movel.PontoLocal(x, y, m);

        void Reta(double x1, double y1, double x2, double y2)
            => saida.Add(Linha(camada, P(x1, y1), P(x2, y2)));

        void Retangulo(double x1, double y1, double x2, double y2)
            => saida.Add(Polilinha(camada, new[] { P(x1, y1), P(x2, y1), P(x2, y2), P(x1, y2) }, fechada: true));

        void Oval(double cx, double cy, double rx, double ry)
        {
            var pontos = new List<Point2>();
            // An ellipse approximated by a closed 20-vertex polygon, one vertex every 18°.
            for (int i = 0; i < 20; i++)
            {
                double ang = 2 * Math.PI * i / 20d;
                pontos.Add(P(cx + rx * Math.Cos(ang), cy + ry * Math.Sin(ang)));
            }
            saida.Add(Polilinha(camada, pontos, fechada: true));
        }

        saida.Add(Polilinha(camada, movel.Cantos(m), fechada: true));
        double mx = largura / 2d;
        double my = profundidade / 2d;
        string id = movel.Tipo.Id;

        // The first matching prefix wins and the comparison ignores case. An unknown prefix leaves
        // only the outline.
        if (id.StartsWith("MOV-CAMA", StringComparison.OrdinalIgnoreCase))
        {
            // Beds wider than 1 m get two pillows. Pillow width is the space left after four 0,15
            // m margins shared between them, capped at 0,55 m. For example, 1,4 m gives min(0,55,
            // 0,95/2) = 0,475, with centres at ±0,2875.
            int travesseiros = largura > 1d ? 2 : 1;
            double lt = Math.Min(0.55, (largura - 0.15 * (travesseiros + 1)) / travesseiros);
            for (int i = 0; i < travesseiros; i++)
            {
                double cx = travesseiros == 1 ? 0d : (i == 0 ? -1 : 1) * (lt / 2d + 0.05);
                Retangulo(cx - lt / 2d, my - 0.45, cx + lt / 2d, my - 0.1);
            }
            Reta(-mx, my - 0.6, mx, my - 0.6);
        }
        else if (id.StartsWith("MOV-SOFA", StringComparison.OrdinalIgnoreCase))
        {
            // The sofa back is 0,20 m deep along +y, with arms 0,15 m wide on each side below it.
            Reta(-mx, my - 0.2, mx, my - 0.2);
            Reta(-mx + 0.15, -my, -mx + 0.15, my - 0.2);
            Reta(mx - 0.15, -my, mx - 0.15, my - 0.2);
        }
        else if (id.StartsWith("MOV-MESA", StringComparison.OrdinalIgnoreCase))
        {
            Retangulo(-mx + 0.08, -my + 0.08, mx - 0.08, my - 0.08);
        }
        else if (id.StartsWith("MOV-ARMARIO", StringComparison.OrdinalIgnoreCase) || id.StartsWith("LOU-BOX", StringComparison.OrdinalIgnoreCase))
        {
            // Wardrobes and shower boxes are marked with both diagonals.
            Reta(-mx, -my, mx, my);
            Reta(-mx, my, mx, -my);
        }
        else if (id.StartsWith("LOU-VASO", StringComparison.OrdinalIgnoreCase))
        {
            // A toilet gets a tank strip near the +y edge and an oval bowl in front of it.
            Retangulo(-mx + 0.03, my - 0.18, mx - 0.03, my - 0.02);
            Oval(0d, -0.04, mx - 0.04, my - 0.22);
        }
        else if (id.StartsWith("LOU-LAV", StringComparison.OrdinalIgnoreCase))
        {
            Oval(0d, 0d, mx - 0.1, my - 0.08);
        }
        else if (id.StartsWith("LOU-PIA", StringComparison.OrdinalIgnoreCase))
        {
            // The sink splits the width minus 0,30 m in two. The main basin takes one half and a
            // smaller basin on the other end takes 55% of it. For example, 1,2 m gives basins of
            // 0,45 and 0,2475 m.
            double cuba = (largura - 0.3) / 2d;
            Retangulo(-mx + 0.08, -my + 0.08, -mx + 0.08 + cuba, my - 0.08);
            Retangulo(mx - 0.08 - cuba * 0.55, -my + 0.08, mx - 0.08, my - 0.08);
        }
        else if (id.StartsWith("LOU-TANQUE", StringComparison.OrdinalIgnoreCase))
        {
            // The two tank compartments are split near the centre by a gap from 0,02 to 0,06 m.
            Retangulo(-mx + 0.06, -my + 0.06, 0.02, my - 0.06);
            Retangulo(0.06, -my + 0.06, mx - 0.06, my - 0.06);
        }
        else if (id.StartsWith("ELD-FOGAO", StringComparison.OrdinalIgnoreCase))
        {
            // Four burners of radius 0,08 m sit at ±0,13 m by ±0,14 m, whatever the stove's size.
            foreach (double x in new[] { -0.13, 0.13 })
            {
                foreach (double y in new[] { -0.14, 0.14 })
                {
                    Oval(x, y, 0.08, 0.08);
                }
            }
        }
        else if (id.StartsWith("ELD-MAQ", StringComparison.OrdinalIgnoreCase))
        {
            // The drum fills the smaller half-size less 0,08 m.
            double raio = Math.Min(mx, my) - 0.08;
            Oval(0d, -0.02, raio, raio);
        }
        else if (id.StartsWith("ELD-GELADEIRA", StringComparison.OrdinalIgnoreCase))
        {
            Reta(-mx, -my + 0.05, mx, -my + 0.05);
        }

        string nome = movel.Tipo.Nome;
        double altura = opcoes.AlturaDaAnotacao * 0.8;
        // The name is placed only when its estimated width (0.7 of the height per character, in
        // drawing units) fits within 90% of the piece's width converted to drawing units.
        double larguraDoTexto = nome.Length * altura * 0.7;
        if (larguraDoTexto <= largura / m * 0.9)
        {
            double rotacao = movel.Rotacao;
            // The text width is converted back to metres so that the text starts half its width
            // left of the local centre, at 45% of the half-depth toward −y.
            var posicao = P(-larguraDoTexto * m / 2d, -my * 0.45);
            // O texto nunca fica de cabeça para baixo.
            if (Math.Abs(Math.Atan2(Math.Sin(rotacao), Math.Cos(rotacao))) > Math.PI / 2 + 1e-9)
            {
                rotacao += Math.PI;
                posicao = P(larguraDoTexto * m / 2d, -my * 0.45);
            }
            saida.Add(new TextEntity
            {
                Layer = camada,
                Color = camada.Color,
                Value = nome,
                Position = posicao,
                Height = altura,
                Rotation = rotacao,
            });
        }
    }

    /// <summary>
    /// Terreno: os pontos cotados, as curvas de nível (a cada cinco, a mestra, mais grossa e
    /// cotada) e a plataforma com o volume de corte e aterro.
    /// </summary>
    private static void DesenharTerreno(TerrainElement terreno, Document documento, PlanOptions opcoes, List<Entity> saida)
    {
        // Each survey point gets a cross of half-size 0.4 of the annotation height and its
        // elevation to the upper right.
        double m = opcoes.MetrosPorUnidade;
        var camada = LayerStandard.GarantirCamadaPorNome(documento, terreno.Tipo.Camada);
        double altura = opcoes.AlturaDaAnotacao * 0.7;
        double cruz = opcoes.AlturaDaAnotacao * 0.4;

        foreach (var ponto in terreno.Pontos)
        {
            saida.Add(Linha(camada, new Point2(ponto.Posicao.X - cruz, ponto.Posicao.Y), new Point2(ponto.Posicao.X + cruz, ponto.Posicao.Y)));
            saida.Add(Linha(camada, new Point2(ponto.Posicao.X, ponto.Posicao.Y - cruz), new Point2(ponto.Posicao.X, ponto.Posicao.Y + cruz)));
            saida.Add(Texto(camada, Cota(ponto.CotaM), new Point2(ponto.Posicao.X + cruz * 1.3, ponto.Posicao.Y + cruz * 0.3), altura));
        }

        var superficie = terreno.Superficie();
        // Contours are drawn only when the surface is valid and the spacing is positive.
        if (superficie.Valida && terreno.EquidistanciaM > 1e-9)
        {
            double mestra = terreno.EquidistanciaM * 5d;
            foreach (var (cota, linha) in superficie.Curvas(terreno.EquidistanciaM))
            {
                // A contour is a master when its elevation is a whole multiple of five spacings.
                // With a 1 m spacing, the 10 m contour gives 10/5 = 2, which is a master, while 7
                // m gives 1.4, which is not.
                bool ehMestra = Math.Abs(cota / mestra - Math.Round(cota / mestra)) < 1e-6;
                var curva = Polilinha(camada, linha, fechada: false);
                if (ehMestra) curva.LineWeightMm = 0.35;
                saida.Add(curva);
                if (ehMestra && linha.Count >= 2)
                {
                    // The master label goes at the midpoint between the middle vertex and the next
                    // one. For a two-point line both indices land on vertex 1, so the label sits
                    // on that vertex.
                    var a = linha[linha.Count / 2];
                    var b = linha[Math.Min(linha.Count / 2 + 1, linha.Count - 1)];
                    saida.Add(Texto(camada, Cota(cota), new Point2((a.X + b.X) / 2d, (a.Y + b.Y) / 2d), altura));
                }
            }
        }

        // The platform outline is dashed and labelled with its level. When the surface is valid,
        // the label adds cut and fill volumes and any area lacking data above 0,01 m².
        if (terreno.TemPlataforma)
        {
            var plataforma = Polilinha(camada, terreno.Plataforma, fechada: true);
            plataforma.LineTypeName = "Tracejada";
            saida.Add(plataforma);
            string rotulo = "PLATAFORMA " + Cota(terreno.NivelDaPlataformaM);
            if (superficie.Valida)
            {
                var movimento = superficie.Movimento(terreno.Plataforma, terreno.NivelDaPlataformaM, m, 0.25);
                rotulo += $" · CORTE {movimento.CorteM3.ToString("N1", PtBr)} m³ · ATERRO {movimento.AterroM3.ToString("N1", PtBr)} m³";
                if (movimento.AreaSemDadoM2 > 0.01)
                {
                    rotulo += " · " + movimento.AreaSemDadoM2.ToString("N1", PtBr) + " m² SEM DADO";
                }
            }
            // The label is centred on the average of the platform vertices, shifted left by half
            // its estimated width (0.35 = half of 0.7 per character).
            double cx = terreno.Plataforma.Average(p => p.X);
            double cy = terreno.Plataforma.Average(p => p.Y);
            saida.Add(Texto(camada, rotulo, new Point2(cx - rotulo.Length * altura * 0.35, cy), altura));
        }
    }

    /// <summary>
    /// Non-negative values, zero included, get an explicit "+". For example, 2,5 gives "+2,50" and
    /// −1,5 gives "-1,50".
    /// </summary>
    private static string Cota(double metros)
        => (metros >= 0 ? "+" : "") + metros.ToString("0.00", PtBr);

    /// <summary>
    /// Plain horizontal text. Callers needing rotation build their TextEntity themselves.
    /// </summary>
    private static TextEntity Texto(Layer camada, string valor, Point2 posicao, double altura)
        => new() { Layer = camada, Color = camada.Color, Value = valor, Position = posicao, Height = altura };
}

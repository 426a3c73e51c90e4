/*
 * Builds two schedules for one floor of a building model and turns them into drawing tables or a
 * plain-text report. The first schedule groups doors and windows by type and dimensions and
 * numbers the groups. It also places one plan tag for each individual opening. The second lists,
 * for each named room, the floor and ceiling types, the wall area net of openings and the skirting
 * length net of door widths. Both schedules find which room lies beside a wall by probing a point
 * just past each wall face, at half the thickness plus 4 cm, converted into drawing units with
 * metrosPorUnidade. TabelaDeEsquadrias, TabelaDeAcabamentos and Relatorio only read the records
 * that Esquadrias and Acabamentos return.
 */
using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

// =====================================================================
//  Quadro de esquadrias e quadro de acabamentos.
//  Acompanham o projeto e tiram da cabeça do desenhista o trabalho que mais
//  consome tempo e mais erra: olhar a planta e contar janela por janela.
// =====================================================================

public static class QuadrosDeArquitetura
{
    /// <summary>
    /// Quanto se avança além da face da parede para achar o ambiente que
    /// fica de cada lado dela.
    /// </summary>
    private const double FolgaDoLadoM = 0.04;

    /// <summary>
    /// Walls are sampled at the midpoints of seven equal segments to estimate how much of their
    /// length borders a room.
    /// </summary>
    private const int Amostras = 7;

    /// <summary>
    /// Used only to format the integer quantities in the opening table.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        new("pt-BR");

    // ------------------------------------------------------------------
    //  ESQUADRIAS
    // ------------------------------------------------------------------

    /// <summary>
    /// Reúne cada porta e janela pela combinação de medidas e as numera.
    /// A mesma combinação leva a mesma marca em todo o pavimento.
    /// </summary>
    public static QuadroDeEsquadrias Esquadrias(
        BuildingModel modelo, string pavimento,
        IEnumerable<Room> ambientes, double metrosPorUnidade)
    {
        // Unnamed rooms are dropped, so they are never listed as adjacent and never decide which
        // side a tag goes on.
        var salas = ambientes.Where(a => a.Nome.Length > 0).ToList();
        var avisos = new List<string>();
        var marcas = new List<MarcaNaPlanta>();
        var porChave = new List<(string Chave, string Marca)>();
        var paredes = modelo.Elementos.OfType<WallElement>()
            .Where(p => string.Equals(p.Pavimento, pavimento, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // 1. Coleta esquadrias pela chave física e pelos ambientes adjacentes
        var esquadriasUnicas = new List<(string Chave, OpeningElement V, List<string> Ambs, int Qtd)>();
        // Each occurrence keeps its centre, normal and half thickness, so the tagging pass can
        // reuse the probe geometry without walking the walls again.
        var aparições = new List<(OpeningElement V, Point2 Centro, Point2 Normal, double MeiaParede, List<string> Ambs)>();

        foreach (var p in paredes)
        {
            double comp = p.Inicio.DistanceTo(p.Fim);
            // A zero-length wall has no direction, and the division below would be by zero.
            if (comp < 1e-9) continue;

            double ux = (p.Fim.X - p.Inicio.X) / comp;
            double uy = (p.Fim.Y - p.Inicio.Y) / comp;
            // The unit direction rotated 90° counterclockwise, so side +1 is the left of the wall
            // as seen from Inicio toward Fim.
            var normal = new Point2(-uy, ux);
            // Converts metres to drawing units: a 0.15 m wall drawn in centimetres
            // (metrosPorUnidade 0.01) gives 7.5 units.
            double meiaParede = p.Tipo.EspessuraM / 2.0 / metrosPorUnidade;

            foreach (var v in p.Vaos)
            {
                // Posicao is a distance along the wall axis from Inicio, in drawing units, so the
                // centre lies on the axis and not on a face.
                var centroVao = new Point2(p.Inicio.X + ux * v.Posicao, p.Inicio.Y + uy * v.Posicao);
                var ambsAdjacentes = new List<string>();

                foreach (double lado in new[] { 1.0, -1.0 })
                {
                    // For the 0.15 m wall in centimetres this is 7.5 + 4 = 11.5 units from the
                    // axis on each side.
                    double distanciaProFora = meiaParede + FolgaDoLadoM / metrosPorUnidade;
                    var pontoLado = new Point2(
                        centroVao.X + normal.X * distanciaProFora * lado,
                        centroVao.Y + normal.Y * distanciaProFora * lado);

                    // Only the first room that contains the probe counts, so overlapping rooms
                    // yield a single name per side.
                    var sala = salas.FirstOrDefault(s => s.Contem(pontoLado));
                    // Duplicates are compared case-insensitively, so a room found on both sides is
                    // listed once.
                    if (sala != null && !ambsAdjacentes.Contains(sala.Nome, StringComparer.CurrentCultureIgnoreCase))
                        ambsAdjacentes.Add(sala.Nome);
                }

                // Openings with no adjacent room are still kept; they count toward quantities and
                // get a tag.
                aparições.Add((v, centroVao, normal, meiaParede, ambsAdjacentes));
            }
        }

        foreach (var (v, centroVao, normal, meiaParede, ambsAdjacentes) in aparições)
        {
            // Openings with the same type id and the same width, height and sill, rounded to
            // millimetres, share one row and one mark, whichever wall they sit on.
            string chaveFisica = ChaveDe(v);
            var idx = esquadriasUnicas.FindIndex(e => e.Chave == chaveFisica);
            if (idx < 0)
            {
                esquadriasUnicas.Add((chaveFisica, v, new List<string>(ambsAdjacentes), 1));
            }
            else
            {
                var atual = esquadriasUnicas[idx];
                foreach (var a in ambsAdjacentes)
                {
                    if (!atual.Ambs.Contains(a, StringComparer.CurrentCultureIgnoreCase))
                        atual.Ambs.Add(a);
                }
                // The tuple is a copy, so it must be written back to raise Qtd; the room list is
                // shared and already holds the new names.
                esquadriasUnicas[idx] = (atual.Chave, atual.V, atual.Ambs, atual.Qtd + 1);
            }
        }

        // Doors and windows have separate counters, numbered in order of first appearance: the
        // first door is P1, the first window J1, the second door P2.
        int qNum = 0, jNum = 0;
        var linhas = new List<LinhaDeEsquadria>();
        foreach (var (chave, v, ambs, qtd) in esquadriasUnicas)
        {
            bool porta = v.EhPorta;
            string id = porta ? $"P{++qNum}" : $"J{++jNum}";
            porChave.Add((chave, id));
            linhas.Add(new LinhaDeEsquadria(
                id, v.Tipo.Nome, porta,
                v.LarguraEfetivaM, v.AlturaEfetivaM(0d), v.PeitorilM,
                qtd, ambs));
        }

        // 2. Aloca a marca gráfica na planta (a partir das aparições brutas)
        foreach (var ap in aparições)
        {
            // This always finds a match, because every occurrence's key was added to porChave in
            // the loop above.
            string id = porChave.First(c => c.Chave == ChaveDe(ap.V)).Marca;
            
            // A marca vai para o primeiro lado em que há ambiente; sem nenhum, fica do lado positivo
            double ladoEscolhido = 1.0;
            // Uses the same probe distance as the adjacency pass, but any named room will do.
            foreach (double lado in new[] { 1.0, -1.0 })
            {
                double distanciaProFora = ap.MeiaParede + FolgaDoLadoM / metrosPorUnidade;
                var pontoLado = new Point2(
                    ap.Centro.X + ap.Normal.X * distanciaProFora * lado,
                    ap.Centro.Y + ap.Normal.Y * distanciaProFora * lado);

                if (salas.Any(s => s.Contem(pontoLado)))
                {
                    ladoEscolhido = lado;
                    break;
                }
            }
            
            // The tag sits 25 cm past the face rather than 4 cm: for a 0.15 m wall in centimetres,
            // that is 7.5 + 25 = 32.5 units from the axis.
            double distanciaMarca = ap.MeiaParede + 0.25 / metrosPorUnidade;
            marcas.Add(new MarcaNaPlanta(id, new Point2(
                ap.Centro.X + ap.Normal.X * distanciaMarca * ladoEscolhido,
                ap.Centro.Y + ap.Normal.Y * distanciaMarca * ladoEscolhido)));
        }

        // Only one warning is emitted; an empty schedule takes precedence over the lack of named
        // rooms.
        if (linhas.Count == 0)
            avisos.Add("Não há porta nem janela lançada neste pavimento.");
        else if (salas.Count == 0)
            avisos.Add("Sem ambientes com nome, a coluna \"Ambientes\" sai vazia. Rode AMBIENTES e dê um nome a cada cômodo.");

        return new QuadroDeEsquadrias(linhas, marcas, avisos);
    }

    /// <summary>
    /// Invariant culture keeps the key independent of the machine's decimal separator; three
    /// decimals merge sizes that differ by less than half a millimetre.
    /// </summary>
    private static string ChaveDe(OpeningElement v)
        => string.Create(CultureInfo.InvariantCulture,
            $"{v.Tipo.Id}|{v.LarguraEfetivaM:0.000}|{v.AlturaEfetivaM(0):0.000}|{v.PeitorilM:0.000}");

    // ------------------------------------------------------------------
    //  ACABAMENTOS
    // ------------------------------------------------------------------

    /// <summary>
    /// Quanto cobrir de cada ambiente. O piso e o forro vêm do tipo de
    /// área que cobre o ponto central do compartimento; as paredes,
    /// do comprimento e da altura das paredes que o cercam, com o vão das
    /// portas e das janelas descontado.
    /// </summary>
    public static QuadroDeAcabamentos
        Acabamentos(
            BuildingModel modelo,
            string pavimento,
            IEnumerable<Room> ambientes,
            double metrosPorUnidade)
    {
        Level? pavimentoObj = modelo.Pavimentos.FirstOrDefault(l =>
            string.Equals(
                l.Nome,
                pavimento,
                StringComparison.OrdinalIgnoreCase));

        // With no matching level the height falls back to 2.8 m; this value is reported as the
        // ceiling height for every row.
        double peDefault = pavimentoObj?.PeDireitoM ?? 2.8;

        var avisos = new List<string>();

        List<WallElement> paredes = modelo.Elementos
            .OfType<WallElement>()
            .Where(p => string.Equals(
                p.Pavimento,
                pavimento,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        var areas = modelo.Elementos
            .OfType<AreaElement>()
            .Where(a => 
                string.Equals(a.Pavimento, pavimento, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var linhas = new List<LinhaDeAcabamento>();
        int semPiso = 0;

        var ambsToProcess = ambientes.Where(a => a.Nome.Length > 0);


        foreach (Room sala in ambsToProcess)
        {
            // Floor and ceiling are read only at the room's Centro, and the first covering area of
            // each kind wins.
            string piso = AcabamentoSobre(areas, ElementKind.Piso, sala.Centro);
            string forro = AcabamentoSobre(areas, ElementKind.Forro, sala.Centro);

            if (piso.Length is 0) semPiso++;

            double areaParede = 0.0;
            double perimetro = 0.0;
            int portas = 0, janelas = 0;
            var tipos = new List<(string Nome, double M)>();

            foreach (WallElement parede in paredes)
            {
                double comprimento = parede.Inicio.DistanceTo(parede.Fim);
                if (comprimento < 1e-9) continue;
                double ux = (
                    parede.Fim.X - parede.Inicio.X
                    ) / comprimento;
                double uy = (
                    parede.Fim.Y - parede.Inicio.Y
                    ) / comprimento;
                var normal = new Point2(-uy, ux);
                // The same probe offset used for openings: half the wall thickness plus 4 cm, in
                // drawing units.
                double d = parede.Tipo.EspessuraM / 2.0 / metrosPorUnidade + FolgaDoLadoM / metrosPorUnidade;

                // Captures this room and this wall's normal, and tests whether the point pushed to
                // the given side falls inside the room.
                bool Dentro(Point2 h, double lado) => sala.Contem(new Point2(
                    h.X + normal.X * d * lado, h.Y + normal.Y * d * lado));

                int amostras = 0;
                for (int i = 0; i < Amostras; i++)
                {
                    // Samples run from t = 1/14 to 13/14, never touching the wall ends, where a
                    // neighbouring room could be hit.
                    double t = (i + 0.5) / Amostras;
                    Point2 h = new(
                        parede.Inicio.X + ux * comprimento * t,
                        parede.Inicio.Y + uy * comprimento * t);
                    // A sample counts once even if both sides fall inside the room, so each wall
                    // contributes at most its full length.
                    if (Dentro(h, 1) || Dentro(h, -1)) amostras++;
                }
                if (amostras is 0) continue;

                // The bordering length in metres: a 400-unit wall at 0.01 m per unit with 5 of 7
                // samples gives 4 × 5/7 ≈ 2.857 m.
                double parte = comprimento * metrosPorUnidade * amostras / Amostras;
                // When the level is found, the height is the average of the wall's profile along
                // its length; otherwise it is the wall's own effective height with the default.
                double altura = pavimentoObj is not null
                    ? VinculosDaParede.Perfil(modelo, parede, pavimentoObj,
                        metrosPorUnidade).AlturaMediaM(comprimento, metrosPorUnidade)
                    : parede.AlturaEfetivaM(peDefault);

                areaParede += parte * altura;
                perimetro += parte;

                // Lengths are stored per wall so that the type names can be ranked by total length
                // below.
                tipos.Add((parede.Tipo.Nome, parte));

                // desconta o vão que cai nesta parede, se cair junto a este ambiente
                foreach (OpeningElement v in parede.Vaos)
                {
                    Point2 h = new(
                        parede.Inicio.X + ux * v.Posicao,
                        parede.Inicio.Y + uy * v.Posicao);
                    // An opening is deducted whenever its centre probe touches the room,
                    // independent of how many length samples hit.
                    if (Dentro(h, 1) || Dentro(h, -1))
                    {
                        areaParede -= v.LarguraEfetivaM * v.AlturaEfetivaM(0);
                        // Door widths are taken off the skirting length as well; windows reduce
                        // only the wall area.
                        if (v.EhPorta) { perimetro -= v.LarguraEfetivaM; portas++; }
                        else janelas++;
                    }
                }
            }

            // Types are ranked by length bordering the room, largest first: A with 6 m and B with
            // 2.5 m gives "A + B".
            string paredesDoCompartimento = string.Join(" + ", tipos
                .GroupBy(t => t.Nome)
                .OrderByDescending(g => g.Sum(x => x.M))
                .Select(g => g.Key));

            linhas.Add(new LinhaDeAcabamento(
                sala.Nome,
                sala.Area * metrosPorUnidade * metrosPorUnidade,
                sala.Perimetro * metrosPorUnidade,
                peDefault,
                piso,
                forro,
                paredesDoCompartimento,
                Math.Max(0.0, areaParede),
                Math.Max(0.0, perimetro),
                portas,
                janelas
                ));
        }

        if (linhas.Count is 0)
            avisos.Add("Não há ambientes com nome. Rode AMBIENTES (opção Todos) e dê um nome a cada cômodo.");
        // Rooms with no floor area under their centre are counted, so one warning can cover all of
        // them.
        if (semPiso > 0)
            avisos.Add($"{semPiso} ambiente(s) sem piso lançado (comando LAJE com um tipo de piso) — a coluna fica vazia.");
        if (linhas.Count > 0)
            avisos.Add("A área de parede é a das faces modeladas voltadas para o ambiente, sem os vãos; o rodapé é o mesmo comprimento sem as portas. Revestimento de piso e forro vêm do tipo do elemento que cobre o centro do cômodo.");

        return new QuadroDeAcabamentos(linhas, avisos);
    }

    /// <summary>
    /// Nome do tipo da primeira área da espécie pedida cujo contorno contém
    /// o ponto; vazio quando nenhuma o cobre.
    /// </summary>
    private static string AcabamentoSobre(
        List<AreaElement> areas,
        ElementKind especie,
        Point2 ponto)
    {
       // Returns an empty string when no area covers the point; callers test Length to show a
       // dash.
       return areas
               .FirstOrDefault(x =>
                   x.Tipo.Especie == especie
                   && GeometryUtils.PointInPolygon(ponto, x.Contorno))?.Tipo.Nome ?? "";
    }
    // ------------------------------------------------------------------
    //  Conferência para a equipe de campo
    // ------------------------------------------------------------------


    public static TableSpec TabelaDeEsquadrias(QuadroDeEsquadrias quadro, double alturaDoTexto)
    {
        // Row height is 2.4 times the text height; the acabamentos table uses the same ratio.
        var t = new TableSpec
        {
            AlturaDoTexto = alturaDoTexto,
            AlturaDaLinha = alturaDoTexto * 2.4,
        };
        t.Cabecalho.AddRange(new[]
        { "MARCA", "DESCRIÇÃO", "LARG. (m)", "ALT. (m)", "PEIT. (m)", "QTD", "AMBIENTES" });

        foreach (LinhaDeEsquadria l in quadro.Linhas)
            t.Linhas.Add(new List<string>
            {
                l.Marca, l.Tipo,
                N(l.LarguraM), N(l.AlturaM),
                l.Porta ? "—" : N(l.PeitorilM),
                l.Quantidade.ToString(Br),
                string.Join(" / ", l.Ambientes),
            });

        // The total row sums only the quantities, and empty cells keep it at the header's seven
        // columns.
        t.Linhas.Add(new List<string>
        {
            "", "TOTAL", "", "", "",
            quadro.Linhas.Sum(l => l.Quantidade).ToString(Br), "",
        });
        return t;
    }

    public static TableSpec TabelaDeAcabamentos(QuadroDeAcabamentos quadro, double alturaDoTexto)
    {
        var t = new TableSpec
        {
            AlturaDoTexto = alturaDoTexto,
            AlturaDaLinha = alturaDoTexto * 2.4,
        };
        t.Cabecalho.AddRange(new[]
        {
            "AMBIENTE", "ÁREA (m²)", "PÉ-DIR. (m)", "PISO",
            "FORRO", "PAREDES", "PAREDE (m²)", "RODAPÉ (m)",
        });

        foreach (LinhaDeAcabamento l in quadro.Linhas)
            t.Linhas.Add(new List<string>
            {
                l.Ambiente,
                N(l.AreaM2),
                N(l.PeDireitoM),
                l.Piso.Length > 0 ? l.Piso : "—",
                l.Forro.Length > 0 ? l.Forro : "—",
                l.Paredes.Length > 0 ? l.Paredes : "—",
                N(l.AreaDeParedeM2),
                N(l.RodapeM),
            });

        // The total row sums floor area, wall area and skirting, with blanks keeping the eight
        // columns aligned.
        t.Linhas.Add(new List<string>
        {
            "TOTAL",
            N(quadro.Linhas.Sum(l => l.AreaM2)),
            "", "", "", "",
            N(quadro.Linhas.Sum(l => l.AreaDeParedeM2)),
            N(quadro.Linhas.Sum(l => l.RodapeM)),
        });
        return t;
    }

    /// <summary>
    /// Two decimals with a comma separator: 2.857 prints as "2,86".
    /// </summary>
    private static string N(double v) => v.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>O mesmo quadro em texto puro, para conferência sem planta aberta.</summary>
    public static string Relatorio(QuadroDeEsquadrias esq, QuadroDeAcabamentos aca)
    {
        var s = new System.Text.StringBuilder();

        s.AppendLine("QUADRO DE ESQUADRIAS");
        s.AppendLine();
        foreach (LinhaDeEsquadria l in esq.Linhas)
            s.AppendLine($"{l.Marca}  {l.Tipo} — {N(l.LarguraM)} × {N(l.AlturaM)} m"
                         + (l.Porta ? "" : $", peitoril {N(l.PeitorilM)}")
                         + $"  ×{l.Quantidade}"
                         + (l.Ambientes.Count > 0 ? "   (" + string.Join(" / ", l.Ambientes) + ")" : ""));
        // Only the opening section prints a placeholder when empty; the finishes section depends
        // on its warnings instead.
        if (esq.Linhas.Count == 0) s.AppendLine("   (nenhuma)");
        foreach (string a in esq.Avisos) s.AppendLine("ATENÇÃO: " + a);

        s.AppendLine();
        s.AppendLine("QUADRO DE ACABAMENTOS POR AMBIENTE");
        s.AppendLine();
        foreach (LinhaDeAcabamento l in aca.Linhas)
        {
            s.AppendLine($"{l.Ambiente} — {N(l.AreaM2)} m², perímetro {N(l.PerimetroM)} m, pé-direito {N(l.PeDireitoM)} m");
            s.AppendLine($"   piso: {(l.Piso.Length > 0 ? l.Piso : "—")}");
            s.AppendLine($"   forro: {(l.Forro.Length > 0 ? l.Forro : "—")}");
            s.AppendLine($"   paredes: {(l.Paredes.Length > 0 ? l.Paredes : "—")}  ({N(l.AreaDeParedeM2)} m² sem os vãos)");
            s.AppendLine($"   rodapé: {N(l.RodapeM)} m   ({l.Portas} porta(s), {l.Janelas} janela(s))");
        }
        foreach (string a in aca.Avisos) s.AppendLine("ATENÇÃO: " + a);
        return s.ToString();
    }
}

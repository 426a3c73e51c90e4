/*
 * Turns a free-form structural model into two outputs, an IFC STEP text and a semicolon-separated
 * spreadsheet, and reads bars and nodes back from spreadsheet or pasted text. Ifc walks the bars
 * alongside the computed segments and writes several entities for each bar: a mesh shape, a
 * placement, the element itself, a property set and a quantity set. It then gathers all elements
 * into the building. The spreadsheet writes numbers in pt-BR with comma decimals, and the readers
 * parse them back by turning commas into dots before an invariant-culture parse. LerBarras and
 * LerNos share the line splitting and the detection of numeric runs; a row with six numbers in a
 * row counts as a bar, so LerNos skips it.
 */
using System.Globalization;
using System.Text;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Ifc;
using NordaVex.Structural.Model;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;

namespace NordaVex.Structural.Livre;

public static class SaidasDaEstruturaLivre
{
    /// <summary>
    /// Returns the IFC text along with the number of elements written, how many are catalogue
    /// pieces, and the total mass without those pieces. The loop stops at the shorter of Barras and
    /// Trechos, and a bar with no segments is skipped and writes nothing.
    /// </summary>
    public static IfcDaEstruturaFeito Ifc(ModeloLivreCalculado c, string projeto, string autor = "", string versao = "", string organizacao = "")
    {
        var ifc = new IfcStep();
        // A blank or whitespace-only project name falls back to "Estrutura", which serves as both
        // the project name and the file name in the header.
        string nome = projeto.Trim().Length > 0 ? projeto.Trim() : "Estrutura";
        var a = IfcExporter.Abrir(ifc, nome, autor, organizacao, versao.Length > 0 ? versao : Normas.VersaoDoPrograma);
        var m = c.Modelo;
        var membros = new List<string>();
        int pecas = 0; double massa = 0;
        for (int i = 0; i < m.Barras.Count && i < c.Trechos.Count; i++)
        {
            var b = m.Barras[i];
            // The analysis is matched by bar index and may be null; the profile then falls back to
            // the profile of the bar's first segment.
            var analise = c.Barras.FirstOrDefault(x => x.Barra == i);
            if (c.Trechos[i].Count == 0) continue;
            var p = m.Nos[b.A].Posicao; var q = m.Nos[b.B].Posicao;
            // The key depends only on the bar index and the endpoint coordinates, formatted
            // round-trip in invariant culture so the text does not change with locale. The same
            // key, with prefixes, seeds the GUIDs of the element's property set, quantity set and
            // their relations.
            var paiBarra = IfcExporter.Estavel(FormattableString.Invariant($"barra:{i}:{p.X:R};{p.Y:R};{p.Z:R}:{q.X:R};{q.Y:R};{q.Z:R}"));
            var malha = new Mesh3();
            foreach (var t in c.Trechos[i]) SolidoDasBarras.Acrescentar(malha, t, paiBarra, FaceKind.Estrutura);
            string colocacao = ifc.Escrever("IFCLOCALPLACEMENT", new[] { a.ColocacaoDoMundo, a.EixoDoMundo });
            string forma = IfcExporter.Forma(ifc, malha, malha.Faces.ToList(), a.Contexto);
            string perfil = analise?.Perfil.Nome ?? c.Trechos[i][0].Perfil.Nome;
            string grupo = ModeloLivre.GrupoEfetivo(b);
            string nomeObj = IfcStep.Texto(perfil), desc = IfcStep.Texto(ModeloLivre.NomeDoPapel(b.Papel) + " — " + grupo), marca = IfcStep.Texto(grupo);
            string colocado = colocacao, representado = forma, etiqueta = IfcStep.Texto($"B{i + 1}");
            string nivel = a.Historico;
            string guid = IfcStep.Texto(IfcStep.GuidIfc(paiBarra));
            // The order is GlobalId, OwnerHistory, Name, Description, ObjectType, ObjectPlacement,
            // Representation, Tag, and PredefinedType is appended below. Name is the profile,
            // ObjectType the group, and Tag a 1-based label such as "B1" for index 0.
            string[] commons = { guid, nivel, nomeObj, desc, marca, colocado, representado, etiqueta };
            bool peca = analise?.PecaComprada == true;
            // Catalogue pieces become building element proxies whatever their role. Other bars
            // become a column, a beam, or a member typed by TipoDoMembro.
            string viga = peca
                ? ifc.Escrever("IFCBUILDINGELEMENTPROXY", [.. commons, IfcStep.Enumeracao("NOTDEFINED")])
                : (b.Papel switch
                {
                    PapelLivre.Pilar => ifc.Escrever("IFCCOLUMN", [.. commons, IfcStep.Enumeracao("COLUMN")]),
                    PapelLivre.Viga => ifc.Escrever("IFCBEAM", [.. commons, IfcStep.Enumeracao("BEAM")]),
                    _ => ifc.Escrever("IFCMEMBER", [.. commons, IfcStep.Enumeracao(TipoDoMembro(b.Papel))])
                });
            membros.Add(viga);
            double comprimento = m.Comprimento(b);
            // Mass is mass per metre times length; for example, 12.5 per metre over a length of 4
            // gives 50. A catalogue piece contributes 0 and gets no weight quantity.
            double massaPeca = peca ? 0 : (analise?.Perfil ?? c.Trechos[i][0].Perfil).MassaPorMetro * comprimento;
            // Only the counter increment is conditional; the mass is always added, and it is 0 for
            // pieces.
            if (peca) pecas++; massa += massaPeca;
            // Utilisation is shown as a rounded percentage, so 0.873 becomes "87%", or "—" when
            // the bar has no analysis.
            string pset = ifc.Escrever("IFCPROPERTYSET", [IfcStep.Texto(IfcStep.GuidIfc(IfcExporter.Estavel("pset:" + paiBarra))), nivel, IfcStep.Texto("Pset_FlexBarra"), "$",
                IfcStep.Lista([
                    IfcExporter.Propriedade(ifc, "Perfil", perfil), IfcExporter.Propriedade(ifc, "Grupo", grupo),
                    IfcExporter.Propriedade(ifc, "Papel", ModeloLivre.NomeDoPapel(b.Papel)),
                    IfcExporter.Propriedade(ifc, "Aproveitamento", analise == null ? "—" : (analise.Aproveitamento * 100).ToString("0", Pt) + "%"),
                    IfcExporter.Propriedade(ifc, "PecaDeCatalogo", peca ? "sim" : "não")])]);
            ifc.Escrever("IFCRELDEFINESBYPROPERTIES", [IfcStep.Texto(IfcStep.GuidIfc(IfcExporter.Estavel("relpset:" + paiBarra))), nivel, "$", "$", IfcStep.Lista([viga]), pset]);
            var quantidades = new List<string> { ifc.Escrever("IFCQUANTITYLENGTH", [IfcStep.Texto("Comprimento"), "$", "$", IfcStep.Real(comprimento), "$"]) };
            if (!peca) quantidades.Add(ifc.Escrever("IFCQUANTITYWEIGHT", [IfcStep.Texto("Massa"), "$", "$", IfcStep.Real(massaPeca), "$"]));
            string qto = ifc.Escrever("IFCELEMENTQUANTITY", [IfcStep.Texto(IfcStep.GuidIfc(IfcExporter.Estavel("qto:" + paiBarra))), nivel, IfcStep.Texto("Qto_FlexBarra"), "$", IfcStep.Texto("RaltaVik"), IfcStep.Lista(quantidades)]);
            ifc.Escrever("IFCRELDEFINESBYPROPERTIES", [IfcStep.Texto(IfcStep.GuidIfc(IfcExporter.Estavel("relqto:" + paiBarra))), nivel, "$", "$", IfcStep.Lista([viga]), qto]);
        }
        // With no elements, no containment relation is written.
        if (membros.Count > 0)
            ifc.Escrever("IFCRELCONTAINEDINSPATIALSTRUCTURE", [IfcStep.Texto(IfcStep.GuidIfc(IfcExporter.Estavel("conteudo:estrutura"))), a.Historico, IfcStep.Texto("Estrutura"), "$", IfcStep.Lista(membros), a.Edificacao]);
        string texto = ifc.Montar(nome + ".ifc", autor, organizacao, Normas.VersaoDoPrograma);
        return new IfcDaEstruturaFeito(texto, membros.Count, pecas, massa);
    }

    /// <summary>
    /// Maps roles to IFC member types, and any role not listed becomes MEMBER. Pilar and Viga are
    /// handled earlier in Ifc, so they never reach this mapping from there.
    /// </summary>
    private static string TipoDoMembro(PapelLivre p) => p switch
    {
        PapelLivre.Banzo => "CHORD",
        PapelLivre.Terca => "PURLIN",
        PapelLivre.Caibro => "RAFTER",
        PapelLivre.Montante => "POST",
        PapelLivre.Diagonal or PapelLivre.Contraventamento => "BRACE",
        PapelLivre.Tirante => "TIEBAR",
        PapelLivre.Ripa or PapelLivre.Travessa => "STRINGER",
        _ => "MEMBER"
    };

    /// <summary>
    /// Writes a NÓS section and a BARRAS section separated by a blank line, with 1-based labels
    /// (N1, B1) for 0-based indices. The profile comes from the computed result for the group if
    /// there is one, otherwise from the group's fixed profile, otherwise "automático".
    /// </summary>
    public static string Planilha(ModeloLivre m, ModeloLivreCalculado? c = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("NÓS");
        sb.AppendLine("Nó;x (m);y (m);z (m);Apoio");
        for (int i = 0; i < m.Nos.Count; i++)
        {
            var n = m.Nos[i];
            sb.AppendLine($"N{i + 1};{N(n.X)};{N(n.Y)};{N(n.Z)};{NomeDoApoio(n.Apoio)}");
        }
        sb.AppendLine();
        sb.AppendLine("BARRAS");
        sb.AppendLine("Barra;Nó A;Nó B;xA (m);yA (m);zA (m);xB (m);yB (m);zB (m);Grupo;Papel;Perfil;Comprimento (m)");
        for (int i = 0; i < m.Barras.Count; i++)
        {
            var b = m.Barras[i];
            var A = m.Nos[b.A].Posicao; var B = m.Nos[b.B].Posicao;
            string grupo = ModeloLivre.GrupoEfetivo(b);
            string perfil = c != null && c.Perfis.TryGetValue(grupo, out var perfilCalculado)
                ? perfilCalculado.Nome
                : m.Grupos.FirstOrDefault(g => g.Nome == grupo)?.PerfilFixo ?? "automático";
            sb.AppendLine($"B{i + 1};N{b.A + 1};N{b.B + 1};{N(A.X)};{N(A.Y)};{N(A.Z)};{N(B.X)};{N(B.Y)};{N(B.Z)};{Celula(grupo)};{ModeloLivre.NomeDoPapel(b.Papel)};{Celula(perfil)};{N(m.Comprimento(b))}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Written with a UTF-8 byte order mark, which Linhas strips again when the file is read back.
    /// </summary>
    public static void GravarPlanilha(string caminho, ModeloLivre m, ModeloLivreCalculado? c = null)
        => File.WriteAllText(caminho, Planilha(m, c), new UTF8Encoding(true));

    // Leitura da própria planilha ou de planilhas com outras colunas: cada barra é a
    // primeira sequência de seis células numéricas, seguida de grupo e papel.
    public static IReadOnlyList<(Vetor3 A, Vetor3 B, string? Grupo, PapelLivre? Papel)> LerBarras(string texto)
    {
        var r = new List<(Vetor3, Vetor3, string?, PapelLivre?)>();
        foreach (var linha in Linhas(texto))
        {
            var c = Celulas(linha);
            // For the row "B1;N1;N2;0;0;0;3;0;0;G1;Viga", the first three cells do not parse, so
            // the run starts at index 3, the group is "G1" and the role is "Viga". A missing group
            // gives "", not null.
            int i = InicioDaSequencia(c, 6);
            if (i < 0) continue;
            // The null-forgiving access holds because InicioDaSequencia has already checked that
            // all six cells parse.
            var xyz = Enumerable.Range(i, 6).Select(k => Numero(c[k])!.Value).ToArray();
            string? grupo = c.Length > i + 6 ? c[i + 6].Trim() : "";
            string? papelTexto = c.Length > i + 7 ? c[i + 7].Trim() : "";
            // A role matches by display name or enum name, ignoring case; with no match,
            // FirstOrDefault over nullable values returns null.
            PapelLivre? papel = Enum.GetValues<PapelLivre>().Cast<PapelLivre?>()
                .FirstOrDefault(p => string.Equals(ModeloLivre.NomeDoPapel(p!.Value), papelTexto, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(p.Value.ToString(), papelTexto, StringComparison.OrdinalIgnoreCase));
            r.Add((new Vetor3(xyz[0], xyz[1], xyz[2]), new Vetor3(xyz[3], xyz[4], xyz[5]), grupo, papel));
        }
        return r;
    }

    public static IReadOnlyList<Vetor3> LerNos(string texto)
    {
        var r = new List<Vetor3>();
        foreach (var linha in Linhas(texto))
        {
            var c = Celulas(linha);
            // Rows that hold a bar's six coordinates are left to LerBarras.
            if (InicioDaSequencia(c, 6) >= 0) continue;
            int i = InicioDaSequencia(c, 2);
            if (i < 0) continue;
            // x and y are the first two adjacent numbers, and z is the next cell if it parses,
            // otherwise 0; for example, "N1;2,5;1;abc" gives (2.5, 1, 0).
            double x = Numero(c[i]) ?? 0, y = Numero(c[i + 1]) ?? 0, z = (c.Length > i + 2 ? Numero(c[i + 2]) : 0) ?? 0;
            r.Add(new Vetor3(x, y, z));
        }
        return r;
    }

    private static IEnumerable<string> Linhas(string texto) =>
        texto.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimStart('\uFEFF'));
    private static string[] Celulas(string linha) => linha.Split('\t', ';');
    private static int InicioDaSequencia(string[] c, int n)
    {
        // Returns the leftmost start of n adjacent numeric cells, or -1 if there is none.
        for (int i = 0; i + n <= c.Length; i++)
            if (Enumerable.Range(i, n).All(k => Numero(c[k]) is not null)) return i;
        return -1;
    }
    private static double? Numero(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        // A comma becomes a dot, so "1,5" reads as 1.5; NaN and infinities count as not a number.
        return double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
    }
    /// <summary>
    /// Up to four decimals with a pt-BR comma, so 2.50001 is written as "2,5".
    /// </summary>
    private static string N(double v) => v.ToString("0.####", Pt);
    private static string Celula(string s) => s.Replace(';', ','); // nunca estoura uma célula de CSV

    /// <summary>
    /// No locked degrees gives an empty cell, the two named supports get their names, and any other
    /// support shows its count of locked degrees.
    /// </summary>
    private static string NomeDoApoio(Apoio3D a) =>
        a.Travados == 0 ? "" : a == Apoio3D.Engaste ? "engaste" : a == Apoio3D.Fixo ? "rótula" : $"{a.Travados} graus presos";
    private static readonly CultureInfo Pt = new("pt-BR");
}

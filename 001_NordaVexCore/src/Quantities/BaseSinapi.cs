/*
 * Loads SINAPI price tables from an .xlsx workbook by opening it as a zip and reading its XML
 * parts directly with XmlReader: shared strings first, then the sheet list resolved through the
 * workbook relationships, then each candidate sheet as rows of column index to text. Ler picks the
 * price sheets by name, finds a header row with Cabecalho, and gathers numeric codes with positive
 * prices into one dictionary, where the first sheet to supply a code wins. The reference month,
 * state and desonerado flag come from the sheet contents when possible and otherwise from the file
 * name. The result can be searched by code or by accent-insensitive words, and round-tripped
 * through a compact JSON form.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace NordaVex.Core.Quantities;

/// Base de preços da SINAPI carregada da planilha oficial da Caixa (.xlsx):
/// guarda o preço de cada código com a referência (mês/ano)
/// e o estado que o orçamento marca como base de preços.
public sealed record BaseSinapi
{
    /// <summary>
    /// The 27 two-letter unit codes; used only by EstadoNoNome to spot a state token in a file
    /// name.
    /// </summary>
    private static readonly string[] Estados =
        ["AC", "AL", "AM", "AP", "BA", "CE", "DF", "ES", "GO", "MA", "MG", "MS", "MT",
         "PA", "PB", "PE", "PI", "PR", "RJ", "RN", "RO", "RR", "RS", "SC", "SE", "SP", "TO"];

    /// <summary>
    /// Either "MM/yyyy" or empty when neither the sheets nor the file name gave a month.
    /// </summary>
    public string Referencia { get; init; } = "";
    public string Estado { get; init; } = "";
    public bool Desonerado { get; init; }
    /// <summary>
    /// Keys are compared exactly, so "08419" and "8419" are different codes.
    /// </summary>
    public Dictionary<string, Item> Itens { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: Referencia "01/2026", Estado "MS", Desonerado false gives "SINAPI 01/2026 · MS ·
    /// não desonerado".
    /// </summary>
    public string Descricao => "SINAPI" +
        (Referencia.Length > 0 ? " " + Referencia : "") +
        (Estado.Length > 0 ? " · " + Estado : "") +
        (Desonerado ? " · desonerado" : " · não desonerado");

    /// <summary>Serviço pelo código (aceita "72860" ou 8419).</summary>
    public Item? Buscar(string codigo) => Itens.GetValueOrDefault(codigo.Trim());

    /// Busca pelo código ou por palavras da descrição — para o catálogo e as
    /// etiquetas dos pavimentos.
    public IEnumerable<Item> Procurar(string texto, int maximo = 30)
    {
        // Text with no words after normalising, such as blank input, yields no results.
        var palavras = Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palavras.Length == 0) return [];
        // An exact code hit returns only that item and skips the word search.
        if (Buscar(texto) is { } e) return [e];
        return Itens.Values
            .Where(i =>
            {
                // Every word must appear as a substring of the accent-free, upper-case
                // description, and shorter descriptions come first.
                var d = Normalizar(i.Descricao);
                return palavras.All(d.Contains);
            })
            .OrderBy(i => i.Descricao.Length)
            .Take(maximo);
    }

    /// <summary>
    /// Unknown units pass through lower-cased, so "VB" becomes "vb".
    /// </summary>
    public static string Unidade(string u) => u.Trim().ToUpperInvariant() switch
    {
        "M2" or "M²" => "m²", "M3" or "M³" => "m³", "M" => "m", "KG" => "kg",
        "UN" or "UND" => "un", "T" => "t", "L" => "l", "H" => "h",
        var x => x.ToLowerInvariant()
    };

    /// <summary>
    /// Lê o .xlsx da SINAPI da Caixa. Devolve o erro escrito quando não dá.
    /// Escolhe as abas com os preços (CSD/ISD ou CCD/ICD, sintético ou analítico)
    /// e usa a coluna do estado pedido; se não houver, erra em vez de usar outro
    /// estado em silêncio.
    /// </summary>
    public static (BaseSinapi? Base, string? Erro) Ler(string caminho, string estado = "MS",
        bool desonerado = false)
    {
        // ZipFile.OpenRead throws InvalidDataException for anything that is not a zip, which is
        // how an old binary .xls is detected; exception types not listed below propagate to the
        // caller.
        try
        {
            using var zip = ZipFile.OpenRead(caminho);
            // The bare file name is passed on so the state, month and desonerado flag can be
            // recovered from it when the sheets lack them.
            return Ler(zip, Path.GetFileNameWithoutExtension(caminho), estado, desonerado);
        }
        catch (InvalidDataException)
        {
            return (null, "Este arquivo não é uma planilha .xlsx. Baixe a SINAPI do "
                        + "site da Caixa (formato Excel .xlsx); o .xls antigo precisa "
                        + "ser salvo de novo como .xlsx no Excel.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return (null, "Não deu para ler a planilha: " + ex.Message);
        }
    }

    /// <summary>A planilha tem colunas por estado (é a SINAPI de verdade, não um CSV)?</summary>
    public static bool TemColunaPorEstado(string caminho)
    {
        try
        {
            using var zip = ZipFile.OpenRead(caminho);
            // Decides only from sheet names, never cell contents, and reports an unreadable file
            // as false rather than as an error.
            return Abas(zip).Any(a => a.Nome.Trim().ToUpperInvariant() is "ISD" or "ICD" or "CSD" or "CCD"
                                       || a.Nome.Trim().ToUpperInvariant().StartsWith("ISD ", StringComparison.Ordinal)
                                       || a.Nome.Trim().ToUpperInvariant().StartsWith("CSD ", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or UnauthorizedAccessException or XmlException)
        {
            return false;
        }
    }

    internal static (BaseSinapi? Base, string? Erro) Ler(
        ZipArchive zip, string nomeDoArquivo, string estado, bool desonerado)
    {
        // Upper-cased so a request for "ms" matches header cells, which are compared after
        // Normalizar upper-cases them.
        estado = estado.Trim().ToUpperInvariant();
        // Shared strings are read once and reused for every sheet.
        var textos = TextosCompartilhados(zip);
        var abas = Abas(zip);
        if (abas.Count == 0) return (null, "A planilha não tem abas.");

        // Aba de preços: a de composições (CSD/ISD ou CCD/ICD), não a do resumo.
        var alvo = desonerado ? new[] { "ICD", "CCD" } : new[] { "ISD", "CSD" };
        // A sheet qualifies when its name equals a target or starts with the target plus a space,
        // ignoring case.
        var candidatas = abas
            .Where(a => alvo.Any(x => a.Nome.Trim().Equals(x, StringComparison.OrdinalIgnoreCase)
                                   || a.Nome.StartsWith(x + " ", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var temPorEstado = candidatas.Count > 0;
        // With no named price sheet, every sheet is tried and the workbook is treated as having no
        // state columns, which later lets the file name decide state and desonerado.
        if (!temPorEstado) candidatas = [.. abas];

        var itens = new Dictionary<string, Item>(StringComparer.Ordinal);
        string referencia = "";
        var doNome = EstadoNoNome(nomeDoArquivo);
        // Holds the latest missing-state message; it is reported only if no sheet yields any item.
        string? semColuna = null;

        foreach (var (_, caminhoAba) in candidatas)
        {
            var entry = zip.GetEntry(caminhoAba);
            if (entry is null) continue;
            var linhas = LerAba(entry, textos);
            // The reference comes from the first sheet that contains one.
            referencia = referencia.Length > 0 ? referencia : ReferenciaDasLinhas(linhas);

            var cab = Cabecalho(linhas, estado);
            if (cab is null)
            {
                // A sheet whose first 20 rows contain a CODIGO header is a price sheet, so failing
                // to find a header there means the requested state column is absent.
                if (temPorEstado && linhas.Take(20).Any(l => l.Values.Any(v =>
                        Normalizar(v).StartsWith("CODIGO", StringComparison.Ordinal))))
                    semColuna = $"A planilha não tem a coluna do estado {estado}.";
                continue;
            }
            var (l0, cod, desc, uni, col) = cab.Value;
            // Cabecalho may have fallen back to a generic CUSTO or PRECO column, so the state name
            // must appear in that column on the header row or up to three rows above it; for a
            // header at row 5 that window is rows 2 through 5.
            if (temPorEstado && !linhas.Skip(Math.Max(0, l0 - 3)).Take(l0 - Math.Max(0, l0 - 3) + 1)
                    .Any(l => Normalizar(l.GetValueOrDefault(col, "")) == estado))
            {
                semColuna = $"A planilha não tem a coluna do estado {estado}.";
                continue;
            }

            // Data starts on the row right after the header.
            for (int r = l0 + 1; r < linhas.Count; r++)
            {
                var l = linhas[r];
                var codigo = l.GetValueOrDefault(cod, "").Trim();
                if (codigo.Length == 0 || !codigo.All(char.IsDigit)) continue;   // códigos de custo são letras
                var preco = LerPreco(l.GetValueOrDefault(col, ""));
                // Null, zero and negative prices are skipped.
                if (preco is not > 0) continue;
                // TryAdd keeps the first price seen for a code, across sheets in their workbook
                // order.
                itens.TryAdd(codigo, new Item(codigo, l.GetValueOrDefault(desc, "").Trim(),
                    Unidade(l.GetValueOrDefault(uni, "")), Math.Round((double)preco, 2)));
            }
        }

        if (itens.Count == 0)
            return (null, semColuna ?? "Não achei os preços nesta planilha. Use a planilha da SINAPI da Caixa: "
                                     + "a de composições (sintético) ou a de insumos, ou a SINAPI_Referência completa.");

        // Sheets with per-state columns make the requested state and flag authoritative; otherwise
        // the file name decides, with the request as the last fallback.
        return (new BaseSinapi
        {
            Referencia = referencia.Length > 0 ? referencia : ReferenciaNoNome(nomeDoArquivo),
            Estado = temPorEstado ? estado : doNome ?? estado,
            Desonerado = temPorEstado ? desonerado : DesoneradoNoNome(nomeDoArquivo) ?? desonerado,
            Itens = itens
        }, null);
    }

    /// Linha do cabeçalho com as colunas do estado pedido (ou uma coluna de
    /// custo/preço como último recurso).
    private static (int Linha, int Codigo, int Descricao, int Unidade, int Coluna)? Cabecalho(
        List<Dictionary<int, string>> linhas, string estado)
    {
        // The header is searched for only in the first 30 rows.
        for (int i = 0; i < Math.Min(linhas.Count, 30); i++)
        {
            var l = linhas[i];
            // Returns the key of the first matching cell as enumerated, or -1 when none matches.
            int Col(Func<string, bool> qual) => l.Where(c => qual(Normalizar(c.Value))).Select(c => c.Key).DefaultIfEmpty(-1).First();
            var cod = Col(v => v.StartsWith("CODIGO", StringComparison.Ordinal));
            var desc = Col(v => v.StartsWith("DESCRI", StringComparison.Ordinal));
            // A header row must have both a code and a description column.
            if (cod < 0 || desc < 0) continue;
            var uni = Col(v => v.StartsWith("UNIDADE", StringComparison.Ordinal) || v == "UN");

            // Coluna de preço do estado; na linha acima pode estar o nome do estado.
            int col = Col(v => v == estado);
            // The state name may sit in a merged cell above the header; for a header at row 7,
            // rows 6, 5 and 4 are checked in that order.
            for (int j = i - 1; col < 0 && j >= Math.Max(0, i - 3); j--)
                col = linhas[j].Where(c => Normalizar(c.Value) == estado)
                                     .Select(c => c.Key).DefaultIfEmpty(-1).First();
            // Fallback order: the state column, then CUSTO TOTAL, then PRECO MEDIANO, then any
            // column starting with PRECO or CUSTO. Because accents are stripped, "PREÇO" matches
            // as "PRECO".
            if (col < 0)
                col = Col(v => v.StartsWith("CUSTO TOTAL", StringComparison.Ordinal));
            if (col < 0)
                col = Col(v => v.StartsWith("PRECO MEDIANO", StringComparison.Ordinal));
            if (col < 0)
                col = Col(v => v.StartsWith("PRECO", StringComparison.Ordinal) || v.StartsWith("CUSTO", StringComparison.Ordinal));
            // A row without any price column is not a header, so the search continues below it.
            if (col < 0) continue;

            // Without a unit header, the unit is assumed to be in the column just right of the
            // description.
            return (i, cod, desc, uni < 0 ? desc + 1 : uni, col);
        }
        return null;
    }

    /// Preço vindo do Excel: número, ou "1.234,56" como escrito em português.
    private static double? LerPreco(string s)
    {
        // "R$ 12,50" becomes "12,50" before parsing.
        s = s.Trim().Replace("R$", "").Trim();
        if (s.Length == 0) return null;
        // A comma marks Brazilian formatting, so dots are thousand separators: "1.234,56" becomes
        // "1234.56" and parses as 1234.56.
        if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
        // NumberStyles.Float also accepts exponents, so "1.5E3" gives 1500.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>"Data de referência: 01/2026" está no topo das planilhas da Caixa.</summary>
    private static string ReferenciaDasLinhas(List<Dictionary<int, string>> linhas)
    {
        // Only the first 12 rows are searched.
        foreach (var l in linhas.Take(12))
            foreach (var v in l.Values)
            {
                // The lookarounds reject full dates: in "15/01/2026", "01/2026" is preceded by a
                // slash and "1/2026" by a digit, so neither matches.
                var m = Regex.Match(v, @"(?<![\d/])(0?[1-9]|1[0-2])/(20\d{2})(?!\d)");
                // A lone month/year is accepted only if the cell mentions COLETA or REFERENCIA, or
                // if the cell holds nothing else.
                if (m.Success && (Normalizar(v).Contains("COLETA") || Normalizar(v).Contains("REFERENCIA") || v.Trim() == m.Value))
                    return $"{int.Parse(m.Groups[1].Value):00}/{m.Groups[2].Value}";
            }
        return "";
    }

    private static string ReferenciaNoNome(string nome)
    {
        // The patterns are tried in order, and each one yields "MM/yyyy".
        var m = Regex.Match(nome, @"(20\d{2})(0[1-9]|1[0-2])(?!\d)");                 // 202601
        if (m.Success) return m.Groups[2].Value + "/" + m.Groups[1].Value;
        m = Regex.Match(nome, @"(?<!\d)(0[1-9]|1[0-2])(20\d{2})(?!\d)");               // 012026
        if (m.Success) return m.Groups[1].Value + "/" + m.Groups[2].Value;
        m = Regex.Match(nome, @"(20\d{2})_(0[1-9]|1[0-2])(?!\d)");                    // 2026_01
        return m.Success ? m.Groups[2].Value + "/" + m.Groups[1].Value : "";
    }

    /// <summary>
    /// Splits on underscore, space and dash and takes the first token that is a state code,
    /// ignoring case; a name with no such token gives null.
    /// </summary>
    private static string? EstadoNoNome(string nome) =>
        nome.Split('_', ' ', '-').FirstOrDefault(p => Estados.Contains(p.ToUpperInvariant()))?.ToUpperInvariant();

    private static bool? DesoneradoNoNome(string nome)
    {
        var n = Normalizar(nome);
        // The negated forms are checked first because each of them also contains "DESONERADO";
        // Normalizar turns "Não" into "NAO".
        if (n.Contains("NAODESONERADO") || n.Contains("NAO DESONERADO") || n.Contains("NAO_DESONERADO")) return false;
        if (n.Contains("DESONERADO")) return true;
        return null;
    }

    internal static string Normalizar(string s)
    {
        // FormD decomposition splits accented letters, and dropping the non-spacing marks turns
        // "Código" into "Codigo" before upper-casing.
        var semAcento = new string(s.Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
        // Line breaks become spaces, so a header wrapped inside one cell still matches prefixes
        // such as "DESCRI".
        return semAcento.ToUpperInvariant().Replace('\n', ' ').Replace('\r', ' ').Replace("  ", " ").Trim();
    }

    // ------------------------------------------------------------------- xlsx

    /// Textos compartilhados. Concatena os nós <t> da célula (com rich text) e
    /// ignora o <rPh> (furigana do Excel).
    private static List<string> TextosCompartilhados(ZipArchive zip)
    {
        // The list position must equal the shared-string index that cells with t="s" refer to.
        var textos = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        // Without a shared-strings part the list stays empty, and LerAba then turns every shared
        // reference into "".
        if (entry is null) return textos;
        using var fs = entry.Open();
        // A document with a DTD makes XmlReader throw XmlException, which Ler catches and reports.
        using var xr = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        var b = new StringBuilder();
        bool dentro = false;
        // The reader is advanced by hand, because ReadElementContentAsString and Skip already move
        // it forward.
        xr.Read();
        while (!xr.EOF)
        {
            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "si")
            {
                b.Clear();
                dentro = !xr.IsEmptyElement;
                // An empty <si> still gets an entry so the indices after it stay aligned.
                if (!dentro) textos.Add("");
            }
            else if (dentro && xr.NodeType == XmlNodeType.Element && xr.LocalName == "t")
            {
                if (xr.IsEmptyElement) { xr.Read(); continue; }
                b.Append(xr.ReadElementContentAsString());
                continue;   // ReadElementContentAsString já deixou o leitor no nó seguinte
            }
            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "rPh")
            {
                // Skip consumes the whole phonetic run, including its inner <t>, so that text is
                // never appended.
                xr.Skip();
                continue;
            }
            else if (dentro && xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "si")
            {
                textos.Add(b.ToString());
                dentro = false;
            }
            xr.Read();
        }
        return textos;
    }

    /// Abas do workbook, na ordem, com o caminho de dentro do zip (via relações).
    private static List<(string Nome, string Caminho)> Abas(ZipArchive zip)
    {
        // Maps relationship Id to the sheet's path inside the zip.
        var rels = new Dictionary<string, string>(StringComparer.Ordinal);
        var relsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        if (relsEntry != null)
        {
            using var fs = relsEntry.Open();
            using var xr = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            while (xr.Read())
                if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "Relationship")
                {
                    if (xr.GetAttribute("Id") is not { } id) continue;
                    if (xr.GetAttribute("Target") is not { } t) continue;
                    // An absolute target such as "/xl/worksheets/sheet1.xml" loses its leading
                    // slash; a relative "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml".
                    rels[id] = t.StartsWith('/') ? t.TrimStart('/') : "xl/" + t;
                }
        }
        var abas = new List<(string, string)>();
        var wb = zip.GetEntry("xl/workbook.xml");
        // With no workbook part the list is empty, and Ler reports that the file has no sheets.
        if (wb is null) return abas;
        using var fs2 = wb.Open();
        using var xr2 = XmlReader.Create(fs2, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        const string relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        while (xr2.Read())
        {
            if (xr2.NodeType != XmlNodeType.Element || xr2.LocalName != "sheet") continue;
            var nome = xr2.GetAttribute("name") ?? "";
            // The sheet's r:id attribute lives in the relationships namespace, not the main one.
            var rid = xr2.GetAttribute("id", relNs);
            // Without a resolvable id, the conventional path is assumed from the sheet's position,
            // so the third sheet maps to sheet3.xml.
            abas.Add((nome, rid != null && rels.TryGetValue(rid, out var caminho)
                ? caminho
                : $"xl/worksheets/sheet{abas.Count + 1}.xml"));
        }
        return abas;
    }

    private const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// Lê uma aba: linhas → {índice de coluna (0-based): valor}.
    private static List<Dictionary<int, string>> LerAba(ZipArchiveEntry aba, List<string> textos)
    {
        // The list position is the sheet row number minus one.
        var linhas = new List<Dictionary<int, string>>();
        using var fs = aba.Open();
        using var xr = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        Dictionary<int, string>? linha = null;

        while (xr.Read())
        {
            if (xr.NodeType != XmlNodeType.Element) continue;

            if (xr.LocalName == "row")
            {
                // Row r attributes are 1-based; gaps are filled with empty rows, so a first row
                // with r="3" first adds two empty rows.
                int num = int.TryParse(xr.GetAttribute("r"), out var n) ? n : linhas.Count + 1;
                while (linhas.Count < num - 1) linhas.Add(new Dictionary<int, string>());
                linha = [];
                linhas.Add(linha);
                // An empty row element remains an empty entry, and its cells are ignored until the
                // next row begins.
                if (xr.IsEmptyElement) linha = null;
            }
            else if (xr.LocalName == "c" && linha is not null)
            {
                // The column comes from the cell reference; without one, the cell goes in the next
                // free position.
                int col = Coluna(xr.GetAttribute("r") ?? "") ?? linha.Count;
                string tipo = xr.GetAttribute("t") ?? "";
                if (xr.IsEmptyElement) continue;

                // Valor: <v> (ou <t> de string inline). Lê o nó da célula inteira.
                string valor = "";
                // ReadSubtree stops reading at the cell's end; a <v> replaces the value, while <t>
                // runs of inline strings are appended.
                using (var c = xr.ReadSubtree())
                {
                    c.Read();
                    while (!c.EOF)
                    {
                        if (c.NodeType == XmlNodeType.Element && c.LocalName == "v" && !c.IsEmptyElement)
                            valor = c.ReadElementContentAsString();
                        else if (c.NodeType == XmlNodeType.Element && c.LocalName == "t" && !c.IsEmptyElement)
                            valor += c.ReadElementContentAsString();
                        else c.Read();
                    }
                }
                // A shared-string index outside the table gives an empty value.
                if (tipo == "s" && int.TryParse(valor, out var si))
                    valor = si >= 0 && si < textos.Count ? textos[si] : "";
                // Empty values are never stored, so lookups with a default of "" cover them.
                if (valor.Length > 0) linha[col] = valor;
            }
        }
        return linhas;
    }

    /// "CA2" → 2 (índice de coluna 0-based); null se não for uma referência de coluna.
    private static int? Coluna(string referencia)
    {
        // Leading upper-case letters are read as base 26 with A=1: "AB12" gives 1*26+2 = 28, so
        // index 27. Stopping at the first non-letter ignores the row digits.
        int n = 0, letras = 0;
        foreach (char c in referencia)
        {
            if (c is < 'A' or > 'Z') break;
            n = n * 26 + (c - 'A' + 1);
            letras++;
        }
        return letras == 0 ? null : n - 1;
    }

    // ------------------------------------------------------------------- json

    private static readonly JsonSerializerOptions Formato = new() { WriteIndented = false };

    /// <summary>
    /// Each item is written as [code, description, unit, price] strings, with the price in "0.##"
    /// invariant form, so 12.0 is written as "12" and 1234.5 as "1234.5".
    /// </summary>
    public string ParaJson() => JsonSerializer.Serialize(new Dto
    {
        Referencia = Referencia,
        Estado = Estado,
        Desonerado = Desonerado,
        Itens = Itens.Values.Select(i => new[] { i.Codigo, i.Descricao, i.Unidade,
            i.Preco.ToString("0.##", CultureInfo.InvariantCulture) }).ToList()
    }, Formato);

    /// <summary>
    /// Returns null for invalid JSON or a missing item list; entries with fewer than four fields or
    /// an unparseable price are dropped, and for a repeated code the first entry wins.
    /// </summary>
    public static BaseSinapi? DeJson(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(json);
            if (dto?.Itens is null) return null;
            var itens = new Dictionary<string, Item>(StringComparer.Ordinal);
            foreach (var l in dto.Itens)
                if (l.Length >= 4 && double.TryParse(l[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
                    itens.TryAdd(l[0], new Item(l[0], l[1], l[2], p));
            return new BaseSinapi { Referencia = dto.Referencia ?? "", Estado = dto.Estado ?? "",
                                    Desonerado = dto.Desonerado, Itens = itens };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The lower-case property names define the stored JSON shape that ParaJson writes and DeJson
    /// reads.
    /// </summary>
    private sealed class Dto
    {
        [System.Text.Json.Serialization.JsonPropertyName("referencia")] public string? Referencia { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("estado")] public string? Estado { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("desonerado")] public bool Desonerado { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("itens")] public List<string[]>? Itens { get; set; }
    }

    /// <summary>
    /// Prices read from a sheet are already rounded to two decimals.
    /// </summary>
    public sealed record Item(string Codigo, string Descricao, string Unidade, double Preco);
}

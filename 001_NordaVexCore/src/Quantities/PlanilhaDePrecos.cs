using System.Globalization;
using System.Text;

namespace NordaVex.Core.Quantities;

/// <summary>
/// A tabela de preços em formato simples: uma linha por item, com o código, a descrição, a unidade e o preço.
/// A tabela é lida e escrita como texto e pode virar uma biblioteca de composições, com um item por linha.
/// </summary>
public static class PlanilhaDePrecos
{
    /// <summary>Cabeçalho escrito na primeira linha da tabela.</summary>
    public static readonly string[] Cabecalho = ["Código", "Descrição", "Unidade", "Preço (R$)"];

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Fonte que fica marcada em todo item que veio da planilha.</summary>
    public const string Fonte = "planilha de preços do escritório";

    public static string Escrever(IEnumerable<Linha> linhas)
    {
        var sb = new StringBuilder();
        // Lines end in CRLF whatever the platform. The header passes through Celula like any other
        // cell, so it is quoted by the same rules.
        sb.Append(string.Join(';', Cabecalho.Select(Celula))).Append("\r\n");
        foreach (var l in linhas)
            sb.Append(Celula(l.Codigo)).Append(';').Append(Celula(l.Descricao)).Append(';').Append(Celula(l.Unidade)).Append(';')
              .Append(l.Preco?.ToString("0.00", Pt) ?? "").Append("\r\n");
        return sb.ToString();
    }

    private static string Celula(string texto)
    {
        // Line breaks become spaces because Ler splits on every line break before it unquotes, so
        // a quoted newline would still cut the row.
        texto = texto.Replace('\r', ' ').Replace('\n', ' ');
        // A comma forces quotes even though ';' is the written separator. A table that is re-read
        // and detected as comma-separated then still parses.
        if (texto.IndexOfAny(['"', ';', ',']) < 0) return texto;
        return "\"" + texto.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Lê o texto e separa as linhas que valem. O separador (';', tab ou ',') é descoberto na primeira linha com
    /// conteúdo. Uma primeira linha cujo código comece por "Código" é tomada como cabeçalho e ignorada.
    /// </summary>
    public static (List<Linha> Linhas, List<string> Avisos) Ler(string texto)
    {
        var linhas = new List<Linha>();
        var avisos = new List<string>();
        var porCodigo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The BOM is stripped so the first code can still match the header test. CRLF is folded
        // first, so it does not turn into an extra blank line.
        var partes = texto.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var separador = DescobrirSeparador(partes);

        for (var i = 0; i < partes.Length; i++)
        {
            var bruta = partes[i];
            if (bruta.Trim().Length == 0) continue;
            var campos = Separar(bruta, separador);
            var codigo = campos.Count > 0 ? campos[0].Trim() : "";
            if (codigo.Length == 0) continue;
            // Only index 0 can be the header. A blank or BOM-only first line pushes the header to
            // a later index, and it is then read as an item with the code "Código".
            if (i == 0 && TextoSemAcento(codigo).StartsWith("codigo", StringComparison.OrdinalIgnoreCase)) continue;
            var descricao = campos.Count > 1 ? campos[1].Trim() : "";
            var unidade = campos.Count > 2 ? campos[2].Trim() : "";
            var textoPreco = campos.Count > 3 ? campos[3].Trim() : "";
            double? preco = null;
            if (textoPreco.Length > 0)
            {
                // A negative or unparseable price is not fatal. The row is kept without a price
                // and only a warning is added.
                if (LerNumero(textoPreco) is { } numero && numero >= 0) preco = numero;
                else avisos.Add($"Linha {i + 1} ({codigo}): o preço \"{textoPreco}\" não é um número — a linha ficou sem preço.");
            }
            if (porCodigo.TryGetValue(codigo, out var anterior))
            {
                // O mesmo código aparecendo duas vezes — vale o último.
                avisos.Add($"Linha {i + 1}: o código {codigo} já apareceu na linha {anterior + 1} — vale a de baixo.");
                // This removes the earlier row, so the later one also takes over the earlier
                // position at the end of the list. Codes match ignoring case.
                linhas.RemoveAll(l => string.Equals(l.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
            }
            porCodigo[codigo] = i;
            linhas.Add(new Linha(codigo, descricao, unidade, preco));
        }
        return (linhas, avisos);
    }

    private static char DescobrirSeparador(string[] linhas)
    {
        var alvo = linhas.FirstOrDefault(l => l.Trim().Length > 0);
        if (alvo == null) return ';';
        // Only the first non-empty line decides. ';' wins over tab, and tab wins over ','.
        if (alvo.Contains(';')) return ';';
        if (alvo.Contains('\t')) return '\t';
        return ',';
    }

    private static List<string> Separar(string linha, char separador)
    {
        var campos = new List<string>();
        var atual = new StringBuilder();
        var entreAspas = false;
        for (var i = 0; i < linha.Length; i++)
        {
            var c = linha[i];
            if (entreAspas)
            {
                // A doubled quote inside quotes is a literal quote. A quote opening in the middle
                // of a field also starts quoted mode.
                if (c == '"' && i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; }
                else if (c == '"') entreAspas = false;
                else atual.Append(c);
                continue;
            }
            if (c == '"') { entreAspas = true; continue; }
            if (c == separador) { campos.Add(atual.ToString()); atual.Clear(); continue; }
            atual.Append(c);
        }
        // The last field is always added, so a trailing separator yields an extra empty field.
        campos.Add(atual.ToString());
        return campos;
    }

    /// <summary>
    /// Preço com vírgula decimal (com ou sem ponto entre milhar) ou com ponto decimal. O símbolo da moeda e os
    /// espaços, se vierem, são retirados.
    /// </summary>
    public static double? LerNumero(string texto)
    {
        var numero = texto.Replace("R$", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "").Replace("\u00A0", "");
        if (numero.Length == 0) return null;
        // Any comma is taken as the decimal mark, so "1,234.56" becomes "1.23456". Without a
        // comma, "1.234" reads as 1.234, not 1234.
        if (numero.Contains(','))
            numero = numero.Replace(".", "").Replace(',', '.');    // pt-BR: "1.234,56"
        // senão: é o American ("1234.56") ou inteiro sem separador — TryParse da invariante lida com os dois
        return double.TryParse(numero, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor) ? valor : null;
    }

    private static string TextoSemAcento(string s) =>
        new(s.Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>A tabela como está, renderizada como uma biblioteca com um item por linha — a ponte entre as duas formas.</summary>
    public static CompositionLibrary ParaBiblioteca(IEnumerable<Linha> linhas)
    {
        var biblioteca = new CompositionLibrary();
        foreach (var l in linhas)
            if (l.Preco is { } valor)
                biblioteca.Acrescentar(new Composition
                {
                    Id = l.Codigo,
                    Descricao = l.Descricao,
                    Unidade = l.Unidade.Length > 0 ? l.Unidade : "un",
                    Fonte = Fonte,
                    Componentes =
                    [
                        // O item é uma composição de um componente só, do tipo "produto" a preço fixo.
                        new CompositionItem
                        {
                            Codigo = l.Codigo, Tipo = "produto", Descricao = l.Descricao,
                            Unidade = l.Unidade.Length > 0 ? l.Unidade : "un", CustoUnitario = valor, Quantidade = 1,
                        },
                    ],
                });
        return biblioteca;
    }

    public sealed record Linha(string Codigo, string Descricao, string Unidade, double? Preco);
}

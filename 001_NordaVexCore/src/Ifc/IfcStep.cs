using System.Globalization;
using System.Text;

namespace NordaVex.Core.Ifc;

/// <summary>
/// Escrita do formato STEP que o IFC usa por baixo. Cada coisa ganha uma linha
/// <c>#12=IFCWALL(...);</c> e as referências entre elas são esses números.
/// </summary>
public sealed class IfcStep
{
    /// <summary>Valor ausente. Não é o mesmo que espaço.</summary>
    public const string Indefinido = "$";

    /// <summary>Booleano, lógico ou enumeração têm pontos dos dois lados.</summary>
    public const string Verdadeiro = ".T.";

    private const string Alfabeto =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    private readonly StringBuilder _dados = new();
    private int _proximo;

    /// <summary>Quantas linhas estão no arquivo. O primeiro número é o 1.</summary>
    public int Instancias => _proximo;

    /// <summary>Coloca uma instância e devolve seu identificador, com o <c>#</c>.</summary>
    public string Escrever(string tipo, params string[] atributos)
    {
        // Numbering starts at #1 and only grows, so every identifier returned stays valid for
        // later references.
        var id = "#" + (++_proximo).ToString(CultureInfo.InvariantCulture);
        _dados.Append(id).Append('=').Append(tipo).Append('(')
            .Append(string.Join(",", atributos)).Append(");").Append('\n');
        return id;
    }

    /// <summary>
    /// Monta o envelope inteiro: cabeçalho com descrição, nome do arquivo e
    /// schema, e depois a seção de dados.
    /// </summary>
    public string Montar(string nomeDoArquivo, string autor,
                         string organizacao, string versao)
    {
        var s = new StringBuilder();
        s.Append("ISO-10303-21;\n");
        s.Append("HEADER;\n");
        s.Append("FILE_DESCRIPTION((").Append(Texto("ViewDefinition [CoordinationView]"))
            .Append("),'2;1');\n");
        s.Append("FILE_NAME(")
            .Append(Texto(nomeDoArquivo)).Append(',')
            .Append(Texto(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture))).Append(',')
            .Append("(").Append(Texto(autor)).Append("),")
            .Append("(").Append(Texto(organizacao)).Append("),")
            .Append(Texto("NordaVex")).Append(',')
            .Append(Texto("NordaVex " + versao)).Append(',')
            .Append(Texto("")).Append(");\n");
        s.Append("FILE_SCHEMA(('IFC4'));\n");
        s.Append("ENDSEC;\n");
        s.Append("DATA;\n");
        // Instances go out in the order they were written; Montar can run more than once, since it
        // reads _dados without clearing it.
        s.Append(_dados);
        s.Append("ENDSEC;\n");
        s.Append("END-ISO-10303-21;\n");
        return s.ToString();
    }

    /// <summary>
    /// Cadeia de caracteres. Aspas viram duas aspas, a barra vira duas barras.
    /// Fora do alfabeto imprimível, sai no código de página <c>\X2\...\X0\</c>.
    /// </summary>
    public static string Texto(string? valor)
    {
        if (valor is null) return Indefinido;
        var s = new StringBuilder("'");
        var emPagina = false;
        foreach (var c in valor)
        {
            // Only printable ASCII is copied literally; anything else opens a \X2\ block, which is
            // closed at the first printable character or at the end.
            if (c >= ' ' && c <= '~')
            {
                if (emPagina) { s.Append(@"\X0\"); emPagina = false; }
                if (c == '\'') s.Append("''");
                else if (c == '\\') s.Append(@"\\");
                else s.Append(c);
                continue;
            }
            if (!emPagina) { s.Append(@"\X2\"); emPagina = true; }
            // Each UTF-16 unit becomes four hex digits, so "ç" becomes \X2\00E7\X0\ and surrogate
            // pairs go out as two units.
            s.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }
        if (emPagina) s.Append(@"\X0\");
        return s.Append('\'').ToString();
    }
    /// <summary>
    /// Número real do STEP. O formato exige o ponto: <c>1.</c> não é igual a
    /// <c>1</c>, e a leitura do IFC distingue um do outro. Sem isso o número
    /// sai como inteiro. NaN e infinito saem como zero.
    /// </summary>
    public static string Real(double valor)
    {
        if (double.IsNaN(valor) || double.IsInfinity(valor)) valor = 0;
        // At most 12 decimals: 2.5 gives "2.5", 3 gives "3" and then "3.", and 1e-13 rounds to
        // "0".
        var s = valor.ToString("0.############", CultureInfo.InvariantCulture);
        return s.Contains('.') ? s : s + ".";
    }

    public static string Inteiro(int valor) => valor.ToString(CultureInfo.InvariantCulture);

    public static string Lista(params IEnumerable<string> itens) =>
        "(" + string.Join(",", itens) + ")";

    public static string Enumeracao(string valor) => "." + valor + ".";

    /// <summary>
    /// GUID do IFC vai em 22 caracteres sobre um alfabeto de 64. Três bytes do
    /// GUID entram em quatro caracteres, e o primeiro entra em dois sozinho.
    /// O Guid do .NET guarda os três primeiros grupos em outra ordem de bytes,
    /// então eles trocam de lado antes de virar texto.
    /// </summary>
    public static string GuidIfc(Guid guid)
    {
        // ToByteArray stores the first three GUID groups little-endian; the reordering below puts
        // all sixteen bytes in the order the GUID's hex text is read.
        var b = guid.ToByteArray();
        var ordenado = new byte[16]
        {
            b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6],
            b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15],
        };
        var saida = new StringBuilder(22);
        // The first byte alone makes 2 characters, and the 15 left make five triples of 4
        // characters each, so 2 + 5·4 = 22.
        Acrescentar(saida, ordenado[0], 2);
        // i runs 1, 4, 7, 10, 13, so i + 2 peaks at 15 and never reads past the array.
        for (var i = 1; i < 16; i += 3)
        {
            var trio = (uint)ordenado[i] << 16 | (uint)ordenado[i + 1] << 8 | ordenado[i + 2];
            Acrescentar(saida, trio, 4);
        }
        return saida.ToString();
    }

    private static void Acrescentar(StringBuilder saida, uint valor, int quantos)
    {
        var digitos = new char[quantos];
        // Digits fill from the right, so the most significant base-64 digit comes first; values
        // too big for the width lose their high digits.
        for (var i = quantos - 1; i >= 0; i--)
        {
            digitos[i] = Alfabeto[(int)(valor % 64)];
            valor /= 64;
        }
        saida.Append(digitos);
    }
}

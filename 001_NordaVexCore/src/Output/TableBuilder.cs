using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Output;

/// <summary>
/// Uma tabela simples: sai como uma grade de entidades comuns (linhas + textos).
/// </summary>
public sealed class TableSpec
{
    /// <summary>Maior número de colunas entre cabeçalho e linhas.</summary>
    public int Colunas =>
        Math.Max(Cabecalho.Count, Linhas.Count > 0 ? Linhas.Max(l => l.Count) : 0);

    public List<string> Cabecalho { get; } = [];
    public List<List<string>> Linhas { get; } = [];

    /// <summary>Larguras das colunas em mm. Vazia = calcula pelo texto.</summary>
    public List<double> Larguras { get; } = [];

    public double AlturaDaLinha { get; set; } = 8;
    public double AlturaDoTexto { get; set; } = 2.5;
}

public static class TableBuilder
{
    // Margem interna, em proporção da altura do texto.
    private const double Recuo = 0.4;

    /// <summary>
    /// A grade, a partir do canto superior esquerdo.
    /// </summary>
    public static List<Entity> Build(TableSpec tabela, Point2 cantoSuperiorEsquerdo, Layer camada)
    {
        var saida = new List<Entity>();
        int colunas = tabela.Colunas;
        // The header counts as one extra row only when it has cells.
        int linhas = tabela.Linhas.Count + (tabela.Cabecalho.Count > 0 ? 1 : 0);
        // With no columns or no rows, the result is an empty list and no grid is drawn.
        if (colunas == 0 || linhas == 0) return saida;

        double[] colunasLarguras = Larguras(tabela, colunas);
        double larguraTotal = colunasLarguras.Sum();
        double alturaTotal = linhas * tabela.AlturaDaLinha;
        double x0 = cantoSuperiorEsquerdo.X, y0 = cantoSuperiorEsquerdo.Y;

        // Linhas horizontais (cheias).
        for (int l = 0; l <= linhas; l++)
        {
            // Rows grow downward from the top-left corner, so y decreases.
            double y = y0 - l * tabela.AlturaDaLinha;
            saida.Add(Linha(camada, new Point2(x0, y), new Point2(x0 + larguraTotal, y)));
        }
        // Linhas verticais.
        double x = x0;
        for (int c = 0; c <= colunas; c++)
        {
            saida.Add(Linha(camada, new Point2(x, y0), new Point2(x, y0 - alturaTotal)));
            // colunas + 1 vertical lines, but only colunas widths; the guard stops the last step
            // from reading past the array.
            if (c < colunas) x += colunasLarguras[c];
        }

        // Textos: cabeçalho primeiro (se houver), depois os dados.
        int linha = 0;
        if (tabela.Cabecalho.Count > 0)
        {
            Escrever(saida, tabela, tabela.Cabecalho, colunasLarguras, x0, y0, linha, camada);
            linha++;
        }
        foreach (var l in tabela.Linhas)
        {
            Escrever(saida, tabela, l, colunasLarguras, x0, y0, linha, camada);
            linha++;
        }
        return saida;
    }

    private static double[] Larguras(TableSpec tabela, int colunas)
    {
        var larguras = new double[colunas];
        for (int c = 0; c < colunas; c++)
        {
            // A width of zero or near zero in Larguras counts as not given and falls back to the
            // text-based width.
            if (c < tabela.Larguras.Count && tabela.Larguras[c] > 1e-9)
                larguras[c] = tabela.Larguras[c];
            else
            {
                // Pelo texto: o texto mais longo da coluna c.
                int maior = c < tabela.Cabecalho.Count ? tabela.Cabecalho[c].Length : 0;
                foreach (var l in tabela.Linhas)
                    if (c < l.Count) maior = Math.Max(maior, l[c].Length);
                // Uma letra média ocupa ~0,7 da altura, mais um recuo de cada lado.
                larguras[c] = Math.Max(maior * tabela.AlturaDoTexto * 0.7
                    + tabela.AlturaDoTexto * Recuo * 2, tabela.AlturaDoTexto * 3);
            }
        }
        return larguras;
    }

    private static void Escrever(List<Entity> saida, TableSpec tabela, List<string> celulas,
        double[] larguras, double x0, double y0, int linha, Layer camada)
    {
        double x = x0;
        // y is the bottom of row `linha`; the text baseline is centred between it and the top of
        // the row.
        double y = y0 - (linha + 1) * tabela.AlturaDaLinha;
        double dx = tabela.AlturaDoTexto * Recuo;
        // Texto centrado na altura da linha.
        double yCentral = y + (tabela.AlturaDaLinha - tabela.AlturaDoTexto) / 2;
        for (int c = 0; c < larguras.Length; c++)
        {
            // Blank or missing cells don't produce text, but x still advances by the column width,
            // which keeps the columns aligned.
            if (c < celulas.Count && !string.IsNullOrWhiteSpace(celulas[c]))
            {
                saida.Add(new TextEntity
                {
                    Layer = camada,
                    Color = camada.Color,
                    Value = celulas[c],
                    Position = new Point2(x + dx, yCentral),
                    Height = tabela.AlturaDoTexto
                });
            }
            x += larguras[c];
        }
    }

    private static LineEntity Linha(Layer camada, Point2 a, Point2 b)
        => new() { Layer = camada, Color = camada.Color, Start = a, End = b };
}

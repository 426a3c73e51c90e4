/*
 * Measures and rasterizes PDF pages through Windows.Data.Pdf and returns synchronous results from
 * its asynchronous calls. Medir and Rasterizar both open the file with Abrir, turn the 1-based
 * page number into a clamped index with Indice, and run their async body through SemContexto.
 * SemContexto blocks until that body finishes and turns any exception into default. As a result, a
 * failed Medir yields an all-zero PdfPageSize, whose Valido is false, and a failed Rasterizar
 * yields null.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using SkiaSharp;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace NordaVex.App;

public readonly record struct PdfPageSize(double LarguraEmPontos, double AlturaEmPontos, int Paginas)
{
    /// <summary>
    /// Only the dimensions are checked; Paginas is ignored.
    /// </summary>
    public bool Valido => LarguraEmPontos > 0 && AlturaEmPontos > 0;
}

public static class PdfRaster
{
    /// <summary>
    /// PdfPage.Size is in 1/96-inch units, and 72/96 converts them to points, so a width of 816
    /// becomes 612 pt.
    /// </summary>
    private const double PontosPorDip = 0.75;

    public static bool EhPdf(string? caminho) =>
        caminho != null && caminho.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    public static PdfPageSize Medir(string caminho, int pagina = 1) =>
        SemContexto(async () =>
        {
            var documento = await Abrir(caminho).ConfigureAwait(false);
            using var folha = documento.GetPage(Indice(pagina, documento.PageCount));
            return new PdfPageSize(folha.Size.Width * PontosPorDip, folha.Size.Height * PontosPorDip, (int)documento.PageCount);
        });

    public static SKImage? Rasterizar(string caminho, int pagina, int larguraMaxima)
    {
        var dados = SemContexto(async () =>
        {
            var documento = await Abrir(caminho).ConfigureAwait(false);
            using var folha = documento.GetPage(Indice(pagina, documento.PageCount));
            // The 1e-9 floor keeps a zero-width page from dividing by zero.
            double proporcao = folha.Size.Height / Math.Max(folha.Size.Width, 1e-9);
            // Portrait pages are narrowed so that their height lands near larguraMaxima. For
            // example, with 1000 and a 612×792 page the ratio is 1.294 and the width becomes 772.
            // A larguraMaxima of zero or less still gives a width of 1.
            uint largura = (uint)Math.Max(1d, Math.Min(larguraMaxima, proporcao > 1d ? larguraMaxima / proporcao : larguraMaxima));
            using var memoria = new InMemoryRandomAccessStream();
            await folha.RenderToStreamAsync(memoria, new PdfPageRenderOptions { DestinationWidth = largura }).AsTask().ConfigureAwait(false);
            var bytes = new byte[memoria.Size];
            using var leitor = new DataReader(memoria.GetInputStreamAt(0));
            await leitor.LoadAsync((uint)memoria.Size).AsTask().ConfigureAwait(false);
            leitor.ReadBytes(bytes);
            return bytes;
        });
        if (dados is null)
            return null;
        using var bitmap = SKBitmap.Decode(dados);
        return bitmap is not null ? SKImage.FromBitmap(bitmap) : null;
    }

    private static async Task<PdfDocument> Abrir(string caminho)
    {
        var arquivo = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(caminho)).AsTask().ConfigureAwait(false);
        return await PdfDocument.LoadFromFileAsync(arquivo).AsTask().ConfigureAwait(false);
    }

    /// <summary>
    /// Converts the 1-based page to a 0-based index clamped to [0, total-1], with an empty document
    /// treated as one page. For example, page 5 of 3 gives 2 and page 0 gives 0.
    /// </summary>
    private static uint Indice(int pagina, uint total) =>
        (uint)Math.Clamp(pagina - 1, 0, (int)Math.Max(total, 1u) - 1);

    /// <summary>
    /// Task.Run moves the work onto the thread pool, so the ConfigureAwait(false) continuations
    /// never need the blocked calling thread.
    /// </summary>
    private static T? SemContexto<T>(Func<Task<T>> trabalho)
    {
        try
        {
            return Task.Run(trabalho).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return default;
        }
    }
}

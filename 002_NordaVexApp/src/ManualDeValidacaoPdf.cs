using System.Diagnostics;
using NordaVex.Structural.Validacao;

namespace NordaVex.App.Structural;

/// <summary>
/// O manual de validação do RaltaVik em PDF: a bateria de casos de
/// <see cref="ManualDeValidacao"/> rodada agora, escrita como os memoriais (<see cref="MemorialPdf"/>).
/// Serve à janela do galpão e ao modo sem janela <c>manual-de-validacao</c>.
/// </summary>
public static class ManualDeValidacaoPdf
{
    /// <summary>
    /// Grava o manual em <paramref name="caminho"/> e, com <paramref name="abrir"/>, abre o PDF no
    /// leitor do Windows. Devolve quantos casos ficaram fora da tolerância (o arquivo sai mesmo assim).
    /// </summary>
    public static int Gravar(string caminho, bool abrir = true)
    {
        var resultados = ManualDeValidacao.RodarTodos();
        MemorialPdf.Gravar(ManualDeValidacao.ComoDocumento(resultados: resultados), caminho);
        if (abrir)
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        return resultados.Count(r => !r.Passa);
    }
}

using System.IO;
using System.Text;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

/// <summary>
/// Os dados do escritório — nome, responsável, registro, contato. Uma vez
/// informados, viram o <i>default</i> do carimbo de todos os desenhos.
///
/// <para>O arquivo fica em <c>%APPDATA%\NordaVex\escritorio.json</c>. Se não
/// existe, o NordaVex usa o padrão: os dados da autora numa licença interna,
/// dados em branco nas demais. Quem configurar os seus próprios dados passa a
/// assinar com eles, e pode <i>zerar</i> o arquivo para voltar ao padrão.</para>
///
/// <para>É por máquina, não por projeto: o dono do escritório preenche uma vez
/// e recebe desenhos assinados o ano inteiro, sem se lembrar de levar nada
/// consigo.</para>
/// </summary>
internal static class Escritorio
{
    /// <summary>
    /// The same file that Preenchido checks for existence; removing it is what brings back Padrao.
    /// </summary>
    public static string Caminho => Path.Combine(AppSettings.Pasta, "escritorio.json");

    /// <summary>A planilha de preços do escritório, em <c>%APPDATA%\NordaVex\</c>.</summary>
    public static string CaminhoDaPlanilha =>
        Path.Combine(AppSettings.Pasta, "precos-do-escritorio.csv");

    /// <summary>Os dados do escritório atual: os que ele informou, ou o padrão.</summary>
    public static DadosDoEscritorio Atual
    {
        get
        {
            // Any read or parse failure, including a file locked mid-write, falls back to Padrao
            // instead of reaching the caller.
            try
            {
                // A file that exists but yields null from DeJson is treated like a missing one.
                if (File.Exists(Caminho) &&
                    DadosDoEscritorio.DeJson(File.ReadAllText(Caminho)) is { } d)
                    return d;
            }
            catch (Exception) { /* sem escritório, o padrão */ }

            // Evaluated on every read, so a license change takes effect without restarting.
            return Padrao;
        }
    }

    /// <summary>
    /// O padrão de um técnico que nunca preencheu os dados do escritório:
    /// numa licença interna, os dados da autora do NordaVex; nas demais, dados
    /// em branco. Uma vez preenchidos os próprios, estes somem — e dá para
    /// <i>zerar</i> o <c>escritorio.json</c> para voltar ao padrão.
    /// </summary>
    public static DadosDoEscritorio Padrao =>
        Licenca.Licenciamento.Atual.Interno
            ? DadosDoEscritorio.DaFlex
            : DadosDoEscritorio.Vazio;

    /// <summary>Se já foi preenchido (não exibe a orientação no Gerenciar).</summary>
    public static bool Preenchido => File.Exists(Caminho);

    /// <summary>Grava os dados. <c>null</c> se conseguiu.</summary>
    public static string? Gravar(DadosDoEscritorio dados)
    {
        try
        {
            // Creates the folder first so the first save on a fresh machine does not fail.
            Directory.CreateDirectory(AppSettings.Pasta);
            // UTF-8 without BOM, so the JSON starts with the opening brace.
            File.WriteAllText(Caminho, dados.ParaJson(), new UTF8Encoding(false));
            return null;
        }
        catch (Exception e)
        {
            // Errors come back as text rather than exceptions, so the edit window can show them.
            return "Não deu para gravar os dados do escritório: " + e.Message;
        }
    }

    /// <summary>
    /// Copia o logotipo escolhido para a pasta do app. A edição só grava um
    /// <i>caminho</i> (<c>DadosDoEscritorio.Logo</c>): se apontasse para a pasta
    /// <c>Downloads</c> do técnico, mudar de máquina ou apagar o arquivo deixaria
    /// o escritório sem logotipo, e sem explicação. Aqui ele passa a morar
    /// <i>dentro</i> do NordaVex.
    /// </summary>
    /// <returns>
    /// O caminho da cópia dentro de <c>%APPDATA%\NordaVex</c>, ou <c>null</c> com
    /// <c>erro</c> preenchido se o arquivo não for uma imagem.
    /// </returns>
    public static (string? caminho, string? erro) CopiarLogo(string origem)
    {
        // The extension is lowercased so "LOGO.PNG" gets the same checks and the same destination
        // name as "logo.png".
        var ext = Path.GetExtension(origem).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            return (null, "O logotipo precisa ser uma imagem PNG, JPG ou BMP.");

        try
        {
            // Confere que o arquivo é de fato uma imagem — não copia qualquer coisa.
            using (var bmp = SkiaSharp.SKBitmap.Decode(origem))
            {
                // Decode returns null for content that is not an image even when the extension
                // looked right; the decoded bitmap is only used for this check.
                if (bmp is null)
                    return (null, "Este arquivo não abriu como imagem.");
            }

            Directory.CreateDirectory(AppSettings.Pasta);
            // The destination keeps the source extension, e.g. "logo-do-escritorio.jpg", so only
            // one name per format exists.
            var destino = Path.Combine(AppSettings.Pasta, "logo-do-escritorio" + ext);

            // Cada vez pode ser um formato diferente (PNG e depois JPG). Sem
            // isto, a pasta acumulava os dois, e não se sabia qual era o atual.
            foreach (var velho in Directory.EnumerateFiles(
                         AppSettings.Pasta, "logo-do-escritorio.*"))
                if (!string.Equals(velho, destino, StringComparison.OrdinalIgnoreCase))
                    File.Delete(velho);

            // Picking the copy that already lives in the app folder would make the file a copy of
            // itself; that case skips the copy and just returns the path.
            if (!string.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino),
                    StringComparison.OrdinalIgnoreCase))
                File.Copy(origem, destino, overwrite: true);

            // The caller must save this path into DadosDoEscritorio.Logo; nothing is recorded
            // here.
            return (destino, null);
        }
        catch (Exception e)
        {
            return (null, "Não deu para copiar o logotipo: " + e.Message);
        }
    }

    /// <summary>Aplica os dados do escritório sobre o carimbo.</summary>
    public static TitleBlockData NoCarimbo(TitleBlockData d)
    {
        // Atual reads the file from disk, so each call reflects the latest save.
        var e = Atual;
        return d with
        {
            Empresa     = e.Nome,
            Responsavel = d.Responsavel.Trim().Length > 0 ? d.Responsavel : e.ResponsavelComRegistro,
            // O técnico pode já ter escolhido um logotipo no carimbo; se não, o
            // do escritório. Sem isto o carimbo saía sempre sem logo.
            Logo = d.Logo ?? MedirLogo(e),
        };
    }

    /// <summary>
    /// O logotipo do escritório, com a proporção de aspecto certa — ou
    /// <c>null</c> se não há logotipo, o arquivo sumiu ou não é uma imagem.
    /// </summary>
    internal static LogoDoCarimbo? MedirLogo(DadosDoEscritorio e)
    {
        // An empty or whitespace Logo means no logo, not an error.
        var caminho = e.Logo.Trim();
        if (caminho.Length == 0 || !File.Exists(caminho)) return null;
        try
        {
            // Lê só o cabeçalho da imagem — não decodifica os pixels, que numa
            // foto grande são dezenas de MB, lidos a cada desenho salvo só para
            // saber a proporção.
            using var stream = File.OpenRead(caminho);
            // Create returns null for unreadable formats, which falls to the check below.
            using var codec = SkiaSharp.SKCodec.Create(stream);
            // A zero width or height would make the aspect ratio undefined, so it counts as no
            // logo.
            if (codec is not { Info.Width: > 0, Info.Height: > 0 } codecComInfo) return null;
            return new LogoDoCarimbo(caminho, codecComInfo.Info.Width, codecComInfo.Info.Height);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Aplica os dados do escritório sobre o carimbo <b>NaviScore</b>,
    /// preenchendo empresa, responsável e registro que estiverem em branco.
    /// </summary>
    public static VellazaTitleBlockData NoCarimbo(VellazaTitleBlockData d)
    {
        // Unlike the other overload, Empresa is filled only when blank here.
        var e = Atual;
        return d with
        {
            // Preenche o que está em branco, sem desfazer o que a janela já
            // escreveu a partir da mesma fonte minutos antes.
            Empresa = d.Empresa.Trim().Length > 0 ? d.Empresa : e.Nome,
            ResponsavelProjeto = d.ResponsavelProjeto.Trim().Length > 0
                ? d.ResponsavelProjeto : e.Responsavel,
            CauRrtProjeto = d.CauRrtProjeto.Trim().Length > 0
                ? d.CauRrtProjeto : e.Registro,
        };
    }

    /// <summary>A planilha de preços do escritório, já lida (vazia se não foi importada).</summary>
    public static List<PlanilhaDePrecos.Linha> LinhasDaPlanilha()
    {
        try
        {
            // Import always rewrites this file, so reading it back needs no other encoding; the
            // warnings from Ler are discarded.
            return File.Exists(CaminhoDaPlanilha)
                ? PlanilhaDePrecos.Ler(File.ReadAllText(CaminhoDaPlanilha, Encoding.UTF8)).Linhas
                : [];
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Os itens da planilha no vocabulário que o quantitativo entende — a
    /// mesma tela do Gerenciar que mostra quantos preços há também tem que
    /// cobrar por eles, senão fica um número bonito e a conta em branco.
    /// </summary>
    public static CompositionLibrary BibliotecaDaPlanilha()
        => PlanilhaDePrecos.ParaBiblioteca(LinhasDaPlanilha());

    /// <summary>
    /// Lê a planilha escolhida e a guarda no lugar do programa. A cópia dentro de
    /// <c>%APPDATA%\NordaVex</c> é o que faz o arquivo do Downloads ser apagado
    /// depois sem o NordaVex perder os preços.
    /// </summary>
    public static (bool ok, string mensagem) ImportarPlanilha(string origem)
    {
        // Any failure reading the source leaves the previously imported spreadsheet untouched.
        try
        {
            var (linhas, avisos) = PlanilhaDePrecos.Ler(File.ReadAllText(origem, Encoding.UTF8));
            // Only positive prices count; zero or missing prices do not make the spreadsheet worth
            // saving.
            var comPreco = linhas.Count(l => l.Preco is > 0);
            // Sem nenhum preço a planilha não serve para orçar — gravar assim só
            // sobrescreveria, sem aviso, a que estava importada.
            if (comPreco == 0)
                return (false, "Nenhuma linha desta planilha tem preço. Preencha a coluna "
                    + "\"Preço (R$)\" e importe de novo."
                    + (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos.Take(10)) : ""));

            // The file is written back through Escrever rather than copied, so the stored copy is
            // always in the program's own format.
            Directory.CreateDirectory(AppSettings.Pasta);
            // O BOM, para o Excel reconhecer os acentos quando a equipe abrir este CSV.
            File.WriteAllText(CaminhoDaPlanilha,
                PlanilhaDePrecos.Escrever(linhas), new UTF8Encoding(true));

            // Example: 40 rows with 32 priced gives "40 item(ns) importado(s), 32 com preço.".
            var msg = $"{linhas.Count} item(ns) importado(s), {comPreco} com preço.";
            // At most 10 warnings are listed; with 14 the message ends "… e mais 4.".
            if (avisos.Count > 0)
                msg += "\n\n" + avisos.Count + " aviso(s):\n"
                    + string.Join("\n", avisos.Take(10))
                    + (avisos.Count > 10 ? $"\n… e mais {avisos.Count - 10}." : "");
            return (true, msg);
        }
        catch (Exception e) { return (false, "Não deu para ler a planilha: " + e.Message); }
    }

    /// <summary>
    /// Grava a planilha do escritório, com os itens do desenho que <i>ainda não
    /// estão nela</i> adicionados ao fim — nunca substituindo um código que o
    /// escritório já tem, seja manual ou importado. Assim quem importou uma
    /// planilha própria encontra no arquivo também os insumos do desenho.
    /// </summary>
    /// <returns>
    /// Um aviso, ou <c>null</c> se gravou limpo. Um erro de escrita vira aviso
    /// em vez de derrubar quem chamou.
    /// </returns>
    public static string? ExportarPlanilha(
        string destino, IEnumerable<PlanilhaDePrecos.Linha> itensDoDesenho)
    {
        try
        {
            // Starts from the stored spreadsheet; with none imported, the export holds only the
            // drawing's items.
            var linhas = LinhasDaPlanilha();
            // Codes are compared ignoring case, so "ab-1" in the drawing does not duplicate "AB-1"
            // in the spreadsheet.
            var codigos = new HashSet<string>(
                linhas.Select(l => l.Codigo), StringComparer.OrdinalIgnoreCase);

            // Add also guards against the drawing repeating the same code twice.
            foreach (var item in itensDoDesenho)
                // Um código que a planilha já tem fica como está: o programa não
                // adota o preço do quantitativo por você no escuro.
                if (item.Codigo.Trim().Length > 0 && codigos.Add(item.Codigo))
                    linhas.Add(item);

            // With BOM, like the imported copy, for Excel.
            File.WriteAllText(destino,
                PlanilhaDePrecos.Escrever(linhas), new UTF8Encoding(true));
            return null;
        }
        catch (Exception e) { return "Não deu para gravar a planilha: " + e.Message; }
    }

    /// <summary>
    /// Absence of the file is what LinhasDaPlanilha treats as no spreadsheet.
    /// </summary>
    public static void RemoverPlanilha()
    {
        try { if (File.Exists(CaminhoDaPlanilha)) File.Delete(CaminhoDaPlanilha); }
        catch (Exception) { /* melhor deixar do que derrubar a janela */ }
    }
}

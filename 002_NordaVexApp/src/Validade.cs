using System.Globalization;
using System.IO;

using Microsoft.Win32;

namespace NordaVex.App;

/// <summary>O que a conta da validade quer dizer.</summary>
public enum SituacaoDaValidade
{
    /// <summary>Versão oficial: sem limite.</summary>
    SemLimite,
    /// <summary>Versão de teste dentro do prazo.</summary>
    Valida,
    /// <summary>O prazo acabou: o programa abre só como visualizador.</summary>
    Expirada,
    /// <summary>O relógio do computador voltou: a conta não vale até acertar.</summary>
    RelogioVoltou
}

/// <summary>O resultado da conta, já falado: o que dizer e se é para bloquear.</summary>
public sealed record ResultadoDaValidade(SituacaoDaValidade Situacao, DateTime? Expira, int DiasRestantes)
{
    /// <summary>True quando o programa abre só como visualizador (expirou ou relógio voltou).</summary>
    public bool Bloqueia => Situacao is SituacaoDaValidade.Expirada or SituacaoDaValidade.RelogioVoltou;
}

/// <summary>A validade da versão de teste, em dois lugares: validade.json (o prazo e a data de partida) e o registro do Windows (primeiro e último uso). Mexer no relógio não renova o prazo: o programa guarda o último uso e avisa quando o relógio volta. A conta em si recebe tudo por parâmetro.</summary>
internal static class ValidadeDeTeste
{
    /// <summary>Onde ficam o primeiro e o último uso, no registro deste usuário.</summary>
    private const string ChaveDoRegistro = @"Software\NordaVex\Teste";

    /// <summary>A conta, separada da máquina: dias ausente ou zero é versão oficial; o início é o mais antigo entre instalado_em e o primeiro uso, ou hoje se não há nenhum; o relógio mais de um dia atrás do último uso é RelogioVoltou; passou do prazo é Expirada.</summary>
    internal static ResultadoDaValidade Avaliar(DateTime agora, int? dias, DateTime? instaladoEm,
        DateTime? primeiroUsoNoRegistro, DateTime? ultimoUso)
    {
        // DiasRestantes at int.MaxValue keeps the seven-day warning in Mensagem from ever firing
        // for SemLimite.
        if (dias is null or <= 0) return new ResultadoDaValidade(SituacaoDaValidade.SemLimite, null, int.MaxValue);

        var hoje = agora.Date;
        var candidatos = new List<DateTime>();
        if (instaladoEm is { } inst) candidatos.Add(inst.Date);
        if (primeiroUsoNoRegistro is { } primeiro) candidatos.Add(primeiro.Date);
        // The earlier date wins, so a later date in either source does not move the start forward.
        var inicio = candidatos.Count > 0 ? candidatos.Min() : hoje;

        var expira = inicio.AddDays(dias.Value);
        // With 30 days from day D, expira is D+30. On D+30 there are 0 days left and it is still
        // Valida; on D+31 it is Expirada with −1.
        var diasRestantes = (expira - hoje).Days;

        // There is one day of slack: with last use on day U, day U−1 passes and U−2 is
        // RelogioVoltou. This is checked before expiry, so a rolled-back clock reports
        // RelogioVoltou even when the term is over.
        if (ultimoUso is { } ultimo && hoje < ultimo.Date.AddDays(-1))
            return new ResultadoDaValidade(SituacaoDaValidade.RelogioVoltou, expira, diasRestantes);
        if (hoje > expira)
            return new ResultadoDaValidade(SituacaoDaValidade.Expirada, expira, diasRestantes);
        return new ResultadoDaValidade(SituacaoDaValidade.Valida, expira, diasRestantes);
    }

    /// <summary>O texto da validade.json por expressão regular, sem outra biblioteca só para isto.</summary>
    internal static (int? Dias, DateTime? InstaladoEm) LerArquivo(string texto)
    {
        int? dias = null;
        DateTime? instalado = null;
        // Only digits match, so a negative value is never read. A number too large for int fails
        // TryParse and leaves dias null, which means no limit.
        var m = System.Text.RegularExpressions.Regex.Match(texto, @"""dias""\s*:\s*(\d+)");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var d)) dias = d;
        // The first match anywhere in the text wins, nested objects included.
        var mt = System.Text.RegularExpressions.Regex.Match(texto, @"""instalado_em""\s*:\s*""(\d{4}-\d{2}-\d{2})""");
        if (mt.Success && DateTime.TryParseExact(mt.Groups[1].Value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dOk)) instalado = dOk;
        return (dias, instalado);
    }

    /// <summary>A validade de agora: lê a validade.json, lê e regrava o registro do Windows (o primeiro e o último uso) e roda o resultado pela conta separada. Sem validade.json, ou com falha de disco ou de registro, não há limite.</summary>
    internal static ResultadoDaValidade Verificar()
    {
        try
        {
            var caminho = Path.Combine(AppContext.BaseDirectory, "validade.json");
            if (!File.Exists(caminho))
                return Avaliar(DateTime.Now, null, null, null, null);
            var (dias, instalado) = LerArquivo(File.ReadAllText(caminho));

            var agora = DateTime.Now;
            var primeiro = LerDoRegistro("PrimeiroUso");
            var ultimo = LerDoRegistro("UltimoUso");
            // The evaluation runs before the writes, so a first run uses the registry as it was,
            // with no first or last use yet.
            var resultado = Avaliar(agora, dias, instalado, primeiro, ultimo);

            // Só grava quando há o que gravar: no primeiro uso (hoje, ou a data do arquivo se for anterior) e quando o dia avança. O último uso nunca retrocede, e com ele a própria conta pega o relógio que voltou.
            if (primeiro == null) GravarNoRegistro("PrimeiroUso", instalado is { } i && i.Date < agora.Date ? i : agora);
            // UltimoUso only moves forward. A run with the clock behind leaves it alone, so the
            // next run sees the rollback again.
            if (ultimo == null || agora.Date > ultimo.Value.Date) GravarNoRegistro("UltimoUso", agora);

            return resultado;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new ResultadoDaValidade(SituacaoDaValidade.SemLimite, null, int.MaxValue);
        }
    }

    /// <summary>Lê uma data certa (aaaa-mm-dd) do registro do Windows, nulo se não há ou se não é uma data válida.</summary>
    private static DateTime? LerDoRegistro(string nome)
    {
        using var chave = Registry.CurrentUser.OpenSubKey(ChaveDoRegistro);
        // A value that is not a string, or not a valid date, reads as absent, and Verificar then
        // writes it afresh.
        if (chave?.GetValue(nome) is not string texto) return null;
        return DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
            ? v : null;
    }

    /// <summary>Grava uma data no registro (aaaa-mm-dd).</summary>
    private static void GravarNoRegistro(string nome, DateTime valor)
    {
        using var chave = Registry.CurrentUser.CreateSubKey(ChaveDoRegistro);
        chave.SetValue(nome, valor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>A fala da situação: nos últimos sete dias do prazo vale o aviso, antes disso é silêncio.</summary>
    internal static string Mensagem(ResultadoDaValidade r) => r.Situacao switch
    {
        SituacaoDaValidade.Expirada =>
            $"Esta versão de teste do NordaVex venceu em {r.Expira:dd/MM/yyyy}.\n\n" +
            "Peça uma versão nova à Vértice Sistemas. " +
            "Os seus desenhos continuam onde estão e abrem normalmente em outro CAD.",

        SituacaoDaValidade.RelogioVoltou =>
            "O relógio do Windows está atrás da última vez em que o NordaVex foi usado. " +
            "Acerte a data do computador para continuar.",

        SituacaoDaValidade.Valida when r.DiasRestantes <= 7 =>
            $"Esta versão de teste do NordaVex vale até {r.Expira:dd/MM/yyyy} " +
            $"({(r.DiasRestantes == 0 ? "hoje é o último dia" : $"faltam {r.DiasRestantes} dia(s)")}).",

        _ => ""
    };
}

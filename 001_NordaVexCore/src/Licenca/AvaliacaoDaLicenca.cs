/*
 * Turns a license file, verification keys, this machine's identity, the program version and the
 * last-use time into a Direitos value. Avaliar runs its checks in a fixed order and returns at the
 * first failure through Leitura, whose result carries no modules and so is read-only. Only when
 * every check passes are modules granted and a deadline warning built. DoTesteAntigo applies the
 * same day arithmetic to a bare expiry date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace NordaVex.Core.Licenca;

public static class AvaliacaoDaLicenca
{
    public const int DiasDeAviso = 7;

    public static readonly TimeSpan FolgaDoRelogio = TimeSpan.FromDays(1);

    /// <summary>
    /// The day-level checks drop the time with .Date, so a license stays usable for the whole of
    /// its last day: with ValidaAte on day D, it passes until hoje becomes D+1.
    /// </summary>
    public static Direitos Avaliar(
        DateTime agoraUtc,
        ArquivoDeLicenca? arquivo,
        IReadOnlyDictionary<string, byte[]> chaves,
        string maquina,
        Version versaoDoPrograma,
        DateTime? ultimoUsoUtc)
    {
        // Having no file is not an error here: it gives the free viewer rights with their own
        // message, not an Invalida read-only result.
        if (arquivo is null)
            return Direitos.Visualizador;

        // Conferir gets the whole key dictionary. A null result is reported as altered or corrupt,
        // and Leitura gets null, so no field from the file is shown.
        ConteudoDaLicenca? c = arquivo.Conferir(chaves);
        if (c is null)
            return Leitura(SituacaoDaLicenca.Invalida, null,
                "O arquivo de licença deste computador não é válido (foi alterado, está corrompido ou não veio da Norteval). " +
                "O NordaVex abre em modo leitura. Ative de novo em Minha licença.");

        // A format above 1 blocks editing, but plan and holder are still shown.
        if (c.Formato > 1)
            return Leitura(SituacaoDaLicenca.VersaoAntiga, c,
                "Esta licença é de uma versão mais nova do NordaVex. Atualize o programa para voltar a editar.");

        CultureInfo cultura = CultureInfo.GetCultureInfo("pt-BR");
        DateTime hoje = agoraUtc.Date;

        // The machine check comes before the clock and date checks, so a file from another
        // computer reports OutraMaquina even if it has also expired.
        if (!IdentidadeDaMaquina.Confere(c.Maquina, maquina))
            return Leitura(SituacaoDaLicenca.OutraMaquina, c,
                "Esta licença é de outro computador. O NordaVex abre em modo leitura. " +
                "Para usar aqui, libere o outro computador e ative este em Minha licença " +
                "(a sua assinatura vale em dois computadores).");

        // The one-day FolgaDoRelogio tolerance absorbs small drift: if the last use was at noon,
        // now must be more than 24 hours earlier before the clock counts as having gone back.
        bool relogioVoltou = ultimoUsoUtc.HasValue && agoraUtc < ultimoUsoUtc.Value - FolgaDoRelogio;
        // A default Emitida skips this test instead of comparing against DateTime.MinValue.
        bool antesDeEmitir = c.Emitida != default && agoraUtc < c.Emitida - FolgaDoRelogio;
        if (relogioVoltou || antesDeEmitir)
            return Leitura(SituacaoDaLicenca.RelogioVoltou, c,
                "O relógio do Windows está atrás da data real. " +
                "Acerte a data e a hora do computador para voltar a editar.");

        // An empty or unparsable VersaoMinima sets no minimum. Version compares component by
        // component, so 1.10 is newer than 1.9.
        if (c.VersaoMinima.Length > 0 &&
            Version.TryParse(c.VersaoMinima, out Version? minima) &&
            versaoDoPrograma < minima)
            return Leitura(SituacaoDaLicenca.VersaoAntiga, c,
                $"Esta licença pede o NordaVex {c.VersaoMinima} ou mais novo. Atualize o programa para voltar a editar.");

        // Expiry is checked before the server-check deadline, so an expired license shows the
        // renewal message, not the connect-to-server one.
        if (hoje > c.ValidaAte.Date)
        {
            string nome = NomeDoPlano(c);
            string fim = c.ValidaAte.ToString("dd/MM/yyyy", cultura);
            return Leitura(SituacaoDaLicenca.Vencida, c,
                $"A assinatura {nome} venceu em {fim}. O NordaVex abre em modo leitura: " +
                "os seus desenhos continuam abrindo, imprimindo e exportando. Renove para voltar a editar.");
        }

        if (hoje > c.ConferirAte.Date)
            return Leitura(SituacaoDaLicenca.SemConferir, c,
                "Faz tempo demais que o NordaVex não confere a licença com o servidor. Conecte o computador à internet " +
                "e abra Minha licença → Conferir agora para voltar a editar.");

        // Both counts are zero or more here, because the two checks above already returned when
        // either date was before today. DiasRestantes reports the nearer one: 3 days to expiry and
        // 10 to the check gives 3.
        int diasParaVencer = (c.ValidaAte.Date - hoje).Days;
        int diasParaConferir = (c.ConferirAte.Date - hoje).Days;
        int menosDias = Math.Min(diasParaVencer, diasParaConferir);

        string aviso = "";
        // The expiry warning wins when both dates fall within DiasDeAviso. With 7 days left the
        // text reads "em 7 dias", and with 0 it reads "hoje".
        if (diasParaVencer <= DiasDeAviso)
        {
            string nome = NomeDoPlano(c);
            aviso = c.Teste
                ? $"O teste grátis termina {EmDias(diasParaVencer)} ({c.ValidaAte.ToString("dd/MM/yyyy", cultura)})."
                : $"A assinatura {nome} vence {EmDias(diasParaVencer)} ({c.ValidaAte.ToString("dd/MM/yyyy", cultura)}).";
        }
        else if (diasParaConferir <= DiasDeAviso)
        {
            aviso = "O NordaVex precisa conferir a licença com o servidor " +
                    $"{EmDias(diasParaConferir)}: conecte o computador à internet.";
        }

        // Only this path grants modules, so only here is SomenteLeitura false. Interno is cleared
        // for student licenses even when the file sets it.
        return new Direitos
        {
            Situacao = c.Teste ? SituacaoDaLicenca.Teste : SituacaoDaLicenca.Ativa,
            Modulos = c.ModulosConhecidos(),
            Antecipado = c.AntecipadosConhecidos(),
            Interno = c.Interno && !c.Estudante,
            Estudante = c.Estudante,
            Plano = c.Plano,
            Titular = c.Titular,
            Email = c.Email,
            IdDaLicenca = c.Id,
            ValidaAte = c.ValidaAte.Date,
            ConferirAte = c.ConferirAte.Date,
            DiasRestantes = menosDias,
            Mensagem = aviso,
        };
    }

    /// <summary>
    /// Handles a trial that has only an expiry date. The caller decides relogioVoltou, and that
    /// flag is checked before the date, so a clock set back cannot extend the trial.
    /// </summary>
    public static Direitos DoTesteAntigo(DateTime agoraUtc, DateTime expira, bool relogioVoltou)
    {
        CultureInfo cultura = CultureInfo.GetCultureInfo("pt-BR");

        if (relogioVoltou)
            return new Direitos
            {
                Situacao = SituacaoDaLicenca.RelogioVoltou,
                Plano = "Versão de teste",
                ValidaAte = expira.Date,
                Mensagem = "O relógio do Windows está atrás da última vez em que o NordaVex foi usado. " +
                           "Acerte a data do computador para voltar a editar.",
            };

        // The difference is in calendar days: expiring today gives 0, which is still usable and
        // shown as "hoje é o último dia", and expiring tomorrow gives 1, shown as "faltam 1 dia".
        int diasRestantes = (expira.Date - agoraUtc.Date).Days;

        if (diasRestantes < 0)
            return new Direitos
            {
                Situacao = SituacaoDaLicenca.Vencida,
                Plano = "Versão de teste",
                ValidaAte = expira.Date,
                Mensagem = $"Esta versão de teste do NordaVex venceu em {expira.ToString("dd/MM/yyyy", cultura)}. " +
                           "O programa abre em modo leitura: os seus desenhos continuam abrindo, imprimindo e exportando.",
            };

        return new Direitos
        {
            Situacao = SituacaoDaLicenca.TesteAntigo,
            Modulos = ModulosDeVenda.Todos,
            Plano = "Versão de teste",
            ValidaAte = expira.Date,
            DiasRestantes = diasRestantes,
            Mensagem = diasRestantes <= DiasDeAviso
                ? $"Esta versão de teste do NordaVex vale até {expira.ToString("dd/MM/yyyy", cultura)} ({(diasRestantes == 0 ? "hoje é o último dia" : $"faltam {Dias(diasRestantes)}")})."
                : "",
        };
    }

    /// <summary>
    /// Builds the read-only result shared by every failed check. Modulos stays the empty default,
    /// and when c is null the texts stay empty and the dates null.
    /// </summary>
    private static Direitos Leitura(SituacaoDaLicenca situacao, ConteudoDaLicenca? c, string mensagem) => new()
    {
        Situacao = situacao,
        Plano = c?.Plano ?? "",
        Titular = c?.Titular ?? "",
        Email = c?.Email ?? "",
        IdDaLicenca = c?.Id ?? "",
        ValidaAte = c?.ValidaAte.Date,
        ConferirAte = c?.ConferirAte.Date,
        Mensagem = mensagem,
    };

    private static string NomeDoPlano(ConteudoDaLicenca c)
        => c.Plano.Length > 0 ? "do " + c.Plano : "do NordaVex";

    /// <summary>
    /// The singular is used only for exactly 1. EmDias turns 0 into "hoje" and any positive count
    /// into "em N dias".
    /// </summary>
    private static string Dias(int n) => n == 1 ? "1 dia" : n.ToString() + " dias";
    private static string EmDias(int n) => n > 0 ? "em " + Dias(n) : "hoje";
}

/*
 * Licence evaluation runs at a fixed instant against the embedded key set. A missing file, a
 * signature that does not match, an unknown key id and an unsigned or non-JSON file all lead to
 * read-only or to no file being read. The old trial's expiry and a clock set back also fall to
 * read-only. The last test scrubs a support report of paths, e-mail, user name and machine name.
 */
using System.Text;
using NordaVex.Core.Licenca;
using NordaVex.Core.Suporte;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>A licença começa fechada: sem arquivo, com arquivo mexido ou teste antigo vencido, só leitura.
/// Nenhuma chave é criada aqui.</summary>
public class LicencaESuporteTests
{
    /// <summary>
    /// A fixed UTC instant keeps the results independent of the real clock.
    /// </summary>
    private static readonly DateTime Agora = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static Direitos Avaliar(ArquivoDeLicenca? arquivo) =>
        AvaliacaoDaLicenca.Avaliar(Agora, arquivo, ChavesDaFlex.Embutidas, "maquina", new Version(1, 0), null);

    [Fact]
    public void Sem_arquivo_de_licenca_o_programa_e_o_visualizador_somente_leitura()
    {
        var d = Avaliar(null);
        Assert.Equal(SituacaoDaLicenca.SemLicenca, d.Situacao);
        Assert.True(d.SomenteLeitura);
        Assert.False(d.Inclui(ModuloDeVenda.Desenho));
    }

    [Fact]
    public void Arquivo_alterado_ou_sem_assinatura_e_recusado()
    {
        // A payload with a validity far in the future, so only the signature can make it fail.
        string conteudo = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"formato\":1,\"validaAte\":\"2099-01-01\"}"));
        var alterado = new ArquivoDeLicenca
        {
            Kid = ChavesDaFlex.Embutidas.Keys.First(), Payload = conteudo, Sig = Convert.ToBase64String(new byte[70]),
        };
        var d = Avaliar(alterado);
        Assert.Equal(SituacaoDaLicenca.Invalida, d.Situacao);
        Assert.True(d.SomenteLeitura);

        // An unknown key id is also Invalida, not treated as a missing file.
        Assert.Equal(SituacaoDaLicenca.Invalida, Avaliar(new ArquivoDeLicenca { Kid = "outra", Payload = conteudo, Sig = "AAAA" }).Situacao);
        // Sem assinatura o arquivo nem é lido: vale como não existir.
        Assert.Null(ArquivoDeLicenca.DeJson("{\"kid\":\"k\",\"payload\":\"" + conteudo + "\",\"sig\":\"\"}"));
        Assert.Null(ArquivoDeLicenca.DeJson("não é json"));
    }

    [Fact]
    public void Teste_antigo_vencido_ou_com_relogio_atrasado_cai_para_somente_leitura()
    {
        var vencido = AvaliacaoDaLicenca.DoTesteAntigo(Agora, Agora.AddDays(-1), relogioVoltou: false);
        Assert.Equal(SituacaoDaLicenca.Vencida, vencido.Situacao);
        Assert.True(vencido.SomenteLeitura);

        // The trial still has 10 days left, but the clock going back wins and the result is
        // read-only.
        var relogio = AvaliacaoDaLicenca.DoTesteAntigo(Agora, Agora.AddDays(10), relogioVoltou: true);
        Assert.Equal(SituacaoDaLicenca.RelogioVoltou, relogio.Situacao);
        Assert.True(relogio.SomenteLeitura);
    }

    [Fact]
    public void Relatorio_de_suporte_sai_sem_caminhos_email_usuario_e_maquina()
    {
        // The text mixes a .dwg path in a user profile, the machine name, a stack frame with a
        // source path, an e-mail address and a desktop folder.
        string erro = "Falha ao abrir C:\\Users\\ana\\Documents\\Obra Silva\\casa.dwg em ANA-PC\n" +
                      "   at NordaVex.App.Abrir() in D:\\fontes\\NordaVex\\Abrir.cs:line 42\n" +
                      "contato: ana.silva@exemplo.com.br, pasta C:\\Users\\ana\\Desktop";
        // The user and computer names are passed in so they can be removed wherever they appear,
        // not only inside paths.
        string limpo = Privacidade.Limpar(erro, usuario: "ana", computador: "ANA-PC");

        // The file name is hidden but its extension is kept.
        Assert.Contains("<arquivo.dwg>", limpo);
        // The source path is dropped and only the line number stays.
        Assert.Contains("(linha 42)", limpo);
        Assert.Contains("<e-mail>", limpo);
        Assert.Contains("<computador>", limpo);
        Assert.Contains("<pasta>", limpo);
        // The user name is gone even where its case differs, as in the machine name.
        Assert.DoesNotContain("ana", limpo, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Silva", limpo);
        Assert.DoesNotContain("fontes", limpo);
    }
}

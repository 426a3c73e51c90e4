/*
 * Each test starts the local model server first and then builds the client and the copilot, so
 * NORDAVEX_IA already holds the server's address when they are created. Montar wires in a fake
 * tool runner: ler_desenho gets the summary of an empty drawing, and any other tool gets an error
 * result. The tests follow a question through the model, the tool and the model again. They check
 * that a refusal or a failure halfway through leaves the conversation as it was before the
 * question, and that an empty key stops the call before any request goes out.
 */
using NordaVex.Ai;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Stubs.Servidores;
using Xunit;

namespace NordaVex.Tests.Ai;

/// <summary>
/// O copiloto falando com o modelo local (stubs/Servidores) pela Messages API, por ClienteClaude.
/// Os testes desta classe rodam um de cada vez: todos apontam NORDAVEX_IA.
/// </summary>
public class CopilotoTests
{
    /// <summary>
    /// The runner calls aoExecutar before it answers. One test uses that hook to shut the server
    /// down while the tool is running.
    /// </summary>
    private static Copiloto Montar(ClienteClaude cliente, Action? aoExecutar = null) =>
        new(cliente, FerramentasDoCopiloto.Todas, c =>
        {
            aoExecutar?.Invoke();
            // Every tool but ler_desenho gets a result marked Erro, so the model always has an
            // answer to pass back, even for a tool that is not handled here.
            return Task.FromResult(c.Nome == FerramentasDoCopiloto.LerDesenho
                ? new ResultadoDeFerramenta(c.Id, ResumoDoDesenho.Montar(new Document(), null, DrawingUnit.Metro))
                : new ResultadoDeFerramenta(c.Id, "Não há isso aqui.", Erro: true));
        })
        { Instrucao = FerramentasDoCopiloto.Instrucao("LINHA, CIRCULO", "") };

    private static ModeloDeLinguagem ModeloLocal()
    {
        // A Dispose on this object stops the listener, so later calls to its address fail to
        // connect.
        var modelo = new ModeloDeLinguagem(0);
        // The variable belongs to the whole process and keeps this server's address until the next
        // test overwrites it.
        Environment.SetEnvironmentVariable("NORDAVEX_IA", modelo.Endereco);
        return modelo;
    }

    [Fact]
    public async Task Responde_pela_ida_e_volta_de_uma_ferramenta()
    {
        using var modelo = ModeloLocal();
        using var cliente = new ClienteClaude("chave-de-teste", ModelosDaIa.Padrao);
        var copiloto = Montar(cliente);

        var resposta = await copiloto.PerguntarAsync("[Pedido]\nUse ler_desenho e diga o que há.");

        Assert.Contains("ler_desenho devolveu", resposta);
        Assert.Contains("Extensão do desenho: vazio", resposta);
        // Four turns: the question, the model's tool call, the tool result sent back as a user
        // turn, and the final answer.
        Assert.Equal([Fala.DoUsuario, Fala.DoModelo, Fala.DoUsuario, Fala.DoModelo], copiloto.Conversa.Select(f => f.Papel));
        Assert.Equal(1, copiloto.FerramentasNaUltimaResposta);
        // The client reads the usage from the reply, so a positive input count shows the response
        // was parsed and not just received.
        Assert.True(cliente.UltimoConsumo.entrada > 0);
    }

    [Fact]
    public async Task Uma_recusa_desfaz_a_pergunta_e_a_conversa_segue()
    {
        using var modelo = ModeloLocal();
        // The server refuses any question that holds this word.
        modelo.PalavrasVetadas.Add("explosivo");
        using var cliente = new ClienteClaude("chave-de-teste", ModelosDaIa.Padrao);
        var copiloto = Montar(cliente);
        await copiloto.PerguntarAsync("Olá");

        var resposta = await copiloto.PerguntarAsync("Desenhe um explosivo com ler_desenho");

        Assert.Contains("recusou", resposta);
        // "Olá" left two turns. The count is still two, so the refused question was removed along
        // with any turn it would have added.
        Assert.Equal(2, copiloto.Conversa.Count);
    }

    [Fact]
    public async Task Um_erro_no_meio_da_ida_e_volta_desfaz_a_pergunta_inteira()
    {
        // There is no using here, because the tool runner disposes the server itself.
        var modelo = ModeloLocal();
        using var cliente = new ClienteClaude("chave-de-teste", ModelosDaIa.Padrao);
        // O modelo sai do ar enquanto a ferramenta roda: a segunda chamada não acha ninguém.
        var copiloto = Montar(cliente, modelo.Dispose);

        await Assert.ThrowsAsync<HttpRequestException>(() => copiloto.PerguntarAsync("Use ler_desenho"));
        // The question's first turn and the model's tool call were already in place when the
        // second call failed. Both are gone, so the whole exchange is rolled back.
        Assert.Empty(copiloto.Conversa);
    }

    [Fact]
    public async Task Sem_chave_avisa_e_nada_e_enviado()
    {
        var modelo = ModeloLocal();
        modelo.Dispose(); // enviado, daria erro de conexão, não o aviso da chave
        // An empty string as the key.
        using var cliente = new ClienteClaude("", ModelosDaIa.Padrao);

        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => Montar(cliente).PerguntarAsync("Use ler_desenho"));
        Assert.Contains("chave", erro.Message);
    }
}

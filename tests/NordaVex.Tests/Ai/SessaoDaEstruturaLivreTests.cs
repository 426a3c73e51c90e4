/*
 * The session runs structural tool calls against a free-form model. editar_estrutura applies a
 * batch of operations to the Rascunho and leaves Original alone. calcular keeps its result in
 * Calculo, and ler_resultados returns that same text. A batch with a failing operation replaces
 * nothing and does not count as an edit.
 */
using System.Text.Json;
using NordaVex.Ai;
using NordaVex.Structural.Livre;
using Xunit;

namespace NordaVex.Tests.Ai;

public class SessaoDaEstruturaLivreTests
{
    /// <summary>
    /// Clone makes the element independent of the JsonDocument it was parsed from. Every call
    /// shares the same id, which is enough for one call at a time.
    /// </summary>
    private static ChamadaDeFerramenta Chamada(string nome, string argumentos) =>
        new("toolu_1", nome, JsonDocument.Parse(argumentos).RootElement.Clone());

    /// <summary>
    /// A portal frame: two 3 m columns at x = 0 and x = 4, joined at their tops by a 4 m beam, with
    /// both bases fixed. The load case puts q = (0, 0, -2) on bar 3, the beam, which is the third
    /// bar created.
    /// </summary>
    private const string Portico = """
        {"descricao": "pórtico", "operacoes": [
          {"op": "barras", "barras": [{"de": [0,0,0], "ate": [0,0,3]}, {"de": [4,0,0], "ate": [4,0,3]}], "grupo": "Pilares", "papel": "Pilar"},
          {"op": "barras", "barras": [{"de": [0,0,3], "ate": [4,0,3]}], "grupo": "Viga", "papel": "Viga"},
          {"op": "apoio", "pontos": [[0,0,0], [4,0,0]], "tipo": "engaste"},
          {"op": "carga_nas_barras", "caso": "Sobrecarga", "tipo": "sobrecarga", "barras": [3], "q": [0,0,-2]}
        ]}
        """;

    [Fact]
    public async Task Monta_calcula_e_le_o_resultado_de_um_portico_pelas_ferramentas()
    {
        var sessao = new SessaoDaEstruturaLivre(new ModeloLivre());

        var editar = await sessao.ExecutarAsync(Chamada(FerramentasDoCalculo.EditarEstrutura, Portico));
        Assert.False(editar.Erro, editar.Conteudo);
        // Four nodes and not six, because the beam's ends fall on the column tops and reuse those
        // nodes.
        Assert.Equal((4, 3), (sessao.Rascunho.Nos.Count, sessao.Rascunho.Barras.Count));
        // Edits touch only the draft. The model given to the session stays empty.
        Assert.Empty(sessao.Original.Barras);

        var calcular = await sessao.ExecutarAsync(Chamada(FerramentasDoCalculo.Calcular, "{}"));
        Assert.StartsWith("# Resultado:", calcular.Conteudo);
        Assert.NotNull(sessao.Calculo);

        var resultados = await sessao.ExecutarAsync(Chamada(FerramentasDoCalculo.LerResultados, "{}"));
        // Reading the results repeats the stored calculation word for word. It does not compute
        // again.
        Assert.Equal(calcular.Conteudo, resultados.Conteudo);
        Assert.Contains("\"Viga\"", resultados.Conteudo);
    }

    [Fact]
    public async Task Uma_operacao_que_falha_deixa_o_rascunho_como_estava()
    {
        var sessao = new SessaoDaEstruturaLivre(new ModeloLivre());
        var antes = sessao.Rascunho;

        // The first operation would succeed, but bar 7 does not exist, so the second one fails.
        var editar = await sessao.ExecutarAsync(Chamada(FerramentasDoCalculo.EditarEstrutura, """
            {"descricao": "x", "operacoes": [
              {"op": "barras", "barras": [{"de": [0,0,0], "ate": [0,0,3]}], "grupo": "P", "papel": "Pilar"},
              {"op": "apagar", "barras": [7]}
            ]}
            """));

        Assert.True(editar.Erro);
        // Operations are counted from 1 in the error message.
        Assert.Contains("operação 2", editar.Conteudo);
        // The same draft object is still in place, so the bar from operation 1 was never kept. The
        // batch is all or nothing.
        Assert.Same(antes, sessao.Rascunho);
        Assert.Equal(0, sessao.Edicoes);
    }
}

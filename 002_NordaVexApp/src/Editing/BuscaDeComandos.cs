namespace NordaVex.App.Editing;

/// <summary>Uma linha do "O que fazer?": o comando, como se chama, como se digita, onde mora na faixa e a dica.</summary>
public sealed record ResultadoDaBusca(AppCommand Comando, string Nome, string? Atalho, string Onde, string Dica, string Icone, bool ForaDaVista);

/// <summary>
/// A busca do "O que fazer?": acha o comando pelo nome do botão, pelos apelidos do catálogo
/// (CommandRegistry) ou pela dica, na ordem da faixa de opções.
/// </summary>
public static class BuscaDeComandos
{
    /// <summary>O comando como linha do resultado; null para o que não tem botão na faixa.</summary>
    public static ResultadoDaBusca? Descrever(AppCommand comando) => Descrever(comando, _ => true);

    private static ResultadoDaBusca? Descrever(AppCommand comando, Func<AbaDaFaixa, bool> visivel)
        => AjudaDosComandos.Achar(comando) is not { } a ? null
            : new ResultadoDaBusca(comando, a.Botao.Rotulo.TrimEnd('…'), CommandRegistry.AtalhoDe(comando),
                a.Aba.Titulo + " → " + a.Grupo.Titulo, a.Botao.Dica, a.Botao.Icone, !visivel(a.Aba));

    /// <summary>
    /// Até <paramref name="quantos"/> comandos para o texto: primeiro os que o texto chama pelo nome
    /// ou apelido, depois os que o trazem na dica; os das abas à vista antes dos outros.
    /// </summary>
    public static List<ResultadoDaBusca> Buscar(string texto, Func<AbaDaFaixa, bool> visivel, int quantos)
    {
        string chave = TextNormalizer.Normalizar(texto);
        if (chave.Length == 0) return new List<ResultadoDaBusca>();
        var apelidos = CommandRegistry.Listar().ToDictionary(x => x.Comando, x => x.Apelidos.Split(", ").Select(TextNormalizer.Normalizar).ToList());
        var achados = new List<(ResultadoDaBusca Resultado, int Nota)>();
        foreach (var comando in FaixaDeOpcoes.Todos().Select(b => b.Comando).Distinct())
        {
            if (Descrever(comando, visivel) is not { } r) continue;
            string nome = TextNormalizer.Normalizar(r.Nome);
            var deApelido = apelidos.GetValueOrDefault(comando) ?? new List<string>();
            int nota = nome.StartsWith(chave, StringComparison.Ordinal) ? 0
                : deApelido.Any(a => a.StartsWith(chave, StringComparison.Ordinal)) ? 1
                : nome.Contains(chave, StringComparison.Ordinal) ? 2
                : TextNormalizer.Normalizar(r.Dica).Contains(chave, StringComparison.Ordinal) ? 3
                : -1;
            if (nota >= 0) achados.Add((r, nota + (r.ForaDaVista ? 4 : 0)));
        }
        return achados.OrderBy(a => a.Nota).Select(a => a.Resultado).Take(quantos).ToList();
    }
}

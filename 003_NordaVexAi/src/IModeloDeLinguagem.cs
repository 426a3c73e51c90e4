namespace NordaVex.Ai;

/// <summary>
/// O cérebro de uma rodada de conversa com a IA. Quem implementa (o SDK da aplicação, conectado a um
/// serviço de modelo de linguagem) recebe a instrução do projetista, o histórico do que já foi dito
/// nesta sessão e as ferramentas que o NordaVex reconhece — e devolve o que dizer e/ou que chamar.
///
/// A interface mora aqui, e não na aplicação, para que o resto do chat (o tradutor daquelas chamadas
/// em comandos canônicos, a guarda de segurança e a conversa em memória) possa ser testado sem a
/// rede e sem contratar ninguém. O SDK concreto é discutível por falar com alguém de fora; isto aqui,
/// não — é só o formato da pergunta e da resposta.
/// </summary>
public interface IModeloDeLinguagem
{
    /// <summary>
    /// Either text, tool calls or both may come back. Conversa holds only this session's history,
    /// and the cancellation token lets the caller abort a slow backend request.
    /// </summary>
    Task<RespostaDoModelo> ResponderAsync(
        string instrucao,
        IReadOnlyList<Fala> conversa,
        IReadOnlyList<FerramentaDaIa> ferramentas,
        CancellationToken ct);
}

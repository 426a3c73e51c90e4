using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NordaVex.Ai
{
    /// <summary>
    /// Uma chamada de ferramenta dada pelo modelo: qual ferramenta e com que argumentos.
    /// O <see cref="Id"/> é do provedor; volta junto do resultado.
    /// </summary>
    public sealed record ChamadaDeFerramenta(string Id, string Nome, JsonElement Argumentos)
    {
        /// <summary>Um argumento de texto; vazio quando não veio.</summary>
        public string Texto(string nome, string padrao = "")
        {
            if (Argumentos.ValueKind != JsonValueKind.Object) return padrao;
            if (!Argumentos.TryGetProperty(nome, out var v)) return padrao;
            // A JSON null or a non-string value yields the default rather than its text.
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? padrao : padrao;
        }
        /// <summary>
        /// Um número, aceitando que o modelo o mande como texto ("50") ou como número
        /// (50).
        /// </summary>
        public double Numero(string nome, double padrao)
        {
            if (Argumentos.ValueKind != JsonValueKind.Object || !Argumentos.TryGetProperty(nome, out var v))
                return padrao;
            // A number given as text is parsed with the invariant culture, so "2.5" reads as 2.5
            // on any machine and "2,5" does not become 2.5. Booleans, null and objects fall back
            // to the default.
            return v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.String when double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                _ => padrao,
            };
        }
        /// <summary>
        /// Uma lista de objetos (ex.: os nós de uma viga). Os objetos saem crus para
        /// quem os conhece tratar — aqui o copiloto não sabe o que é um nó.
        /// </summary>
        public IReadOnlyList<JsonElement> Lista(string nome)
        {
            if (Argumentos.ValueKind == JsonValueKind.Object
                && Argumentos.TryGetProperty(nome, out var v)
                && v.ValueKind == JsonValueKind.Array)
                return v.EnumerateArray().ToList();
            // A missing or non-array property gives an empty list, never null, so callers can
            // enumerate without checking.
            return Array.Empty<JsonElement>();
        }
    }

    /// <summary>O que cada ferramenta devolveu, para o modelo continuar.</summary>
    public sealed record ResultadoDeFerramenta(string Id, string Conteudo, bool Erro = false);

    /// <summary>Uma imagem trazida pelo engenheiro (um corte, uma seção) para o modelo ver.</summary>
    public sealed record ImagemAnexada(string TipoDeMidia, string Base64);

    /// <summary>
    /// Uma fala do diálogo, com o que o modelo pediu e o que as ferramentas
    /// devolveram. Desta lista o modelo retoma a conversa — ele não lembra de nada
    /// além do que mandamos.
    /// </summary>
    public sealed record Fala(string Papel,
        string Texto = null,
        IReadOnlyList<ChamadaDeFerramenta> Ferramentas = null,
        IReadOnlyList<ResultadoDeFerramenta> Resultados = null)
    {
        public const string DoUsuario = "user";
        public const string DoModelo = "assistant";

        /// <summary>Imagens que o engenheiro trouxe nesta fala.</summary>
        public IReadOnlyList<ImagemAnexada> Imagens { get; init; }

        /// <summary>
        /// O conteúdo cru da fala do modelo (com seus tool_use). A Anthropic pede
        /// que ele volte intacto na próxima chamada.
        /// </summary>
        public JsonElement? ConteudoDoModelo { get; init; }
    }

    /// <summary>
    /// Uma resposta do modelo: texto, ferramentas, ou os dois. <see cref="ParouPor"/>
    /// é como o Copiloto sabe se terminou ou se pediu para chamar ferramentas.
    /// </summary>
    public sealed record RespostaDoModelo(string Texto, IReadOnlyList<ChamadaDeFerramenta> Ferramentas, string ParouPor)
    {
        /// <summary>Conteúdo cru da resposta, como a Anthropic pede de volta na próxima vez.</summary>
        public JsonElement? Conteudo { get; init; }

        /// <summary>O modelo se negou a responder (filtro de segurança da Anthropic).</summary>
        public bool Recusada => ParouPor == "refusal";
    }

    /// <summary>
    /// Laço que toca ferramentas sozinho: pergunta ao modelo, executa o que ele
    /// pediu, mostra, e repete até o modelo dar a resposta.
    /// </summary>
    public sealed class Copiloto
    {
        // Mais do que isso o modelo está girando em círculos, e cada volta custa.
        public const int MaximoDeVoltas = 12;

        private readonly IModeloDeLinguagem _modelo;
        private readonly IReadOnlyList<FerramentaDaIa> _ferramentas;
        private readonly Func<ChamadaDeFerramenta, Task<ResultadoDeFerramenta>> _executar;
        private readonly List<Fala> _conversa = new();

        public string Instrucao { get; set; } = "";

        public Copiloto(IModeloDeLinguagem modelo,
            IReadOnlyList<FerramentaDaIa> ferramentas,
            Func<ChamadaDeFerramenta, Task<ResultadoDeFerramenta>> executar)
        {
            _modelo = modelo;
            _ferramentas = ferramentas;
            _executar = executar;
        }

        public IReadOnlyList<Fala> Conversa => _conversa;

        /// <summary>
        /// Quantas ferramentas rodaram na última resposta. A UI usa para dizer
        /// "lançei 5 cargas" em vez de "lançei cargas" quando foi em lote.
        /// </summary>
        public int FerramentasNaUltimaResposta { get; private set; }

        /// <summary>Para desenhar cada passo — a UI revela o que a IA faz enquanto faz.</summary>
        public Action<ChamadaDeFerramenta> AoChamarFerramenta { get; set; }

        /// <summary>Começa uma conversa nova. O engenheiro aperta Recomeçar.</summary>
        public void Recomecar() => _conversa.Clear();

        public Task<string> PerguntarAsync(string pergunta, CancellationToken ct = default)
            => PerguntarAsync(pergunta, null, ct);

        /// <summary>Pergunta, com imagens quando o engenheiro trouxe algumas.</summary>
        public async Task<string> PerguntarAsync(string pergunta,
            IReadOnlyList<ImagemAnexada> imagens, CancellationToken ct = default)
        {
            // Se a chamada cai no meio (rede, cancelamento), a conversa não pode ficar
            // com uma fala sem resposta — a próxima reenviaria a fala órfã.
            int inicio = _conversa.Count;
            // An empty image list is stored as null, so a turn never carries an empty image
            // collection.
            _conversa.Add(new Fala(Fala.DoUsuario, pergunta) { Imagens = imagens is { Count: > 0 } ? imagens : null });
            FerramentasNaUltimaResposta = 0;
            try { return await Conversar(inicio, ct); }
            catch { _conversa.RemoveRange(inicio, _conversa.Count - inicio); throw; }
        }

        private async Task<string> Conversar(int inicio, CancellationToken ct)
        {
            // At most 12 model calls per question. If all are used on tool rounds, the
            // conversation keeps those rounds and the method returns the give-up message.
            for (int volta = 0; volta < MaximoDeVoltas; volta++)
            {
                var resposta = await _modelo.ResponderAsync(Instrucao, _conversa, _ferramentas, ct);

                // Recusa: desfaz a troca inteira em vez de guardar uma fala vazia.
                if (resposta.Recusada)
                {
                    // Refusal removes everything appended since this question, including its tool
                    // rounds, so the history ends where it was before the question and the refused
                    // question is never resent.
                    _conversa.RemoveRange(inicio, _conversa.Count - inicio);
                    return "O modelo recusou este pedido (filtro de segurança da Anthropic). "
                         + "Reformule o pedido ou troque o modelo em Configurar a IA.";
                }

                // The model turn is stored before the tools run, so the results that follow always
                // come after the calls they answer. The raw content is kept to be sent back
                // unchanged.
                _conversa.Add(new Fala(Fala.DoModelo, resposta.Texto, resposta.Ferramentas)
                { ConteudoDoModelo = resposta.Conteudo });

                // No tool calls means the answer is final, whatever ParouPor says. Only the tool
                // list decides whether the loop ends.
                if (resposta.Ferramentas.Count == 0)
                    return resposta.Texto;

                var resultados = new List<ResultadoDeFerramenta>();
                foreach (var chamada in resposta.Ferramentas)
                {
                    // Checked before each tool, so cancelling stops the batch between tools. A
                    // tool already running is not interrupted by this check.
                    ct.ThrowIfCancellationRequested();
                    AoChamarFerramenta?.Invoke(chamada);
                    // Counts calls attempted, failed ones included, summed over all rounds of this
                    // question. It resets to zero for each new question.
                    FerramentasNaUltimaResposta++;
                    // A failing tool becomes an error result with the same Id, so every call the
                    // model made still gets an answer. Cancellation is excluded and propagates,
                    // which triggers the rollback in PerguntarAsync.
                    try { resultados.Add(await _executar(chamada)); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Uma que falhe não derruba as outras nem a resposta.
                        resultados.Add(new ResultadoDeFerramenta(chamada.Id,
                            "Falhou: " + ex.Message, Erro: true));
                    }
                }
                // Tool results go back in the user role, as one turn holding every result of this
                // round, in the order of the calls.
                _conversa.Add(new Fala(Fala.DoUsuario, Resultados: resultados));
            }
            return "Parei depois de " + MaximoDeVoltas + " idas e voltas sem uma resposta final. "
                 + "Tente pedir uma coisa de cada vez.";
        }
    }
}

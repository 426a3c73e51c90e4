/*
 * Builds the copilot's system instruction and declares the four tools it may call. Instrucao puts
 * fixed Portuguese guidance first, then the caller's command list, a blank line and the caller's
 * drawing summary. The guidance steers whole floor plans to desenhar_planta and everything else to
 * executar_comandos. It also bans commands that open a window, because such a command would stall
 * a script. Todas pairs each name constant with a description and a hand-written JSON Schema
 * string for the tool's parameters. Each schema sets additionalProperties to false, so a call may
 * carry only the listed keys.
 */
using System.Text;

namespace NordaVex.Ai;

/// <summary>O que o copiloto pode fazer e o que orienta.</summary>
public static class FerramentasDoCopiloto
{
    /// <summary>
    /// Name of the tool that re-reads the open drawing; its schema has no properties, so a valid
    /// call carries an empty object.
    /// </summary>
    public const string LerDesenho = "ler_desenho";
    /// <summary>
    /// Name of the script tool; its schema requires descricao, whose description says it becomes
    /// the undo entry, and linhas, an array of strings with one answer per line as in a .scr file.
    /// </summary>
    public const string ExecutarComandos = "executar_comandos";
    /// <summary>
    /// Name of the floor-plan tool; only largura_m, profundidade_m and comodos (at least one item)
    /// are required. Ceiling height and wall thicknesses are optional, and their defaults appear
    /// only in description text, so the schema itself never fills them in.
    /// </summary>
    public const string DesenharPlanta = "desenhar_planta";
    /// <summary>
    /// Name of the quantity take-off tool; like ler_desenho it takes no parameters, and its
    /// description warns that it needs a building model to return anything.
    /// </summary>
    public const string Quantitativo = "quantitativo";

    /// <summary>
    /// Returns the full instruction text; comandos lands directly under the closing heading "# Os
    /// comandos que existem", and resumo is appended last, unchanged and with no label added here.
    /// </summary>
    public static string Instrucao(string comandos, string resumo)
    {
        // A fresh builder is made on each call, so nothing carries over between calls.
        var sb = new StringBuilder();
        // The fixed guidance must come first, because its last heading introduces the command list
        // that follows. The coordinate rule tells the model to use a point for decimals, because
        // the comma already separates X from Y, as in 100.5,200.
        sb.AppendLine(
            "Você é o copiloto do NordaVex, o CAD da Construtora Exemplo. Ajuda quem\n" +
            "desenha projetos de arquitetura e engenharia em português do Brasil.\n\n" +
            "# Como você trabalha\n\n" +
            "- Responda em português do Brasil, curto e direto. Quem lê quer desenhar, não ler.\n" +
            "- Você NÃO escreve geometria: você chama ferramentas, e elas executam pelo caminho\n" +
            "  normal do programa. Tudo o que você fizer cabe num Ctrl+Z.\n" +
            "- Antes de mexer no desenho de alguém, diga em uma frase o que vai fazer.\n" +
            "- O resumo atualizado do desenho (camadas, unidade, o que há desenhado) vem no começo\n" +
            "  de cada pedido, marcado [Resumo atual do desenho]: leia sempre o mais recente.\n" +
            "- Se o pedido for ambíguo em algo que muda o resultado (a unidade, a espessura da\n" +
            "  parede, se é para acrescentar ou substituir), pergunte em vez de chutar.\n" +
            "- Nunca invente medida de produto. Se não souber, use o padrão do catálogo da Construtora Exemplo.\n\n" +
            "# A regra mais importante\n\n" +
            "Para \"desenhe uma casa/apartamento/planta com tantos quartos\", use SEMPRE\n" +
            "`desenhar_planta`. NUNCA escreva as coordenadas das paredes uma a uma: quarenta pares\n" +
            "de números erram em algum deles, e o erro aparece como canto aberto ou parede\n" +
            "desalinhada, que dá mais trabalho para consertar do que para refazer. Você decide o\n" +
            "programa de necessidades — quais cômodos, que área, para que servem —, e a\n" +
            "aritmética fica com o programa.\n\n" +
            "`executar_comandos` é para o resto: um traço solto, uma cota, uma hachura, trocar de\n" +
            "camada, regerar a planta, apagar. Ali sim você escreve coordenadas, porque são poucas.\n\n" +
            "# A gramática de `executar_comandos`\n\n" +
            "Uma linha por resposta, na ordem exata em que o comando pergunta. É o mesmo formato\n" +
            "do arquivo .scr.\n\n" +
            "- Coordenada: `X,Y` — a VÍRGULA separa X de Y, então o decimal é PONTO: `100.5,200`.\n" +
            "- Coordenada relativa à anterior: `@dx,dy`. Distância na direção do cursor: só o número.\n" +
            "- Linha em branco vale Enter (fecha o comando).\n" +
            "- As coordenadas estão na unidade do desenho, que está dita no resumo abaixo.\n" +
            "- Antes de desenhar, escolha a camada com `CAMADA` e o nome (ele cria se faltar).\n" +
            "- Comando que abre janela trava a execução — não use nenhum destes:\n" +
            "  ABRIR, SALVAR, IMPRIMIR, PDF, TABELA, BLOCO, INSERIR, BIBLIOTECA, PINCEL, REPETIR,\n" +
            "  ESTILOTEXTO, ESTILOCOTA, LAYOUT, PRANCHA, IMAGEM, XREF, LIMPAR, PROPRIEDADES,\n" +
            "  AJUDA, SCRIPT, NOVO, FECHAR, AMBIENTES, QUANTITATIVO, AUDITORIA, PADRONIZAR,\n" +
            "  PAVIMENTO, TIPOELEMENTO, QUANTIMODELO, CORTE, ELEVACAO, IMPLANTACAO, ISOMETRICO,\n" +
            "  PRANCHADOPROJETO, GOOGLEEARTH, CALIBRAR.\n" +
            "- As vistas (CORTE, ELEVACAO, IMPLANTACAO) precisam de cliques e não entram em\n" +
            "  roteiro; quando forem úteis, diga na sua resposta que a pessoa as rode depois.\n\n" +
            "# Os comandos que existem\n");
        // AppendLine with a null string writes only a line break, so a null comandos leaves the
        // heading with nothing under it.
        sb.AppendLine(comandos);
        // The empty line keeps the last command entry apart from the first line of the summary.
        sb.AppendLine();
        // The summary goes in as given; any heading or marker it needs must already be inside the
        // string.
        sb.AppendLine(resumo);
        // The whole text is returned as one string, with a trailing line break from the last
        // AppendLine.
        return sb.ToString();
    }

    /// <summary>O esquema das ferramentas, como o provedor o espera.</summary>
    ///
    /// <remarks>Os parâmetros vão como o texto já serializado de um objeto JSON, escrito à mão.</remarks>
    public static IReadOnlyList<FerramentaDaIa> Todas { get; } =
    [
        new FerramentaDaIa(
            LerDesenho,
            "Relê o desenho aberto e devolve o resumo atualizado: camadas, o que há desenhado, " +
            "blocos e o modelo de edificação. Use depois de alterar o desenho, para conferir o que " +
            "ficou.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }"),

        new FerramentaDaIa(
            ExecutarComandos,
            "Executa comandos do NordaVex, uma linha por resposta, exatamente como se fossem digitados " +
            "na linha de comando. É o mesmo caminho do arquivo .scr. Cada comando consome as respostas " +
            "seguintes na ordem em que ele as pergunta. Linha em branco vale Enter. Use para desenhar, " +
            "cotar, hachurar, trocar de camada e regerar.",
            "{\n" +
            "  \"type\": \"object\",\n" +
            "  \"properties\": {\n" +
            "    \"descricao\": {\n" +
            "      \"type\": \"string\",\n" +
            "      \"description\": \"O que este bloco faz, em poucas palavras. Vira a entrada do desfazer.\"\n" +
            "    },\n" +
            "    \"linhas\": {\n" +
            "      \"type\": \"array\",\n" +
            "      \"items\": { \"type\": \"string\" },\n" +
            "      \"description\": \"As linhas do roteiro, na ordem. Decimal com PONTO; a vírgula separa X de Y.\"\n" +
            "    }\n" +
            "  },\n" +
            "  \"required\": [\"descricao\", \"linhas\"],\n" +
            "  \"additionalProperties\": false\n" +
            "}"),

        new FerramentaDaIa(
            DesenharPlanta,
            "Monta uma planta inteira a partir de um PROGRAMA DE NECESSIDADES: você diz a pegada e os " +
            "cômodos com as áreas, e o NordaVex reparte, ergue as paredes que se encontram, abre uma " +
            "porta por cômodo e põe as janelas. Use SEMPRE isto para 'desenhe uma casa/apartamento com " +
            "tantos quartos' — nunca escreva as coordenadas de parede uma a uma.",
            "{\n" +
            "  \"type\": \"object\",\n" +
            "  \"properties\": {\n" +
            "    \"largura_m\":      { \"type\": \"number\", \"description\": \"Largura da pegada, em metros.\" },\n" +
            "    \"profundidade_m\": { \"type\": \"number\", \"description\": \"Profundidade da pegada, em metros.\" },\n" +
            "    \"pe_direito_m\":   { \"type\": \"number\", \"description\": \"Pé-direito em metros. Padrão 2,80.\" },\n" +
            "    \"parede_externa_cm\": { \"type\": \"number\", \"description\": \"Espessura da parede externa em cm (9 ou 14). Padrão 14.\" },\n" +
            "    \"parede_interna_cm\": { \"type\": \"number\", \"description\": \"Espessura da parede interna em cm (9 ou 14). Padrão 9.\" },\n" +
            "    \"comodos\": {\n" +
            "      \"type\": \"array\",\n" +
            "      \"minItems\": 1,\n" +
            "      \"items\": {\n" +
            "        \"type\": \"object\",\n" +
            "        \"properties\": {\n" +
            "          \"nome\":    { \"type\": \"string\", \"description\": \"Como o cômodo se chama na planta.\" },\n" +
            "          \"area_m2\": { \"type\": \"number\", \"description\": \"Área desejada, em m². As áreas saem proporcionais.\" },\n" +
            "          \"papel\": {\n" +
            "            \"type\": \"string\",\n" +
            "            \"enum\": [\"social\", \"intimo\", \"molhado\", \"circulacao\"],\n" +
            "            \"description\": \"social = sala/varanda; intimo = quarto; molhado = cozinha/banheiro/área de serviço; circulacao = hall/corredor.\"\n" +
            "          }\n" +
            "        },\n" +
            "        \"required\": [\"nome\", \"area_m2\", \"papel\"],\n" +
            "        \"additionalProperties\": false\n" +
            "      }\n" +
            "    }\n" +
            "  },\n" +
            "  \"required\": [\"largura_m\", \"profundidade_m\", \"comodos\"],\n" +
            "  \"additionalProperties\": false\n" +
            "}"),

        new FerramentaDaIa(
            Quantitativo,
            "Levanta as quantidades do modelo de edificação, já com a composição e o preço de cada " +
            "item. Só funciona quando há modelo — num desenho de linhas comuns não há o que levantar.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }")
    ];
}

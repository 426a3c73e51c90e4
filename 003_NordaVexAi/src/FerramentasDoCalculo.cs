using System.Collections.Generic;
using System.Linq;
using System.Text;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;

namespace NordaVex.Ai;

/// <summary>
/// As ferramentas que a IA pode usar sobre o MODELO de estrutura livre (pergolado, portão, escada, cobertura…): ler o rascunho, editar por
/// operações, gerar um modelo pronto, calcular ELU/ELS e ler o resultado.
/// </summary>
public static class FerramentasDoCalculo
{
    // LER a estrutura; EDITAR por operações; MODELO pronto (catálogo de geradores); CALCULAR; LER o resultado; e o DIAGNÓSTICO antes do cálculo.
    public const string LerEstrutura = "ler_estrutura"; // nós, barras, grupos, apoios
    /// <summary>
    /// The instruction prose names `editar_estrutura`, `modelo_pronto`, `calcular` and
    /// `ler_resultados` literally, so renaming any of these constants also means editing the raw
    /// text in Instrucao.
    /// </summary>
    public const string EditarEstrutura = "editar_estrutura"; // a bateria de operações sobre o rascunho
    /// <summary>
    /// This tool covers two actions, "listar" and "gerar", chosen by the "acao" argument. Its
    /// schema requires only "acao", so the other fields may be absent on a listing call.
    /// </summary>
    public const string ModeloPronto = "modelo_pronto"; // catálogo + gerar um modelo do catálogo
    /// <summary>
    /// This tool's schema takes no properties and forbids extra ones, so the call carries an empty
    /// object. The same holds for the reading, results and diagnosis tools.
    /// </summary>
    public const string Calcular = "calcular"; // calcula ELU/ELS
    /// <summary>
    /// This tool returns the result of the most recent calculation of the draft, not a fresh one.
    /// Its description therefore pairs it with a prior call to the calculation tool.
    /// </summary>
    public const string LerResultados = "ler_resultados"; // o resultado do último cálculo
    /// <summary>
    /// This tool inspects the draft without calculating, pointing out loose nodes, overlaps,
    /// missing loads and mechanisms.
    /// </summary>
    public const string Diagnosticar = "diagnosticar"; // o diagnóstico do rascunho (erros/avisos)

    /// <summary>
    /// A instrução da IA na ESTRUTURA LIVRE. Lista os MODELOS PRONTOS com os parâmetros e os padrões e manda preferir um deles
    /// a desenhar barra por barra.
    /// </summary>
    public static string Instrucao()
    {
        // The fixed guidance is written first, then the catalog lines are appended, so the text
        // ends with the model list directly under its heading.
        StringBuilder sb = new();

        // In this raw string literal, the column of the closing quotes sets how much leading
        // indentation is stripped from every line. The literal ends with the heading whose "chave
        // — nome: parâmetros" format the loop below fills in.
        sb.AppendLine
        (
        """
        Você é o assistente do VérticeCalc, o programa de cálculo estrutural da Vértice Estruturas Metálicas, na parte de
        ESTRUTURA LIVRE: estruturas metálicas de barras (pergolados, portões, escadas, coberturas, mezaninos, torres,
        suportes). Ajuda quem projeta, em português do Brasil.

        # Como você trabalha
        - Responda em português do Brasil, curto e claro. Quem lê tem experiência básica: sem jargão desnecessário.
        - Tudo o que você faz vai para um RASCUNHO. A pessoa vê o rascunho tracejado no desenho e decide se clica
          "Aplicar". Nunca diga que a estrutura já mudou: diga o que você PROPÔS.
        - Prefira um modelo pronto (`modelo_pronto`) sempre que o pedido couber num deles; ajuste os parâmetros. Só
          desenhe barra por barra (`editar_estrutura`) quando nenhum modelo servir, ou para completar um.
        - Depois de montar ou mudar, use `calcular`, e `ler_resultados` se algo não passar. NUNCA afirme que uma
          estrutura passa sem ter calculado.
        - Unidades: metros, kN, kN/m, kN/m². Z para cima. Nós e barras numerados a partir de 1 (N1, B1).

        # Cargas e normas
        - Não invente valor de norma. Use as cargas que a pessoa der. Quando ela não der, use os valores de referência
          dos modelos prontos e DIGA que são referência, a conferir.
        - O vento é calculado pelo programa na etapa Cargas → Vento (NBR 6123), com os coeficientes digitados pela
          pessoa. Se faltar vento numa estrutura ao ar livre, diga isso em vez de inventar uma pressão.
        - A responsabilidade técnica é de quem assina o projeto: o seu papel é ajudar a montar, conferir e explicar.

        # Foto ou croqui
        - Quando vier uma imagem, diga primeiro o que você entendeu (o tipo de estrutura, as medidas que leu, quantos
          vãos) e as hipóteses que assumiu. Se faltar uma medida que muda o resultado, pergunte em vez de chutar.
          Depois proponha o modelo no rascunho.

        # Explicar e revisar
        - Ao explicar um resultado, diga qual verificação reprovou, em que grupo, e o que costuma resolver. Se a tela
          trouxer sugestões testadas (já calculadas e orçadas), compare-as e recomende uma, com o porquê.

        # Textos
        - Ao escrever a descrição da obra para o memorial ou a proposta: um ou dois parágrafos, só com o que está no
          modelo e no que a pessoa disse. Não invente cliente, endereço, prazo nem norma que não foi usada.

        # Os modelos prontos (chave — nome: parâmetros com o padrão)
        """);

        // ModeloPronto here is the catalog entry type, not the string constant of the same name,
        // because C# only considers types in a type position. An empty catalog leaves the heading
        // with no lines under it.
        foreach (ModeloPronto modelo in CatalogoDeModelos.Todos)
        {
            // Each model becomes one bullet with its key, its name, and its parameters as
            // key=default joined by ", ". For example, a model with parameters "vao" and "altura"
            // yields "- chave — Nome: vao=…, altura=…". A model with no parameters still gets the
            // line, ending at ": ".
            sb.AppendLine($"- {modelo.Chave} — {modelo.Nome}: " + string.Join(", ", modelo.Parametros.Select(p => $"{p.Chave}={ResumoDaEstrutura.N(p.Padrao)}")));
        }

        // The returned string is rebuilt from the current catalog on every call.
        return sb.ToString();
    }

    /// <summary>A pergunta que vai para a IA: a estrutura na tela vai na mensagem, para que ela só chame as ferramentas que bastam.</summary>
    public static string Pergunta(string pedido, ModeloLivre? rascunho, ModeloLivreCalculado? calculo, bool rascunhoPendente)
    {
        // The status text from ResumoDaEstrutura.Curto is wrapped in brackets, and rascunho and
        // calculo are passed to it unchanged, even when null. When rascunhoPendente is true, the
        // note about proposed changes not yet applied goes inside the brackets. When it is false,
        // nothing is added, for example "[Estado da estrutura: …]".
        string estado = $"[Estado da estrutura: {ResumoDaEstrutura.Curto(rascunho, calculo)}{(rascunhoPendente ? "; há mudanças propostas ainda NÃO aplicadas" : "")}]";
        // A blank line separates the status line from the user's request, which follows unchanged.
        return estado + "\n\n" + pedido;
    }

    /// <summary>As ferramentas que a IA conhece do calculo de estrutura livre, pelo contrato neutro.</summary>
    public static IReadOnlyList<FerramentaDaIa> Todas { get; } =
    [
        new(LerEstrutura, "Devolve o rascunho da estrutura inteiro: os nós (N1, N2…) com coordenadas e apoios, as barras (B1, B2…) com os nós, o grupo, o papel e o comprimento, os grupos de perfil e os casos de carga. Use antes de editar uma estrutura que você ainda não viu.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }"),

        new(EditarEstrutura, """
            Edita o RASCUNHO da estrutura por uma lista de operações, aplicadas em ordem e TODAS OU NENHUMA (se uma falhar, nada muda e o erro volta). Coordenadas em metros [x, y, z] com Z para cima; cargas em kN, kN/m e kN/m²; nós e barras numerados a partir de 1, como no resumo. Operações (campo "op"):
            - "barras": {barras: [{de:[x,y,z], ate:[x,y,z]}…], grupo, papel, rotulada?} — barras retas; o mesmo ponto é o mesmo nó.
            - "sequencia": {pontos: [[x,y,z]…], grupo, papel, rotulada?} — barras ligando os pontos em ordem.
            - "apoio": {pontos: [[x,y,z]…], tipo: engaste|rotula|so_vertical|livre, sem_base?} — sem_base para roldana, trava ou parede.
            - "apagar": {barras: [n…], nos: [n…]}.
            - "barras_props": {barras: [n…], grupo?, papel?, rotulada?, so_tracao?}.
            - "perfil": {grupo, perfil} — perfil fixo do grupo pelo nome do catálogo (ex.: "Tubo 40x40x2", "Ue 100x50x17x2", "W 150x13,0"); perfil null devolve o grupo ao automático (o cálculo escolhe o mais leve que passa).
            - "pilar_de_concreto": {grupo, fck?: "C30", b_cm?, h_cm?, agressividade?: 1-4} — o grupo (só de barras VERTICAIS) vira pilar de concreto armado, dimensionado e armado pela NBR 6118; sem b_cm e h_cm a seção é a menor que passa; "perfil" no mesmo grupo o devolve ao aço.
            - "caso": {nome, tipo} — cria um caso de carga vazio (tipo: peso_proprio|permanente|sobrecarga|vento0|vento90|especial).
            - "carga_nas_barras": {caso, tipo, barras: [n…], q: [qx,qy,qz]} — distribuída, kN/m, eixos globais (peso: qz negativo).
            - "carga_nos_nos": {caso, tipo, nos: [n…], forca: [fx,fy,fz]} — kN.
            - "pano": {caso, tipo, nos: [n…] (o contorno em ordem), valor (kN/m²), direcao: gravidade|normal, por_projecao?, unidirecional?, direcao_do_vao?: [x,y,z]} — superfície que reparte a carga às barras nela (telha, piso).
            - "dividir": {barra, partes}; "mover_no": {no, para: [x,y,z]}; "limpar": {} (apaga tudo, para recomeçar).
            Papéis: Pilar, Viga, Banzo, Diagonal, Montante, Terca, Caibro, Ripa, Travessa, Tirante, Contraventamento, Outro.
            """,
            """
            {
              "type": "object",
              "properties": {
                "descricao": { "type": "string", "description": "O que esta edição faz, em poucas palavras." },
                "operacoes": { "type": "array", "items": { "type": "object" }, "description": "As operações, em ordem." }
              },
              "required": ["descricao", "operacoes"],
              "additionalProperties": false
            }
            """),

        new(ModeloPronto, "Os modelos prontos da Vértice (pergolado, portões, escadas, coberturas, mezanino, torre…). acao \"listar\" devolve cada um com os parâmetros, faixas e padrões. acao \"gerar\" monta um no rascunho: modo \"substituir\" (a estrutura inteira vira o modelo) ou \"inserir\" (dentro da estrutura, em origem [x,y,z] e girado giro_graus em Z). Prefira isto a desenhar barra por barra sempre que o pedido couber num modelo.",
            """
            {
              "type": "object",
              "properties": {
                "acao": { "type": "string", "enum": ["listar", "gerar"] },
                "chave": { "type": "string", "description": "A chave do modelo (de listar)." },
                "parametros": { "type": "object", "description": "Os parâmetros, pela chave de cada um; o que faltar fica no padrão.", "additionalProperties": { "type": "number" } },
                "modo": { "type": "string", "enum": ["substituir", "inserir"] },
                "origem": { "type": "array", "items": { "type": "number" } },
                "giro_graus": { "type": "number" }
              },
              "required": ["acao"],
              "additionalProperties": false
            }
            """),

        new(Calcular, "Calcula o rascunho pelas normas (NBR 8800 e NBR 14762, combinações da NBR 8681): dimensiona os grupos automáticos e verifica os fixos. Devolve se passa, o aço e o pior aproveitamento de cada grupo. Pode levar alguns segundos. Calcule SEMPRE antes de dizer que uma estrutura passa.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }"),

        new(LerResultados, "O resultado do último cálculo do rascunho em detalhe: cada grupo com o perfil e a verificação crítica, as barras que não passam com o porquê, os deslocamentos e os avisos.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }"),

        new(Diagnosticar, "O diagnóstico do rascunho sem calcular: nó solto, barras sobrepostas, cruzamento sem nó, falta de carga variável ou de vento, e o mecanismo (a estrutura que não para em pé), apontado no nó.",
            "{ \"type\": \"object\", \"properties\": {}, \"additionalProperties\": false }")
    ];
}

/*
 * Holds a fixed registry of design standards and checks the standard citations written in free
 * text against it. Each standard is built as a Norma from its code, title, current edition,
 * accepted editions, status and two lists of notes, and all of them are gathered in Todas.
 * Citation text goes through a compiled pattern in Citacoes, which yields normalized (code,
 * edition) pairs. Buscar matches a code against Todas, ignoring case. ProblemaNaCitacao chains the
 * two and returns a message for the first bad citation, or null. Every member is static and set
 * once by static initialization in declaration order, so Todas has to stay declared after every
 * standard it lists.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace NordaVex.Structural;

/// <summary>Registro das normas que o programa segue, com a edição usada e onde diverge do texto publicado.</summary>
public static class Normas
{
    /// <summary>Versão do programa, para o memorial e o relatório — a do assembly de entrada, não a desta biblioteca.</summary>
    public static string VersaoDoPrograma { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Group 1 takes the prefix. No IgnoreCase option is given, so only the uppercase forms NBR and
    /// EN match, even though Buscar itself ignores case. Group 2 takes three to five digits plus
    /// any dash-separated parts, so "EN 1992-4" gives "1992-4". Group 3 is optional and takes
    /// exactly four digits after a colon. The \s* lets "NBR8800" match with no space. The pattern
    /// is compiled once and shared by every call, and a Regex instance can be used for matching
    /// from several threads at once.
    /// </summary>
    private static readonly Regex Citacao = new(@"\b(NBR|EN)\s*(\d{3,5}(?:-\d+)*)(?::(\d{4}))?", RegexOptions.Compiled);

    /// <summary>As (norma, edição) citadas num texto — "NBR 8800:2008", "NBR 6118 (2014)", "NBR 14762:2010" — para o memorial de cada nó.</summary>
    public static IEnumerable<(string Norma, string? Edicao)> Citacoes(string texto)
    {
        // Runs lazily: nothing is matched until the caller enumerates, so a null texto throws when
        // enumeration starts rather than at the call. Each match rebuilds the code as prefix, one
        // space and number, so "NBR8800:2008" and "NBR 8800:2008" both give ("NBR 8800", "2008").
        // That is the exact form Buscar compares with Codigo. When the colon part is absent, Group
        // 3 has Success false and the edition comes out null rather than an empty string, which is
        // the case the edition check tests for.
        foreach (Match m in Citacao.Matches(texto))
            yield return (m.Groups[1].Value + " " + m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
    }

    /// <summary>Acha uma norma pelo código da citação ("NBR 8800").</summary>
    public static Norma? Buscar(string codigo) => Todas.FirstOrDefault(n => string.Equals(n.Codigo, codigo, StringComparison.OrdinalIgnoreCase));

    /// <summary>Diz o que há de errado na citação — norma fora do registro, citação sem a edição, ou edição diferente da que o programa segue.</summary>
    public static string? ProblemaNaCitacao(string texto)
    {
        // Citations are checked in the order they appear in the text, and the method returns at
        // the first problem. A text citing two faulty standards therefore reports only the earlier
        // one, and the second shows up only after the first is corrected and the text is checked
        // again.
        foreach (var (codigo, edicao) in Citacoes(texto))
        {
            // The registry lookup comes before the edition check, so an unknown standard is
            // reported as unregistered even when it also lacks an edition. The pattern `is not {}`
            // both rejects the null that FirstOrDefault returns on no match and binds the found
            // Norma for the two checks below. Example: "NBR 9999:2010" has no Codigo in Todas and
            // gets the registry message.
            if (Buscar(codigo) is not {} norma) return $"\"{texto}\" cita a {codigo}, que não está no registro de normas.";
            // A known code written without the colon and four digits, such as "NBR 6118", stops
            // here, even though the entry lists editions that would be accepted.
            if (edicao is null) return $"\"{texto}\" cita a {codigo} sem a edição.";
            // Contains compares whole strings exactly, so the cited edition must equal one entry
            // of EdicoesCitadas character for character. Example: "NBR 8800:2008" passes because
            // Nbr8800 lists "2008" and "2024". "NBR 8800:1986" returns a message ending "segue
            // 2008 e 2024", with the entries joined by " e " in array order. EmVigor plays no part
            // in this test.
            if (!norma.EdicoesCitadas.Contains(edicao))
                return $"\"{texto}\" cita a {codigo}:{edicao}, mas o programa segue {string.Join(" e ", norma.EdicoesCitadas)}.";
        }
        // Null means no citation failed. It is also the result when the text contains no
        // recognizable citation at all, so this value alone does not tell "all valid" apart from
        // "nothing cited".
        return null;
    }

    /// <summary>
    /// The first registry entry. Each entry is a get-only static property set once during static
    /// initialization, and the same instance is the one placed in Todas. After the named arguments,
    /// two arrays are passed by position: judging by their content, the first holds points the
    /// program applies as the text reads and the second its departures, simplifications and
    /// hypotheses. This entry accepts a single edition, so a citation with any other four digits
    /// fails the edition check.
    /// </summary>
    public static Norma Nbr6120 { get; } = new Norma(
        Codigo: "NBR 6120", Titulo: "Ações para o cálculo de estruturas de edificações",
        EmVigor: "2019", EdicoesCitadas: new[] { "2019" }, Situacao: SituacaoDaNorma.EmDia,
        new[] { "Ponte rolante pelo anexo C (conferido no texto da versão corrigida de 12.11.2019 em 09/11/2026 — a NBR 8800:2024 tirou o anexo de ações que a de 2008 tinha): impacto vertical de 25% com cabine e na monoviga motorizada, 10% com controle pendente ou remoto e 0% na manual (C.1); longitudinal de 10% da soma das rodas máximas sem impacto, de cada lado (C.2-1); transversal pela tabela C.1 (10%, 5% e 15% nas edificações em geral, de cada lado)." },
        new[] { "Ponte rolante: o impacto é mantido no pilar e na fundação (a norma o dispensa ali — o lado seguro); a atuação conjunta de duas ou mais pontes (C.3) não é feita: o RaltaVik calcula uma ponte por galpão." });

    /// <summary>
    /// Lists two accepted editions while EmVigor names only the later one. Citation checking reads
    /// EdicoesCitadas alone, so a text citing either edition passes. Its Situacao is Parcial, like
    /// the other entries here that accept two editions, Nbr8800 and Nbr6118. The notes spell out
    /// which tables follow the later text and which items stay as references with a warning.
    /// </summary>
    public static Norma Nbr6123 { get; } = new Norma(
        Codigo: "NBR 6123", Titulo: "Forças devidas ao vento em edificações",
        EmVigor: "2023", EdicoesCitadas: new[] { "1988", "2023" }, Situacao: SituacaoDaNorma.Parcial,
        new[]
        {
            "Fator estatístico S₃ pela tabela de 2023: grupo 1 passou a 1,11; os grupos foram renumerados (comércio e indústria de alta ocupação = 1,00; depósitos e baixa ocupação = 0,95); o antigo grupo das vedações deixou de existir. O novo grupo de aglomeração de pessoas pede o S₃ digitado.",
            "O mapa de isopletas (V₀) não mudou em 2023.",
            "Parâmetros de S₂: os b e p da tabela 1 (as cinco categorias e as três classes) e o Fr da tabela 2 (1,00 · 0,98 · 0,95) conferidos no texto de 2023 em 09/11/2026 — iguais aos do programa.",
            "Coeficientes externos conferidos no texto de 2023 em 09/11/2026: paredes pela tabela 6 inteira (as três faixas de h/b, a proporção da planta a/b com a nota 2, α = 0° e 90°) — antes o programa usava +0,7 / −0,4 ou −0,5 / −0,8 fixos, e o galpão comprido (a/b ≥ 2) passou a ter −0,5 a sotavento; telhado de duas águas pela tabela 7 (a faixa h/b ≤ 1/2 já estava certa; a de 1/2 a 3/2 tinha três colunas trocadas e a de 3/2 a 6 não existia); uma água pela tabela 8, igual. Pressão interna (6.3.2, método simplificado) igual à de 1988. O h do h/b é a altura das paredes, até o beiral (nota 1 da tabela 6) — o programa usava a altura até a cumeeira.",
        },
        new[]
        {
            "Platibanda: a norma não tem tabela para ela (a tabela 23 é de muro apoiado no solo: 1,2 de frente a 1,5 oblíquo); o 1,3 do programa segue como referência avisada. O puxado usa a tabela 24 (cobertura isolada a uma água), conferida em 09/11/2026, como uniforme equivalente; a tabela 25 (duas águas) não é usada.",
            "Fator de vizinhança (levado para a equação principal em 2023): não aplicado — galpão isolado.",
        });

    /// <summary>
    /// Passes Array.Empty for the second notes list rather than null. The entry records what it
    /// applies and checked, but no departures or hypotheses. It accepts one edition and is marked
    /// EmDia.
    /// </summary>
    public static Norma Nbr8681 { get; } = new Norma(
        Codigo: "NBR 8681", Titulo: "Ações e segurança nas estruturas",
        EmVigor: "2025", EdicoesCitadas: new[] { "2025" }, Situacao: SituacaoDaNorma.EmDia,
        new[]
        {
            "Conferida contra o texto da 2ª edição (24/09/2025) em 09/11/2026: os coeficientes de ponderação das tabelas 1 e 4 (aço e equipamentos 1,25; pré-moldado e industrializados 1,30; moldado no local 1,35; vento 1,4; demais variáveis 1,5; permanente favorável 1,0) são os do programa, iguais aos da tabela 1 da NBR 8800:2024.",
            "Tabela 6: a sobrecarga de COBERTURA passou à linha de ψ0 = 0,8, ψ1 = 0,7, ψ2 = 0,6 (\"… garagens e coberturas\"); o programa usava 0,5 · 0,4 · 0,3. Vento (0,6 · 0,3 · 0), ponte rolante e pilares que a suportam (1,0 · 0,8 · 0,5 e 0,7 · 0,6 · 0,4) não mudaram.",
        },
        Array.Empty<string>());

    /// <summary>
    /// Accepts two editions and is Parcial. Its notes say which items follow the later text and
    /// which equations keep the earlier edition and its item numbering, which is why citations of
    /// either edition validate. The strings are data only: nothing in this class parses or searches
    /// them.
    /// </summary>
    public static Norma Nbr8800 { get; } = new Norma(
        Codigo: "NBR 8800", Titulo: "Projeto de estruturas de aço e de estruturas mistas de aço e concreto de edificações",
        EmVigor: "2024", EdicoesCitadas: new[] { "2008", "2024" }, Situacao: SituacaoDaNorma.Parcial,
        new[]
        {
            "Cb calculado pelo diagrama de momentos do trecho destravado, aplicado só na faixa elástica da FLT com o λr ajustado (5.4.2.3 e Anexo D), sem o teto de 3,0 da edição de 2008, que a de 2024 retirou (o perfil formado a frio, pela NBR 14762, continua com ele).",
            "Forças localizadas em perfis I (5.7.2 a 5.7.7 e 5.7.9.5), lidas no texto de 2024 (as equações conferidas na página): flexão local da mesa, escoamento local, enrugamento, flambagem lateral e instabilidade da alma, cisalhamento do painel (Aw = dc·tw, kv = 5,0) e as dimensões mínimas do enrijecedor — aplicadas no pilar do joelho do pórtico de alma cheia.",
            "Cisalhamento do parafuso de alta resistência: 0,45 com a rosca no plano de corte e 0,56 fora dele (6.3.3.2).",
            "Flecha de terça: L/250 (Anexo B), conferida nas combinações raras de serviço.",
            "Deslocamentos (tabela B.1, conferida no texto de 2024 em 09/11/2026): terça e viga de cobertura L/250 (a terça nos dois planos), topo do pilar do galpão H/300 e, com ponte rolante, H/500 no nível da viga de rolamento; viga de rolamento pelo regime de trabalho (L/750, L/1000, L/1250 na vertical sem impacto; L/500 e L/750 na horizontal), com o regime pelos ciclos da tabela 7 da NBR 8681. As forças da ponte rolante, que a de 2008 dava no anexo B, saíram da norma e vêm da NBR 6120:2019, anexo C.",
            "Tabela 1 (coeficientes de ponderação) e tabela 2 (fatores de combinação), conferidas no texto de 2024: são as da NBR 8681:2025.",
            "Consolo do pilar metálico: o perfil em balanço pelas verificações de barra e a solda de filete (6.2.5) pelo método das linhas; os enrijecedores do pilar são prescritos, sem a verificação de força localizada (5.7).",
            "Ligações (Etapa 6), conferidas no texto da edição de 2008: furo-padrão (Tabela 12) e a área líquida com 2 mm a mais (5.2.4.1), o Ct de 5.2.5-c (entre 0,60 e 0,90), a distância mínima à borda da Tabela 14, os espaçamentos de 6.3.9, 6.3.10 e 6.3.12, a pressão de contato (6.3.3.3), tração com cisalhamento (6.3.3.4), o efeito de alavanca pela opção (a) de 6.3.5.2 (momento plástico e tração do parafuso reduzida em 33%, a ≥ b, a largura de influência da Figura 17), as chapas de ligação tracionadas, comprimidas e cisalhadas (6.5.3 a 6.5.5), o colapso por rasgamento (6.5.6), a excentricidade do nó (6.5.2), a perna mínima e máxima do filete (Tabela 10, 6.2.6.2) e o apoio no concreto (6.6.5).",
        },
        new[]
        {
            "As demais equações (compressão, flexão local, cortante, flexão composta, ligações soldadas, chapa de base) seguem a edição de 2008, cuja numeração de itens é a citada.",
            "Ligações: a largura de Whitmore da chapa de nó, o K = 0,65 da chapa comprimida e a análise elástica do grupo de solda são hipóteses da literatura (Whitmore, 1952; AISC; manuais do CBCA), não da norma.",
            "Base de pilar: a NBR 8800 (Anexo S) remete ao AISC Design Guide 1; a chave de cisalhamento segue o modelo dele, com o contato da 6.6.5. O método novo de bases de pilar da edição de 2024 e o efeito de alavanca dela: a conferir.",
            "Chapa fina (< 3 mm) soldada ou parafusada: vale a NBR 14762, que o programa não confere nas ligações — usa a NBR 8800 e avisa.",
            "Forças localizadas (5.7) no pilar do joelho de alma cheia: só as de viga de um lado (flexão local da mesa, escoamento da alma, enrugamento, painel de alma). A flambagem lateral da alma (5.7.5) e a instabilidade por par de forças (5.7.6) estão no código, mas o programa não as aplica a nenhum nó ainda; o consolo do pilar metálico continua sem elas.",
            "Combinação de serviço dos deslocamentos: a norma deixa ao responsável (B.2.4); o programa confere a flecha da terça e o deslocamento do topo nas combinações de serviço que gera, a rara inclusa (o lado seguro).",
        });

    /// <summary>
    /// Single accepted edition with EmDia status. The notes record where the distortional check
    /// falls back to a geometric criterion and that the local buckling method in the annex is not
    /// implemented.
    /// </summary>
    public static Norma Nbr14762 { get; } = new Norma(
        Codigo: "NBR 14762", Titulo: "Dimensionamento de estruturas de aço constituídas por perfis formados a frio",
        EmVigor: "2010", EdicoesCitadas: new[] { "2010" }, Situacao: SituacaoDaNorma.EmDia,
        new[]
        {
            "Método das Larguras Efetivas elemento a elemento, com o enrijecedor de borda (9.2).",
            "Flambagem distorcional pelas faixas finitas (9.7.3 e 9.8.2.3) no Ue e no Ze.",
        },
        new[]
        {
            "Flambagem distorcional: quando a curva de assinatura não separa o modo, volta o critério geométrico (D/bf) — o memorial avisa.",
            "Método da Resistência Direta (anexo C) para a flambagem local: não implementado; a local segue o MLE.",
        });

    /// <summary>
    /// Both notes arrays are empty. The standard is registered only so that its citations validate
    /// against the one listed edition; nothing is recorded about how it is applied.
    /// </summary>
    public static Norma Nbr16239 { get; } = new Norma(
        Codigo: "NBR 16239", Titulo: "Projeto de estruturas de aço e mistas com perfis tubulares",
        EmVigor: "2013", EdicoesCitadas: new[] { "2013" }, Situacao: SituacaoDaNorma.EmDia,
        Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// Accepts two editions and is Parcial. The notes state that second-order effects and minimum
    /// reinforcement and dimensions keep the earlier edition's numbering, while other items were
    /// checked against a stated text. The durability tables of the later revision are recorded as
    /// not checked.
    /// </summary>
    public static Norma Nbr6118 { get; } = new Norma(
        Codigo: "NBR 6118", Titulo: "Projeto de estruturas de concreto",
        EmVigor: "2023", EdicoesCitadas: new[] { "2014", "2023" }, Situacao: SituacaoDaNorma.Parcial,
        new[]
        {
            "Fator de fragilidade ηc = (40/fck)^(1/3) acima de C40 na tensão de pico do diagrama parábola-retângulo (σcd = 0,85·ηc·fcd), que entra no diagrama de interação do pilar.",
            "Fadiga da viga de rolamento de concreto (23.5): ψ₁ = 1,0, γf = 1,0, estádio II com αe = 10, concreto ηc·σc ≤ 0,45·fcd, a tabela 23.2 por bitola e os estribos a 85 MPa com 0,5·Vc — conferidos no texto da edição de 2014 e em Anderson (PPGEC-UFPA, 2014).",
            "Pilar esbelto de 90 a 140: pilar-padrão acoplado a M-N-1/r (15.8.3.3.4, curva com 1,10·fcd e γf3 = 1,1 de 15.3.1) e a fluência de 15.8.4 com φ da tabela 8.2 — conferidos no texto de 2014.",
            "Pilar nas duas direções: a do comprimento pelo lado b (ℓe 2·H ou H), a flexão oblíqua por 17.2.5 com α = 1,2 e a restrição de 15.8.3.3.5 (processos aproximados só com λ ≤ 90 nas duas direções).",
            "Peças protendidas em pista (vigas e lajes do mezanino), conferidas no texto de 2014: σpi ≤ 0,77·fptk e 0,85·fpyk (9.6.1.2.1), relaxação pela tabela 8.4 e 9.6.3.4.5, perdas progressivas pelo processo aproximado de 9.6.3.4.3, transferência e ancoragem de 9.4.5, o ato da protensão de 17.2.4.3.2, o nível de protensão da tabela 13.4 (ELS-F e ELS-D), o cortante com Vc0·(1 + M₀/MSd,máx) de 17.4.2.2 e a laje sem estribo de 19.4.1.",
        },
        new[]
        {
            "Efeitos de segunda ordem (pilar-padrão), armaduras mínimas e dimensões mínimas: seguem a edição de 2014, cuja numeração é a citada. O método geral (λ > 140) não é feito.",
            "Fluência abaixo de 20 cm de espessura fictícia: a tabela 8.2 estendida pela razão do φ2c do Anexo A — uma aproximação do lado seguro; o cálculo completo do Anexo A não é feito.",
            "Durabilidade (Etapa 7): tabelas 6.1, 7.1 e 7.2 e 7.4.7 conferidas no texto de 2014 — as tabelas revisadas em 2023 não foram conferidas. A nota da tabela 7.2 (−5 mm com concreto acima do mínimo) não é somada à redução da NBR 9062 (9.2.1.1.2), que é a mesma folga.",
            "Vibração do piso (23.3, tabela 23.1): a frequência pelo deslocamento imediato (laje + viga biapoiadas, massa g + ψ₁·q, Ecs, Ic e Branson na viga armada) — hipótese do programa; o depósito sem frequência crítica fica com o mínimo de 3 Hz da NBR 8800 (L.1.2), por analogia.",
            "Cordoalha CP 190 RB: fpyk = 0,9·fptk, εuk = 3,5% e a área mínima de cada diâmetro vêm da norma de especificação das cordoalhas e do catálogo do fabricante, não da NBR 6118 — confira com o fornecedor.",
            "Protendida — hipóteses do programa: a acomodação da ancoragem (6 mm em 80 m de pista) é dado de quem opera a pista; o encurtamento usa o Eci na liberação; a retração até a liberação é desprezada; o nível 1 (CAA I) é verificado pelo ELS-F na frequente, mais exigente que a abertura de 0,2 mm; a capa entra como carga, sem a seção composta.",
            "Laje alveolar: geometria de referência (alvéolos tomados como quadrados de mesma área) e verificação pela NBR 6118 — a NBR 14861 (lajes alveolares) não foi conferida; use a tabela e a geometria da fábrica.",
        });

    /// <summary>
    /// Single accepted edition. The first list names the precast items the program checks; the
    /// second names what it simplifies or leaves to the designer, such as the corbel stitching
    /// reinforcement and the bearing pad.
    /// </summary>
    public static Norma Nbr9062 { get; } = new Norma(
        Codigo: "NBR 9062", Titulo: "Projeto e execução de estruturas de concreto pré-moldado",
        EmVigor: "2017", EdicoesCitadas: new[] { "2017" }, Situacao: SituacaoDaNorma.EmDia,
        new[]
        {
            "Consolo do pilar pré-moldado classificado pela relação a/d (7.3), com o tirante e a biela pela NBR 6118.",
            "Cobrimento de fábrica (9.2.1.1, conferido no texto de 2017): Δc = 5 mm nos pré-moldados e mais 5 mm com fck ≥ 40 e a/c ≤ 0,45, com os pisos de 9.2.1.1.2 e a restrição de 9.2.1.1.3 para alveolar e peças delgadas.",
            "Cálice com colarinho pela 7.7 da edição de 2017: tabela 15, Hsfd de 7.7.3 e 7.7.4, γn = 1,2, 0,4·fcd, paredes de 15 cm.",
            "Placa de fechamento: o saque da fôrma com γf·βa = 1,30 × 1,30 (5.3.2), içada a 0,207·L.",
            "Chumbadores no topo do pilar: distâncias mínimas e críticas (7.2.2.3.4, 7.2.2.3.5 e tabela 12) e os redutores γm1 e γm2 das tabelas 13 e 14 (7.2.2.4), multiplicados quando os dois efeitos ocorrem juntos.",
        },
        new[]
        {
            "Fases transitórias simplificadas; a armadura de costura do consolo e o aparelho de apoio não são dimensionados.",
            "Cálice (7.7, conferido no texto de 2017): o braço da vertical Fvd (0,9 do comprimento externo da parede) e a versão simples da flexo-compressão da seção vazada com chaves são hipóteses do programa; a punção do fundo não é verificada (suspensão com α = 0,5).",
            "Placa de fechamento: o encaixe no pilar (7.6, que remete à NBR 16475) e os insertos de içamento não são verificados — o programa dá a reação por metro para o detalhe.",
            "Chumbadores: a norma escreve os redutores para o vergalhão chumbado com adesivo; o programa os aplica ao chumbador deixado na fábrica também (o lado seguro). O cone de arrancamento do grupo (7.2.2.2.4) não é calculado — a ancoragem com gancho é a da NBR 6118.",
        });

    /// <summary>
    /// The notes mention an amendment applied to the accepted edition, but the edition string holds
    /// only the base year. Citations therefore validate against that year alone.
    /// </summary>
    public static Norma Nbr6122 { get; } = new Norma(
        Codigo: "NBR 6122", Titulo: "Projeto e execução de fundações",
        EmVigor: "2019", EdicoesCitadas: new[] { "2019" }, Situacao: SituacaoDaNorma.EmDia,
        new[]
        {
            "Edição de 2019 com a Emenda 1 de 2022.",
            "Com a sondagem: capacidade da estaca por Aoki-Velloso e Décourt-Quaresma (coeficientes de Cintra e Aoki, 2010, e Décourt, 1996, conferidos em duas fontes publicadas), fator de segurança global 2.",
        },
        new[]
        {
            "A capacidade pelos métodos semiempíricos é estimativa: o projeto de fundações define a estaca.",
            "O β de Décourt da estaca escavada em solo intermediário diverge nas fontes (0,60 e 0,65): usado 0,60.",
        });

    /// <summary>
    /// The notes say that the regional regulation can ask for other values, in which case the
    /// designer supplies the fire-resistance time, and that fire-load ranges per division are not
    /// reproduced.
    /// </summary>
    public static Norma Nbr14432 { get; } = new Norma(
        Codigo: "NBR 14432", Titulo: "Exigências de resistência ao fogo de elementos construtivos de edificações",
        EmVigor: "2001", EdicoesCitadas: new[] { "2001" }, Situacao: SituacaoDaNorma.EmDia,
        new[] { "TRRF pela Tabela A para os grupos I e J (classes P1 a P5), com as isenções e reduções conferidas no texto da Instrução Técnica 08/2018 do Corpo de Bombeiros de São Paulo, que reproduz a tabela: A.2.3.1, A.2.3.2, A.2.3.4, A.2.3.9 (edificação térrea), A.2.4 (cobertura) e A.2.5 (−30 min na térrea)." },
        new[]
        {
            "O regulamento é do estado: o de Mato Grosso do Sul não foi encontrado em fonte aberta — quando ele pedir outro valor, o projetista informa o TRRF. A faixa de carga de incêndio de cada divisão não é reproduzida: a divisão e a carga de incêndio (IT 14) são do projetista.",
            "O método do tempo equivalente não é feito; os subsolos, as escadas de segurança e os grupos L e M não se aplicam a galpão.",
        });

    /// <summary>
    /// The notes record the simplified fire method and its assumptions: uniform section
    /// temperature, only columns verified, and the roof exemption taken from the previous entry's
    /// table.
    /// </summary>
    public static Norma Nbr14323 { get; } = new Norma(
        Codigo: "NBR 14323", Titulo: "Projeto de estruturas de aço e de estruturas mistas de aço e concreto de edifícios em situação de incêndio",
        EmVigor: "2013", EdicoesCitadas: new[] { "2013" }, Situacao: SituacaoDaNorma.EmDia,
        new[] { "Método simplificado, conferido em duas fontes publicadas que reproduzem a norma (UFMG e UTFPR): curva ISO 834, fatores de redução da tabela 1, aquecimento sem proteção (αc = 25 W/m²°C, εres = 0,7, ksh) e com proteção (a equação de Silva, 2005), compressão com χfi e λ₀,fi = λ₀/0,85, flexão com λp e λr × 0,85, FLT com χfi, e a interação de 6.7.5; esforços = 70% dos das combinações últimas sem vento." },
        new[]
        {
            "Temperatura uniforme na seção, κ = 1,0 e Mcr com Cb = 1 (o lado seguro). O perfil formado a frio usa kσ,θ em toda a seção com a área e o módulo efetivos da NBR 14762 — hipótese do programa.",
            "As propriedades dos materiais de proteção são de referência da literatura (Vila Real, 2003); a pintura intumescente não cabe na conta (depende de ensaio do fabricante). A umidade do material é desprezada (lado seguro).",
            "Só os pilares são verificados: a cobertura isenta por A.2.4; ligações, mezanino e cobertura não isenta ficam com o projetista, e o memorial diz.",
        });

    /// <summary>
    /// The notes say that outside the method's limits, such as an effective length above 6 m, the
    /// program does not verify the column and states so. The tabular and advanced methods are not
    /// applied.
    /// </summary>
    public static Norma Nbr15200 { get; } = new Norma(
        Codigo: "NBR 15200", Titulo: "Projeto de estruturas de concreto em situação de incêndio",
        EmVigor: "2012", EdicoesCitadas: new[] { "2012" }, Situacao: SituacaoDaNorma.EmDia,
        new[] { "Pilar pelo método analítico (TRF = 120·[(Rμ + Ra + Rl + Rb + Rn)/120]^1,8), com os limites de aplicação, conferido numa dissertação que reproduz a norma (UFU); μfi = 0,7·η, com η o aproveitamento do pilar na temperatura ambiente." },
        new[] { "Fora dos limites do método (ℓef,fi > 6 m — o pilar de galpão em balanço quase sempre), o programa não verifica e diz. O método tabular e o avançado não são feitos; as tabelas de vigas e lajes (o mezanino) também não." });

    /// <summary>
    /// The only entry with the EN prefix. Citacao accepts "EN" in group 1 and keeps the dash part
    /// in group 2, so "EN 1992-4:2018" yields code "EN 1992-4", which matches this Codigo exactly.
    /// Its notes separate the fastening checks applied from the items taken as program hypotheses.
    /// </summary>
    public static Norma En1992_4 { get; } = new Norma(
        Codigo: "EN 1992-4", Titulo: "Eurocode 2 — Design of fastenings for use in concrete",
        EmVigor: "2018", EdicoesCitadas: new[] { "2018" }, Situacao: SituacaoDaNorma.EmDia,
        new[]
        {
            "Ligações de aço em concreto (chumbadores moldados, insertos com pinos e barras, pós-instalados mecânicos e químicos): cone, arrancamento, aderência, pryout, quebra da borda e interações, com γc = 1,5 — a escolha da Solvara (a das fichas dos fabricantes). As fórmulas foram conferidas em fontes que reproduzem a norma com números (relatórios do Hilti PROFIS, notas da VUT Brno e da TVZ, TR 055); a norma em si é paga e não foi lida.",
            "Base do pilar metálico com as bordas reais do bloco ou da sapata; a fixação em concreto existente da estrutura livre; o topo do pilar pré-moldado.",
        },
        new[]
        {
            "Armadura de suspensão (7.2.1.9 e 7.2.2.6): o texto não foi conferido. No topo do pilar pré-moldado o programa confere a suspensão pela armadura longitudinal dele com as contas da NBR 6118 (As·fyd e a ancoragem acima do cone, barras a até 0,75·hef); no bloco e na sapata, quando nem o chumbador no fundo basta, estribos verticais a 10 cm dos chumbadores (As·fyd e a ancoragem acima e abaixo do cone); no inserto do consolo metálico do pilar pré-moldado, estribos horizontais adicionais do pilar (a tração e o cortante) — hipóteses do programa.",
            "Fendilhamento (7.2.1.7) garantido pelas distâncias mínimas, não calculado; ψM,N tomado 1.",
            "Produtos sem Avaliação Técnica (ETA): os modos do concreto com γinst = 1,2 (hipótese) e a tabela do fabricante.",
        });

    /// <summary>
    /// Built from the properties above, so it must stay declared after all of them. Static
    /// initializers run in textual order, and placing it earlier would fill the array with nulls,
    /// making Buscar throw a NullReferenceException on n.Codigo. The thirteen codes are distinct,
    /// so FirstOrDefault finds at most one entry for any code, and this order only sets the order
    /// of the linear search.
    /// </summary>
    public static IReadOnlyList<Norma> Todas { get; } = new[] { Nbr6120, Nbr6123, Nbr8681, Nbr8800, Nbr14762, Nbr16239, Nbr6118, Nbr9062, Nbr6122, Nbr14432, Nbr14323, Nbr15200, En1992_4 };
}

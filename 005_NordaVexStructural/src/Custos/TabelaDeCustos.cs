using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Quantities;

namespace NordaVex.Structural.Custos;

/// <summary>
/// A tabela de custos: com quanto cada item entra no orçamento — R$ por kg
/// de perfil, R$ por m² de pintura, R$ por unidade de chumbador, e assim por
/// diante.
///
/// Como pôr o seu preço:
/// <list type="bullet">
///   <item><description>à mão, digitando o valor (<see cref="Com"/>);</description></item>
///   <item><description>com a planilha de preços — <see cref="ParaPlanilha"/>
///   gera o modelo com cada item e o seu preço, e <see cref="ComPlanilha"/>
///   lê os valores preenchidos;</description></item>
///   <item><description>com códigos da SINAPI — o código de um item vem de
///   <see cref="ComCodigoSinapi"/>, e os itens que casam com a base ficam
///   com o preço desse código (<see cref="ComSinapi"/>);</description></item>
///   <item><description>com as composições do ERP
///   (<see cref="ComPrecosDoErp"/>).</description></item>
/// </list>
/// </summary>
public sealed record TabelaDeCustos
{
    /// <summary>A fonte dos preços de partida antigos: um preço gravado com
    /// ela no JSON é ignorado ao ler a tabela (ver <see cref="DeJson"/>).</summary>
    internal const string FonteDeReferenciaAntiga = "referência de partida do RaltaVik — troque pelo seu preço";

    /// <summary>
    /// Each item's unit is kept by Com, ComPrecosDoErp and ComPlanilha, and ComSinapi compares
    /// against it. Changing a unit here changes which SINAPI codes are accepted for the item.
    /// </summary>
    public Preco AcoDobrado { get; init; } = new(7.50, "kg",
        "ERP Alvorada: perfil FQ estrutural US (composição TESOURA-15M, P115)");

    public Preco AcoDobradoEnrijecido { get; init; } = new(9.50, "kg",
        "ERP Alvorada: perfil FQ estrutural UE (composição EM07, P204)");

    public Preco AcoLaminado { get; init; } = new(8.80, "kg",
        "ERP Alvorada: aço estrutural A572 — perfis, chapas, cantoneiras (cob0, P010)");

    public Preco AcoSoldado { get; init; } = new(8.80, "kg",
        "ERP Alvorada: aço estrutural A572 em chapa (cob0, P010)");

    public Preco AcoTubular { get; init; } = new(8.80, "kg", "referência: o preço do A572 — o ERP não tem tubo",
        DeReferencia: true);

    public Preco BarraRedonda { get; init; } = new(8.80, "kg", "referência: o preço do A572 — o ERP não tem barra redonda",
        DeReferencia: true);

    public Preco FabricacaoDeTesoura { get; init; } = new(3.43, "kg",
        "ERP Alvorada: TESOURA-15M — caldeireiro, soldador, pintor e consumíveis por kg de perfil");

    public Preco FabricacaoDeAlmaCheia { get; init; } = new(3.43, "kg", "referência: a fabricação da tesoura — o ERP não tem viga soldada",
        DeReferencia: true);

    public Preco FabricacaoDePilarMetalico { get; init; } = new(2.50, "kg", "referência — o ERP não tem pilar metálico",
        DeReferencia: true);

    /// <summary>
    /// A zero default is still a priced item, because only a price marked SemPreco counts as
    /// unpriced. This holds as long as its source is not FonteSemPreco.
    /// </summary>
    public Preco FabricacaoDeTerca { get; init; } = new(0.00, "kg",
        "a terça é comprada cortada; a mão de obra está na montagem dela (EM07)");

    public Preco Pintura { get; init; } = new(12.00, "m²",
        "ERP Alvorada: tintas anticorrosivas, primer + acabamento (cob0, P011)");

    public Preco Transporte { get; init; } = new(0.50, "kg",
        "ERP Alvorada: transporte da estrutura (cob0, P013: R$ 6/m² sobre 12 kg/m²)");

    public Preco MontagemDePortico { get; init; } = new(426.69, "un",
        "ERP Alvorada: instalação de tesoura metálica — munck, montador e ajudante (EM09)");

    public Preco MontagemDeTerca { get; init; } = new(31.83, "m²",
        "ERP Alvorada: terçamento EM07 — mão de obra, munck e consumíveis por m², sem o perfil");

    public Preco Chumbador { get; init; } = new(55.87, "un", "ERP Alvorada: chumbador metálico para tesouras (EM19)");

    public Preco Parafusos { get; init; } = new(25.00, "kg", "referência: parafuso estrutural com porca e arruela — o ERP não tem",
        DeReferencia: true);

    public Preco Contraventamento { get; init; } = new(6.92, "m²",
        "ERP Alvorada: contraventamento metálico (EM18) — estimativa por área, não dimensionado");

    public Preco PilarPreMoldado { get; init; } = new(1319.71, "m³",
        "ERP Alvorada: artefatos de concreto pré-fabricados — pilares (pit0)");

    public Preco InstalacaoDePilar { get; init; } = new(222.25, "un",
        "ERP Alvorada: instalação de artefatos pré-fabricados (pit2)");

    public Preco ConcretoDaEstaca { get; init; } = new(356.61, "m³", "ERP Alvorada: concretagem de estacas (pit1)");

    public Preco PerfuracaoDeEstaca { get; init; } = new(20.00, "m", "ERP Alvorada: perfuração de estaca — terceirizado (C5833222)");

    public Preco ConcretoDoCalice { get; init; } = new(2138.49, "m³", "ERP Alvorada: bloco de concreto armado usinado (BLOCO-CONC-USIN)");

    public Preco TelhaMetalica { get; init; } = new(63.38, "m²", "ERP Alvorada: telhamento com telha metálica 0,43 mm (CO01)");

    public Preco TelhaSanduiche { get; init; } = new(125.93, "m²", "ERP Alvorada: telhamento com telha EPS sanduíche (CO03)");

    public Preco TelhaFibrocimento { get; init; } = new(55.00, "m²", "referência — o ERP não tem telha de fibrocimento",
        DeReferencia: true);

    public Preco TelhaCeramica { get; init; } = new(85.00, "m²", "referência — confira a composição 94446 do ERP",
        DeReferencia: true);

    public Preco Cumeeira { get; init; } = new(59.98, "m", "ERP Alvorada: cumeeira metálica 0,50 mm (CO04)");

    /// <summary>BDI, em %.</summary>
    public double BdiPercentual { get; init; } = 27.6;

    /// <summary>A data em que os preços foram lidos do ERP; vazio se nunca
    /// foram.</summary>
    public string LidoDoErpEm { get; init; } = "";

    /// <summary>De onde vêm os preços da tabela.</summary>
    public string Origem { get; init; } = "as composições da Alvorada de 04/10/2026";

    /// <summary>A fonte de um item que está sem preço.</summary>
    public const string FonteSemPreco = "sem preço — ponha o seu: SINAPI, a sua planilha ou digitando";

    /// <summary>O código SINAPI de cada item, pelo nome do item.</summary>
    public IReadOnlyDictionary<string, string> CodigosSinapi { get; init; } = new Dictionary<string, string>();

    /// <summary>Os itens da tabela: o rótulo com que a janela os mostra e o
    /// preço.</summary>
    public IReadOnlyList<(string Nome, Preco Preco)> Itens => new (string, Preco)[]
    {
        ("Aço dobrado", AcoDobrado),
        ("Aço dobrado enrijecido (Ue, Z)", AcoDobradoEnrijecido),
        ("Aço laminado", AcoLaminado),
        ("Aço soldado (chapa)", AcoSoldado),
        ("Aço tubular", AcoTubular),
        ("Barra redonda", BarraRedonda),
        ("Fabricação de tesoura", FabricacaoDeTesoura),
        ("Fabricação de viga de alma cheia", FabricacaoDeAlmaCheia),
        ("Fabricação de pilar metálico", FabricacaoDePilarMetalico),
        ("Fabricação de terça", FabricacaoDeTerca),
        ("Pintura", Pintura),
        ("Transporte", Transporte),
        ("Montagem de pórtico", MontagemDePortico),
        ("Montagem de terça", MontagemDeTerca),
        ("Chumbador", Chumbador),
        ("Parafusos", Parafusos),
        ("Contraventamento", Contraventamento),
        ("Pilar pré-moldado", PilarPreMoldado),
        ("Instalação de pilar", InstalacaoDePilar),
        ("Concreto da estaca", ConcretoDaEstaca),
        ("Perfuração da estaca", PerfuracaoDeEstaca),
        ("Concreto do cálice", ConcretoDoCalice),
        ("Telha metálica", TelhaMetalica),
        ("Telha sanduíche", TelhaSanduiche),
        ("Telha de fibrocimento", TelhaFibrocimento),
        ("Telha cerâmica", TelhaCeramica),
        ("Cumeeira", Cumeeira),
    };

    /// <summary>Os nomes dos itens desta tabela que estão sem preço, do
    /// mesmo jeito que aparecem em <see cref="Itens"/>.</summary>
    public IReadOnlyList<string> ItensSemPreco =>
        Itens.Where(i => i.Preco.SemPreco).Select(i => i.Nome).ToList();

    /// <summary>A tabela com o valor digitado num item; um nome que não é
    /// item desta tabela dá em <see cref="ArgumentException"/>.</summary>
    public TabelaDeCustos Com(string nome, double valor)
    {
        // A typed value always clears the reference flag and overwrites the source. The unit stays
        // as it was.
        Preco Digitado(Preco p) => p with { Valor = valor, Fonte = "digitado na tabela de custos", DeReferencia = false };

        // These labels must match Itens and PorNome exactly. A new item needs a property, an entry
        // in Itens and a branch in both switches, or Com throws and PorNome does nothing for it.
        return nome switch
        {
            "Aço dobrado" => this with { AcoDobrado = Digitado(AcoDobrado) },
            "Aço dobrado enrijecido (Ue, Z)" => this with { AcoDobradoEnrijecido = Digitado(AcoDobradoEnrijecido) },
            "Aço laminado" => this with { AcoLaminado = Digitado(AcoLaminado) },
            "Aço soldado (chapa)" => this with { AcoSoldado = Digitado(AcoSoldado) },
            "Aço tubular" => this with { AcoTubular = Digitado(AcoTubular) },
            "Barra redonda" => this with { BarraRedonda = Digitado(BarraRedonda) },
            "Fabricação de tesoura" => this with { FabricacaoDeTesoura = Digitado(FabricacaoDeTesoura) },
            "Fabricação de viga de alma cheia" => this with { FabricacaoDeAlmaCheia = Digitado(FabricacaoDeAlmaCheia) },
            "Fabricação de pilar metálico" => this with { FabricacaoDePilarMetalico = Digitado(FabricacaoDePilarMetalico) },
            "Fabricação de terça" => this with { FabricacaoDeTerca = Digitado(FabricacaoDeTerca) },
            "Pintura" => this with { Pintura = Digitado(Pintura) },
            "Transporte" => this with { Transporte = Digitado(Transporte) },
            "Montagem de pórtico" => this with { MontagemDePortico = Digitado(MontagemDePortico) },
            "Montagem de terça" => this with { MontagemDeTerca = Digitado(MontagemDeTerca) },
            "Chumbador" => this with { Chumbador = Digitado(Chumbador) },
            "Parafusos" => this with { Parafusos = Digitado(Parafusos) },
            "Contraventamento" => this with { Contraventamento = Digitado(Contraventamento) },
            "Pilar pré-moldado" => this with { PilarPreMoldado = Digitado(PilarPreMoldado) },
            "Instalação de pilar" => this with { InstalacaoDePilar = Digitado(InstalacaoDePilar) },
            "Concreto da estaca" => this with { ConcretoDaEstaca = Digitado(ConcretoDaEstaca) },
            "Perfuração da estaca" => this with { PerfuracaoDeEstaca = Digitado(PerfuracaoDeEstaca) },
            "Concreto do cálice" => this with { ConcretoDoCalice = Digitado(ConcretoDoCalice) },
            "Telha metálica" => this with { TelhaMetalica = Digitado(TelhaMetalica) },
            "Telha sanduíche" => this with { TelhaSanduiche = Digitado(TelhaSanduiche) },
            "Telha de fibrocimento" => this with { TelhaFibrocimento = Digitado(TelhaFibrocimento) },
            "Telha cerâmica" => this with { TelhaCeramica = Digitado(TelhaCeramica) },
            "Cumeeira" => this with { Cumeeira = Digitado(Cumeeira) },
            _ => throw new ArgumentException("Preço desconhecido: " + nome, nameof(nome)),
        };
    }

    /// <summary>A tabela com os preços lidos das composições do ERP.
    ///
    /// Dos perfis entra o custo do componente de perfil da composição; da
    /// fabricação da tesoura, o custo do resto da TESOURA-15M dividido pelos
    /// kg de perfil; da montagem de terça, o custo da EM07 sem o perfil; o
    /// transporte é o custo do componente de transporte da cob0 pelos kg
    /// dela. Os demais itens têm o custo unitário da composição.
    ///
    /// Um item que o ERP não tem, ou cujo custo lido não é maior que zero,
    /// fica como está.</summary>
    public TabelaDeCustos ComPrecosDoErp(CompositionLibrary erp)
    {
        // An empty library returns the table unchanged. LidoDoErpEm and Origem are then not
        // stamped with today's date.
        if (erp.Count == 0) return this;

        // o transporte por kg: o custo do componente de transporte da cob0
        // sobre a massa, em kg, dos componentes dela
        double? transporte = null;
        if (Composicao("cob0") is { } cob0)
        {
            // This is the total kg of every cob0 component measured in kg, and it is the divisor
            // for the transport cost. For example, a transport cost of 6 over components totalling
            // 12 kg gives 0.50 per kg.
            var kg = cob0.Componentes.Where(i => i.Unidade.Equals("kg", StringComparison.OrdinalIgnoreCase)).Sum(i => i.Quantidade);
            // Only the first component whose description contains "transporte" is used. The kg >
            // 1e-9 guard avoids dividing by zero. When either is missing, transporte stays null
            // and Do keeps the current price.
            if (cob0.Componentes.FirstOrDefault(i => i.Descricao.Contains("transporte", StringComparison.OrdinalIgnoreCase))?.CustoUnitario is { } custoDoTransporte
                && kg > 1e-9)
                transporte = custoDoTransporte / kg;
        }

        // AcoLaminado and AcoSoldado both take the first kg component of cob0, so they always
        // receive the same price from the ERP.
        var t = this with
        {
            AcoDobrado = Do(AcoDobrado, CustoDoItem("TESOURA-15M", EPerfil),
                "perfil FQ estrutural US (TESOURA-15M)"),
            AcoDobradoEnrijecido = Do(AcoDobradoEnrijecido, CustoDoItem("EM07", EPerfil),
                "perfil FQ estrutural UE (EM07)"),
            AcoLaminado = Do(AcoLaminado, CustoDoItem("cob0", i => i.Unidade.Equals("kg", StringComparison.OrdinalIgnoreCase)),
                "aço estrutural A572 (cob0)"),
            AcoSoldado = Do(AcoSoldado, CustoDoItem("cob0", i => i.Unidade.Equals("kg", StringComparison.OrdinalIgnoreCase)),
                "aço estrutural A572 em chapa (cob0)"),

            FabricacaoDeTesoura = Do(FabricacaoDeTesoura, CustoPorKgDePerfil("TESOURA-15M"),
                "TESOURA-15M — mão de obra e consumíveis por kg de perfil"),

            Pintura = Do(Pintura, CustoDoItem("cob0", i => i.Descricao.Contains("tinta", StringComparison.OrdinalIgnoreCase)),
                "tintas anticorrosivas (cob0)"),

            Transporte = Do(Transporte, transporte, "transporte da estrutura (cob0), por kg"),

            MontagemDePortico = Do(MontagemDePortico, CustoDa("EM09"), "instalação de tesoura metálica (EM09)"),
            MontagemDeTerca = Do(MontagemDeTerca, CustoSemPerfil("EM07"), "terçamento EM07 por m², sem o perfil"),
            Chumbador = Do(Chumbador, CustoDa("EM19"), "chumbador metálico para tesouras (EM19)"),
            Contraventamento = Do(Contraventamento, CustoDa("EM18"), "contraventamento metálico (EM18)"),
            PilarPreMoldado = Do(PilarPreMoldado, CustoDa("pit0"), "pilares pré-fabricados (pit0)"),
            InstalacaoDePilar = Do(InstalacaoDePilar, CustoDa("pit2"), "instalação de pré-fabricados (pit2)"),
            ConcretoDaEstaca = Do(ConcretoDaEstaca, CustoDa("pit1"), "concretagem de estacas (pit1)"),
            PerfuracaoDeEstaca = Do(PerfuracaoDeEstaca, CustoDa("C5833222"), "perfuração de estaca (C5833222)"),
            ConcretoDoCalice = Do(ConcretoDoCalice, CustoDa("BLOCO-CONC-USIN"), "bloco de concreto usinado (BLOCO-CONC-USIN)"),
            TelhaMetalica = Do(TelhaMetalica, CustoDa("CO01"), "telha metálica 0,43 mm (CO01)"),
            TelhaSanduiche = Do(TelhaSanduiche, CustoDa("CO03"), "telha EPS sanduíche (CO03)"),
            TelhaCeramica = Do(TelhaCeramica, CustoDa("94446"), "telhamento cerâmico (94446)"),
            Cumeeira = Do(Cumeeira, CustoDa("CO04"), "cumeeira metálica (CO04)"),

            LidoDoErpEm = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR")),
            Origem = "as composições do sistema de gestão lidas em "
                + DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR")),
        };

        // The local functions below are declared after the return, and the initializer above calls
        // them.
        return t;

        Composition? Composicao(string id) => erp.Buscar(id);

        // A composition with no components counts as absent. This stops a unit cost with nothing
        // behind it from replacing the current price.
        double? CustoDa(string id) =>
            Composicao(id) is { } c && c.Componentes.Count > 0 ? c.CustoUnitario : null;

        // The selector picks the first matching component. If more than one component matches, the
        // order of Componentes decides which cost is used.
        double? CustoDoItem(string id, Func<CompositionItem, bool> qual) =>
            Composicao(id)?.Componentes.FirstOrDefault(qual)?.CustoUnitario;

        // A component counts as a profile only if its unit is kg and its description contains
        // "perfil", both compared without case. Changing this test changes AcoDobrado, the
        // fabrication cost per kg and the assembly cost of purlins together.
        static bool EPerfil(CompositionItem i) =>
            i.Unidade.Equals("kg", StringComparison.OrdinalIgnoreCase)
            && i.Descricao.Contains("perfil", StringComparison.OrdinalIgnoreCase);

        double? CustoPorKgDePerfil(string id)
        {
            var c = Composicao(id);
            if (c is null) return null;
            var kg = c.Componentes.Where(EPerfil).Sum(i => i.Quantidade);
            // If the composition has no profile mass, there is nothing to divide by, so the result
            // is null and the current price stays. For example, 343 of non-profile cost over 100
            // kg of profile gives 3.43 per kg.
            if (kg <= 1e-9) return null;
            // A non-profile component contributes CustoUnitario times Quantidade, so the
            // composition's quantities must be per unit of the finished item.
            return c.Componentes.Where(i => !EPerfil(i))
                .Sum(i => i.CustoUnitario * i.Quantidade) / kg;
        }

        // o custo da composição sem os componentes de perfil
        double? CustoSemPerfil(string id)
        {
            var c = Composicao(id);
            // The result is null when every component is a profile, instead of a sum of 0. Do
            // would ignore a zero anyway, so the current price stays either way.
            if (c is null || !c.Componentes.Any(i => !EPerfil(i))) return null;
            return c.Componentes.Where(i => !EPerfil(i))
                .Sum(i => i.CustoUnitario * i.Quantidade);
        }
    }

    /// <summary>O preço lido do ERP, quando é maior que zero; senão, o
    /// atual.</summary>
    internal static Preco Do(Preco atual, double? lido, string fonte) =>
        lido is > 0 and var v ? new Preco(Math.Round(v, 2), atual.Unidade, "ERP Alvorada: " + fonte, false) : atual;

    /// <summary>A tabela com a fonte de um item trocada (a atual fica, se a
    /// nova for vazia) e a marca de preço de referência.</summary>
    private TabelaDeCustos ComFonte(string nome, string fonte, bool referencia)
    {
        // The name must be one of the labels in Itens, or First throws InvalidOperationException.
        // The "is var" test always matches, so the PorNome branch always runs. An empty fonte
        // keeps the source the item had before this call, which after Com is "digitado na tabela
        // de custos".
        return Itens.First(x => x.Nome == nome).Preco is var ante
            ? PorNome(this, nome, p => p with { Fonte = fonte.Length > 0 ? fonte : ante.Fonte, DeReferencia = referencia })
            : this;
    }

    /// <summary>A tabela com os preços de uma planilha de preços: as linhas
    /// casam com os itens pelo nome, sem acentos e sem caixa. Devolve também
    /// quantos preços entraram, quantos já estavam iguais e os
    /// avisos.</summary>
    public (TabelaDeCustos Tabela, int Lidos, int Iguais, List<string> Avisos) ComPlanilha(IEnumerable<PlanilhaDePrecos.Linha> linhas, string quando)
    {
        // The keys are the condensed names. Two labels that differ only by accents, case or outer
        // spaces would make ToDictionary throw.
        var nomes = Itens.ToDictionary(i => Condensar(i.Nome), i => i.Nome);
        var avisos = new List<string>();
        var t = this;
        var lidos = 0;
        var iguais = 0;

        foreach (var linha in linhas)
        {
            // The spreadsheet's Codigo column is condensed the same way, so "ACO DOBRADO" matches
            // "Aço dobrado".
            if (!nomes.TryGetValue(Condensar(linha.Codigo), out var nome))
            {
                avisos.Add($"\"{linha.Codigo}\" não é um item da tabela de custos — ficou de fora.");
                continue;
            }

            // An empty price cell only produces a warning. The item keeps its value and source.
            if (linha.Preco is not double novo)
            {
                avisos.Add($"\"{nome}\" está sem preço na planilha — ficou como estava.");
                continue;
            }

            // Both prices are compared after rounding to cents. A spreadsheet value of 7.499
            // against a table value of 7.50 rounds to 7.50 on both sides, so it counts as
            // unchanged and the item keeps its current source.
            if (Math.Abs(Math.Round(novo, 2) - Math.Round(t.Itens.First(i => i.Nome == nome).Preco.Valor, 2)) < 1e-9)
            {
                iguais++;
                continue;
            }

            // Order matters. Com stamps the "digitado" source and clears the reference flag, and
            // ComFonte then replaces that source with the spreadsheet one. Swapping the two calls
            // would leave the typed-in source.
            t = t.Com(nome, novo)
                .ComFonte(nome, "planilha de preços importada em " + quando, false);
            lidos++;
        }

        // Origem changes only when at least one price actually changed. A spreadsheet where every
        // price is equal to the table leaves the origin as it was.
        if (lidos > 0)
            t = t with { Origem = "a planilha de preços importada em " + quando };

        return (t, lidos, iguais, avisos);
    }

    /// <summary>A tabela com o código SINAPI de um item; um código vazio
    /// tira o do item. O casamento dos itens com a base é o de
    /// <see cref="ComSinapi"/>.</summary>
    public TabelaDeCustos ComCodigoSinapi(string nome, string codigo)
    {
        // The name is checked first, so an unknown name throws instead of adding a code that
        // ComSinapi and DeJson would never use.
        if (!Itens.Any(i => i.Nome == nome))
            throw new ArgumentException("Preço desconhecido: " + nome, nameof(nome));

        var codigos = new Dictionary<string, string>(CodigosSinapi);
        // The code is trimmed, so a code of only blanks removes the item's code instead of storing
        // an empty one.
        var c = codigo.Trim();
        if (c.Length == 0)
            codigos.Remove(nome);
        else
            codigos[nome] = c;
        return this with { CodigosSinapi = codigos };
    }

    /// <summary>A tabela com os preços da base SINAPI para os itens que têm
    /// código: o código que a base não traz e a unidade que não casa ficam
    /// nos avisos. A fonte de cada preço lido traz a base, o código e a
    /// descrição.</summary>
    public (TabelaDeCustos Tabela, int Lidos, List<string> Avisos) ComSinapi(BaseSinapi sinapi)
    {
        var avisos = new List<string>();
        var t = this;
        var lidos = 0;

        foreach (var (nome, preco) in Itens)
        {
            // Items without a code are skipped without a warning and are not counted.
            if (!CodigosSinapi.TryGetValue(nome, out var codigo)) continue;

            if (sinapi.Buscar(codigo) is not { } item)
            {
                avisos.Add($"{nome}: o código {codigo} não está nesta planilha da SINAPI — ficou como estava.");
                continue;
            }

            // Units are compared ignoring case only, so "m2" does not match "m²".
            if (!string.Equals(item.Unidade, preco.Unidade, StringComparison.OrdinalIgnoreCase))
            {
                avisos.Add($"{nome}: o {codigo} da SINAPI é por {item.Unidade}, e o item é por {preco.Unidade} — "
                    + "escolha uma composição ou um insumo na mesma unidade.");
                continue;
            }

            // The same order as in ComPlanilha applies: Com first, then ComFonte with the SINAPI
            // source.
            t = t.Com(nome, item.Preco).ComFonte(nome, $"{sinapi.Descricao}: {codigo} — {item.Descricao}", false);
            lidos++;
        }

        // Origem names the SINAPI base only when at least one price came from it.
        if (lidos > 0)
            t = t with { Origem = "a " + sinapi.Descricao };
        return (t, lidos, avisos);
    }

    /// <summary>A linha da planilha de um item: o nome, a fonte, a unidade e
    /// o valor, ou nenhum valor se o item está sem preço.</summary>
    private static PlanilhaDePrecos.Linha LinhaDo((string Nome, Preco Preco) item) =>
        new(item.Nome, item.Preco.Fonte, item.Preco.Unidade, item.Preco.SemPreco ? null : item.Preco.Valor);

    /// <summary>A planilha de preços a partir desta tabela, uma linha por
    /// item.</summary>
    public IEnumerable<PlanilhaDePrecos.Linha> ParaPlanilha() => Itens.Select(LinhaDo);

    /// <summary>O nome de um item para comparar a planilha com esta tabela:
    /// sem acentos, sem espaços nas pontas e em caixa alta.</summary>
    internal static string Condensar(string s) =>
        new string(s.Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray())
            .Trim().ToUpperInvariant();

    /// <summary>A tabela de um JSON de custos. O que o JSON não trouxer fica
    /// como em <paramref name="padrao"/> (ou, sem ela, como em
    /// <see cref="Padrao"/>); um JSON inválido devolve essa mesma
    /// tabela.</summary>
    public static TabelaDeCustos DeJson(string json, TabelaDeCustos? padrao = null)
    {
        // Every fallback, including an invalid or "null" JSON, returns this starting table
        // unchanged.
        var atual = padrao ?? Padrao;
        try
        {
            var dto = JsonSerializer.Deserialize<CustosDto>(json);
            // A JSON that is the literal null deserializes to null without throwing.
            if (dto is null) return atual;

            // o BDI, a data da leitura do ERP, a origem e os códigos SINAPI
            // (só os de itens desta tabela e não vazios); o que o JSON não
            // trouxer fica como na tabela de partida
            var t = atual with { BdiPercentual = Math.Max(0, dto.Bdi), LidoDoErpEm = dto.LidoDoErpEm ?? "",
                Origem = dto.Origem is { Length: > 0 } o ? o : atual.Origem };
            // Names come from the starting table's Itens. Prices and SINAPI codes under any other
            // name in the JSON are dropped without a warning.
            var nomes = new HashSet<string>(atual.Itens.Select(x => x.Nome));
            t = t with
            {
                CodigosSinapi = (dto.Sinapi ?? new())
                    .Where(c => nomes.Contains(c.Key) && c.Value.Trim().Length > 0)
                    .ToDictionary(c => c.Key, c => c.Value.Trim()),
            };
            // a origem "a tabela de referência" dá lugar à da tabela de partida
            if (dto.Origem?.StartsWith("a tabela de referência", StringComparison.Ordinal) ?? false)
                t = t with { Origem = atual.Origem };
            foreach (var (nome, p) in dto.Precos ?? new())
            {
                // An item is skipped if its name is not in this table, its value is negative, or
                // its source is the old starting-reference text. The skipped item keeps its value
                // from the starting table. A zero value is still accepted.
                if (!nomes.Contains(nome) || p.Valor < 0 || p.Fonte == FonteDeReferenciaAntiga) continue;
                t = t.Com(nome, p.Valor);
                // A null or empty source in the JSON leaves the "digitado" source set by Com. The
                // reference flag is always taken from the JSON, and a missing flag reads as false.
                t = t.ComFonte(nome, p.Fonte ?? "", p.Referencia);
            }
            return t;
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so malformed JSON or a type mismatch falls back to the
            // starting table.
            return atual;
        }
    }

    /// <summary>A tabela com a função aplicada ao preço de um item, pelo
    /// nome; um nome que não é item desta tabela a deixa como está.</summary>
    private static TabelaDeCustos PorNome(TabelaDeCustos t, string nome, Func<Preco, Preco> f) => nome switch
    {
        "Aço dobrado" => t with { AcoDobrado = f(t.AcoDobrado) },
        "Aço dobrado enrijecido (Ue, Z)" => t with { AcoDobradoEnrijecido = f(t.AcoDobradoEnrijecido) },
        "Aço laminado" => t with { AcoLaminado = f(t.AcoLaminado) },
        "Aço soldado (chapa)" => t with { AcoSoldado = f(t.AcoSoldado) },
        "Aço tubular" => t with { AcoTubular = f(t.AcoTubular) },
        "Barra redonda" => t with { BarraRedonda = f(t.BarraRedonda) },
        "Fabricação de tesoura" => t with { FabricacaoDeTesoura = f(t.FabricacaoDeTesoura) },
        "Fabricação de viga de alma cheia" => t with { FabricacaoDeAlmaCheia = f(t.FabricacaoDeAlmaCheia) },
        "Fabricação de pilar metálico" => t with { FabricacaoDePilarMetalico = f(t.FabricacaoDePilarMetalico) },
        "Fabricação de terça" => t with { FabricacaoDeTerca = f(t.FabricacaoDeTerca) },
        "Pintura" => t with { Pintura = f(t.Pintura) },
        "Transporte" => t with { Transporte = f(t.Transporte) },
        "Montagem de pórtico" => t with { MontagemDePortico = f(t.MontagemDePortico) },
        "Montagem de terça" => t with { MontagemDeTerca = f(t.MontagemDeTerca) },
        "Chumbador" => t with { Chumbador = f(t.Chumbador) },
        "Parafusos" => t with { Parafusos = f(t.Parafusos) },
        "Contraventamento" => t with { Contraventamento = f(t.Contraventamento) },
        "Pilar pré-moldado" => t with { PilarPreMoldado = f(t.PilarPreMoldado) },
        "Instalação de pilar" => t with { InstalacaoDePilar = f(t.InstalacaoDePilar) },
        "Concreto da estaca" => t with { ConcretoDaEstaca = f(t.ConcretoDaEstaca) },
        "Perfuração da estaca" => t with { PerfuracaoDeEstaca = f(t.PerfuracaoDeEstaca) },
        "Concreto do cálice" => t with { ConcretoDoCalice = f(t.ConcretoDoCalice) },
        "Telha metálica" => t with { TelhaMetalica = f(t.TelhaMetalica) },
        "Telha sanduíche" => t with { TelhaSanduiche = f(t.TelhaSanduiche) },
        "Telha de fibrocimento" => t with { TelhaFibrocimento = f(t.TelhaFibrocimento) },
        "Telha cerâmica" => t with { TelhaCeramica = f(t.TelhaCeramica) },
        "Cumeeira" => t with { Cumeeira = f(t.Cumeeira) },
        _ => t,
    };

    /// <summary>O JSON da tabela: o preço, a fonte e a marca de referência
    /// de cada item, o BDI, a data da leitura do ERP, a origem e os códigos
    /// SINAPI.</summary>
    public string ParaJson() => JsonSerializer.Serialize(new CustosDto
    {
        Precos = Itens.ToDictionary(
            x => x.Nome,
            x => new PrecoDto { Valor = x.Preco.Valor, Fonte = x.Preco.Fonte, Referencia = x.Preco.DeReferencia }),
        Bdi = BdiPercentual,
        LidoDoErpEm = LidoDoErpEm,
        Origem = Origem,
        Sinapi = CodigosSinapi.Count > 0 ? new Dictionary<string, string>(CodigosSinapi) : null,
    }, Formato);

    /// <summary>
    /// WhenWritingNull is what leaves "sinapi" out of the file when there are no codes. It would
    /// also leave out a null source or origin.
    /// </summary>
    private static readonly JsonSerializerOptions Formato = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// The property names are fixed by JsonPropertyName, so renaming a C# property does not change
    /// saved files. Prices are stored under the labels from Itens, so renaming a label orphans the
    /// prices already saved under the old one.
    /// </summary>
    private sealed class CustosDto
    {
        [JsonPropertyName("precos")]
        public Dictionary<string, PrecoDto>? Precos { get; set; }

        [JsonPropertyName("bdi")]
        public double Bdi { get; set; }
        [JsonPropertyName("lido_do_erp_em")]
        public string? LidoDoErpEm { get; set; }

        [JsonPropertyName("origem")]
        public string? Origem { get; set; }

        [JsonPropertyName("sinapi")]
        public Dictionary<string, string>? Sinapi { get; set; }
    }

    private sealed class PrecoDto
    {
        [JsonPropertyName("valor")]
        public double Valor { get; set; }

        [JsonPropertyName("fonte")]
        public string? Fonte { get; set; }

        /// <summary>
        /// When this field is absent, it reads as false, and DeJson then clears the reference mark.
        /// </summary>
        [JsonPropertyName("referencia")]
        public bool Referencia { get; set; }
    }

    /// <summary>A tabela de referência, com os preços de partida.</summary>
    public static TabelaDeCustos Padrao { get; } = new();

    /// <summary>A tabela de referência sem nenhum preço: cada item com valor
    /// zero e a fonte <see cref="FonteSemPreco"/>.</summary>
    public static TabelaDeCustos SemPrecos { get; } = Padrao.Itens.Aggregate(
        Padrao with { Origem = "nenhuma ainda: a tabela de custos está sem preços" },
        (t, item) => t.Com(item.Nome, 0).ComFonte(item.Nome, FonteSemPreco, true));
}

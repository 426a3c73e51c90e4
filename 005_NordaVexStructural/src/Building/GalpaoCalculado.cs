using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building
{
    /// <summary>
    /// O galpão depois do cálculo: projeto, modelo, resultados, avisos e as telas das verificações.
    /// </summary>
    public sealed class GalpaoCalculado
    {
        /// <summary>
        /// O quadro do projeto executivo, montado na primeira leitura de
        /// <see cref="QuadroDaFundacao"/> e guardado. A montagem é determinística, então repetir
        /// reproduz igual.
        /// </summary>
        private IReadOnlyList<CargaNaFundacao>? _quadroDaFundacao;

        /// <summary>
        /// The required members must be set at construction. Todas(), Passa and Aproveitamento read
        /// them without null checks.
        /// </summary>
        public required ProjetoDeGalpao Projeto { get; init; }
        public required GalpaoEstrutural.ModeloDoGalpao Modelo { get; init; }
        public required IReadOnlyList<ResultadoDaAnalise> Resultados { get; init; }
        /// <summary>
        /// This is keyed by the model's bar number, and AproveitamentoDaBarra reads it the same
        /// way. A bar with no entry reports 0.
        /// </summary>
        public required IReadOnlyDictionary<int, ResultadoDaVerificacao> VerificacoesDoPortico { get; init; }
        /// <summary>
        /// O perfil de cada grupo, pela chave das camadas. Cada grupo passa pelo seu verificador
        /// e leva o perfil que passou.
        /// </summary>
        public required IReadOnlyDictionary<string, SteelProfile> PerfisPorGrupo { get; init; }
        public required SteelProfile PerfilDaTerca { get; init; }
        public required ResultadoDaVerificacao Terca { get; init; }
        public required Verificacao FlechaDaTerca { get; init; }
        /// <summary>
        /// This is null when no tie rod was designed. Todas() then skips it and
        /// DiametroDaCorrenteMm has no meaning.
        /// </summary>
        public ResultadoDaVerificacao? Corrente { get; init; }

        /// <summary>Diâmetro da corrente de tirante, em mm, para o desenho. Só vale com <see cref="Corrente"/>.</summary>
        public double DiametroDaCorrenteMm { get; init; }
        public required Verificacao DeslocamentoDoTopo { get; init; }
        public required Verificacao FlechaDaTesoura { get; init; }
        /// <summary>Null quando não há pilar para verificar.</summary>
        public ResultadoDaVerificacao? Pilar { get; init; }

        /// <summary>
        /// Os casos em que o pilar sozinho é mais exigido que na combinação final: içamento,
        /// transporte e o aperto dos chumbadores.
        /// </summary>
        public ResultadoDaVerificacao? FasesTransitorias { get; init; }
        /// <summary>
        /// The socket check and its data are set together in the precast case. Only the check takes
        /// part in Passa.
        /// </summary>
        public ResultadoDaVerificacao? Calice { get; init; }
        public Nbr9062Precast.Calice? DadosDoCalice { get; init; }
        /// <summary>A chapa de base.</summary>
        public ResultadoDaVerificacao? ChapaDeBase { get; init; }

        /// <summary>Estaca de fundação, solução de pré-dimensionamento.</summary>
        public ResultadoDaVerificacao? Estaca { get; init; }

        /// <summary>A placa onde o pilar assenta.</summary>
        public PlacaDimensionada? Placa { get; init; }

        /// <summary>A verificação da placa. Só existe com <see cref="Placa"/>.</summary>
        public ResultadoDaVerificacao? VerificacaoDaPlaca { get; init; }
        public MezaninoCalculado? Mezanino { get; init; }
        public ResultadoDaVerificacao? ConsoloDoMezanino { get; init; }
        public ConsoloDimensionado? DadosDoConsoloDoMezanino { get; init; }
        /// <summary>O ramo metálico (perfil em L), com o mesmo ensaio na vista.</summary>
        public ConsoloMetalicoNoConcreto? ConsoloDoMezaninoNoConcreto { get; init; }
        /// <summary>O desenho da fundação. Null sem dimensionado.</summary>
        public FundacaoProjetada? Fundacao { get; init; }
        /// <summary>As ligações projetadas, cada uma com a sua verificação.</summary>
        public LigacoesProjetadas? Ligacoes { get; init; }
        /// <summary>A durabilidade do concreto: classe do ambiente, teto da relação a/c, cobrimento. Null sem galpão em concreto.</summary>
        public ResultadoDaVerificacao? Durabilidade { get; init; }
        /// <summary>
        /// A proteção em situação de incêndio. A verificação do pilar entra nas verificações do
        /// galpão quando existe.
        /// </summary>
        public IncendioDoGalpao? Incendio { get; init; }
        public ResultadoDaVerificacao? Consolo { get; init; }
        /// <summary>Resultado completo do consolo dimensionado, para mostrar e para desenhar.</summary>
        public ConsoloDimensionado? DadosDoConsolo { get; init; }
        /// <summary>O consolo na alternativa metálica, para o galpão em que o tipo for metálico.</summary>
        public ConsoloMetalicoDimensionado? DadosDoConsoloMetalico { get; init; }
        /// <summary>O ensaio gráfico do consolo, para a tela do mezanino de concreto.</summary>
        public ConsoloMetalicoNoConcreto? ConsoloNoConcreto { get; init; }

        /// <summary>A seção do pilar.</summary>
        public SecaoRetangular? SecaoDoPilar { get; init; }

        /// <summary>
        /// Bar size and bar count describe the concrete column's reinforcement. The count is 0 when
        /// no bar size is set.
        /// </summary>
        public RebarSize? BitolaDoPilar { get; init; }
        public int BarrasDoPilar { get; init; }
        /// <summary>
        /// This list is the only source for steel mass, paint area and consumption per m².
        /// </summary>
        public required IReadOnlyList<ItemDeMaterial> ListaDeMaterial { get; init; }

        /// <summary>
        /// A resultante de fundação por apoio, para conferir a folha de estrutura contra a de
        /// fundações. Montada na primeira leitura e guardada; repetir daria o mesmo quadro.
        /// </summary>
        public IReadOnlyList<CargaNaFundacao> QuadroDaFundacao =>
            _quadroDaFundacao ??= CargasNaFundacao.Montar(this);

        /// <summary>
        /// O perfil dos banzos: o do grupo "Banzo superior", senão o do grupo "Viga", senão o
        /// primeiro do mapa.
        /// </summary>
        public SteelProfile PerfilDosBanzos =>
            PerfisPorGrupo.GetValueOrDefault("Banzo superior")
            ?? PerfisPorGrupo.GetValueOrDefault("Viga")
            // Chave é grupo do lançamento, não cor nem nome de pintura.
            ?? PerfisPorGrupo.Values.First();

        /// <summary>O perfil das diagonais, senão o dos montantes, senão o dos banzos.</summary>
        public SteelProfile PerfilDasTravas =>
            PerfisPorGrupo.GetValueOrDefault("Diagonais")
            ?? PerfisPorGrupo.GetValueOrDefault("Montantes")
            ?? PerfilDosBanzos;

        /// <summary>
        /// Duas fontes: os avisos registrados depois do cálculo (decisões do pré-dimensionamento,
        /// como o ajuste do travamento) e os das verificações de cada peça. As verificações que
        /// não cabiam na tela ainda assim avisam por aqui; sem esta concatenação o engenheiro
        /// leria "aprovado" e não saberia o que faltou conferir.
        /// </summary>
        public IReadOnlyList<string> Avisos =>
            AvisosDoCalculo
                .Concat(Todas().SelectMany(v => v.Avisos))
                .Distinct()
                .ToList();

        /// <summary>
        /// It defaults to an empty list so that Avisos can concatenate without checking for null.
        /// </summary>
        public IReadOnlyList<string> AvisosDoCalculo { get; init; } = [];

        /// <summary>
        /// O que o automático escolheu na tesoura: a terça a cada quantos nós, quando o cálculo a escolheu, e o
        /// encaixe das almas no banzo (a linha que começa por "Encaixe"). <see cref="CalculoDoGalpao.Calcular"/> a preenche.
        /// </summary>
        public IReadOnlyList<string> EscolhasDaTesoura { get; internal set; } = [];

        /// <summary>Cada verificação que chegou a rodar, na ordem em que as telas as passam.</summary>
        public IEnumerable<ResultadoDaVerificacao> Todas()
        {
            // These come out in the dictionary's own order, not sorted by bar id. Anything that
            // relies on screen order has to accept that.
            foreach (var v in VerificacoesDoPortico.Values) yield return v;
            yield return Terca;
            if (Corrente is not null) yield return Corrente;
            if (Pilar is not null) yield return Pilar;
            if (FasesTransitorias is not null) yield return FasesTransitorias;
            if (Calice is not null) yield return Calice;
            if (ChapaDeBase is not null) yield return ChapaDeBase;
            if (Estaca is not null) yield return Estaca;
            // The foundation adds only its block check. The pile and the plate come in through
            // their own properties, so each is counted once.
            if (Fundacao is not null) yield return Fundacao.VerificacaoDoBloco;
            if (VerificacaoDaPlaca is not null) yield return VerificacaoDaPlaca;
            if (Mezanino is not null)
            {
                // All three mezzanine checks are required once a mezzanine exists. Only vibration
                // is optional.
                yield return Mezanino.VerificacaoDaLaje;
                yield return Mezanino.VerificacaoDaViga;
                yield return Mezanino.VerificacaoDoPilar;
                if (Mezanino.VerificacaoDaVibracao is not null) yield return Mezanino.VerificacaoDaVibracao;
            }
            // Durability only counts when it holds at least one check. An empty result would
            // otherwise add a pass with no content to the list and to the warnings.
            if (Durabilidade?.Verificacoes is { Count: > 0 }) yield return Durabilidade;
            // The fire check counts only through its column result. A fire object without one adds
            // nothing to Passa.
            if (Incendio?.Pilar is not null) yield return Incendio.Pilar;
            if (ConsoloDoMezanino is not null) yield return ConsoloDoMezanino;
            if (Ligacoes is not null)
                foreach (var l in Ligacoes.Itens) yield return l.Verificacao;
            // The crane runway beam comes from the analysis model, not from an init value, so it
            // follows whatever the model holds.
            if (VigaDeRolamento is not null) yield return VigaDeRolamento.Verificacao;
            if (Consolo is not null) yield return Consolo;
        }

        /// <summary>
        /// This reads straight through to the model with no copy of its own. It is null when the
        /// model has no crane beam.
        /// </summary>
        public VigaDeRolamento? VigaDeRolamento => Modelo.VigaDeRolamento;

        /// <summary>
        /// The three deflection and displacement checks are a different type from the results in
        /// Todas(), so they are added here by hand. Any new check of that type must be added both
        /// here and in Aproveitamento.
        /// </summary>
        public bool Passa =>
            Todas().All(v => v.Passa)
            && FlechaDaTerca.Passa && DeslocamentoDoTopo.Passa && FlechaDaTesoura.Passa;

        /// <summary>
        /// The worst ratio covers all the results plus the same three checks that Passa adds.
        /// DefaultIfEmpty(0) keeps Max from throwing on an empty sequence. Terca is always yielded,
        /// though, so the list is never empty in practice.
        /// </summary>
        public double Aproveitamento => Math.Max(
            Todas().Select(v => v.Aproveitamento).DefaultIfEmpty(0).Max(),
            Math.Max(FlechaDaTerca.Aproveitamento,
                    Math.Max(DeslocamentoDoTopo.Aproveitamento, FlechaDaTesoura.Aproveitamento)));

        /// <summary>
        /// Os perfis dos grupos para a planta do galpão: chave, nome, massa e b x h, na ordem
        /// dos grupos da tesoura. O pilar e os perfis equivalentes de concreto ficam de fora.
        /// </summary>
        public List<PerfilDoGrupo> PerfisParaODesenho() =>
            PerfisPorGrupo
                .Where(kv => kv.Key != "Pilares" && kv.Value.Familia != FamiliaDePerfil.ConcretoEquivalente)
                .OrderBy(kv => GruposDaTesoura.Posicao(kv.Key))
                .Select(kv => new PerfilDoGrupo(kv.Key, kv.Value.Nome, kv.Value.MassaPorMetro,
                                                kv.Value.P.Largura, kv.Value.P.Altura))
                .ToList();

        /// <summary>
        /// Aproveitamento da barra pelo número do modelo: 0 para a barra sem verificação.
        /// </summary>
        public double AproveitamentoDaBarra(int id) =>
            VerificacoesDoPortico.TryGetValue(id, out var v) ? v.Aproveitamento : 0;

        /// <summary>
        /// Anchor bolts are left out of the building's steel mass. Items flagged as estimates still
        /// count, so the total covers the whole package.
        /// </summary>
        public double MassaDeAco => ListaDeMaterial
            .Where(i => i.Categoria != CategoriaDoAco.Chumbador)
            .Sum(i => i.MassaTotal);
        /// <summary>
        /// Paint area sums every item, anchor bolts included. Items that get no treatment
        /// contribute zero through their own field.
        /// </summary>
        public double AreaDePinturaM2 => ListaDeMaterial.Sum(i => i.AreaDePinturaM2);

        /// <summary>
        /// Massa de aço por m² de cobertura.
        /// </summary>
        public double ConsumoPorM2
        {
            get
            {
                var area = Projeto.LarguraM * Projeto.ComprimentoM;
                // A zero or negative plan area returns 0 instead of dividing, so a project with no
                // dimensions shows no consumption rather than infinity or NaN. For example, 20 m
                // by 50 m gives 1000 m², and 15000 kg of steel gives 15 kg/m².
                return area > 1e-9 ? MassaDeAco / area : 0;
            }
        }
    }
}

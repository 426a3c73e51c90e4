using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building
{
    /// <summary>Uma linha da legenda de símbolos: o símbolo, a descrição e a quantidade.</summary>
    public sealed record LegendRow(SymbolKind Simbolo, string Descricao, int Quantidade);

    /// <summary>
    /// Levanta a legenda dos símbolos da instalação a partir do modelo e produz entidades
    /// paramétricas no DESENHO (camada <c>FLEX-ELETRICA</c>): uma tabela de 3 colunas
    /// (símbolo · descrição · quantidade, ordenada pelo código do símbolo) e, ao lado de cada
    /// linha, o símbolo gerado por <see cref="InstallationSymbols.Desenhar"/>.
    /// Puro — não mexe em atributos; a legenda nasce da instância atual do modelo.
    /// </summary>
    public static class SymbolLegendBuilder
    {
        /// <summary>
        /// Levanta a legenda dos símbolos em uso no <paramref name="modelo"/> (apenas dos
        /// dispositivos com símbolo): uma linha por símbolo, com a descrição e a quantidade,
        /// ordenadas pelo código do símbolo (<see cref="SymbolKind"/>). Sem dispositivos, a
        /// lista volta vazia.
        /// <para>Com <paramref name="pavimento"/> informado, levanta só os símbolos desse
        /// pavimento.</para>
        /// </summary>
        public static List<LegendRow> Levantar(BuildingModel modelo, Level? pavimento = null)
        {
            // With a storey given, only that storey's elements are read; otherwise the whole model
            // is read.
            var fonte = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
            return fonte.OfType<DeviceElement>()
                .Where(p => p.Tipo.Simbolo != SymbolKind.Nenhum)
                .GroupBy(p => p.Tipo.Simbolo)
                .Select(g => new LegendRow(g.Key, InstallationSymbols.Descrever(g.Key),
                                           g.Count()))
                .OrderBy(r => r.Simbolo)
                .ToList();
        }

        /// <summary>
        /// Gera as entidades da legenda na camada <c>FLEX-ELETRICA</c> (garantida no
        /// documento), a partir do canto superior esquerdo
        /// (<paramref name="cantoSuperiorEsquerdo"/>): a tabela de 3 colunas primeiro e, ao
        /// lado de cada linha, o símbolo desenhado por
        /// <see cref="InstallationSymbols.Desenhar"/>, no meio da altura da linha na coluna
        /// do símbolo.
        /// Se não houver dispositivos, a lista volta vazia.
        /// </summary>
        public static List<Entity> Gerar(BuildingModel modelo,
                                         Point2 cantoSuperiorEsquerdo,
                                         Document documento,
                                         PlanOptions opcoes,
                                         Level? pavimento = null)
        {
            var linhas = Levantar(modelo, pavimento);
            if (linhas.Count == 0) return new List<Entity>();

            var camada = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-ELETRICA");
            double altura = opcoes.AlturaDaAnotacao;

            var spec = new TableSpec
            {
                AlturaDoTexto = altura,
                AlturaDaLinha = System.Math.Max(altura * 2.2, opcoes.TamanhoDoSimbolo * 1.8),
            };
            spec.Cabecalho.Add("SÍMB.");
            spec.Cabecalho.Add("DESCRIÇÃO");
            spec.Cabecalho.Add("QTD.");
            foreach (var r in linhas)
                spec.Linhas.Add(new List<string> { "", r.Descricao, r.Quantidade.ToString() });
            double larguraSimbolo = opcoes.TamanhoDoSimbolo * 3.2;
            // Only the first column width is set here; the other columns are left to the table
            // builder.
            spec.Larguras.Add(larguraSimbolo);

            var entidades = TableBuilder.Build(spec, cantoSuperiorEsquerdo, camada);

            for (int i = 0; i < linhas.Count; i++)
            {
                // Row centres skip the header row: (i + 1.5) row heights below the top edge puts
                // row i at the middle of its band, under a header one row tall.
                var centro = new Point2(
                    cantoSuperiorEsquerdo.X + larguraSimbolo / 2,
                    cantoSuperiorEsquerdo.Y - spec.AlturaDaLinha * (i + 1.5));
                // The symbols are appended to the same list as the table, so they come after the
                // table entities.
                InstallationSymbols.Desenhar(linhas[i].Simbolo, centro, 0,
                    opcoes.TamanhoDoSimbolo, camada, entidades);
            }

            return entidades;
        }
    }
}

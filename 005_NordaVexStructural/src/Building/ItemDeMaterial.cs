namespace NordaVex.Structural.Building
{
    /// <summary>
    /// Uma linha da lista de material. Serve ao relatório em tela e ao orçamento.
    ///
    /// A <see cref="Peca"/> é o agrupamento: "Banzo superior", "Chumbador", "Ponto de içamento".
    /// O orçamento usa esse campo para colocar cada item no INSUMO certo.
    /// </summary>
    public readonly record struct ItemDeMaterial(
        string Peca,
        string Perfil,
        int Quantidade,
        double ComprimentoTotal,
        double MassaTotal)
    {
        /// <summary>Área a pintar, em m². Zero quando o item não vai a tratamento.</summary>
        public double AreaDePinturaM2 { get; init; }

        /// <summary>Item cujos números são estimados. O número continua no total do pacote.</summary>
        public bool Estimativa { get; init; }

        /// <summary>Categoria do aço. Os chumbadores ficam fora da massa de aço do galpão.</summary>
        public CategoriaDoAco Categoria { get; init; } = CategoriaDoAco.Dobrado;

        /// <summary>O tipo de peça do item. Tesoura quando não informado.</summary>
        public TipoDePeca TipoDePeca { get; init; } = TipoDePeca.Tesoura;
    }
}

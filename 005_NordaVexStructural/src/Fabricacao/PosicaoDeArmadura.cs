namespace NordaVex.Structural.Fabricacao {
  /// <summary>Uma linha da lista do ferreiro: posição, diâmetro, quantidade, comprimento de cada uma e a forma do corte.</summary>
  public sealed record PosicaoDeArmadura(string Posicao, string Descricao, double DiametroMm, int Quantidade, double ComprimentoMm, string Forma, double EspacamentoMm = 0) {
    /// <summary>Comprimento total em metros (já multiplica pela quantidade).</summary>
    public double ComprimentoTotalM => Quantidade * ComprimentoMm / 1000;

    /// <summary>Massa da posição em kg, pela massa linear do diâmetro (a mesma do croqui).</summary>
    public double MassaKg => ComprimentoTotalM * Core.Building.RebarDetailing.MassaPorMetro(DiametroMm);
  }
}

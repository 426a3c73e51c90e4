namespace NordaVex.Core.Hidro;

/// <summary>As <paramref name="Barras6M"/> barras de 6 m e as conexões de um tipo — o que o orçamento compra.</summary>
public sealed record PecasDoTipo(string Tipo, double Metros, int Barras6M, int Joelhos90, int Joelhos45, int Tes);

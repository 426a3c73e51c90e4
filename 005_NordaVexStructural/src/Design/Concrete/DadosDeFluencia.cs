namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Dados de fluência de uma combinação, para a verificação simplificada do esbelto isolado
/// (NBR 6118:2014): <c>Nsg</c> (kN) é a normal quase-permanente, <c>Msg</c> (kN·m) o momento
/// quase-permanente e <c>Phi</c> o coeficiente de fluência φ.
/// </summary>
public sealed record DadosDeFluencia(double Nsg, double Msg, double Phi);

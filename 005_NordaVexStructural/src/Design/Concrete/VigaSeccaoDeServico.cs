namespace NordaVex.Structural.Design.Concrete;

/// <summary>Secção de uma viga contínua, com as armaduras adotadas.</summary>
/// <param name="Bw">Largura de alma da secção.</param>
/// <param name="H">Altura total da viga.</param>
/// <param name="D">Altura útil até a armadura tracionada.</param>
/// <param name="DLinha">Distância da face comprimida ao centro da armadura comprimida.</param>
/// <param name="AsTracao">Área da armadura na face tracionada.</param>
/// <param name="AsCompressao">Área da armadura na face comprimida.</param>
public sealed record SecaoDeServico(double Bw, double H, double D, double DLinha, double AsTracao, double AsCompressao = 0d);

/// <summary>Armadura de um vão de viga contínua: a do meio do vão e a de cada apoio.</summary>
public sealed record ArmaduraDoVao(SecaoDeServico ApoioEsquerdo, SecaoDeServico Meio, SecaoDeServico ApoioDireito);

using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Building;

/// <summary>
/// Reação de apoio reduzida a um único ponto de uma fundação.
/// </summary>
/// <param name="Posicao">Posição do ponto de apoio.</param>
/// <param name="Combinacao">Combinação de carga à qual pertence a reação.</param>
/// <param name="NKn">Força normal.</param>
/// <param name="HxKn">Força horizontal na direção X.</param>
/// <param name="HyKn">Força horizontal na direção Y.</param>
/// <param name="MxKnM">Momento em torno de X.</param>
/// <param name="MyKnM">Momento em torno de Y.</param>
public sealed record ReacaoDeBase(
    Point2 Posicao,
    string Combinacao,
    double NKn,
    double HxKn,
    double HyKn,
    double MxKnM,
    double MyKnM);

/// <summary>
/// Momentos de uma viga do pórtico.
/// </summary>
/// <param name="Indice">Índice da viga.</param>
/// <param name="Pavimento">Pavimento da viga.</param>
/// <param name="MomentoPositivoKnM">Momento positivo.</param>
/// <param name="MomentoNegativoKnM">Momento negativo.</param>
public sealed record VigaNoPortico(
    int Indice,
    string Pavimento,
    double MomentoPositivoKnM,
    double MomentoNegativoKnM);

/// <summary>
/// Parcelas de vento, desaprumo e estabilidade de uma direção global do pórtico.
/// </summary>
/// <param name="Eixo">Eixo da direção.</param>
/// <param name="Sentido">Sentido da direção.</param>
/// <param name="Ca">Coeficiente de arrasto.</param>
/// <param name="VentoKn">Resultante de vento na direção.</param>
/// <param name="MomentoDoVentoKnM">Momento gerado pelo vento.</param>
/// <param name="MomentoDoDesaprumoKnM">Momento do desaprumo.</param>
/// <param name="RegraDoDesaprumo">Regra aplicada ao desaprumo.</param>
/// <param name="GamaZ">Coeficiente gama-z da direção.</param>
/// <param name="FatorDeAmplificacao">Fator de amplificação aplicado aos resultados.</param>
public sealed record DirecaoDoPortico(
    char Eixo,
    int Sentido,
    double Ca,
    double VentoKn,
    double MomentoDoVentoKnM,
    double MomentoDoDesaprumoKnM,
    string RegraDoDesaprumo,
    double GamaZ,
    double FatorDeAmplificacao);

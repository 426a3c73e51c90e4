namespace NordaVex.Structural.Design.Fire;

/// <summary>Material de proteção térmica de um elemento de aço em situação de incêndio.</summary>
/// <param name="Nome">Nome do material.</param>
/// <param name="Massa">Massa específica do material, kg/m³.</param>
/// <param name="Condutividade">Condutividade térmica do material, W/(m·K).</param>
/// <param name="CalorEspecifico">Calor específico do material, J/(kg·K).</param>
/// <param name="EmCaixa">Verdadeiro quando o revestimento é aplicado em forma de caixa em torno da seção.</param>
public readonly record struct PropriedadesDaProtecao(
    string Nome,
    double Massa,
    double Condutividade,
    double CalorEspecifico,
    bool EmCaixa);

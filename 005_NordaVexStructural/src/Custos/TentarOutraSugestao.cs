using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;

namespace NordaVex.Structural.Custos;

/// <summary>
/// As sugestões de correção de um desenho livre cujo cálculo não passou.
/// </summary>
/// <remarks>
/// Uma sugestão, escolhida no painel pelo profissional, vira o próprio modelo corrigido — e esse
/// modelo é o que o RaltaVik abre, calcula e memoriza como projeto novo. Nada aqui muda o
/// desenho atual: a sugestão é um passo por escolha, não um diagnóstico que vire tudo de uma vez.
/// </remarks>
public sealed record SugestaoLivre(string Descricao, string Porque, ModeloLivre Modelo);

/// <summary>Uma sugestão já calculada: custo e massa do que ela propõe.</summary>
public sealed record SugestaoLivreTestada(SugestaoLivre Sugestao, ModeloLivreCalculado Calculado, double Custo, double MassaKg, string Erro)
{
    /// <summary>Passou a NBR e ainda dá para calcular e memorizar.</summary>
    public bool Passa => Calculado?.Passa == true && Erro is null;
}

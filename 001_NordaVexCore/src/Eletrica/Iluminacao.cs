namespace NordaVex.Core.Eletrica;

/// <summary>Requisito de iluminação de um ambiente: iluminância média (Em), limite de ofuscamento (UGRL)
/// e índice de reprodução de cor (Ra).</summary>
public sealed record RequisitoDeIluminacao(string Ambiente, double EmLux, int Ugrl, int Ra, string Observacao = "");

/// <summary>
/// Layout result for a room. The warnings list holds messages produced while sizing it.
/// </summary>
public sealed record ProjetoDeIluminacao(
    double IndiceDoLocal,
    int Luminarias,
    int Colunas,
    int Linhas,
    double PotenciaInstaladaW,
    double EmReal,
    double EspacamentoXM,
    double EspacamentoYM,
    IReadOnlyList<string> Avisos);

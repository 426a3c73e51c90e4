namespace NordaVex.Structural.Building;

/// <summary>Um caso de vento: a direção e o Cpi.</summary>
public sealed record CasoDeVento(DirecaoDoVento Direcao, double Cpi)
{
    /// <summary>Chave estável: a letra da direção (E, D, L) e o Cpi com sinal.</summary>
    public string Chave => Direcao switch
    {
        DirecaoDoVento.DaEsquerda => "E",
        DirecaoDoVento.DaDireita => "D",
        _ => "L"
    } + Cpi.ToString("+0.0;-0.0;+0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Nome para a descrição da carga e para a lista de casos.</summary>
    public string Nome => Direcao switch
    {
        DirecaoDoVento.DaEsquerda => "V 0° (da esquerda)",
        DirecaoDoVento.DaDireita => "V 180° (da direita)",
        _ => "V 90° (longitudinal)"
    } + ", Cpi " + Cpi.ToString("+0.0;-0.0;0.0",
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>O <see cref="Model.TipoDeCarga"/> do caso de vento.</summary>
    public NordaVex.Structural.Model.TipoDeCarga Tipo =>
        Direcao == DirecaoDoVento.Longitudinal
            ? NordaVex.Structural.Model.TipoDeCarga.Vento90
            : NordaVex.Structural.Model.TipoDeCarga.Vento0;
}

/// <summary>Uma face da análise de vento, com posição, inclinação e barras atingidas.</summary>
public sealed class FaceDoVento
{
    /// <summary>Chave estável da face.</summary>
    public required string Chave { get; init; }

    /// <summary>Nome da face para exibição.</summary>
    public required string Nome { get; init; }

    /// <summary>Tipo da face.</summary>
    public required TipoDeFace Tipo { get; init; }

    /// <summary>Inclinação da face, em graus.</summary>
    public double InclinacaoGraus { get; init; }

    /// <summary>Extremos da face em X.</summary>
    public double XInicio { get; init; }
    /// <summary>
    /// XInicio and XFim are the two ends of the face along X, and XMedio is computed from them on
    /// every read. For example, a face running from 2 to 6 has XMedio = 4. No rule on their order
    /// is enforced here, so XInicio may be greater than XFim, and XMedio is the same either way.
    /// </summary>
    public double XFim { get; init; }
    /// <summary>Coordenada X do meio da face.</summary>
    public double XMedio => (XInicio + XFim) / 2;
    /// <summary>Verdadeiro quando a face sobe para a direita.</summary>
    public bool SobeParaADireita { get; init; }

    /// <summary>Componente X da normal da face.</summary>
    public double NormalX { get; init; }

    /// <summary>Barras atingidas pela face.</summary>
    public IReadOnlyList<int> Barras { get; init; } = Array.Empty<int>();
}

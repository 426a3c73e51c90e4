namespace NordaVex.Structural.Loads;

/// <summary>
/// Dados de vento da residência: a <see cref="NordaVex.Structural.Loads.DadosDeVento"/> que rege as cargas,
/// acrescida de um indicador que diz se o estudo considera o efeito de vizinhança.
/// </summary>
public sealed record DadosDoVentoDaResidencia(DadosDeVento Vento, bool ComEfeitoDeVizinhanca = false)
{
    /// <summary>Dados de vento padrão para residências:
    /// classe A, grupo de alta ocupação, categoria de terreno IV se não informada.</summary>
    public static DadosDoVentoDaResidencia Padrao(double v0, CategoriaDeTerreno categoria = CategoriaDeTerreno.IV, string? cidade = null) =>
        new(new DadosDeVento
        {
            V0 = v0,
            Categoria = categoria,
            Classe = ClasseDaEdificacao.A,
            Grupo = GrupoDeSeguranca.AltaOcupacao,
            Cidade = cidade,
        }, ComEfeitoDeVizinhanca: false);
}

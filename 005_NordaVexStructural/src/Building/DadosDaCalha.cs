using NordaVex.Core.Hidro;

namespace NordaVex.Structural.Building;

/// <summary>
/// Os dados de cada calha que o engenheiro lança na aba da calha. São eles que dizem onde a calha
/// mora e por que material ela é feita.
/// </summary>
/// <param name="Posto">O posto pluviométrico da Tabela 5 da NBR 10844. Vazio manda usar a intensidade digitada.</param>
/// <param name="IntensidadeMmH">
/// Chuva de projeto direta, em mm/h. Zero manda ler o posto de <paramref name="Posto"/>.
/// </param>
/// <param name="LarguraM">A boca da calha, em metros.</param>
/// <param name="AlturaUtilM">Até onde a água pode encher a calha, em metros — até a lâmina d'água máxima.</param>
/// <param name="Declividade">O caimento do canal, na vertical dividida pela horizontal. 0,005 são 0,5%.</param>
/// <param name="Saidas">Para onde escorre a água. Dois fazem cada saída dar conta de metade do galpão.</param>
/// <param name="Material">O material, de onde a norma tira o n do Manning.</param>
public sealed record DadosDaCalha(
    string Posto = "",
    double IntensidadeMmH = 0,
    double LarguraM = 0.40,
    double AlturaUtilM = 0.15,
    double Declividade = 0.005,
    int Saidas = 2,
    MaterialDeCalha Material = MaterialDeCalha.FerroFundidoConcretoAlisadoAlvenariaRevestida)
{
    /// <summary>
    /// O que está errado no digitado, numa frase que a aba pode mostrar na hora — ou null.
    /// </summary>
    public string? Problema()
    {
        // Zero is exempt from the 50 to 400 mm/h range because it means the station's rainfall is
        // read instead.
        if (IntensidadeMmH != 0 && (IntensidadeMmH < 50 || IntensidadeMmH > 400))
            return "A chuva de projeto tem de ficar entre 50 e 400 mm/h (ou zero para usar o posto).";
        // An empty station skips the lookup, so only a non-empty name missing from the table is
        // rejected.
        if (Posto.Length > 0 && !Pluvial.ChuvasIntensas.ContainsKey(Posto))
            return $"O posto \"{Posto}\" não consta da Tabela 5 da NBR 10844 do programa.";
        if (LarguraM is < 0.10 or > 1.50)
            return "A largura da calha tem de ficar entre 10 cm e 1,5 m.";
        if (AlturaUtilM is < 0.05 or > 0.60)
            return "A altura útil da calha tem de ficar entre 5 e 60 cm.";
        // The tolerance lets a slope of 0.005 that comes out a hair below through floating-point
        // arithmetic still pass the 0.5% minimum.
        if (Declividade < 0.005 - 1e-9)
            return "A declividade da calha não pode ser menor que 0,5% (NBR 10844, 5.4.2).";
        if (Declividade > 0.05)
            return "A declividade da calha acima de 5% está fora do razoável.";
        // Only one or two outlets are allowed, since the gutter length is divided by this count
        // and two outlets mean each drains half the shed.
        if (Saidas is < 1 or > 2)
            return "A calha tem uma ou duas saídas.";
        return null;
    }
}

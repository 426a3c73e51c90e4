using System.Globalization;

namespace NordaVex.Core.Model;

/// <summary>
/// Estilo de cota nomeado: desenho, medida e seta das cotas que o usam. O aluno altera o
/// estilo e todas as cotas que o usam se atualizam, pois a ficha fica compartilhada.
/// </summary>
public sealed class DimensionStyle
{
    public required string Name { get; init; }

    public ArrowStyle Arrow { get; set; }
    /// <summary>Altura de texto do estilo.</summary>
    public double TextHeight { get; set; } = 2.5;
    public double ArrowSize { get; set; } = 2.5;
    /// <summary>Saliência da chamada: quanto a chamada passa da cota.</summary>
    public double ExtensionLineExtension { get; set; } = 1.25;
    /// <summary>Recuo da chamada: o quanto se afasta do ponto.</summary>
    public double ExtensionLineOffset { get; set; } = 0.625;
    /// <summary>Folga do texto até a cota.</summary>
    public double TextGap { get; set; } = 0.625;
    /// <summary>Casas decimais da medida.</summary>
    public int DecimalPlaces { get; set; } = 2;
    /// <summary>Escala linear: multiplica a medida antes de formatar.</summary>
    public double LinearScaleFactor { get; set; } = 1;
    /// <summary>
    /// Razão do estilo: escala a altura do texto, a seta, as chamadas e a folga do desenho.
    /// </summary>
    public double ScaleFactor { get; set; } = 1;
    public string PostFix { get; set; }
    public string TextStyleName { get; set; }
    public bool AlteradoAqui { get; set; }

    /// <summary>
    /// Copies every field except Name and AlteradoAqui, so the target keeps its identity and edit
    /// flag.
    /// </summary>
    public void CopiarMedidasDe(DimensionStyle outro)
    {
        Arrow = outro.Arrow;
        TextHeight = outro.TextHeight;
        ArrowSize = outro.ArrowSize;
        ExtensionLineExtension = outro.ExtensionLineExtension;
        ExtensionLineOffset = outro.ExtensionLineOffset;
        TextGap = outro.TextGap;
        DecimalPlaces = outro.DecimalPlaces;
        LinearScaleFactor = outro.LinearScaleFactor;
        ScaleFactor = outro.ScaleFactor;
        PostFix = outro.PostFix;
        TextStyleName = outro.TextStyleName;
    }

    /// <summary>
    /// Razão do estilo, só por leitura e tolerante a 0 (um valor nulo ou negativo vale 1).
    /// </summary>
    public double EscalaEfetiva => ScaleFactor > 1e-9 ? ScaleFactor : 1;

    /// <summary>Medidas do desenho: lidas já com a escala do estilo.</summary>
    public double AlturaDoTexto => TextHeight * EscalaEfetiva;
    public double TamanhoDaSeta => ArrowSize * EscalaEfetiva;
    public double SalienciaDaChamada => ExtensionLineExtension * EscalaEfetiva;
    public double RecuoDaChamada => ExtensionLineOffset * EscalaEfetiva;
    public double FolgaDoTexto => TextGap * EscalaEfetiva;

    /// <summary>
    /// Tamanho da seta para uma dada altura de texto, na proporção seta/altura do estilo.
    /// </summary>
    public double SetaParaAltura(double altura) =>
        AlturaDoTexto > 1e-9 ? TamanhoDaSeta * altura / AlturaDoTexto : altura * 0.6;

    /// <summary>Medida formatada para exibição.</summary>
    public string Formatar(double medida, string unidade = null)
    {
        // Clamped to 0..8 so a bad setting cannot make an invalid "F" format.
        int casas = Math.Clamp(DecimalPlaces, 0, 8);
        // A escala linear mexe no que é medido, não só no que aparece.
        double fator = Math.Abs(LinearScaleFactor) > 1e-12 ? LinearScaleFactor : 1;
        // Example: 12.345 with 2 places and factor 10 gives "123,45" in pt-BR.
        string texto = (medida * fator).ToString("F" + casas, Ptbr); // vírgula (pt-BR)
        if (unidade is not null) texto += unidade;
        if (string.IsNullOrEmpty(PostFix)) return texto;
        // <> marca onde entra o número; sem ela, o PostFix vai depois do número.
        return PostFix.Contains("<>", StringComparison.Ordinal)
            ? PostFix.Replace("<>", texto, StringComparison.Ordinal) : texto + PostFix;
    }

    /// <summary>Cópia do estilo com outro nome.</summary>
    public DimensionStyle Copiar(string novoNome) => new()
    {
        Name = novoNome, Arrow = Arrow, TextHeight = TextHeight, ArrowSize = ArrowSize,
        ExtensionLineExtension = ExtensionLineExtension, ExtensionLineOffset = ExtensionLineOffset,
        TextGap = TextGap, DecimalPlaces = DecimalPlaces, LinearScaleFactor = LinearScaleFactor,
        ScaleFactor = ScaleFactor, PostFix = PostFix, TextStyleName = TextStyleName
    };

    public override string ToString() => Name;

    private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");
}

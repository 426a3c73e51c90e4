using NordaVex.Core.Editing;

namespace NordaVex.App;

/// <summary>
/// Tudo o que a interface sabe de si mesma e que <b>não pertence ao desenho</b>.
///
/// <para>Não está em <c>NordaVex.Core.Document</c>, e precisa ficar de fora dele
/// por uma razão prática: gravar o tema no arquivo do trabalho faria cada
/// arquivo carregar as cores e a configuração do escritório — quem abrir o
/// desenho mudaria o tema de quem o fez.</para>
///
/// <para>Espelha os ajustes de <c>AppSettings</c>: esta classe agrupa, não
/// inventa guardar nada novo.</para>
/// </summary>
public sealed class EstadoDaInterface
{
    /// <summary>
    /// Each property here has a counterpart in AppSettings; Ler and Gravar must list the same
    /// fields.
    /// </summary>
    public bool   TemaClaro        { get; set; }
    public bool   FundoClaro       { get; set; }
    /// <summary>
    /// These initializers only matter before Ler runs; after it, AppSettings wins.
    /// </summary>
    public bool MostrarEspessura { get; set; } = true;
    public bool   MostrarGrade     { get; set; }
    /// <summary>
    /// Stored in AppSettings as an int under the name EstadoDaFaixa.
    /// </summary>
    public EstadoDaFaixa Faixa     { get; set; }
    public bool   GradeMagnetica   { get; set; }
    public double AlturaDoHistorico { get; set; } = 86;
    public double IncrementoPolar  { get; set; } = 45;
    public AngleMode ModoAngular   { get; set; }
    /// <summary>
    /// Kept even while EngatesLigados is false, so turning snapping back on restores the same set.
    /// </summary>
    public SnapModes Engates       { get; set; } = SnapModes.Default;
    public bool   EngatesLigados   { get; set; } = true;
    public bool   RastreioLigado   { get; set; } = true;
    public bool   EntradaDinamica  { get; set; } = true;
    public bool   RealcarModelo    { get; set; }
    /// <summary>
    /// Not copied by Ler or Gravar, so it always starts false in a new session.
    /// </summary>
    public bool Medindo { get; set; }

    /// <summary>Os engates valem <b>ligados e listados</b>. Desligado engata em nada.</summary>
    public SnapModes EngatesEfetivos => EngatesLigados ? Engates : SnapModes.None;

    /// <summary>Copia os ajustes salvos para a interface desta sessão.</summary>
    public void Ler(AppSettings config)
    {
        TemaClaro                = config.TemaClaro;
        FundoClaro               = config.FundoClaro;
        MostrarEspessura         = config.MostrarEspessura;
        MostrarGrade             = config.MostrarGrade;
        GradeMagnetica           = config.GradeMagnetica;
        // Enums are stored as ints; renumbering AngleMode, SnapModes or EstadoDaFaixa changes what
        // saved settings mean.
        ModoAngular              = (AngleMode)config.ModoAngular;
        IncrementoPolar          = config.IncrementoPolar;
        // Flags round-trip through the int cast, so combinations saved earlier come back intact.
        Engates                  = (SnapModes)config.Engates;
        EngatesLigados           = config.EngatesLigados;
        RastreioLigado           = config.RastreioLigado;
        EntradaDinamica          = config.EntradaDinamica;
        RealcarModelo            = config.RealcarModelo;
        Faixa                    = (EstadoDaFaixa)config.EstadoDaFaixa;
        AlturaDoHistorico        = config.AlturaDoHistorico;
    }

    /// <summary>Grava a interface desta sessão nos ajustes que o programa reabre.</summary>
    public void Gravar(AppSettings config)
    {
        // Must mirror Ler field for field, or a setting will load but never save, or the reverse.
        config.TemaClaro         = TemaClaro;
        config.FundoClaro        = FundoClaro;
        config.MostrarEspessura  = MostrarEspessura;
        config.MostrarGrade      = MostrarGrade;
        config.GradeMagnetica    = GradeMagnetica;
        config.ModoAngular       = (int)ModoAngular;
        config.IncrementoPolar   = IncrementoPolar;
        config.Engates           = (int)Engates;
        config.EngatesLigados    = EngatesLigados;
        config.RastreioLigado    = RastreioLigado;
        config.EntradaDinamica   = EntradaDinamica;
        config.RealcarModelo     = RealcarModelo;
        config.EstadoDaFaixa     = (int)Faixa;
        config.AlturaDoHistorico = AlturaDoHistorico;
    }
}

/// <summary>Como a faixa de opções fica na janela; gravado como número em AppSettings.EstadoDaFaixa (0, o padrão, é grudada).</summary>
public enum EstadoDaFaixa { Grudada, Flutuante, Minimizada }

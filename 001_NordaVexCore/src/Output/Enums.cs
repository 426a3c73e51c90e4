namespace NordaVex.Core.Output;

public enum DrawingUnit
{
    Milimetro,
    Centimetro,
    Metro,
}

public enum PlotAreaKind
{
    Prancha,
    Extensao,
    Vista,
    Janela,
    Selecao,
}

public enum PlotColorMode
{
    Cores,
    PretoEBranco,
    TonsDeCinza,
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum PlotOrientation
{
    Automatica,
    Paisagem,
    Retrato,
}
#endif

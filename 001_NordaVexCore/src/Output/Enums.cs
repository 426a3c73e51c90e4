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


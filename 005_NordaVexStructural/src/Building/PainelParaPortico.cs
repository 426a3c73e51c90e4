namespace NordaVex.Structural.Building;

/// <summary>
/// Painel de alvenaria/vedacao do portico, delimitado por um retangulo.
/// <paramref name="X0"/>/<paramref name="Y0"/>/<paramref name="X1"/>/<paramref name="Y1"/>
/// sao as bordas do painel (metros); <paramref name="EspessuraM"/> e a espessura nominal.
/// </summary>
/// <param name="Pavimento">Pavimento do portico ao qual o painel pertence.</param>
/// <param name="X0">Borda do painel (metros), eixo X mundo.</param>
/// <param name="Y0">Borda do painel (metros), eixo Y mundo.</param>
/// <param name="X1">Borda do painel (metros), eixo X mundo.</param>
/// <param name="Y1">Borda do painel (metros), eixo Y mundo.</param>
/// <param name="EspessuraM">Espessura nominal do painel, em metros.</param>
public sealed record PainelParaPortico(
    string Pavimento,
    double X0,
    double Y0,
    double X1,
    double Y1,
    double EspessuraM);

using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>Segmento do desenho, no plano, em mm (z ignorado), com o traço <c>Traco</c>.</summary>
public sealed record LinhaDoDetalhe(Point2 A, Point2 B, TracoDoDetalhe Traco);

/// <summary>Círculo no plano, em mm.</summary>
public sealed record CirculoDoDetalhe(Point2 Centro, double Raio, TracoDoDetalhe Traco);

/// <summary>Polígono, fechado por padrão.</summary>
public sealed record PoligonoDoDetalhe(IReadOnlyList<Point2> Pontos, TracoDoDetalhe Traco, bool Fechado = true);

/// <summary>Texto no plano, com a base em <c>Posicao</c> e altura <c>AlturaMm</c> em mm.</summary>
public sealed record TextoDoDetalhe(Point2 Posicao, string Texto, double AlturaMm = 2.5, bool Centrado = false);

/// <summary>Cota linear entre <c>A</c> e <c>B</c>, com a linha de cota deslocada de
/// <c>Afastamento</c> mm na direção ortogonal ao segmento. <c>Texto</c> vazio por padrão.</summary>
public sealed record CotaDaVista(Point2 A, Point2 B, double Afastamento, string Texto = "");

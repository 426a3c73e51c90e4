using SkiaSharp;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// As cores do editor: o fundo, a tinta, o apagado e o destaque.
/// </summary>
public readonly record struct CoresDoEditor(SKColor Fundo, SKColor Tinta, SKColor Apagado, SKColor Destaque);

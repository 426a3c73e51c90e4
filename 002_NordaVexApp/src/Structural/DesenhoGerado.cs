using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.App.Structural;

/// <summary>
/// Um desenho pronto pra montar: quem gera entrega o <see cref="Nome"/>, a <see cref="Unidade"/> do
/// que vai montar e a <see cref="Desenhar"/>. O aviso quando o desenho <i>não pôde</i> ser gerado
/// vai em <see cref="Recado"/>.
/// </summary>
public sealed record DesenhoGerado(
    string Nome,
    DrawingUnit Unidade,
    Func<Document, IReadOnlyList<Entity>> Desenhar,
    string? Recado = null);

namespace NordaVex.Ai;

/// <summary>
/// Uma ferramenta oferecida ao modelo: o nome que ele chama, o que ela faz e o esquema JSON dos
/// argumentos, já como texto (vai cru no campo input_schema da Messages API).
/// </summary>
public sealed record FerramentaDaIa(string Nome, string Descricao, string Esquema);

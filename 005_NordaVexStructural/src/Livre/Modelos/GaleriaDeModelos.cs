using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre.Modelos;

public sealed record ParametroDoModelo(
    string Chave,
    string Rotulo,
    double Padrao,
    double Minimo,
    double Maximo,
    string Dica = "",
    IReadOnlyList<(double Valor, string Rotulo)>? Opcoes = null);

/// <summary>Como ler os parâmetros do usuário: o padrão quando não há
/// escolha válida; e a seleção do catálogo, que vem da caixa de opções, é
/// casada à opção mais próxima (o valor nunca sai do conjunto de escolhas).
/// Sem opções, o valor é apenas comprimido no intervalo da ficha.</summary>
public abstract class ModeloPronto
{
    public abstract string Chave { get; }
    public abstract string Nome { get; }
    public abstract string Descricao { get; }
    public abstract IReadOnlyList<ParametroDoModelo> Parametros { get; }

    /// <summary>Os padrões de partida de cada parâmetro.</summary>
    public IReadOnlyDictionary<string, double> Padroes =>
        Parametros.ToDictionary(p => p.Chave, p => p.Padrao);

    public ModeloLivre Gerar(IReadOnlyDictionary<string, double>? valores = null)
    {
        var valido = new Dictionary<string, double>();
        foreach (var p in Parametros)
        {
            // A missing, NaN or infinite value falls back to the default.
            double x = valores != null && valores.TryGetValue(p.Chave, out double v) && double.IsFinite(v) ? v : p.Padrao;
            // The value snaps to the nearest option; because the ordering is stable, a tie goes to
            // the option listed first. Example: options 1, 2 and 3 with x = 2.4 give 2.
            valido[p.Chave] = p.Opcoes is { Count: > 0 } o
                ? o.OrderBy(q => Math.Abs(q.Item1 - x)).First().Item1
                : Math.Clamp(x, p.Minimo, p.Maximo);
        }
        // The recorded parameters are the adjusted values, not the raw input. They are set after
        // normalization, so normalization does not change them.
        return Montar(valido).Normalizado().Item1 with { Origem = Chave, ParametrosDaOrigem = valido };
    }

    protected abstract ModeloLivre Montar(IReadOnlyDictionary<string, double> v);
}

/// <summary>O catálogo dos modelos prontos da assistente construtiva; cada
/// um monta o seu `ModeloLivre` a partir dos parâmetros, buscado pela
/// chave.</summary>
public static class CatalogoDeModelos
{
    public static IReadOnlyList<ModeloPronto> Todos { get; } =
    [
        new Pergolado(), new PortaoDeAbrir(), new PortaoDeCorrer(), new PortaoDeCorrerEmBalanco(),
        new GuardaCorpo(), new EscadaMetalica(), new EscadaComPatamar(),
        new CoberturaDeGaragem(), new Marquise(), new MezaninoMetalico(),
        new Passarela(), new SuporteDeCaixaDAgua(), new PorticoDeLetreiro(), new Porticos(),
        new ArcoTrelicado(), new EscadaCaracol(), new Rampa(), new PainelSolarNoSolo(), new TorreTrelicada(), new CoberturaResidencial()
    ];

    /// <summary>
    /// Keys are compared ordinally and case-sensitively. Returns null when no model matches.
    /// </summary>
    public static ModeloPronto? Buscar(string chave) => Todos.FirstOrDefault(m => m.Chave == chave);
}

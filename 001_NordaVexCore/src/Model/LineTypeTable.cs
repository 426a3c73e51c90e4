using System;
using System.Collections.Generic;

namespace NordaVex.Core.Model;

/// <summary>
/// Tabela de tipos de linha do desenho. Cada <see cref="Layer"/> aponta para
/// um tipo de linha pelo nome, e a tabela devolve o padrão de traço/espaço
/// correspondente.
/// </summary>
public class LineTypeTable
{
    public const string Continua = "Continuous";

    /// <summary>
    /// Names are looked up without regard to case, so "continuous" finds the built-in entry.
    /// </summary>
    private readonly Dictionary<string, LineTypeDef> _tipos = new(StringComparer.OrdinalIgnoreCase);

    public LineTypeTable()
    {
        // Continuous must always be present because Get falls back to it; if it were missing, the
        // indexer would throw.
        Add(new LineTypeDef { Name = Continua, Description = "Linha cheia" });

        Adicionar("Tracejada", "Tracejada — projeções e elementos ocultos", 12, -6);
        Adicionar("Oculta", "Oculta — o que está atrás", 6, -3);
        Adicionar("TracoPonto", "Traço-ponto — eixos e linhas de centro", 20, -5, 1, -5);
        Adicionar("TracoDoisPontos", "Traço-dois-pontos — limites de terreno", 20, -5, 1, -5, 1, -5);
        Adicionar("Pontilhada", "Pontilhada", 1, -4);
    }

    private void Adicionar(string nome, string descricao, params double[] padrao)
    {
        var tipo = new LineTypeDef { Name = nome, Description = descricao };
        tipo.Pattern.AddRange(padrao);
        Add(tipo);
    }

    /// <summary>
    /// A name already in the table is replaced, not duplicated, and case is ignored when comparing
    /// names.
    /// </summary>
    public void Add(LineTypeDef tipo) => _tipos[tipo.Name] = tipo;

    public bool Contains(string nome) => _tipos.ContainsKey(nome);

    /// <summary>Todos os tipos conhecidos.</summary>
    public IEnumerable<LineTypeDef> Todos => _tipos.Values;

    /// <summary>Busca pelo nome; volta a linha contínua se o tipo não existir.</summary>
    public LineTypeDef Get(string nome)
        => nome != null && _tipos.TryGetValue(nome, out var t) ? t : _tipos[Continua];
}

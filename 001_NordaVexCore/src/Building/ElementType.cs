using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NordaVex.Core.Building;

/// <summary>
/// Tipo de elemento construtivo. Alimenta o motor de cálculo:
/// criar o elemento e medir por camada.
/// </summary>
public sealed class ElementType
{
    /// <summary>
    /// Variants append "-" plus the profile with spaces turned into hyphens, e.g. "VIGA" with "W150
    /// 46.3" becomes "VIGA-W150-46.3".
    /// </summary>
    public required string Id { get; init; }
    public required string Nome { get; init; }   // nome legível "PAREDE ALVENARIA 14cm"
    public required ElementKind Especie { get; init; }

    /// <summary>
    /// Dimensions are in metres; their meaning depends on Especie, so reading them needs the kind
    /// as well.
    /// </summary>
    public double EspessuraM { get; init; }     // parede/pilar: espessura (m); viga: só informativa
    public double AlturaM { get; init; }     // parede: pé-direito; viga: 2ª dimensão da seção
    public double LarguraM { get; init; }     // viga: seção

    /// <summary>Folga livre de apoio que quebra uma parede (mesma unidade dos comprimentos).</summary>
    public double FolgaDeApoioM { get; init; } = 0.4;

    /// <summary>
    /// Null when no unknown fields were kept; holds JSON values as read.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; init; }

    /// <summary>Camadas internas: quanto de cada insumo o elemento consome.</summary>
    public List<MeasureLayer> Camadas { get; init; } = new List<MeasureLayer>();

    /// <summary>Camada própria deste elemento sobrepondo o padrão por espécie.</summary>
    public string? CamadaPropria { get; init; }

    /// <summary>Símbolo do ponto elétrico.</summary>
    public SymbolKind Simbolo { get; init; }

    /// <summary>Potência em VA do ponto elétrico.</summary>
    public double PotenciaVA { get; init; }

    /// <summary>Variante de dimensões do mesmo insumo de aço (ex.: "W150 46.3", "W200 59.0");
    /// definida por <see cref="ComPerfilDeAco"/>. Nulo em tipos que não são perfil de aço.</summary>
    public string? PerfilId { get; init; }

    /// <summary>Massa linear do perfil (kg/m).</summary>
    public double MassaLinearKgM { get; init; }

    /// <summary>
    /// Cria a variante deste tipo para um perfil de aço: copia o tipo, acrescenta uma camada
    /// "Aço" do perfil (kg, medida por peso) e leva o perfil no Id e no Nome.
    /// Devolve o próprio tipo se o perfil for vazio ou a massa linear não for positiva.
    /// </summary>
    /// <param name="perfil">Identificador da variante (ex.: "W150 46.3"); usado em Id e Nome e como <see cref="PerfilId"/>.</param>
    /// <param name="massaLinearKgM">Massa linear do perfil, guardada em <see cref="MassaLinearKgM"/>.</param>
    public ElementType ComPerfilDeAco(string perfil, double massaLinearKgM)
    {
        // Returning this unchanged, rather than throwing, means callers cannot tell a rejected
        // profile from a successful one except by comparing references or checking PerfilId.
        if (string.IsNullOrWhiteSpace(perfil) || massaLinearKgM <= 0) return this;
        // The layer list is copied so the variant's extra steel layer never lands in this type's
        // own Camadas list.
        var camadas = new List<MeasureLayer>(Camadas);
        // Coef 1 with unit kg and the weight rule: the steel quantity is meant to come from
        // MassaLinearKgM times length, e.g. 46.3 kg/m over 5 m gives 231.5 kg.
        camadas.Add(new MeasureLayer("ACO-PERFIL", "Aço " + perfil, "kg", MeasureRule.Peso, 1));
        // CamposDesconhecidos is not carried over, so any unknown JSON fields are dropped from the
        // variant.
        return new ElementType
        {
            Id = Id + "-" + perfil.Replace(' ', '-'),
            Nome = Nome + " — " + perfil,
            Especie = Especie,
            EspessuraM = EspessuraM,
            AlturaM = AlturaM,
            LarguraM = LarguraM,
            FolgaDeApoioM = FolgaDeApoioM,
            Camadas = camadas,
            CamadaPropria = CamadaPropria,
            Simbolo = Simbolo,
            PotenciaVA = PotenciaVA,
            PerfilId = perfil,
            MassaLinearKgM = massaLinearKgM,
        };
    }

    /// <summary>Camada CAD do elemento.</summary>
    public string Camada => CamadaPropria ?? Especie switch
    {
        ElementKind.Parede => "FLEX-PAREDE",
        ElementKind.Pilar or ElementKind.Viga or ElementKind.Laje
            or ElementKind.Fundacao or ElementKind.Estaca => "FLEX-ESTRUTURA",
        ElementKind.Esquadria => "FLEX-ESQUADRIA",
        ElementKind.Forro => "FLEX-FORRO",
        ElementKind.Escada or ElementKind.Rampa => "FLEX-ESCADA",
        ElementKind.Mobiliario => "FLEX-MOBILIARIO",
        ElementKind.Terreno => "FLEX-TERRENO",
        ElementKind.Ambiente => "FLEX-TEXTO",
        ElementKind.Cobertura or ElementKind.Tesoura or ElementKind.Terca => "FLEX-COBERTURA",
        ElementKind.Ponto or ElementKind.Rede => "FLEX-ELETRICA",
        _ => "FLEX-PISO",
    };

    /// <summary>Disciplina BIM deste tipo.</summary>
    public Disciplina Disciplina => Building.Disciplinas.DoTipo(this);

    /// <summary>
    /// Returns only the display name, so two types sharing a Nome print the same.
    /// </summary>
    public override string ToString() => Nome;
}

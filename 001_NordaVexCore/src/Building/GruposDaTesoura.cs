namespace NordaVex.Core.Building;

/// <summary>
/// Os nomes dos grupos de barras de uma tesoura — a chave do agrupamento no cálculo.
/// Cada barra fica NUM grupo: os nomes padrão abaixo ou qualquer nome que o usuário digitar.
/// </summary>
public static class GruposDaTesoura
{
    /// <summary>Os grupos-padrão, na ordem em que aparecem embaixo do desenho.</summary>
    public static IReadOnlyList<string> Ordem { get; } =
        ["Banzo superior", "Banzo inferior", "Diagonais", "Montantes", "Viga",
         "Mísula", "Mísula da cumeeira"];

    /// <summary>
    /// These constants hold the same texts as Ordem; a rename must change both, or Posicao stops
    /// finding the group.
    /// </summary>
    public const string BanzoSuperior    = "Banzo superior";
    public const string BanzoInferior    = "Banzo inferior";
    public const string Diagonais        = "Diagonais";
    public const string Montantes        = "Montantes";
    public const string Viga             = "Viga";
    public const string Misula           = "Mísula";
    public const string MisulaDaCumeeira = "Mísula da cumeeira";

    /// <summary>Grupo padrão da espécie — o que entra quando o desenhista segue a convenção.</summary>
    public static string DaEspecie(EspecieDeBarra especie) => especie switch
    {
        EspecieDeBarra.BanzoSuperior => BanzoSuperior,
        EspecieDeBarra.BanzoInferior => BanzoInferior,
        EspecieDeBarra.Montante => Montantes,
        EspecieDeBarra.Diagonal => Diagonais,
        EspecieDeBarra.Viga     => Viga,
        _ => Diagonais,
    };

    /// <summary>Posição do grupo na ordem de exibição — os desconhecidos vão para o fim.</summary>
    public static int Posicao(string grupo)
    {
        int i = -1;
        for (int k = 0; k < Ordem.Count; k++)
            if (string.Equals(Ordem[k], grupo, StringComparison.OrdinalIgnoreCase)) { i = k; break; }
        // Unknown names all get Ordem.Count, sorting after every standard group, with no order
        // among themselves.
        return i < 0 ? Ordem.Count : i;
    }
}

namespace NordaVex.Structural.Sections;

/// <summary>
/// A classificação canônica de um <see cref="SteelProfile"/> em <see cref="TiposDePerfil"/>, pela família
/// e pela forma do perfil, e o nome de cada tipo para a UI.
/// </summary>
public static class TiposDePerfilExtensoes
{
    /// <summary>
    /// Cold-formed, tubular and composite profiles are classified only when their shape object is
    /// non-null; otherwise the case falls through to Nenhum. U splits on Encaixe, Z and Ze share
    /// one type, and any composite that is not DuplaCantoneira or Caixa is treated as UCostas.
    /// </summary>
    public static TiposDePerfil TipoDe(this SteelProfile p) => p.Familia switch
    {
        FamiliaDePerfil.FormadoAFrio when p.Frio is { } f => f.Familia switch
        {
            FamiliaFormadaAFrio.U => f.Encaixe ? TiposDePerfil.UEncaixe : TiposDePerfil.USimples,
            FamiliaFormadaAFrio.Ue => TiposDePerfil.Ue,
            FamiliaFormadaAFrio.Z or FamiliaFormadaAFrio.Ze => TiposDePerfil.Z,
            FamiliaFormadaAFrio.Cantoneira => TiposDePerfil.Cantoneira,
            _ => TiposDePerfil.Nenhum,
        },
        FamiliaDePerfil.Cantoneira => TiposDePerfil.Cantoneira,
        FamiliaDePerfil.PerfilI => TiposDePerfil.PerfilI,
        FamiliaDePerfil.Tubular when p.Tubo is { } t => t.Circular ? TiposDePerfil.TuboRedondo : TiposDePerfil.TuboRetangular,
        FamiliaDePerfil.Composto when p.Composto is { } c => c.Tipo switch
        {
            TipoDeComposto.DuplaCantoneira => TiposDePerfil.DuplaCantoneira,
            TipoDeComposto.Caixa => TiposDePerfil.CaixaDeU,
            _ => TiposDePerfil.UCostas,        // costas com costas
        },
        _ => TiposDePerfil.Nenhum,
    };

    /// <summary>
    /// Only the single values listed get a label; Nenhum or a combination of flags such as
    /// USimples|Ue falls back to the enum's own ToString text.
    /// </summary>
    public static string Nome(this TiposDePerfil t) => t switch
    {
        TiposDePerfil.USimples => "U simples",
        TiposDePerfil.Ue => "U enrijecido (Ue)",
        TiposDePerfil.Z => "Z enrijecido",
        TiposDePerfil.CaixaDeU => "2U em caixa",
        TiposDePerfil.DuplaCantoneira => "Dupla cantoneira (2L)",
        TiposDePerfil.Cantoneira => "Cantoneira simples (L)",
        TiposDePerfil.TuboRedondo => "Tubo redondo",
        TiposDePerfil.TuboRetangular => "Tubo quadrado/retangular",
        TiposDePerfil.PerfilI => "Perfil I (W ou soldado)",
        TiposDePerfil.UCostas => "2U costas com costas",
        TiposDePerfil.UEncaixe => "U de encaixe",
        _ => t.ToString(),
    };

    /// <summary>Os perfis selecionáveis na UI, na ordem em que aparecem.</summary>
    public static IReadOnlyList<TiposDePerfil> Todos { get; } =
    [
        TiposDePerfil.USimples, TiposDePerfil.UEncaixe, TiposDePerfil.Ue, TiposDePerfil.DuplaCantoneira,
        TiposDePerfil.CaixaDeU, TiposDePerfil.UCostas, TiposDePerfil.Cantoneira, TiposDePerfil.TuboRetangular,
        TiposDePerfil.TuboRedondo, TiposDePerfil.PerfilI, TiposDePerfil.Z,
    ];
}

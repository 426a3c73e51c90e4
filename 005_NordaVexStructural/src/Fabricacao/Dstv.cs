using System.Globalization;
using System.Text;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Fabricacao;

/// <summary>O arquivo NC1 (DSTV) de cada peça, para a serra e a furadeira CNC: o bloco ST com a
/// obra, a marca, o perfil, o comprimento de corte e os cortes nas pontas.</summary>
public static class Dstv
{
    private static readonly CultureInfo Pt = CultureInfo.InvariantCulture;

    /// <summary>Quanto o corte se afasta do esquadro: 90° (reto) dá 0.</summary>
    public static double DesvioDoEsquadro(double anguloGraus) => Math.Abs(90 - anguloGraus);

    /// <summary>A marca da peça em letras e algarismos, com a extensão .nc1.</summary>
    public static string NomeDoArquivo(PecaDeFabricacao p) => Ascii(p.Marca).Replace(' ', '_')
        .Aggregate(new StringBuilder(), (sb, c) => sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".nc1";

    /// <summary>O bloco ST da peça (medidas em mm), terminado por EN.</summary>
    public static string Nc1(PecaDeFabricacao p, string obra, string desenho = "", string fase = "1")
    {
        var s = p.Perfil?.P;
        var sb = new StringBuilder();
        void L(string t) => sb.Append("  ").Append(Ascii(t)).Append('\n');
        void N(double metros) => L((metros * 1000).ToString("0.00", Pt));
        sb.Append("ST\n");
        L(obra);
        L(desenho);
        L(fase);
        L(p.Marca);
        L(p.Aco.Length > 0 ? p.Aco : p.Perfil?.Aco.Nome ?? "");
        L(p.Quantidade.ToString(Pt));
        L(p.PerfilNome);
        L(Codigo(p.Perfil));
        N(p.ComprimentoDeCorteM);
        N(s?.Altura ?? 0);
        N(s?.Largura ?? 0);
        N(p.Perfil?.I?.Tf ?? p.Perfil?.Angulo?.T ?? p.Perfil?.Tubo?.T ?? p.Perfil?.PecaDobrada?.T ?? s?.Espessura ?? 0);
        N(p.Perfil?.I?.Tw ?? p.Perfil?.Angulo?.T ?? p.Perfil?.Tubo?.T ?? p.Perfil?.PecaDobrada?.T ?? s?.Espessura ?? 0);
        N(0);
        L(p.MassaPorMetro.ToString("0.000", Pt));
        L((2 * ((s?.Altura ?? 0) + (s?.Largura ?? 0))).ToString("0.000", Pt));
        foreach (var a in new[] { p.AnguloInicioGraus, p.AnguloFimGraus, 0, 0 })
            L(DesvioDoEsquadro(a == 0 ? 90 : a).ToString("0.000", Pt));
        L(p.Descricao);
        L("");
        L("");
        L("");
        sb.Append("EN\n");
        return sb.ToString();
    }

    /// <summary>O código do perfil no DSTV: I, L, U, C (dobrado), M (tubo retangular), RO (tubo
    /// redondo), RU (barra redonda), SO (outros).</summary>
    private static string Codigo(SteelProfile? perfil) => perfil switch
    {
        null => "SO",
        { Familia: FamiliaDePerfil.PerfilI } => "I",
        { Familia: FamiliaDePerfil.Cantoneira } => "L",
        { Familia: FamiliaDePerfil.BarraRedonda } => "RU",
        { Familia: FamiliaDePerfil.Tubular, Tubo.Circular: true } => "RO",
        { Familia: FamiliaDePerfil.Tubular } => "M",
        { Familia: FamiliaDePerfil.FormadoAFrio } => "C",
        _ => "SO"
    };

    /// <summary>O texto sem acentos e sem o que não é ASCII (o NC1 é gravado em ASCII).</summary>
    private static string Ascii(string t) => new((t ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && c is >= ' ' and <= '~').ToArray());
}

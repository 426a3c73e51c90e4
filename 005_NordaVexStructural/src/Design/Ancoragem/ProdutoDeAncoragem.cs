using System.Text.Json.Serialization;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Produto do catálogo de ancoragem (mecânico ou químico): geometria,
/// distâncias, aço e resistências características da ficha do fabricante,
/// com tabela de cargas opcional. Imutável e comparável por valor.
/// </summary>
public sealed record ProdutoDeAncoragem {

  /// <summary>Código estável do produto.</summary>
  public string Id { get; init; } = "";
  /// <summary>
  /// Manufacturer name kept as a separate field from the line and model shown in the list.
  /// </summary>
  public string Fabricante { get; init; } = "";
  /// <summary>Designação comercial.</summary>
  public string Linha { get; init; } = "";
  /// <summary>Designação comercial do modelo, <see cref="string.Empty"/> quando só há a linha.</summary>
  public string Modelo { get; init; } = "";
  /// <summary>
  /// Defaults to mechanical, so a product without the field is checked against NRk,p rather than
  /// τRk.
  /// </summary>
  public TipoDeChumbador Tipo { get; init; } = TipoDeChumbador.Mecanico;
  /// <summary>Diâmetro do corpo do chumbador (varão roscado, parafuso ou químico). 0 quando indefinido.</summary>
  public double Diametro { get; init; }
  /// <summary>Diâmetro externo do kit (químico).</summary>
  public double DiametroExterno { get; init; }
  /// <summary>Broca aconselhada no betão (química).</summary>
  public double DiametroDaBroca { get; init; }
  /// <summary>
  /// Drilled hole depth in the concrete; no default, so 0 when the catalogue does not give it.
  /// </summary>
  public double ProfundidadeDoFuro { get; init; }
  /// <summary>
  /// Effective embedment depth; besides the resistances it drives the fallback distances, so with
  /// Hef 100 and ScrN 0 the critical spacing becomes 300 and the edge distance 150.
  /// </summary>
  public double Hef { get; init; }
  /// <summary>Furo na chapa ligada; 0 = não especificado no catálogo.</summary>
  public double FuroNaChapa { get; init; }
  /// <summary>Chapa mais espessa ainda fixável (químico); 0 quando indefinida.</summary>
  public double EspessuraMaximaFixavel { get; init; }
  /// <summary>
  /// Minimum concrete member thickness; 0 when unspecified, like the other distances.
  /// </summary>
  public double EspessuraMinimaDoConcreto { get; init; }
  /// <summary>Espaçamento mínimo <c>smin</c> (químico); 0 = não especificado.</summary>
  public double EspacamentoMinimo { get; init; }
  /// <summary>Distância mínima ao bordo <c>cmin</c> (químico); 0 = não especificado.</summary>
  public double BordaMinima { get; init; }
  /// <summary>Espaçamento crítico <c>scr,N</c> (químico); 0 = não especificado.</summary>
  public double ScrN { get; init; }
  /// <summary>Distância crítica ao bordo <c>ccr,N</c> (químico); 0 = não especificado.</summary>
  public double CcrN { get; init; }
  /// <summary>Área resistente <c>As</c> em mm² do aço.</summary>
  public double AreaResistente { get; init; }
  /// <summary>Tensão característica <c>fyk</c> em N/mm².</summary>
  public double Fyk { get; init; }
  /// <summary>Tensão última <c>fuk</c> em N/mm².</summary>
  public double Fuk { get; init; }
  /// <summary>Gama de instalação; 1,2 por omissão.</summary>
  public double GamaInst { get; init; } = 1.2;
  /// <summary>NRk,p mecânico fissurado, em kN.</summary>
  public double NRkpFissurado { get; init; }
  /// <summary>NRk,p mecânico não fissurado, em kN.</summary>
  public double NRkpNaoFissurado { get; init; }
  /// <summary>τRk químico fissurado, em N/mm².</summary>
  public double TauRkFissurado { get; init; }
  /// <summary>τRk químico não fissurado, N/mm².</summary>
  public double TauRkNaoFissurado { get; init; }
  /// <summary>Ψ0sus; 0,6 por omissão.</summary>
  public double Psi0Sus { get; init; } = 0.6;
  /// <summary>Expoente do fck em <see cref="PsiC"/>; 0 indefinido.</summary>
  public double ExpoenteDoFck { get; init; }
  /// <summary>k1 do químico fissurado; 7,7 por omissão.</summary>
  public double K1Fissurado { get; init; } = 7.7;
  /// <summary>k1 do químico não fissurado; 11,0 por omissão.</summary>
  public double K1NaoFissurado { get; init; } = 11.0;
  /// <summary>Aplicável só em concreto não fissurado (químico).</summary>
  public bool SoNaoFissurado { get; init; }
  /// <summary>Tabela de cargas do fabricante; nula = usa os campos escalares.</summary>
  public TabelaDoFabricante? Tabela { get; init; }
  /// <summary>Torque de aperto do mecânico, em Nm; 0 quando não há torque a aplicar.</summary>
  public double TorqueNm { get; init; }

  /// <summary>Chave do catálogo.</summary>
  public string Chave { get; init; } = "";
  /// <summary>Nota do catálogo.</summary>
  public string Observacao { get; init; } = "";

  /// <summary><c>true</c> para o catálogo embebido no programa.</summary>
  public bool DeFabrica { get; init; }

  /// <summary>Linha + modelo, o que aparece na lista.</summary>
  public string Nome => (Linha + " " + Modelo).Trim();

  /// <summary>
  /// Espaçamento crítico do químico <c>scr,N</c>. Legado: ficheiros antigos
  /// não traziam o campo e caíam em 0 — nesse caso usa-se <c>3 × hef</c>
  /// (EN 1992-4 §6.2.5.3).
  /// </summary>
  public double ScrNEfetivo => ScrN > 1e-9 * 1 ? ScrN : 3.0 * Hef;

  /// <summary>
  /// Distância crítica do químico <c>ccr,N</c>. Legado: 0 em ficheiros
  /// antigos → <c>1,5 × hef</c>.
  /// </summary>
  public double CcrNEfetivo => CcrN > 1e-9 * 1 ? CcrN : 1.5 * Hef;

  /// <summary>Verdadeiro quando o campo de Aço está preenchido (NSd,s/VSd,s).</summary>
  public bool TemAco => AreaResistente > 1e-12 && Fuk > 1e-9 && Fyk > 1e-9;

  /// <summary>Ψc = (fck/20)^expoente; 1 se o expoente for 0.</summary>
  public double PsiC(double fckMPa) =>
    ExpoenteDoFck > 1e-12 ? Math.Pow(fckMPa / 20.0, ExpoenteDoFck) : 1.0;

  /// <summary>Devolve se ainda falta dado numérico para o produto ser calculado.</summary>
  public string? Problema() {
    // Diameter and hef are checked first because every resistance formula uses them; the
    // type-specific checks below only run once both are positive.
    if (Diametro <= 0 || Hef <= 0) return Nome + ": falta o diâmetro ou a profundidade efetiva.";
    // A chemical product is calculable with either a load table or at least one τRk; a table alone
    // is enough even when both τRk fields are 0.
    if (Tipo == TipoDeChumbador.Quimico && Tabela == null && TauRkFissurado <= 0 && TauRkNaoFissurado <= 0)
      return Nome + ": químico sem τRk e sem tabela de cargas da ficha — produto sem dado não é calculado.";
    // The mechanical rule mirrors the chemical one, with NRk,p in place of τRk: one nonzero
    // cracked or uncracked value, or a table, is sufficient.
    if (Tipo == TipoDeChumbador.Mecanico && Tabela == null && NRkpFissurado <= 0 && NRkpNaoFissurado <= 0)
      return Nome + ": mecânico sem tabela de cargas e sem NRk,p da ficha — produto sem dado não é calculado.";
    // Null means nothing is missing, so a non-null message doubles as the reason the product is
    // skipped in the calculation.
    return null;
  }
}

/// <summary>
/// One record per verified failure mode, with the family, the action type, the anchors involved as
/// text and the check result V.
/// </summary>
public sealed record ModoVerificado(
  FamiliaDoModo Familia,
  EsforcoDoModo Esforco,
  string Chumbadores,
  Verificacao V);

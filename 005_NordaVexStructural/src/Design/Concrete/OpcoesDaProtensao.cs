using NordaVex.Structural.Materials;
namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Parâmetros da protensão e do ambiente — o que o dimensionamento precisa além da
/// seção, do vão e das cargas.
/// <para>Os <b>valores-padrão</b> são os usuais de uma <b>pista de protensão</b>.</para>
/// </summary>
public sealed record OpcoesDaProtensao(
   Cordoalha Cordoalha,
   ClasseDeAgressividade Classe,
   ConcreteGrade NaLiberacao,
   double UmidadePercentual = 70,      // UR média do ambiente
   double DiasAteALiberacao = 1,       // idade na aplicação da protensão
   double ComprimentoDaPistaM = 80,    // pista de protensão — define a ancoragem
   double AcomodacaoMm = 6,            // acomodação da ancoragem dos cabos
   bool LiberacaoGradual = true,       // liberação gradual da protensão
   double? CobrimentoM = null);        // null quando não informado

/// <summary>
/// Uma camada horizontal de cordoalhas — a unidade em que se posicionam.
/// <para>Sai de <see cref="PecaFletidaDimensionada.Cordoalhas"/>, preenchida pelo
/// dimensionamento.</para>
/// </summary>
public readonly record struct CamadaDeCordoalhas(int Quantidade, double Y);

/// <summary>
/// Uma peça de concreto fletida, dimensionada.
/// <para>Um registro, não um objeto mutável: dimensionar de novo gera uma
/// <b>outra</b> peça, e a anterior fica legível enquanto o relatório é escrito. Traz o
/// <see cref="PerdasDeProtensao"/> por inteiro e as propriedades derivadas que a
/// tabela mostra.</para>
/// </summary>
public sealed record PecaFletidaDimensionada(
   string Nome,
   SecaoPreMoldada Secao,
   double VaoM,
   RebarSize? Bitola,
   int Barras,
   Cordoalha? Cordoalha,              // null quando não protendida
   IReadOnlyList<CamadaDeCordoalhas> Cordoalhas,
   PerdasDeProtensao? Perdas,
   RebarSize? Estribo,
   double EspacamentoDosEstribosM,
   int BarrasDeTopo)
{
   // ─── Derivado ─────────────────────────────────────────────────────────
   /// <summary>O cobrimento da armadura, em m — 2,5 cm por padrão.</summary>
   public double CobrimentoM { get; init; } = 0.025;

   /// <summary>
   /// Prestressing depends only on the strand. Losses or layers without a strand still count as not
   /// prestressed.
   /// </summary>
   public bool Protendida => Cordoalha is not null;

   /// <summary>
   /// An empty layer list gives zero strands.
   /// </summary>
   public int NumeroDeCordoalhas => Cordoalhas.Sum(c => c.Quantidade);

   // ─── O que a tabela mostra ────────────────────────────────────────────

   /// <summary>O próprio peso da viga, em kN/m — <see cref="SecaoPreMoldada.PesoPorMetro"/>.</summary>
   public double PesoPorMetroKn => Secao.PesoPorMetro;

   /// <summary>Volume de concreto, m³.</summary>
   public double Volume => Secao.Area * VaoM;

   /// <summary>A distribuição das armaduras, na notação curta da tabela: a quantidade e a
   /// cordoalha (ou a bitola) e, havendo estribos, ", estribos {bitola} c/ {espaçamento em cm}".</summary>
   public string Armadura
   {
      // Only the presence of a strand decides the notation, so a prestressed piece hides Barras
      // and Bitola in this label.
      get
      {
         // Não protendida: barras inteiras de uma bitola. Protendida: cordoalhas.
         string principal = Protendida
            ? $"{NumeroDeCordoalhas} {Cordoalha!.Nome}"
            : $"{Barras} {Bitola}";

         // The stirrup spacing is written in whole centimetres, so 0.15 m prints as 15.
         return Estribo is { } e
            ? $"{principal}, estribos {e} c/ {EspacamentoDosEstribosM * 100:0}"
            : principal;
      }
   }

   /// <summary>Aço protendido: massa das cordoalhas, kg — n · vão · kg/m.</summary>
   public double MassaDeCordoalha => Protendida
      ? NumeroDeCordoalhas * VaoM * Cordoalha!.MassaPorMetro
      : 0;

   /// <summary>Aço passivo, kg — as barras ao longo do vão menos os cobrimentos
   /// (vão − 2·c, por barra), os estribos e a armadura de topo.</summary>
   public double MassaDeAcoPassivo
   {
      // The top bars are always taken as 10 mm, whatever gauge the bottom bars or the stirrups
      // use.
      get
      {
         // Barras inteiras: Barras barras da bitola por todo o comprimento útil.
         double prumada = VaoM - 2 * CobrimentoM;
         // Without a gauge the bottom bars add no mass, even when Barras is positive.
         double kg = Bitola is { } bitola
            ? Barras * prumada * bitola.MassaPorMetro
            : 0;

         // Barra de topo: as BarrasDeTopo do topo da viga, por todo o comprimento útil.
         kg += BarrasDeTopo * prumada * new RebarSize(10).MassaPorMetro;

         // Estribo: um grampo ≈ o perímetro do retângulo da seção menos os cobrimentos,
         // mais os ganchos.
         if (Estribo is { } grampo && EspacamentoDosEstribosM > 0)
         {
            // Counts the gaps plus one, so there is a stirrup at both ends. Example: 10 m span
            // with c = 0.025 leaves 9.95 m, and at 0.15 m spacing that is floor(66.33) + 1 = 67
            // stirrups.
            int quantos = (int)Math.Floor(prumada / EspacamentoDosEstribosM) + 1;
            // Each side loses a cover on both ends, so the four sides lose 8·c in total, and 20
            // diameters are added for the hooks. Example: 0.20 × 0.50 section, c = 0.025 and Ø
            // 0.005 give 1.40 − 0.20 + 0.10 = 1.30 m per stirrup.
            double perimetro = 2 * (Secao.Bw + Secao.Altura) - 8 * CobrimentoM
               + 20 * grampo.Diametro;
            kg += quantos * perimetro * grampo.MassaPorMetro;
         }

         // The total is in kg. It is zero when there is no gauge, no top bars and no stirrup.
         return kg;
      }
   }
}

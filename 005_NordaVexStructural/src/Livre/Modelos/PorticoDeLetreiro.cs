/*
 * Builds a sign frame in the plane y = 0 from the entered values. Posts are fixed at the ground at
 * x positions split across the panel width, and crossbars are set at heights split between the
 * clear height and the panel top. Each post and crossbar line is given the other's positions, so
 * they cross on common nodes. The panel exists only as a load area, and its weight and its wind
 * are spread through that area onto the crossbars.
 */
namespace NordaVex.Structural.Livre.Modelos {
  /// <summary>Pórtico de placa: postes engastados nas fundações, travessas e o painel; o que manda é o vento.</summary>
  public sealed class PorticoDeLetreiro : ModeloPronto {
    public override string Chave => "letreiro";
    public override string Nome => "Pórtico de letreiro";
    public override string Descricao => "Postes engastados, travessas e o painel; o vento é o que manda.";
    public override System.Collections.Generic.IReadOnlyList<ParametroDoModelo> Parametros { get; } =
      [
        new("larguraDoPainel", "Largura do painel (m)", 4, 1, 20),
        new("alturaDoPainel", "Altura do painel (m)", 2, 0.5, 6),
        new("alturaLivre", "Altura livre embaixo do painel (m)", 2.5, 0, 10),
        new("vaoMaximoDosPostes", "Vão máximo entre postes (m)", 4, 1.5, 8),
        new("espacamentoDasTravessas", "Espaçamento das travessas (m)", 1, 0.3, 2),
        new("pesoDoPainel", "Peso do painel (kN/m²)", 0.3, 0, 2, Dica: "ACM, chapa, lona com quadro: digite o do material"),
        new("vento", "Vento no painel, q·Cf (kN/m²)", 1, 0, 4, Dica: "referência a conferir: q pela NBR 6123 na altura do painel vezes o coeficiente de força da placa")];

    protected override ModeloLivre Montar(System.Collections.Generic.IReadOnlyDictionary<string, double> v) {
      double larguraPainel = v["larguraDoPainel"], alturaPainel = v["alturaDoPainel"];
      // topo is the clear height plus the panel height; the defaults give 2.5 + 2 = 4.5 m.
      double altura = v["alturaLivre"], topo = altura + alturaPainel;
      var m = new Montador();
      m.Grupo("Postes", Sections.TiposDePerfil.TuboRetangular | Sections.TiposDePerfil.PerfilI);
      m.Grupo("Travessas", Sections.TiposDePerfil.Ue | Sections.TiposDePerfil.Cantoneira | Sections.TiposDePerfil.TuboRetangular);
      var poste = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Postes" };
      var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas" };
      // vaoMaximoDosPostes is passed to Dividir together with the panel width to place the posts.
      var xsPostes = Montador.Dividir(0, larguraPainel, v["vaoMaximoDosPostes"]);
      // The crossbar heights cover only the panel band, from alturaLivre to topo, so no crossbar
      // is placed in the clear height below.
      var zsTravessas = Montador.Dividir(altura, topo, v["espacamentoDasTravessas"]);
      foreach (double x in xsPostes) {
        // Each post runs from the ground to topo through every crossbar height on its x.
        m.Linha(new(x, 0, 0), new(x, 0, topo), zsTravessas.Select(z => new NordaVex.Structural.Model.Vetor3(x, 0, z)), poste);
        m.Apoio(new(x, 0, 0), NordaVex.Structural.Model.Apoio3D.Engaste);
      }
      // as travessas vão de um poste a outro na altura do painel
      foreach (double z in zsTravessas)
        m.Linha(new(0, 0, z), new(larguraPainel, 0, z), xsPostes.Select(x => new NordaVex.Structural.Model.Vetor3(x, 0, z)), travessa);
      // The four corners lie in the plane y = 0, bounded by the lower and upper panel edges, and
      // both panel loads below use this same area.
      var painelTopo = (new NordaVex.Structural.Model.Vetor3[] { new(0, 0, altura), new(larguraPainel, 0, altura), new(larguraPainel, 0, topo), new(0, 0, topo) }).Select(m.No).ToList();
      // Values at or below 1e-9 leave the load case out.
      if (v["pesoDoPainel"] > 1e-9)
        m.Carga("Painel", NordaVex.Structural.Model.TipoDeCarga.Permanente, new PanoDeCarga(painelTopo, v["pesoDoPainel"]) { Unidirecional = true, DirecaoDoVao = NordaVex.Structural.Model.Vetor3.EixoZ });   // reparte no vão entre travessas
      if (v["vento"] > 1e-9) {
        // o vento empurra o painel na direção Y e se reparte entre as travessas
        var ventoNoPainel = new PanoDeCarga(painelTopo, v["vento"]) { Direcao = DirecaoDoPano.Vetor, Vetor = NordaVex.Structural.Model.Vetor3.EixoY, Unidirecional = true, DirecaoDoVao = NordaVex.Structural.Model.Vetor3.EixoZ };
        m.Carga("Vento no painel", NordaVex.Structural.Model.TipoDeCarga.Vento0, ventoNoPainel);
      }
      return m.Modelo();
    }
  }
}

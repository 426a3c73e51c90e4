/*
 * Builds a footbridge frame from the entered values: pillar lines at y = 0 and y = largura, one
 * beam along X on top of each line, crossbeams joining the two beams, and the deck, pedestrian and
 * guard-rail loads. The pillar positions come from the span split into equal parts and are merged
 * into the crossbeam spacing. That one sorted list then places the beam points, the crossbeams and
 * the guard-rail nodes, so they all meet on nodes that m.No looks up by position.
 */
namespace NordaVex.Structural.Livre.Modelos {
  /// <summary>Passarela: duas vigas ligando a escada e a rampa, com o piso em cima.</summary>
  public sealed class Passarela : ModeloPronto {
    public override string Chave => "passarela";
    public override string Nome => "Passarela";
    public override string Descricao => "Vigas longitudinais sobre pilares, transversinas e o piso.";
    public override System.Collections.Generic.IReadOnlyList<ParametroDoModelo> Parametros { get; } =
      [
        new("vao", "Vão (m)", 8, 3, 25),
        new("largura", "Largura (m)", 1.5, 0.8, 4),
        new("altura", "Altura do piso (m)", 3, 1, 8),
        new("pilaresIntermediarios", "Pilares no meio do vão", 0, 0, 3, Dica: "cada um divide o vão em partes iguais"),
        new("espacamentoDasTransversinas", "Espaçamento das transversinas (m)", 1, 0.4, 2),
        new("pesoDoPiso", "Peso do piso (kN/m²)", 0.5, 0, 5, Dica: "chapa, grade, madeira: digite o do material"),
        new("sobrecarga", "Sobrecarga de pedestres (kN/m²)", 5, 0, 10, Dica: "referência a conferir (NBR 6120 / NBR 7188 para passarela de pedestres) — por m²"),
        new("guardaCorpo", "Peso do guarda-corpo (kN/m, em cada lado)", 0.3, 0, 2, Dica: "o guarda-corpo pesa nas vigas de borda")];

    protected override ModeloLivre Montar(System.Collections.Generic.IReadOnlyDictionary<string, double> v) {
      double vao = v["vao"], largura = v["largura"], altura = v["altura"];
      var m = new Montador();
      m.Grupo("Pilares", Sections.TiposDePerfil.TuboRetangular | Sections.TiposDePerfil.PerfilI);
      m.Grupo("Vigas", Sections.TiposDePerfil.Ue | Sections.TiposDePerfil.TuboRetangular | Sections.TiposDePerfil.PerfilI);
      m.Grupo("Transversinas", Sections.TiposDePerfil.Ue | Sections.TiposDePerfil.Cantoneira | Sections.TiposDePerfil.TuboRetangular);
      var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
      var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
      var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Transversinas" };
      // The count arrives as a double, so it is rounded first. With n pillars the step is
      // vao/(n+1): for example, vao 8 and n = 1 give a 4 m step.
      int n = (int)System.Math.Round(v["pilaresIntermediarios"]);
      var xsDosPilares = Montador.Dividir(0, vao, vao / (n + 1));
      // The pillar x positions are merged into the crossbeam positions so that each pillar top
      // gets a crossbeam. Union drops exact repeats, and the sort keeps the list ascending, which
      // the half-gap sums below rely on.
      var xsDasTransversinas = Montador.Dividir(0, vao, v["espacamentoDasTransversinas"]).Union(xsDosPilares).OrderBy(x => x).ToList();
      foreach (double y in new[] { 0.0, largura }) {
        foreach (double x in xsDosPilares) {
          m.Barra(new(x, y, 0), new(x, y, altura), pilar);
          m.Apoio(new(x, y, 0), NordaVex.Structural.Model.Apoio3D.Engaste);
        }
        // Linha receives every crossbeam position on this edge, so the beam runs through the
        // points where the crossbeams attach.
        m.Linha(new(0, y, altura), new(vao, y, altura), xsDasTransversinas.Select(x => new NordaVex.Structural.Model.Vetor3(x, y, altura)), viga);
      }
      foreach (double x in xsDasTransversinas) m.Barra(new(x, 0, altura), new(x, largura, altura), travessa);   // a transversina fica entre as duas vigas
      // The four deck corners become nodes through m.No, forming the panel that both deck loads
      // share.
      var piso = (new NordaVex.Structural.Model.Vetor3[] { new(0, 0, altura), new(vao, 0, altura), new(vao, largura, altura), new(0, largura, altura) }).Select(m.No).ToList();
      // Values at or below 1e-9 leave the load case out. The deck panel is one-way, with its span
      // set along X, the beam direction.
      if (v["pesoDoPiso"] > 1e-9)
        m.Carga("Piso", NordaVex.Structural.Model.TipoDeCarga.Permanente, new PanoDeCarga(piso, v["pesoDoPiso"]) { Unidirecional = true, DirecaoDoVao = NordaVex.Structural.Model.Vetor3.EixoX });
      if (v["sobrecarga"] > 1e-9)
        m.Carga("Pedestres", NordaVex.Structural.Model.TipoDeCarga.Sobrecarga, new PanoDeCarga(piso, v["sobrecarga"]) { Unidirecional = true, DirecaoDoVao = NordaVex.Structural.Model.Vetor3.EixoX });
      if (v["guardaCorpo"] > 1e-9) {   // o peso do guarda-corpo vai parar nas vigas de borda (onde ele apoia)
        foreach (double y in new[] { 0.0, largura }) {
          for (int i = 0; i < xsDasTransversinas.Count; i++) {
            // Each node takes half the gap to each neighbour, and an end node has only one
            // neighbour. With 1 m spacing and 0.3 kN/m, an inner node gets 0.3 × (0.5 + 0.5) = 0.3
            // kN and an end node 0.15 kN. On each side the node forces add up to guardaCorpo times
            // the distance from the first to the last crossbeam.
            double entre = i > 0 ? (xsDasTransversinas[i] - xsDasTransversinas[i - 1]) / 2 : 0;
            double depois = i + 1 < xsDasTransversinas.Count ? (xsDasTransversinas[i + 1] - xsDasTransversinas[i]) / 2 : 0;
            double peso = v["guardaCorpo"] * (entre + depois);   // o que cai na metade antes e na de depois dessa transversina
            // The force points down along -Z, with no moment, at the beam node for this crossbeam
            // on the current edge.
            m.Carga("Guarda-corpo", NordaVex.Structural.Model.TipoDeCarga.Permanente,
              new CargaNoNo(m.No(new(xsDasTransversinas[i], y, altura)), new(0, 0, -peso), NordaVex.Structural.Model.Vetor3.Zero));
          }
        }
      }
      return m.Modelo();
    }
  }
}

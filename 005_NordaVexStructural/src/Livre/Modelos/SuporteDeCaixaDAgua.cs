namespace NordaVex.Structural.Livre.Modelos {
  /// <summary>Torre sob uma caixa: quatro pilares, travessas e as diagonais em X, a água e o vento na caixa.</summary>
  public sealed class SuporteDeCaixaDAgua : ModeloPronto {
    public override string Chave => "caixa-dagua";
    public override string Nome => "Suporte de caixa-d'água";
    public override string Descricao => "Torre de quatro pilares com travessas e X, a água e o vento na caixa.";
    public override System.Collections.Generic.IReadOnlyList<ParametroDoModelo> Parametros { get; } =
      [
        new("volume", "Volume da caixa (m³)", 5, 0.5, 30),
        new("altura", "Altura até a base da caixa (m)", 4, 1, 15),
        new("lado", "Lado da base (m)", 2, 1, 5),
        new("alturaDaCaixa", "Altura da caixa (m)", 1.6, 0.5, 4, Dica: "é a área que recebe o vento"),
        new("pesoDaCaixa", "Peso da caixa vazia (kN)", 2, 0, 30),
        new("andar", "Altura máxima de cada andar de travessas (m)", 2, 1, 4),
        new("base", "Base dos pilares", 1, 0, 1, Opcoes: [(0, "engastada"), (1, "rotulada")], Dica: "com o X nas faces a rótula basta"),
        new("ventoNaCaixa", "Vento na caixa, q·Cf (kN/m²)", 1, 0, 3, Dica: "referência a conferir: q pela NBR 6123 na altura da caixa vezes o coeficiente de força do reservatório")];

    protected override ModeloLivre Montar(System.Collections.Generic.IReadOnlyDictionary<string, double> v) {
      double lado = v["lado"], altura = v["altura"];
      // The option is stored as 0 or 1, so anything above 0.5 means pinned.
      var base_ = v["base"] > 0.5 ? NordaVex.Structural.Model.Apoio3D.Fixo : NordaVex.Structural.Model.Apoio3D.Engaste;
      var m = new Montador();
      m.Grupo("Pilares", Sections.TiposDePerfil.Cantoneira | Sections.TiposDePerfil.TuboRetangular | Sections.TiposDePerfil.PerfilI);
      m.Grupo("Vigas do topo", Sections.TiposDePerfil.Ue | Sections.TiposDePerfil.TuboRetangular | Sections.TiposDePerfil.PerfilI);
      m.Grupo("Travessas", Sections.TiposDePerfil.Ue | Sections.TiposDePerfil.Cantoneira | Sections.TiposDePerfil.TuboRetangular);
      m.Grupos.Add(new GrupoLivre("Contraventamento") { BarraRedonda = true });
      var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
      var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas do topo" };
      var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas" };
      // The X bracing is tension-only, so in each panel only the diagonal in tension works.
      var diag = new BarraLivre(0, 0) { Papel = PapelLivre.Contraventamento, Grupo = "Contraventamento", SoTracao = true };
      var cantos = new[] { (0.0, 0.0), (lado, 0.0), (lado, lado), (0.0, lado) };
      // The levels from 0 to the top become the nodes on each column, so struts and diagonals meet
      // the columns at shared nodes.
      var alturas = Montador.Dividir(0, altura, v["andar"]);
      foreach (var (cx, cy) in cantos) {
        m.Linha(new(cx, cy, 0), new(cx, cy, altura), alturas.Select(z => new NordaVex.Structural.Model.Vetor3(cx, cy, z)), pilar);
        m.Apoio(new(cx, cy, 0), base_);
      }
      for (int leg = 0; leg < 4; leg++) {
        var (r, s) = cantos[leg];
        // The modulo wraps the last corner back to the first, closing the four faces.
        var (t, u) = cantos[(leg + 1) % 4];
        for (int i = 1; i < alturas.Count; i++) {
          // At the top level the strut is replaced by a top beam split at the face midpoint, so
          // the two cross beams below can connect there.
          bool ponta = i == alturas.Count - 1;
          double zAnt = alturas[i - 1], z = alturas[i];
          if (ponta) m.Linha(new(r, s, z), new(t, u, z), [(new((r + t) / 2, (s + u) / 2, z))], viga);   // a viga do topo passa pelo meio da face
          else m.Barra(new(r, s, z), new(t, u, z), travessa);
          m.Barra(new(r, s, zAnt), new(t, u, z), diag);   // as duas diagonais do X em cada face de segmento
          m.Barra(new(t, u, zAnt), new(r, s, z), diag);
        }
      }
      // as vigas do topo de uma face às outras: são elas que seguram a caixa
      m.Barra(new(lado / 2, 0, altura), new(lado / 2, lado, altura), viga);
      // These two beams cross at the centre of the top without a shared node; each ends at the
      // midpoints of opposite faces.
      m.Barra(new(0, lado / 2, altura), new(lado, lado / 2, altura), viga);
      var topo = (new NordaVex.Structural.Model.Vetor3[] { new(0, 0, altura), new(lado, 0, altura), new(lado, lado, altura), new(0, lado, altura) }).Select(m.No).ToList();
      double area = lado * lado;
      if (v["pesoDaCaixa"] > 1e-9)
        m.Carga("Caixa vazia", NordaVex.Structural.Model.TipoDeCarga.Permanente, new PanoDeCarga(topo, v["pesoDaCaixa"] / area));
      // Water is always applied, with no zero check, since the volume is at least 0.5 m³. 5 m³ on
      // 4 m² gives 12.5 kN/m².
      m.Carga("Água", NordaVex.Structural.Model.TipoDeCarga.Sobrecarga, new PanoDeCarga(topo, v["volume"] * 10 / area));   // a água pesa 10 kN/m³
      if (v["ventoNaCaixa"] > 1e-9) {
        // o vento na caixa: a força horizontal e o momento que ela faz acima do topo da torre
        double h = v["alturaDaCaixa"];
        // With 1 kN/m², a 2 m side and 1.6 m height, this gives 3.2 kN, shared equally as portal/4
        // horizontal on each top corner in +X.
        double portal = v["ventoNaCaixa"] * lado * h;        // a força total do vento na face da caixa
        // Overturning moment = force × h/2, taken by a couple over the lever arm lado, with two
        // nodes per face. For the numbers above: 3.2 × 0.8 / 2 / 2 = 0.64 kN per node.
        double empuxoNoNo = portal * h / 2 / lado / 2;       // o momento da força a meia altura da caixa, em binário entre duas faces, dois nós em cada
        foreach (var (cx, cy) in cantos) {
          // Corners at x = 0 face the wind blowing in +X and get the upward force; the vertical
          // forces sum to zero.
          double barlaCima = cx < lado / 2 ? empuxoNoNo : -empuxoNoNo;   // o lado de barlavento sobe, o de sotavento desce
          m.Carga("Vento na caixa", NordaVex.Structural.Model.TipoDeCarga.Vento0,
            new CargaNoNo(m.No(new(cx, cy, altura)), new(portal / 4, 0, barlaCima), NordaVex.Structural.Model.Vetor3.Zero));
        }
      }
      return m.Modelo();
    }
  }
}

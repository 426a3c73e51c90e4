/*
 * Builds the analysis model of a sliding gate leaf from the panel values. The leaf spans the clear
 * opening plus the overlap, running from the rail height up to the top. It has end posts, bottom
 * and top frame rails, intermediate rails and optional grid bars. Rollers on the rail carry it,
 * and a top guide holds it sideways at the same two x positions. The top corners get the
 * deflection limit, and the cladding weight and the wind are spread over the whole leaf face.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Portão de correr: folha sobre trilho inferior apoiada em duas roldanas, com guia superior.
/// </summary>
public sealed class PortaoDeCorrer : ModeloPronto
{
	/// <summary>Identificador do modelo pronto.</summary>
	public override string Chave => "portao-de-correr";

	/// <summary>Nome do modelo pronto.</summary>
	public override string Nome => "Portão de correr";

	/// <summary>Descrição do modelo pronto.</summary>
	public override string Descricao => "Folha sobre trilho inferior com duas roldanas e guia no alto; a reação de cada roldana.";

	/// <summary>Monta o modelo com os valores do painel.</summary>
	protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
	{
		// The leaf length is the span plus the overlap, so 4 m + 0.2 m gives 4.2 m.
		double valor = v["vao"] + v["sobreposicao"], altura = v["altura"];
		// Capping the roller distance at a third of the length keeps the two rollers from
		// crossing. For example, 2 m on a 4.2 m leaf becomes 1.4 m, which puts the rollers at 1.4
		// m and 2.8 m.
		double roldana = Math.Min(v["roldanas"], valor / 3);
		const double alturaDoTrilho = 0.08;
		double topo = alturaDoTrilho + altura;

		var montador = new Montador();
		montador.Grupo("Quadro da folha", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
		montador.Grupo("Travessas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
		if (v["espacamentoDaGrade"] > 1e-9)
			montador.Grupo("Grade", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);

		var quadroDeFolha = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Quadro da folha", DivisorDaFlecha = 250 };
		var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas", DivisorDaFlecha = 0 };
		var montante = new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = "Grade" };
		// The rail step splits the height into travessas + 1 equal parts, so a 2 m leaf with one
		// intermediate rail gets a 1 m step.
		var travessas = Montador.Dividir(alturaDoTrilho, topo, altura / (v["travessas"] + 1));
		// Dropping the first and last positions keeps the grid bars off the end posts at x = 0 and
		// x = valor.
		var grade = v["espacamentoDaGrade"] > 1e-9
			? Montador.Dividir(0, valor, v["espacamentoDaGrade"]).Skip(1).SkipLast(1).ToList()
			: new List<double>();
		// Nós das travessas de baixo e de cima: os da grade e os das roldanas.
		var verticaisDoTopo = grade.Append(roldana).Append(valor - roldana).ToList();

		foreach (var x in new double[] { 0, valor })
			montador.Linha(new Vetor3(x, 0, alturaDoTrilho), new Vetor3(x, 0, topo), travessas.Select(z => new Vetor3(x, 0, z)), quadroDeFolha);
		foreach (var z in travessas)
		{
			// The rails at the rail height and at the top close the frame, so they take the frame
			// profile; the ones between are ordinary rails.
			var tipo = Math.Abs(z - alturaDoTrilho) < 1e-9 || Math.Abs(z - topo) < 1e-9 ? (BarraLivre)quadroDeFolha : travessa;
			// Only the bottom and top rails also get nodes at the roller positions, because the
			// supports sit there.
			montador.Linha(new Vetor3(0, 0, z), new Vetor3(valor, 0, z), (Math.Abs(z - alturaDoTrilho) < 1e-9 || Math.Abs(z - topo) < 1e-9 ? verticaisDoTopo : grade).Select(x => new Vetor3(x, 0, z)), tipo);
		}
		foreach (var x in grade)
			montador.Linha(new Vetor3(x, 0, alturaDoTrilho), new Vetor3(x, 0, topo), travessas.Select(z => new Vetor3(x, 0, z)), montante);

		// Roldanas no trilho (a primeira trava também o X) e guia no alto, que só trava o Y.
		montador.Apoio(new Vetor3(roldana, 0, alturaDoTrilho), new Apoio3D(true, true, true, false, false, false), true);
		// The second roller leaves X free, so only the first roller fixes the leaf along its
		// length.
		montador.Apoio(new Vetor3(valor - roldana, 0, alturaDoTrilho), new Apoio3D(false, true, true, false, false, false), true);
		// The top guide uses the roller x positions and restrains only the out-of-plane Y
		// direction.
		montador.Apoio(new Vetor3(roldana, 0, topo), new Apoio3D(false, true, false, false, false, false), true);
		montador.Apoio(new Vetor3(valor - roldana, 0, topo), new Apoio3D(false, true, false, false, false, false), true);

		// Both top corners are checked, because either end can be the free tip.
		foreach (var x in new double[] { 0, valor })
			montador.LimiteDoNo(new Vetor3(x, 0, topo), v["limiteDaPonta"]);

		// The four corners go around the leaf in order, and both the cladding and the wind load
		// use the same panel.
		var fechamento = new[] { new Vetor3(0, 0, alturaDoTrilho), new Vetor3(valor, 0, alturaDoTrilho), new Vetor3(valor, 0, topo), new Vetor3(0, 0, topo) }.Select(montador.No).ToList();
		if (v["pesoDoFechamento"] > 1e-9)
			montador.Carga("Fechamento", TipoDeCarga.Permanente, new PanoDeCarga(fechamento, v["pesoDoFechamento"]));
		// The wind acts along the Y axis, normal to the leaf plane.
		if (v["vento"] > 1e-9)
			montador.Carga("Vento", TipoDeCarga.Vento0, new PanoDeCarga(fechamento, v["vento"]) { Direcao = DirecaoDoPano.Vetor, Vetor = Vetor3.EixoY });

		return montador.Modelo();
	}

	/// <summary>Parâmetros do modelo pronto.</summary>
	public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
	[
		new("vao", "Vão livre (m)", 4, 1, 12),
		new("altura", "Altura da folha (m)", 2, 0.8, 4),
		new("sobreposicao", "Sobreposição da folha além do vão (m)", 0.2, 0, 1.5),
		new("travessas", "Travessas intermediárias", 1, 0, 6),
		new("espacamentoDaGrade", "Espaçamento das barras da grade (m)", 0.12, 0, 0.5, "0 = sem grade"),
		new("roldanas", "Distância das roldanas às pontas da folha (m)", 0.3, 0.05, 2),
		new("pesoDoFechamento", "Peso do fechamento (kN/m²)", 0, 0, 1, "chapa, lambri; 0 = sem fechamento"),
		new("vento", "Vento na folha, q·Cf (kN/m²)", 0, 0, 3, "0 = sem; o coeficiente é digitado"),
		new("limiteDaPonta", "Deslocamento máximo do topo da folha (mm)", 10, 0, 100, "critério do projeto; 0 = não conferir")
	];
}

using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Portão de abrir: uma folha (ou duas em batente) sobre dobradiças, com quadro, travessas e grade.
/// </summary>
public sealed class PortaoDeAbrir : ModeloPronto
{
	// Perfil fixo das dobradiças (peça comprada).
	private const string PerfilDaDobradica = "Tubo 40x40x2";

	/// <summary>Identificador do modelo pronto.</summary>
	public override string Chave => "portao-de-abrir";

	/// <summary>Nome do modelo pronto.</summary>
	public override string Nome => "Portão de abrir";

	/// <summary>Descrição do modelo pronto.</summary>
	public override string Descricao => "Uma ou duas folhas sobre dobradiças, com quadro, travessas e grade; a flecha da ponta conferida.";

	/// <summary>Monta o modelo com os valores do painel.</summary>
	protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
	{
		// Lengths are in metres and loads in kN or kN/m², per the parameter labels; the defaults 3
		// m span, 2 m height and 5 cm floor gap give a top at 2.05 m.
		double vao = v["vao"], altura = v["altura"], chao = v["folgaDoChao"];
		// Rounded because the panel passes doubles; the parameter list allows only 1 or 2 leaves,
		// and the loop below mirrors only the second leaf.
		int folhas = (int)Math.Round(v["folhas"]);
		// Largura de cada folha: vão menos as folgas das dobradiças e, com duas folhas, a folga entre elas.
		double largura = (vao - 0.08 - (folhas - 1) * 0.02) / folhas;

		var montador = new Montador();
		// Groups are declared before any bar is added, so the bars below can refer to them by
		// name.
		montador.Grupo("Pilares do portão", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
		montador.Grupo("Quadro da folha", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
		montador.Grupo("Travessas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
		// The grille group exists only with a nonzero spacing, matching the empty grille list used
		// further down.
		if (v["espacamentoDaGrade"] > 1e-9)
			montador.Grupo("Grade", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
		// As dobradiças são peça comprada, de perfil fixo.
		montador.Grupos.Add(new GrupoLivre("Dobradiças")
			{ Tipos = TiposDePerfil.TuboRetangular, PerfilFixo = PerfilDaDobradica, PecaComprada = true });

		var quadroPilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares do portão" };
		// A zero divisor leaves the span deflection of the leaf frame unchecked; the limit is
		// checked at the tip node instead.
		var quadroDeFolha = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Quadro da folha", DivisorDaFlecha = 0 };
		var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas", DivisorDaFlecha = 0 };
		var montante = new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = "Grade" };

		// z das dobradiças: 15 cm acima do pé e 15 cm abaixo do topo da folha.
		double zDob1 = chao + 0.15, zDob2 = chao + altura - 0.15, topo = chao + altura;
		// With the default single intermediate cross bar the step is 2 / 2 = 1 m, giving heights
		// of 0.05, 1.05 and 2.05 m.
		var travessas = Montador.Dividir(chao, topo, altura / (v["travessas"] + 1));

		for (int i = 0; i < folhas; i++)
		{
			// A segunda folha (se houver) é espelho da primeira, presa no pilar do outro lado; a folha
			// começa 4 cm afastada do eixo do pilar.
			bool segunda = i == 1;
			// The second leaf hangs from the post at x = span and grows towards -x, so every
			// offset takes the sign.
			double f = segunda ? vao : 0, sinal = segunda ? -1 : 1;
			double xDoBatente = f + sinal * 0.04;
			double xDaFolha = xDoBatente + sinal * largura;

			// The post rises 10 cm above the leaf top and is fixed at its foot.
			montador.Barra(new Vetor3(f, 0, 0), new Vetor3(f, 0, topo + 0.1), quadroPilar);
			montador.Apoio(new Vetor3(f, 0, 0), Apoio3D.Engaste);

			// The first and last points are dropped because they fall on the leaf frame verticals.
			var grade = v["espacamentoDaGrade"] > 1e-9
				? Montador.Dividir(Math.Min(xDoBatente, xDaFolha), Math.Max(xDoBatente, xDaFolha), v["espacamentoDaGrade"]).Skip(1).SkipLast(1).ToList()
				: new List<double>();

			// Quadro da folha: o montante do lado das dobradiças recebe também os nós das dobradiças.
			var verticaisDoQuadro = travessas.Append(zDob1).Append(zDob2);
			// The hinge heights are added as nodes so that the hinge bars meet this vertical
			// there.
			montador.Linha(new Vetor3(xDoBatente, 0, chao), new Vetor3(xDoBatente, 0, topo), verticaisDoQuadro.Select(z => new Vetor3(xDoBatente, 0, z)), quadroDeFolha);
			montador.Linha(new Vetor3(xDaFolha, 0, chao), new Vetor3(xDaFolha, 0, topo), travessas.Select(z => new Vetor3(xDaFolha, 0, z)), quadroDeFolha);
			foreach (var z in travessas)
			{
				// The lowest and highest heights are the leaf frame itself, not intermediate cross
				// bars.
				var tipo = Math.Abs(z - chao) < 1e-9 || Math.Abs(z - topo) < 1e-9 ? (BarraLivre)quadroDeFolha : travessa;
				montador.Linha(new Vetor3(xDoBatente, 0, z), new Vetor3(xDaFolha, 0, z), grade.Select(x => new Vetor3(x, 0, z)), tipo);
			}
			foreach (var x in grade)
				montador.Linha(new Vetor3(x, 0, chao), new Vetor3(x, 0, topo), travessas.Select(z => new Vetor3(x, 0, z)), montante);

			// Dobradiças: barras curtas do pilar ao quadro da folha, com rótulo no fim; o pé da ponta
			// livre da folha fica travado só fora do plano (Y).
			montador.Barras.Add(new BarraLivre(montador.No(new Vetor3(f, 0, zDob1)), montador.No(new Vetor3(xDoBatente, 0, zDob1)))
				{ Papel = PapelLivre.Outro, Grupo = "Dobradiças", LiberacoesNoFim = Liberacao.My });
			// The upper hinge also releases Vy at its end, so the vertical load passes through the
			// lower hinge only.
			montador.Barras.Add(new BarraLivre(montador.No(new Vetor3(f, 0, zDob2)), montador.No(new Vetor3(xDoBatente, 0, zDob2)))
				{ Papel = PapelLivre.Outro, Grupo = "Dobradiças", LiberacoesNoFim = Liberacao.Vy | Liberacao.My });
			// The final true argument is passed through unchanged; only Y is restrained at this
			// point.
			montador.Apoio(new Vetor3(xDaFolha, 0, chao), new Apoio3D(false, true, false, false, false, false), true);
			// A zero limit means no check, per the parameter hint.
			montador.LimiteDoNo(new Vetor3(xDaFolha, 0, topo), v["limiteDaPonta"]);
			if (v["cargaNaPonta"] > 1e-9)
				montador.Carga("Pessoa na ponta", TipoDeCarga.Sobrecarga, new CargaNoNo(montador.No(new Vetor3(xDaFolha, 0, topo)), new Vetor3(0, 0, -v["cargaNaPonta"]), Vetor3.Zero));

			// Cargas da folha: pano de peso do fechamento e vento lateral (coeficiente digitado), pela
			// área inteira de cada folha.
			var nosDoPano = new[] { new Vetor3(xDoBatente, 0, chao), new Vetor3(xDaFolha, 0, chao), new Vetor3(xDaFolha, 0, topo), new Vetor3(xDoBatente, 0, topo) }.Select(montador.No).ToList();
			// Loads below 1e-9 count as zero and are not created.
			if (v["pesoDoFechamento"] > 1e-9)
				montador.Carga("Fechamento", TipoDeCarga.Permanente, new PanoDeCarga(nosDoPano, v["pesoDoFechamento"]));
			if (v["vento"] > 1e-9)
				montador.Carga("Vento", TipoDeCarga.Vento0, new PanoDeCarga(nosDoPano, v["vento"]) { Direcao = DirecaoDoPano.Vetor, Vetor = Vetor3.EixoY });
		}

		// Each leaf gets its own loads; with two leaves there are two load entries with the same
		// name.
		return montador.Modelo();
	}

	/// <summary>Parâmetros do modelo pronto.</summary>
	public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
	[
		new("vao", "Vão livre (m)", 3, 0.8, 8),
		new("altura", "Altura da folha (m)", 2, 0.8, 4),
		new("folhas", "Folhas", 2, 1, 2, "", [(1, "uma folha"), (2, "duas folhas")]),
		new("travessas", "Travessas intermediárias", 1, 0, 6),
		new("espacamentoDaGrade", "Espaçamento das barras da grade (m)", 0.12, 0, 0.5, "0 = sem grade (fechamento cheio, ou nada)"),
		new("folgaDoChao", "Folga da folha ao chão (m)", 0.05, 0, 0.3),
		new("pesoDoFechamento", "Peso do fechamento (kN/m²)", 0, 0, 1, "chapa, lambri; 0 = sem fechamento"),
		new("cargaNaPonta", "Carga vertical na ponta da folha (kN)", 1, 0, 5, "referência: uma pessoa pendurada na ponta da folha aberta — critério do projeto, não há valor de norma conferido"),
		new("vento", "Vento na folha, q·Cf (kN/m²)", 0, 0, 3, "0 = sem; com grade, multiplique pela parte cheia da área (o coeficiente é digitado)"),
		new("limiteDaPonta", "Flecha máxima da ponta da folha (mm)", 10, 0, 100, "critério do projeto (o que faz o portão arrastar no chão) — a Zelmar define; 0 = não conferir")
	];
}

using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using SkiaSharp;


namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O lápis do modelo livre em 3D: desenha e mexe no <see cref="ModeloLivre"/> na projeção da vista
/// escolhida, com guias, cruzamentos e coordenadas digitadas.
/// </summary>
public sealed partial class EditorLivreNaTela
{
	private double Profundidade(ModeloLivre m, int barra)
	{
		var b = m.Barras[barra];
		var ponto = 0.5 * (m.Nos[b.A].Posicao + m.Nos[b.B].Posicao);
		(double X, double Y, double Z)? projetado = Vista.Projetar(ponto);

		// Bars whose midpoint cannot be projected get depth 0.
		return projetado?.Z ?? 0;
	}

	private void DesenharEixos(SKCanvas canvas, SKPaint traco, SKFont fonte, SKPaint cheio)
	{
		(double sx, double sy)? origem = Vista.ProjetarXY(Vetor3.Zero);

		if (origem is not { } o) return;

		const double comprimento = 40;
		// Divides a fixed 40 px by the scale so the axes keep the same screen length at any zoom;
		// the 1e-6 floor avoids dividing by zero.
		var passoDoMundo = comprimento / System.Math.Max(Vista.Escala, 1e-6);
		(Vetor3 eixo, SKColor cor, string nome)[] eixos =
		[
			(Vetor3.EixoX, new SKColor(209, 48, 48), "X"),
			(Vetor3.EixoY, new SKColor(46, 158, 79), "Y"),
			(Vetor3.EixoZ, new SKColor(30, 111, 217), "Z")
		];

		foreach (var (eixo, cor, nome) in eixos)
		{
			var ponta = Vista.ProjetarXY(passoDoMundo * eixo);

			if (ponta is not { } p) continue;

			// Skips an axis seen end-on. Its tip projects within 3 px (Manhattan) of the origin
			// and would draw only a dot and its label.
			if (System.Math.Abs(p.Item1 - o.Item1) + System.Math.Abs(p.Item2 - o.Item2) < 3) continue;

			traco.Color = cor;
			traco.StrokeWidth = 1.5f;
			canvas.DrawLine((float)o.Item1, (float)o.Item2, (float)p.Item1, (float)p.Item2, traco);
			cheio.Color = cor;
			canvas.DrawText(nome, (float)p.Item1 + 3, (float)p.Item2 - 3, SKTextAlign.Left, fonte, cheio);
		}
	}

	private static void DesenharApoio(SKCanvas canvas, SKPoint p, Apoio3D a, SKPaint traco, CoresDoEditor cores)
	{
		traco.Color = cores.Tinta;
		traco.StrokeWidth = 1.4f;

		// Fully fixed supports are drawn as a hatched block; any other combination is drawn as a
		// triangle.
		if (a is { Rx: true, Ry: true, Rz: true, Ux: true, Uy: true, Uz: true })
		{
			canvas.DrawRect(p.X - 8, p.Y + 2, 16, 8, traco);

			for (var j = -6; j <= 6; j += 4)
			{
				canvas.DrawLine(p.X + j, p.Y + 10, p.X + j - 3, p.Y + 14, traco);
			}

			return;
		}

		using var triangulo = new SKPathBuilder();

		triangulo.MoveTo(p.X, p.Y + 2);
		triangulo.LineTo(p.X - 8, p.Y + 14);
		triangulo.LineTo(p.X + 8, p.Y + 14);
		triangulo.Close();

		using var caminho = triangulo.Detach();

		canvas.DrawPath(caminho, traco);

		// The base line under the triangle is drawn when at least one translation is free.
		if (!a.Ux || !a.Uy || !a.Uz)
		{
			canvas.DrawLine(p.X - 9, p.Y + 17, p.X + 9, p.Y + 17, traco);
		}
	}

	/// <summary>As cargas do caso, desenhadas na cor da carga — rosa.</summary>
	private void DesenharCargas(SKCanvas canvas, CasoLivre caso, CoresDoEditor cores, SKPaint traco, SKPaint cheio, SKFont fonte)
	{
		var m = Modelo;
		SKColor cargas = new(194, 59, 140);

		traco.Color = cargas;
		cheio.Color = cargas;
		traco.StrokeWidth = 1.3f;

		foreach (var carga in caso.Cargas)
		{
			if (carga is CargaNoNo no && no.No >= 0 && no.No < m.Nos.Count)
			{
				Seta(canvas, m.Nos[no.No].Posicao, no.Forca, $"{no.Forca.Comprimento.ToString("0.##", Pt)} kN", 34, traco, fonte, cheio, cor: cargas);
			}
			else if (carga is CargaNaBarra b && b.Barra >= 0 && b.Barra < m.Barras.Count &&
				b.Referencia != ReferenciaDaCarga3D.Local)
			{
				var barra = m.Barras[b.Barra];
				var a = m.Nos[barra.A].Posicao;
				var i = m.Nos[barra.B].Posicao;

				// Five arrows at t = 0, 0.25, … 1 with the load interpolated linearly; only the
				// middle one (k = 2) carries the label.
				for (var k = 0; k <= 4; k++)
				{
					double t = k / 4.0;
					var w = b.WInicio + t * (b.WFim - b.WInicio);
					Seta(canvas, a + t * (i - a), w, k == 2 ? $"{w.Comprimento.ToString("0.##", Pt)} kN/m" : "", 22, traco, fonte, cheio, cor: cargas);
				}
			}
			else if (carga is CargaPontual pontual && pontual.Barra >= 0 && pontual.Barra < m.Barras.Count &&
				pontual.Referencia != ReferenciaDaCarga3D.Local)
			{
				var barra = m.Barras[pontual.Barra];
				var a = m.Nos[barra.A].Posicao;
				var i = m.Nos[barra.B].Posicao;
				Seta(canvas, a + pontual.Fracao * (i - a), pontual.P, $"{pontual.P.Comprimento.ToString("0.##", Pt)} kN", 34, traco, fonte, cheio, cor: cargas);
			}
			else if (carga is PanoDeCarga pano && pano.Nos.Count >= 3 && pano.Nos.All(i => i >= 0 && i < m.Nos.Count))
			{
				var centro = Vetor3.Zero;

				foreach (var i in pano.Nos)
				{
					centro += m.Nos[i].Posicao;
				}

				// Centroid as the plain mean of the node positions, for example
				// (0,0,0),(2,0,0),(2,2,0),(0,2,0) → (1,1,0).
				centro = 1d / pano.Nos.Count * centro;

				var normal = pano.Direcao switch
				{
					DirecaoDoPano.Gravidade => new Vetor3(0, 0, -1),
					DirecaoDoPano.Vetor => pano.Vetor,
					_ => Vetor3.EixoZ
				};

				// The sign of the value flips the arrow; zero is drawn as positive, since
				// Math.Sign(0) would collapse the vector.
				Seta(canvas, centro, System.Math.Sign(pano.ValorKnM2 == 0 ? 1 : pano.ValorKnM2) * normal,
					$"{pano.ValorKnM2.ToString("0.##", Pt)} kN/m²", 40, traco, fonte, cheio, cor: cargas);
			}
		}
	}

	private bool Ligado(EngatesLivres engate) => (Engates & engate) != 0;

	private Vetor3? Cruzamento(double x, double y)
	{
		var m = Modelo;
		var emQueEstou = new List<int>();

		for (var i = 0; i < m.Barras.Count; i++)
		{
			// Only bars within 12 px of the cursor are candidates, so a crossing is found only on
			// a bar the cursor is actually over.
			if (BarraVisivel(i) && BarraNoPlano(i) && DistanciaNaTela(i, x, y) < RaioDoCruzamento)
			{
				emQueEstou.Add(i);
			}
		}

		if (emQueEstou.Count is 0)
		{
			return null;
		}

		Vetor3? melhor = null;
		// Starting at 12 px means a crossing farther than that from the cursor on screen is never
		// returned, even when one exists.
		var melhorDistancia = RaioDoCruzamento;

		foreach (var i in emQueEstou)
		{
			var a = m.Barras[i];

			for (var j = 0; j < m.Barras.Count; j++)
			{
				if (j == i || !BarraVisivel(j) || !BarraNoPlano(j))
				{
					continue;
				}

				var b = m.Barras[j];

				// Bars that share a node meet at that node, never in their interiors, so they are
				// skipped before the more costly intersection test.
				if (a.Toca(b.A) || a.Toca(b.B)) continue;

				var p = PontoDeCruzamento(m.Nos[a.A].Posicao, m.Nos[a.B].Posicao, m.Nos[b.A].Posicao, m.Nos[b.B].Posicao);

				if (p is null) continue;

				if (Vista.ProjetarXY(p.Value) is not { } tela) continue;

				var distancia = System.Math.Sqrt((tela.Item1 - x) * (tela.Item1 - x) + (tela.Item2 - y) * (tela.Item2 - y));

				if (distancia < melhorDistancia)
				{
					melhorDistancia = distancia;
					melhor = p.Value;
				}
			}
		}

		return melhor;
	}

	/// <summary>
	/// O ponto em que dois segmentos se cruzam no interior dos dois; `null` nos paralelos, nos que se cruzam nas pontas ou fora delas e nos que passam um pelo outro sem se tocar.
	/// </summary>
	internal static Vetor3? PontoDeCruzamento(Vetor3 a, Vetor3 b, Vetor3 c, Vetor3 d)
	{
		var u = b - a;
		var v = d - c;
		var w = a - c;
		var uu = u.Ponto(u);
		var uv = u.Ponto(v);
		var vv = v.Ponto(v);
		var uw = u.Ponto(w);
		var vw = v.Ponto(w);
		var det = uu * vv - uv * uv;

		// The determinant is compared relative to uu*vv, so the parallel test does not depend on
		// bar length; zero-length segments also give det 0 and return null here.
		if (det < 1e-12 * uu * vv)
		{
			return null;
		}

		// t and s are the parameters of the closest points on each infinite line, t along a→b and
		// s along c→d.
		var t = (uv * vw - vv * uw) / det;
		var s = (uu * vw - uv * uw) / det;

		// Reject crossings that fall at or beyond either segment's ends; crossings exactly at an
		// end are left to node snapping, and the 1e-6 margin keeps near-end hits out as well.
		if (t <= 1e-6 || t >= 1 - 1e-6 || s <= 1e-6 || s >= 1 - 1e-6) return null;

		var noPrimeira = a + t * u;
		var noSegunda = c + s * v;

		// Skew segments have closest points that do not meet; only a gap under 1e-4 in model units
		// counts as a crossing.
		if ((noPrimeira - noSegunda).Comprimento >= 1e-4) return null;

		return noPrimeira;
	}

	/// <summary>
	/// O pé da perpendicular baixada da origem das guias sobre a barra sob o cursor, se cair no interior da barra e perto do cursor na tela; senão null.
	/// </summary>
	private Vetor3? Perpendicular(double x, double y)
	{
		if (OrigemDasGuias is not { } o) return null;

		var barra = BarraSob(x, y).Item1;

		if (barra < 0) return null;

		var b = Modelo.Barras[barra];
		var a = Modelo.Nos[b.A].Posicao;
		var direcao = Modelo.Nos[b.B].Posicao - a;
		var vv = direcao.Ponto(direcao);

		if (vv < 1e-18) return null;

		// t is the projection of the guide origin onto the bar line, as a fraction of the bar: 0
		// at node A and 1 at node B.
		var t = (o - a).Ponto(direcao) / vv;

		if (t <= 1e-6 || t >= 1 - 1e-6) return null;

		var emCima = a + t * direcao;

		// If the origin already lies on the bar, the foot is the origin itself and gives nothing
		// new to snap to.
		if ((emCima - o).Comprimento is < 1e-6) return null;
		if (Vista.ProjetarXY(emCima) is not { } tela || System.Math.Sqrt((tela.Item1 - x) * (tela.Item1 - x) + (tela.Item2 - y) * (tela.Item2 - y)) >= 10) return null;

		return emCima;
	}

	/// <summary>As retas de guia a partir da origem: os eixos da vista, se ligados, e o prolongamento das barras visíveis que tocam o nó da origem, se ligado.</summary>
	private IEnumerable<(Vetor3 direcao, string nome)> EixosDeGuia(Vetor3 origem)
	{
		var eixos = Ligado(EngatesLivres.Eixos)
			? Vista.EixosDasGuias.ToList()
			: [];

		foreach (var eixo in eixos)
		{
			yield return eixo;
		}

		if (!Ligado(EngatesLivres.Prolongamento)) yield break;

		var no = EditorLivre.NoEm(Modelo, origem, 1e-4);

		if (no < 0)
		{
			yield break;
		}

		var vistos = Vista.EixosDasGuias.Select(e => e.Eixo).ToList();

		for (var i = 0; i < Modelo.Barras.Count; i++)
		{
			var b = Modelo.Barras[i];

			if (!b.Toca(no) || !BarraVisivel(i)) continue;

			// The guide runs from the origin node toward the bar's other node; Sentido later
			// labels negative t as the extension beyond the node.
			var prolongamento = Modelo.Nos[b.A == no ? b.B : b.A].Posicao - origem;

			if (prolongamento.Comprimento < 1e-9) continue;

			prolongamento = prolongamento.Normalizado();
			// Directions are unit vectors, so |dot| > 0.9999 (about 0.8°) means parallel or
			// opposite. A bar along a view axis, or a second bar collinear with one already
			// listed, adds no guide.
			if (vistos.Any(v => System.Math.Abs(v.Ponto(prolongamento)) > 0.9999)) continue;
			vistos.Add(prolongamento);

			yield return (prolongamento, $"barra {i + 1}");
		}
	}

	/// <summary>O nome de um eixo da vista tem uma letra só; o de um prolongamento é o da barra.</summary>
	private static bool EhEixoDaVista(string nome) => nome.Length == 1;

	private static string Sentido(string nome, double t) =>
		EhEixoDaVista(nome) ? (t < 0 ? "−" : "+") + nome : t < 0 ? $"prolongamento da {nome}" : $"sobre a {nome}";

	/// <summary>Se o texto parece coordenada (tem separador, arroba ou sinal de ângulo) e não um número puro.</summary>
	private static bool EhCoordenada(string texto) => texto.IndexOfAny([';', '@', '<']) >= 0;

	/// <summary>
	/// Lê o que foi digitado: x; y; z, ou u; v no plano da vista; com arroba soma ao último ponto; distância&lt;ângulo parte do último ponto, girando no plano da vista. Devolve null e o erro quando não der para ler.
	/// </summary>
	internal Vetor3? LerCoordenada(string texto, out string? erro)
	{
		erro = null;
		// Spaces are removed before the '@' test, so " @1;2" is still read as relative.
		texto = texto.Replace(" ", "");
		var relativo = texto.StartsWith('@');

		if (relativo)
		{
			texto = texto[1..];
		}

		// Relative and polar input start from the bar being drawn first, then the base, then the
		// reference, and from the global origin when none is set.
		var origem = _inicioDaBarra ?? _base ?? _referencia ?? Vetor3.Zero;

		if (texto.Contains('<'))
		{
			var partes = texto.Split('<');

			if (partes.Length is not 2 || !double.TryParse(partes[0], System.Globalization.NumberStyles.Float, Pt, out var distancia) ||
				!double.TryParse(partes[1], System.Globalization.NumberStyles.Float, Pt, out var graus))
			{
				erro = "Use x; y; z (ou u; v no plano), @dx; dy; dz para somar ao último ponto, ou distância<ângulo.";
				return null;
			}

			var radianos = graus * System.Math.PI / 180;

			// Example: "5<90" from origin o gives du = 0 and dv = 5, a point 5 units along the
			// view's second plane axis, or along +Y outside a plane view.
			return NoPlanoDe(origem, distancia * System.Math.Cos(radianos), distancia * System.Math.Sin(radianos));
		}

		var numeros = texto.Split(';');
		var valores = new double[numeros.Length];

		for (var i = 0; i < numeros.Length; i++)
		{
			if (!double.TryParse(numeros[i], System.Globalization.NumberStyles.Float, Pt, out valores[i]))
			{
				erro = "Use x; y; z (ou u; v no plano), @dx; dy; dz para somar ao último ponto, ou distância<ângulo.";
				return null;
			}
		}

		return numeros.Length switch
		{
			2 => relativo ? NoPlanoDe(origem, valores[0], valores[1]) : Vista.EhPlana
				? Vista.DoPlano(valores[0], valores[1])
				: new Vetor3(valores[0], valores[1], OrigemDasGuias?.Z ?? 0),
			3 => relativo ? origem + new Vetor3(valores[0], valores[1], valores[2]) : new Vetor3(valores[0], valores[1], valores[2]),
			_ => Recusar(out erro, "Use x; y; z (ou u; v no plano), @dx; dy; dz para somar ao último ponto, ou distância<ângulo.")
		};
	}

	/// <summary>O ponto a (du, dv) de outro: na vista plana, nos eixos do plano da vista; fora dela, em X e Y.</summary>
	private Vetor3 NoPlanoDe(Vetor3 projetado, double du, double dv)
	{
		if (!Vista.EhPlana) return projetado + new Vetor3(du, dv, 0);

		var (y, z, _) = Vista.NoPlano(projetado);
		return Vista.DoPlano(y + du, z + dv);
	}

	/// <summary>Se os dois nós da barra estão no plano da vista.</summary>
	private bool BarraNoPlano(int i)
	{
		var b = Modelo.Barras[i];
		return Vista.NoPlanoDaVista(Modelo.Nos[b.A].Posicao) && Vista.NoPlanoDaVista(Modelo.Nos[b.B].Posicao);
	}

	private double DistanciaNaTela(int i, double x, double y)
	{
		var b = Modelo.Barras[i];

		if (Vista.ProjetarXY(Modelo.Nos[b.A].Posicao) is not { } a || Vista.ProjetarXY(Modelo.Nos[b.B].Posicao) is not { } c)
		{
			// An end that cannot be projected makes the bar unreachable by distance, since
			// infinity fails every "< threshold" test.
			return double.PositiveInfinity;
		}

		var dx = c.Item1 - a.Item1;
		var dy = c.Item2 - a.Item2;
		var comprimento2 = dx * dx + dy * dy;
		// Clamping t to [0,1] measures the distance to the nearest point of the segment, not of
		// the infinite line. A bar that projects to a point uses node A.
		var t = comprimento2 < 1e-9 ? 0 : System.Math.Clamp(((x - a.Item1) * dx + (y - a.Item2) * dy) / comprimento2, 0, 1);
		var ex = a.Item1 + t * dx - x;
		var ey = a.Item2 + t * dy - y;

		return System.Math.Sqrt(ex * ex + ey * ey);
	}

	/// <summary>Ligar os nós em leque: o primeiro nó escolhido é o centro.</summary>
	public bool LigarEmLeque { get; set; }

	/// <summary>O padrão das diagonais da treliça.</summary>
	public PadraoDaTrelica PadraoDaTrelica { get; set; }

	public bool Solido { get; set; }

	public string? TextoDaMedida { get; private set; }

	private void ZerarFerramentasNovas()
	{
		_limite = null;
		_nosParaLigar.Clear();
		_banzoDeCima = null;
		_medirDe = null;
		_medida = null;
	}

	private static string RecadoDasFerramentasNovas(
		FerramentaLivre ferramenta, int partes, bool leque, PadraoDaTrelica padrao) => ferramenta switch
	{
		FerramentaLivre.Estender =>
			"Clique na barra LIMITE; depois nas barras que vão até ela (a que passa do limite é aparada do lado em que se clicou). " +
			"Esc troca o limite.",
		FerramentaLivre.LigarNos => leque
			? "Clique nos nós: o primeiro é o centro do leque. Enter liga; Esc desiste."
			: "Clique nos nós na ordem em que vão ser ligados (os escolhidos antes valem, na ordem da fila). Enter liga.",
		FerramentaLivre.Trelica =>
			$"Clique no banzo de cima e depois no de baixo: o espaço entre eles vira treliça de {partes} " +
			$"painéis ({NomeDoPadrao(padrao)}).",
		FerramentaLivre.Medir =>
			"Clique no primeiro ponto e no segundo: a distância, cada componente e o ângulo.",
		_ => ""
	};

	internal static string NomeDoPadrao(PadraoDaTrelica padrao) => padrao switch
	{
		PadraoDaTrelica.Howe => "Howe",
		PadraoDaTrelica.Warren => "Warren",
		PadraoDaTrelica.WarrenComMontantes => "Warren com montantes",
		_ => "Pratt"
	};
}

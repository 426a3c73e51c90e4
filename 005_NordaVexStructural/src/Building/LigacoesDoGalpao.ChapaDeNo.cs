/*
 * Designs the gusset plate of a truss node and returns it as a designed connection with checks, a
 * drawing, the plate, welds and bolts. No works in a local frame centred on the node: u runs along
 * the chord and v points across it toward the web members. In that frame it sets where each web
 * bar starts on the plate, picks the plate thickness, builds the plate outline, checks the weld
 * and the plate against every ultimate combination in ult, and draws the parts. At the end
 * Transformar rotates the drawing and the plate outline from the local frame back to global
 * coordinates, so every point before that must stay in local coordinates.
 */
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
	internal static LigacaoProjetada No(No n, List<Barra> banzos, List<Barra> travas, bool noPilar, ProjetoDeGalpao p, OpcoesDasLigacoes o, List<ResultadoDaAnalise> ult, List<string> avisos, string? nomeDoNo = null)
	{
		(double x, double y) u;
		// With two chords, u is the unit vector from the second chord's exit direction to the
		// first's, e.g. exits (1,0) and (-1,0) give dx = 2 and u = (1,0); if the two exits
		// coincide, u falls back to (1,0).
		if (banzos.Count >= 2)
		{
			(double x1, double y1) = Saida(banzos[0], n);
			(double x2, double y2) = Saida(banzos[1], n);
			double dx = x1 - x2;
			double dy = y1 - y2;
			double comprimento = Math.Sqrt(dx * dx + dy * dy);
			u = (comprimento > 1E-09) ? (dx / comprimento, dy / comprimento) : (1.0, 0.0);
		}
		else
		{
			u = Saida(banzos[0], n);
		}
		// Keeps u pointing toward non-negative x, so the local frame does not depend on which
		// chord is listed first.
		if (u.x < 0.0)
		{
			u = (-u.x, -u.y);
		}
		(double x, double y) v = (-u.y, u.x);
		// v is u turned 90° and is flipped so the web bar exits have a non-negative total
		// component along it; +v is then the web side of the chord.
		if (travas.Sum((Barra t) => Saida(t, n).Ux * v.x + Saida(t, n).Uy * v.y) < 0.0)
		{
			v = (-v.x, -v.y);
		}
		Barra banzo = banzos[0];
		SteelProfile perfilDoBanzo = banzo.Perfil;
		bool girada = banzo.SecaoGirada;
		// face is the chord section's extreme fibre on the web side and faceOposta the fibre on
		// the other side; for a turned section they come from Xdir/Xesq, otherwise from Yinf/Ysup
		// depending on the sign of v.y.
		double face = girada ? perfilDoBanzo.P.Xdir : ((v.y < 0.0) ? perfilDoBanzo.P.Yinf : perfilDoBanzo.P.Ysup);
		double faceOposta = girada ? perfilDoBanzo.P.Xesq : ((v.y < 0.0) ? perfilDoBanzo.P.Ysup : perfilDoBanzo.P.Yinf);
		CompositeShape composto = perfilDoBanzo.Composto;
		bool duplaCantoneira = composto != null && composto.Tipo == TipoDeComposto.DuplaCantoneira;
		// The plate's lower edge: for a double angle it reaches the far fibre, so the plate passes
		// between the angles; for a turned section it stops one piece thickness short of that
		// fibre; otherwise it sits on the near face.
		double baseDaChapa = duplaCantoneira ? (0.0 - faceOposta) : (girada ? (0.0 - (faceOposta - EspessuraDaPeca(perfilDoBanzo))) : face);
		double linhaDaSolda = girada ? baseDaChapa : face;
		// Ux and Vy are each web bar's direction cosines in the local frame; N holds the bar's
		// axial force at this node for each combination, in the same order as ult.
		List<BarraNoNo> barras = travas.Select((Barra t) => new BarraNoNo { Barra = t, Ux = Saida(t, n).Ux * u.x + Saida(t, n).Uy * u.y, Vy = Saida(t, n).Ux * v.x + Saida(t, n).Uy * v.y, N = ult.Select(r => NaPonta(r, t, n).N).ToArray() }).ToList();
		foreach (BarraNoNo b in barras)
		{
			// The sine has a floor of 0.2, so a bar almost parallel to the chord gets at most five
			// times the clearance rather than an unbounded distance.
			double seno = Math.Max(Math.Abs(b.Vy), 0.2);
			double cosseno = Math.Abs(b.Ux);
			// Distance along the bar axis at which the bar's near edge clears the chord face plus
			// Folga.
			double inicio = (face + Folga + b.Face / 2.0 * cosseno) / seno;
			foreach (BarraNoNo outra in barras.Where((BarraNoNo c) => !ReferenceEquals(c, b)))
			{
				// Only another bar on the same side (angle below 90°) and not nearly parallel
				// (sine above 0.05) can push the start out; the start then needs half of both
				// widths plus Folga divided by the sine of the angle between them.
				double cosDoAngulo = Math.Clamp(b.Ux * outra.Ux + b.Vy * outra.Vy, -1.0, 1.0);
				double senDoAngulo = Math.Sqrt(1.0 - cosDoAngulo * cosDoAngulo);
				if (cosDoAngulo > 0.0 && senDoAngulo > 0.05)
				{
					inicio = Math.Max(inicio, (b.Face / 2.0 + outra.Face / 2.0 + Folga) / senDoAngulo);
				}
			}
			b.Inicio = Acima(inicio, 0.005);
		}
		string text = nomeDoNo ?? ((FormattableString)$"Nó da tesoura em x = {n.X - 0.0:0.00} m, y = {n.Y:0.00} m").ToString();
		ResultadoDaVerificacao resultadoDaVerificacao = new ResultadoDaVerificacao
		{
			Peca = text,
			Perfil = ""
		};
		LigacaoProjetada resultado = new LigacaoProjetada
		{
			Nome = text,
			Tipo = TipoDeLigacao.NoDaTesoura,
			Quantidade = 1,
			Verificacao = resultadoDaVerificacao
		};
		SteelGrade acoDasChapas = o.AcoDasChapas;
		// The plate must be at least as thick as the thickest web bar piece; with no web bars the
		// minimum is 0.003.
		double espessuraMinima = barras.Select((BarraNoNo b) => EspessuraDaPeca(b.Barra.Perfil)).DefaultIfEmpty(0.003).Max();
		double espessuraDaChapa = 0.0;
		double pernaDasBarras = 0.0;
		BitolaDeParafuso? parafuso = null;
		// Tries commercial thicknesses from the minimum upward and stops at the first one whose
		// bar checks pass; if none passes, the last one tried stays, along with its failing checks
		// and warnings.
		foreach (double espessura in ElementosDeLigacao.EspessurasComerciais.Where((double e) => e + 1E-06 >= espessuraMinima))
		{
			// Each trial starts from an empty result, so checks from a rejected thickness are not
			// carried over.
			ResultadoDaVerificacao tentativa = new ResultadoDaVerificacao
			{
				Peca = text,
				Perfil = ""
			};
			if (o.Nos == LigacaoDosNos.Soldada)
			{
				VerificarBarrasSoldadas(barras, espessura, acoDasChapas, o, tentativa, out pernaDasBarras);
			}
			else
			{
				VerificarBarrasParafusadas(barras, espessura, acoDasChapas, o, tentativa, out parafuso);
			}
			espessuraDaChapa = espessura;
			resultadoDaVerificacao.Verificacoes.Clear();
			resultadoDaVerificacao.Verificacoes.AddRange(tentativa.Verificacoes);
			resultadoDaVerificacao.Avisos.Clear();
			resultadoDaVerificacao.Avisos.AddRange(tentativa.Avisos);
			if (tentativa.Passa)
			{
				break;
			}
		}
		List<Point2> pontos = new List<Point2>();
		foreach (BarraNoNo b in barras)
		{
			// Half width of plate kept around each bar: half the bar face plus 10 mm when welded,
			// or at least the standard edge distance of the chosen bolt when bolted.
			double meiaLargura = (o.Nos == LigacaoDosNos.Soldada) ? (b.Face / 2.0 + 0.01) : Math.Max(b.Face / 2.0, ElementosDeLigacao.DistanciaABordaPadrao(parafuso!.Diametro));
			foreach (double distancia in new[] { b.Inicio, b.Fim })
			{
				foreach (int lado in new[] { -1, 1 })
				{
					// Corners at the start and end of each bar on both sides; each corner is
					// raised to baseDaChapa if it lies below it and is also projected onto it, so
					// the plate always reaches the chord.
					double x = distancia * b.Ux + lado * meiaLargura * (0.0 - b.Vy);
					double y = distancia * b.Vy + lado * meiaLargura * b.Ux;
					pontos.Add(new Point2(x, Math.Max(y, baseDaChapa)));
					pontos.Add(new Point2(x, baseDaChapa));
				}
			}
		}
		// Points are rounded to 0.1 mm before Casca builds the outline.
		List<Point2> contorno = Casca(pontos.Select((Point2 q) => new Point2(Math.Round(q.X, 4), Math.Round(q.Y, 4))));
		double xMin = contorno.Min((Point2 q) => q.X);
		double xMax = contorno.Max((Point2 q) => q.X);
		double largura = xMax - xMin;
		double xMedio = (xMin + xMax) / 2.0;
		double espessuraDoBanzo = EspessuraDaPeca(perfilDoBanzo);
		// The fillet leg is based on the thinner of the chord piece and the plate.
		double perna = ElementosDeLigacao.PernaAdotada(Math.Min(espessuraDoBanzo, espessuraDaChapa), Math.Min(espessuraDoBanzo, espessuraDaChapa));
		double porMetroBanzo = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, MaisFraco(perfilDoBanzo.Aco, acoDasChapas)).Item1;
		double yMax = contorno.Max((Point2 q) => q.Y);
		// The column-side edge is taken as whichever end of the plate is nearer the node in x.
		double xDoPilar = (Math.Abs(xMin) < Math.Abs(xMax)) ? xMin : xMax;
		// Two identical lines model the fillets on both faces of the plate along the chord; at a
		// column, two vertical lines up to the plate top are added.
		List<(double, double, double, double)> cordoes = new List<(double, double, double, double)>
		{
			(xMin, linhaDaSolda, xMax, linhaDaSolda),
			(xMin, linhaDaSolda, xMax, linhaDaSolda)
		};
		if (noPilar)
		{
			cordoes.Add((xDoPilar, linhaDaSolda, xDoPilar, yMax));
			cordoes.Add((xDoPilar, linhaDaSolda, xDoPilar, yMax));
		}
		double fCordao = 0.0;
		double forcaNaChapa = 0.0;
		double tensaoNaChapa = 0.0;
		for (int k = 0; k < ult.Count; k++)
		{
			// Resultant of the web bar forces for combination k, split along the chord
			// (horizontal) and across it (vertical).
			double horizontal = barras.Sum((BarraNoNo b) => b.N[k] * b.Ux);
			double vertical = barras.Sum((BarraNoNo b) => b.N[k] * b.Vy);
			fCordao = Math.Max(fCordao, ElementosDeLigacao.ForcaNoGrupo(cordoes, horizontal, vertical, 0.0, 0.0, 0.0));
			forcaNaChapa = Math.Max(forcaNaChapa, Math.Sqrt(horizontal * horizontal + vertical * vertical));
			// Moment of that resultant, acting at the work point (0,0), about the centre of the
			// weld line (xMedio, linhaDaSolda).
			double momento = (0.0 - xMedio) * vertical + linhaDaSolda * horizontal;
			// Normal stress on the plate section along the chord, L wide and t thick: axial
			// V/(L·t) plus bending 6M/(t·L²); the largest value over all combinations is kept.
			tensaoNaChapa = Math.Max(tensaoNaChapa, Math.Abs(vertical) / (largura * espessuraDaChapa) + 6.0 * Math.Abs(momento) / (espessuraDaChapa * largura * largura));
		}
		// Two fillets along the chord, plus two up the column side when noPilar.
		double comprimentoDaSolda = noPilar ? (2.0 * (largura + yMax - linhaDaSolda)) : (2.0 * largura);
		string titulo = (noPilar ? "Solda da chapa no banzo e no pilar" : "Solda da chapa no banzo");
		string contexto = "NBR 8800:2008, 6.2.5 e 6.5.2";
		string unidade = "kN/m";
		string texto = $"cordões de {Mm(perna)} dos dois lados da chapa ({Mm(largura)} no banzo" + (noPilar ? (", " + Mm(yMax - linhaDaSolda) + " no pilar") : "") + "); a resultante das barras de alma no ponto de trabalho, a " + Mm(Math.Abs(linhaDaSolda)) + " da face — análise elástica do grupo";
		resultadoDaVerificacao.Acrescentar(titulo, contexto, fCordao, porMetroBanzo, unidade, texto);
		double areaDaChapa = (noPilar ? (largura + yMax - linhaDaSolda) : largura) * espessuraDaChapa;
		resultadoDaVerificacao.Acrescentar("Cisalhamento da chapa junto ao apoio dela", "NBR 8800:2008, 6.5.5", forcaNaChapa, ElementosDeLigacao.CisalhamentoNaChapa(areaDaChapa, areaDaChapa, acoDasChapas), "kN", "Ag = " + Mm(areaDaChapa / espessuraDaChapa) + " × " + Mm(espessuraDaChapa));
		if (!noPilar)
		{
			resultadoDaVerificacao.Acrescentar("Tensão normal na chapa junto ao banzo", "NBR 8800:2008, 6.5.3 e 6.5.4", tensaoNaChapa, acoDasChapas.Fy / 1.1, "kN/m²", "σ = H/(L·t) + 6M/(t·L²) ≤ fy/γa1 (elástico)");
		}
		DesenhoDaLigacao desenho = resultado.Desenho;
		foreach (Barra banzoDoNo in banzos)
		{
			(double sx, double sy) = Saida(banzoDoNo, n);
			double longitudinal = sx * u.x + sy * u.y;
			double transversal = sx * v.x + sy * v.y;
			// Chord drawn past the plate end on its own side by 0.15, with the plate extent taken
			// as at least 0.1.
			double alcance = Math.Max(Math.Abs((longitudinal > 0.0) ? xMax : xMin), 0.1) + 0.15;
			double nx = 0.0 - transversal;
			double ny = longitudinal;
			// The chord's normal is flipped to have a non-negative local y, so +face is always
			// drawn toward the web side.
			if (nx * 0.0 + ny < 0.0)
			{
				nx = 0.0 - nx;
				ny = 0.0 - ny;
			}
			desenho.Pecas.Add(new[]
			{
				new Point2((0.0 - faceOposta) * nx, (0.0 - faceOposta) * ny),
				new Point2(alcance * longitudinal - faceOposta * nx, alcance * transversal - faceOposta * ny),
				new Point2(alcance * longitudinal + face * nx, alcance * transversal + face * ny),
				new Point2(face * nx, face * ny)
			});
			desenho.Eixos.Add((new Point2(0.0, 0.0), new Point2(alcance * longitudinal, alcance * transversal)));
		}
		desenho.Chapas.Add(contorno);
		resultado.Chapas.Add(new ChapaDaLigacao("Chapa de nó", espessuraDaChapa, contorno));
		foreach (BarraNoNo b in barras)
		{
			double nx = 0.0 - b.Vy;
			double ny = b.Ux;
			double meiaFace = b.Face / 2.0;
			// Bars are drawn 0.15 past Fim; the label goes a further Folga beyond that.
			double ponta = b.Fim + 0.15;
			desenho.Pecas.Add(new[]
			{
				new Point2(b.Inicio * b.Ux - meiaFace * nx, b.Inicio * b.Vy - meiaFace * ny),
				new Point2(ponta * b.Ux - meiaFace * nx, ponta * b.Vy - meiaFace * ny),
				new Point2(ponta * b.Ux + meiaFace * nx, ponta * b.Vy + meiaFace * ny),
				new Point2(b.Inicio * b.Ux + meiaFace * nx, b.Inicio * b.Vy + meiaFace * ny)
			});
			desenho.Eixos.Add((new Point2(0.0, 0.0), new Point2(ponta * b.Ux, ponta * b.Vy)));
			desenho.Textos.Add((new Point2((ponta + Folga) * b.Ux, (ponta + Folga) * b.Vy), b.Rotulo + " " + b.Barra.Perfil.Nome));
			if (o.Nos == LigacaoDosNos.Soldada)
			{
				double fimDaSolda = b.Inicio + b.Ligacao;
				foreach (int lado in new[] { -1, 1 })
				{
					desenho.Soldas.Add((new Point2(b.Inicio * b.Ux + lado * meiaFace * nx, b.Inicio * b.Vy + lado * meiaFace * ny), new Point2(fimDaSolda * b.Ux + lado * meiaFace * nx, fimDaSolda * b.Vy + lado * meiaFace * ny)));
				}
				desenho.Cotas.Add(new CotaDoDetalhe(new Point2(b.Inicio * b.Ux + meiaFace * nx, b.Inicio * b.Vy + meiaFace * ny), new Point2(fimDaSolda * b.Ux + meiaFace * nx, fimDaSolda * b.Vy + meiaFace * ny), 0.03));
				// Weld length counts both sides of each piece of the bar profile.
				resultado.Soldas.Add(new SoldaDaLigacao(b.Rotulo + " na chapa", pernaDasBarras, (double)(2 * b.Barra.Perfil.Pecas) * b.Ligacao));
			}
			else
			{
				double distanciaABorda = ElementosDeLigacao.DistanciaABordaPadrao(parafuso!.Diametro);
				double espacamento = ElementosDeLigacao.EspacamentoPadrao(parafuso.Diametro);
				for (int k = 0; k < b.Parafusos; k++)
				{
					// Holes start one standard edge distance from the bar start and are spaced at
					// the standard pitch.
					double posicao = b.Inicio + distanciaABorda + (double)k * espacamento;
					desenho.Furos.Add((new Point2(posicao * b.Ux, posicao * b.Vy), ElementosDeLigacao.FuroPadrao(parafuso.Diametro)));
				}
				// Bolt grip is the plate plus every piece of the bar.
				double espessuraTotal = espessuraDaChapa + (double)b.Barra.Perfil.Pecas * EspessuraDaPeca(b.Barra.Perfil);
				resultado.Parafusos.Add(new ParafusosDaLigacao(o.Classe, parafuso.Diametro, ElementosDeLigacao.ComprimentoDoParafuso(parafuso.Diametro, espessuraTotal), b.Parafusos, parafuso.Nome));
			}
		}
		// The chord weld is drawn on the weld line for a turned section, otherwise on the higher
		// of baseDaChapa and face.
		desenho.Soldas.Add((new Point2(xMin, girada ? linhaDaSolda : ((baseDaChapa < face) ? face : baseDaChapa)), new Point2(xMax, girada ? linhaDaSolda : ((baseDaChapa < face) ? face : baseDaChapa))));
		desenho.Cotas.Add(new CotaDoDetalhe(new Point2(xMin, face), new Point2(xMax, face), -0.04 - face - faceOposta));
		desenho.Textos.Add((new Point2(xMedio, (contorno.Max((Point2 q) => q.Y) + face) / 2.0), $"CH {espessuraDaChapa * 1000.0:0.##}"));
		resultado.Soldas.Add(new SoldaDaLigacao(noPilar ? "Chapa no banzo e no pilar" : "Chapa no banzo", perna, comprimentoDaSolda));
		if (noPilar)
		{
			desenho.Soldas.Add((new Point2(xDoPilar, girada ? linhaDaSolda : face), new Point2(xDoPilar, yMax)));
		}
		string resumo;
		if (o.Nos != LigacaoDosNos.Soldada)
		{
			int quantidadeDeParafusos = resultado.Parafusos.Sum((ParafusosDaLigacao x) => x.PorLigacao);
			resumo = $"chapa {espessuraDaChapa * 1000.0:0.##} mm; {quantidadeDeParafusos} parafusos ø{parafuso!.Nome} {o.Classe.Nome}";
		}
		else
		{
			resumo = $"chapa {espessuraDaChapa * 1000.0:0.##} mm; barras soldadas, filete {pernaDasBarras * 1000.0:0.#} mm";
		}
		resultado.Resumo = resumo;
		// The bar summary is put ahead of all other warnings.
		resultadoDaVerificacao.Avisos.Insert(0, "Barras: " + string.Join("; ", barras.Select((BarraNoNo b) => $"{b.Rotulo.ToLowerInvariant()} {b.Barra.Perfil.Nome}, N = {b.Tracao:0.#} kN (tração) / {b.Compressao:0.#} kN (compressão)")) + ".");
		// Warns when the double-angle chord has a gap that is nonzero but smaller than the plate
		// thickness.
		if (duplaCantoneira && perfilDoBanzo.Composto.Afastamento > 1E-06 && perfilDoBanzo.Composto.Afastamento + 1E-06 < espessuraDaChapa)
		{
			resultadoDaVerificacao.Avisos.Add($"O afastamento das cantoneiras do banzo ({Mm(perfilDoBanzo.Composto.Afastamento)}) é menor que a chapa de nó " + $"({Mm(espessuraDaChapa)}): afaste as cantoneiras (presilhas) para a chapa entrar.");
		}
		// Maps local (X,Y) to X·u + Y·v, rotating the whole drawing into global coordinates.
		Transformar(resultado.Desenho, (Point2 q) => new Point2(q.X * u.x + v.x * q.Y, q.X * u.y + v.y * q.Y));
		// The plate record keeps its own copy of the outline, so it is rotated separately; with
		// builds a new record with the rotated contour.
		resultado.Chapas[0] = resultado.Chapas[0] with
		{
			Contorno = resultado.Chapas[0].Contorno.Select((Point2 q) => new Point2(q.X * u.x + v.x * q.Y, q.X * u.y + v.y * q.Y)).ToList()
		};
		return resultado;
	}

	/// <summary>
	/// Maps every point in a connection drawing through f, while hole diameters, texts and
	/// dimension offsets and labels stay unchanged. All new lists are built before any collection
	/// is cleared, so f never reads a list that is being changed, and the point lists that were
	/// passed in are not modified.
	/// </summary>
	internal static void Transformar(DesenhoDaLigacao d, Func<Point2, Point2> f)
	{
		List<IReadOnlyList<Point2>> list = d.Pecas.Select((IReadOnlyList<Point2> peca) => (IReadOnlyList<Point2>)peca.Select(f).ToList()).ToList();
		List<IReadOnlyList<Point2>> list2 = d.Chapas.Select((IReadOnlyList<Point2> chapa) => (IReadOnlyList<Point2>)chapa.Select(f).ToList()).ToList();
		List<(Point2, double)> list3 = d.Furos.Select(((Point2, double) furo) => (f(furo.Item1), furo.Item2)).ToList();
		List<(Point2, Point2)> list4 = d.Soldas.Select(((Point2, Point2) solda) => (f(solda.Item1), f(solda.Item2))).ToList();
		List<(Point2, Point2)> list5 = d.Eixos.Select(((Point2, Point2) eixo) => (f(eixo.Item1), f(eixo.Item2))).ToList();
		List<(Point2, string)> list6 = d.Textos.Select(((Point2, string) texto) => (f(texto.Item1), texto.Item2)).ToList();
		List<CotaDoDetalhe> list7 = d.Cotas.Select((CotaDoDetalhe cota) =>
		{
			var (inicio, fim, afastamento, rotulo) = cota;
			return new CotaDoDetalhe(f(inicio), f(fim), afastamento, rotulo);
		}).ToList();
		d.Pecas.Clear();
		d.Pecas.AddRange(list);
		d.Chapas.Clear();
		d.Chapas.AddRange(list2);
		d.Furos.Clear();
		d.Furos.AddRange(list3);
		d.Soldas.Clear();
		d.Soldas.AddRange(list4);
		d.Eixos.Clear();
		d.Eixos.AddRange(list5);
		d.Textos.Clear();
		d.Textos.AddRange(list6);
		d.Cotas.Clear();
		d.Cotas.AddRange(list7);
	}
}

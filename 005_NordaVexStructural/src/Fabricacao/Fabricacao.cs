using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using ModeloDoGalpao = NordaVex.Structural.Building.GalpaoEstrutural.ModeloDoGalpao;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// O galpão cortado: as peças de corte, os conjuntos (uma tesoura inteira, ou
/// uma viga de alma cheia, em tantas partes quantas o transporte pede) e as marcas.
///
/// As peças dos pórticos iguais saem dessa mesma montagem, multiplicadas por
/// <see cref="ProjetoDeGalpao.NumeroDePorticos"/>.
/// </summary>
public static class Fabricacao
{
	/// <summary>Desvio abaixo do qual duas barras seguidas contam como alinhadas
	/// (0,5°, em radianos).</summary>
	private const double Colinear = 0.5 * Math.PI / 180d;

	public static FabricacaoDoGalpao Montar(GalpaoCalculado c,
		OpcoesDeFabricacao? opcoes = null)
	{
		// Without options, the defaults are used for piece length, saw limit and fit.
		var o = opcoes ?? new OpcoesDeFabricacao();
		ModeloDoGalpao m = c.Modelo;
		ProjetoDeGalpao p = c.Projeto;
		var avisos = new List<string>();

		// Referência do galpão: o primeiro apoio. Coordenadas internas continuam
		// no cálculo.
		No apoio = m.Apoios[0];

		var cadeias = Encadear(m.Tesoura.ToList(), m);

		var (emendas, porApoio) = Divisoes(m, o, avisos,
			n => new Point2(n.X - apoio.X, n.Y - apoio.Y));
		var emendasDeTransporte = emendas.Concat(porApoio).OrderBy(x => x).ToList();

		// Em que parte do transporte cai uma abscissa
		int Parte(double x)
		{
			int i = 0;
			while (i < emendasDeTransporte.Count && x > emendasDeTransporte[i] + 1e-9) i++;
			return i;
		}

		// O transporte corta a viga toda de uma vez, entre dois consecutivos da
		// lista: cada parte chega ao galpão numa peça só.
		int partes = emendasDeTransporte.Count + 1;
		var trechos = new List<(Cadeia C, int Ini, int Fim)>();
		foreach (Cadeia cd in cadeias)
			trechos.AddRange(Partir(cd, emendasDeTransporte, o.ComprimentoMaximoDePecaM,
				n => new Point2(n.X - apoio.X, n.Y - apoio.Y), avisos));

		var conjuntos = Enumerable.Range(0, partes).Select(_ => new List<(MembroDoConjunto Membro, string Assinatura)>()).ToList();
		foreach ((Cadeia cd, int i, int f) in trechos)
		{
			var nos = cd.Nos.GetRange(i, f - i + 1);
			var barras = cd.Barras.GetRange(i, f - i);
			var pa = new Point2(nos[0].X - apoio.X, nos[0].Y - apoio.Y);
			var pb = new Point2(nos[^1].X - apoio.X, nos[^1].Y - apoio.Y);
			double teorico = barras.Sum(b => b.Inicio.DistanciaAte(b.Fim));
			var (teo, cutA, cutB) = Corte(cd, nos[0], nos[^1], barras, teorico, m, o, avisos);
			// A member goes into the transport part that holds its midpoint. Its end nodes can sit
			// exactly on a division line.
			int parte = Parte((pa.X + pb.X) / 2);
			var membro = new MembroDoConjunto("", cd.Grupo, cd.Papel, pa, pb,
				nos.Select(n => new Point2(n.X - apoio.X, n.Y - apoio.Y)).ToList(), cd.Perfil, teorico, teo, cutA, cutB);
			conjuntos[parte].Add((membro, Assinatura(cd.Perfil.Nome, teo, cutA, cutB)));
		}

		// Marca pela assinatura dentro do grupo, numerada por prefixo
		var marcaDaAssinatura = new Dictionary<string, string>();
		var porPrefixo = new Dictionary<string, int>();
		// This ordering sets the numbering: marks are counted per prefix from left to right, then
		// from bottom to top. Changing the order renumbers every mark.
		foreach ((MembroDoConjunto Membro, string A) par in conjuntos.SelectMany(x => x)
			.OrderBy(x => Prefixo(x.Membro.Grupo, x.Membro.Papel), StringComparer.Ordinal)
			.ThenBy(x => Math.Min(x.Membro.Inicio.X, x.Membro.Fim.X))
			.ThenBy(x => Math.Min(x.Membro.Inicio.Y, x.Membro.Fim.Y)))
		{
			// The group is part of the key, so equal pieces in different groups still get separate
			// marks. A repeated key keeps the first mark, so each mark appears once however many
			// assemblies use it.
			string chave = $"{par.Membro.Grupo}|{par.A}";
			if (marcaDaAssinatura.ContainsKey(chave)) continue;
			string pre = Prefixo(par.Membro.Grupo, par.Membro.Papel);
			int n = porPrefixo.GetValueOrDefault(pre) + 1;
			porPrefixo[pre] = n;
			marcaDaAssinatura[chave] = $"{pre}{n}";
		}

		var listaConjuntos = new List<ConjuntoDeFabricacao>();
		for (int i = 0; i < partes; i++)
		{
			string marca = partes == 1 ? "TS1" : $"TS1{(char)('A' + i)}";
			var membros = conjuntos[i].Select(par => par.Membro with { Marca = marcaDaAssinatura[$"{par.Membro.Grupo}|{par.Assinatura}"] }).ToList();
			if (membros.Count == 0) continue;
			listaConjuntos.Add(new ConjuntoDeFabricacao
			{
				Marca = marca,
				Descricao = p.AlmaCheia
					? (partes == 1 ? "Viga de alma cheia" : $"Viga de alma cheia — parte {i + 1} de {partes}")
					: (partes == 1 ? "Tesoura" : $"Tesoura — parte {i + 1} de {partes}"),
				Quantidade = p.NumeroDePorticos,
				Membros = membros,
			});
		}

		// A tabela soma tudo o que a marca entra no galpão inteiro
		var pecas = new List<PecaDeFabricacao>();
		foreach (var grupo in listaConjuntos.SelectMany(cj => cj.Membros.Select(mb => new { Conjunto = cj, Membro = mb }))
			.GroupBy(x => x.Membro.Marca))
		{
			var mb = grupo.First().Membro;
			// A mark used in several assemblies counts once per frame for each of them, so the
			// quantities add up.
			int quantidade = grupo.Sum(x => x.Conjunto.Quantidade);
			pecas.Add(new PecaDeFabricacao
			{
				Marca = grupo.Key,
				Descricao = mb.Grupo,
				Tipo = mb.Papel == PapelDaBarra.Viga
					|| mb.Grupo.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase)
					? TipoDePeca.VigaDeAlmaCheia : TipoDePeca.Barra,
				PerfilNome = mb.Perfil.Nome,
				Perfil = mb.Perfil,
				MassaPorMetro = mb.Perfil.MassaPorMetro,
				ComprimentoTeoricoM = mb.ComprimentoTeoricoM,
				ComprimentoDeCorteM = mb.ComprimentoDeCorteM,
				AnguloInicioGraus = mb.AnguloInicioGraus,
				AnguloFimGraus = mb.AnguloFimGraus,
				Quantidade = quantidade,
				Conjuntos = grupo.Select(x => x.Conjunto.Marca).Distinct().ToList(),
				Aco = mb.Perfil.Aco.Nome,
			});
		}

		// Pilar metálico, agrupado por perfil e comprimento
		if (m.Grupos.TryGetValue("Pilares", out var pilares)
			&& pilares.Count > 0 && pilares[0].Perfil.Familia != FamiliaDePerfil.ConcretoEquivalente)
		{
			var pilaresDaTesoura = Encadear(pilares.ToList(), m);
			var porPerfil = pilaresDaTesoura
				.Select(x => new { Perfil = x.Perfil, Teorico = x.Barras.Sum(b => b.Inicio.DistanciaAte(b.Fim)) })
				.GroupBy(x => new { x.Perfil.Nome, Comp = Math.Round(x.Teorico * 1000) });
			int n2 = 0;
			foreach (var g in porPerfil)
			{
				n2++;
				pecas.Add(new PecaDeFabricacao
				{
					Marca = $"PM{n2}",
					Descricao = "Pilar metálico",
					Tipo = TipoDePeca.PilarMetalico,
					PerfilNome = g.First().Perfil.Nome,
					Perfil = g.First().Perfil,
					MassaPorMetro = g.First().Perfil.MassaPorMetro,
					ComprimentoTeoricoM = g.First().Teorico,
					ComprimentoDeCorteM = g.First().Teorico,
					Quantidade = g.Count() * p.NumeroDePorticos,
					Aco = g.First().Perfil.Aco.Nome,
				});
			}
		}

		// Vigas e pilares do puxado
		foreach ((string grupo, string marca, string descricao, TipoDePeca tipo) in new[]
			{
				("Puxado — viga", "VP1", "Viga do puxado", TipoDePeca.VigaDeAlmaCheia),
				("Puxado — pilar", "PP1", "Pilar do puxado", TipoDePeca.PilarMetalico),
			})
		{
			if (!m.Grupos.TryGetValue(grupo, out var peças) || peças.Count == 0) continue;
			var peca0 = peças[0];
			double teorico0 = peca0.Inicio.DistanciaAte(peca0.Fim);
			pecas.Add(new PecaDeFabricacao
			{
				Marca = marca,
				Descricao = descricao,
				Tipo = tipo,
				PerfilNome = peca0.Perfil.Nome,
				Perfil = peca0.Perfil,
				MassaPorMetro = peca0.Perfil.MassaPorMetro,
				ComprimentoTeoricoM = teorico0,
				ComprimentoDeCorteM = teorico0,
				Quantidade = peças.Count * p.NumeroDePorticos,
				Aco = peca0.Perfil.Aco.Nome,
			});
		}

		// Terças (T1 contínua em duas baias quando cabe, T2 na baia que sobra; sem emendas)
		SteelProfile perfilDaTerca = c.PerfilDaTerca;
		int terçasPorLinha = m.NosDeTerca.Count;
		int baias = p.NumeroDeBaias;
		double esp = p.EspacamentoRealM;
		// A continuidade só vale se a peça de duas baias cabe no comprimento máximo
		bool continua = p.TercaContinua && 2 * esp <= o.ComprimentoMaximoDePecaM + 1e-9;
		if (esp > o.ComprimentoMaximoDePecaM + 1e-9)
			avisos.Add($"O vão entre pórticos ({esp:0.##} m) passa da maior peça ({o.ComprimentoMaximoDePecaM:0.##} m): " +
				"a terça precisa de emenda no meio do vão, que este programa não detalha.");
		// With continuity, each pair of bays takes one two-bay T1, and an odd bay left over takes
		// a T2. For example, 5 bays give 2 T1 of 2·esp per line and 1 T2 of esp.
		int c1 = continua ? baias / 2 : baias; int r1 = continua ? baias % 2 : 0;
		if (c1 > 0) pecas.Add(Terca("T1", continua ? 2 * esp : esp, terçasPorLinha * c1, perfilDaTerca));
		if (r1 > 0) pecas.Add(Terca("T2", esp, terçasPorLinha * r1, perfilDaTerca));

		// Vigas de rolamento e consolos
		SteelProfile? perfilDaVr = c.VigaDeRolamento?.Perfil;
		if (perfilDaVr != null)
		{
			pecas.Add(new PecaDeFabricacao
			{
				Marca = "VR1",
				Descricao = "Viga de rolamento",
				Tipo = TipoDePeca.VigaDeAlmaCheia,
				PerfilNome = perfilDaVr.Nome,
				Perfil = perfilDaVr,
				MassaPorMetro = perfilDaVr.MassaPorMetro,
				ComprimentoTeoricoM = esp,
				ComprimentoDeCorteM = esp,
				Quantidade = 2 * baias,
				Aco = perfilDaVr.Aco.Nome,
			});
			avisos.Add("Vigas de rolamento (VR1): os enrijecedores, a chapa de " +
				"apoio no consolo e a fixação do trilho não são detalhados aqui.");
		}
		ConsoloMetalicoDimensionado? consolo = c.DadosDoConsoloMetalico;
		if (consolo != null)
		{
			pecas.Add(new PecaDeFabricacao
			{
				Marca = "CM1",
				Descricao = "Consolo do pilar",
				Tipo = TipoDePeca.VigaDeAlmaCheia,
				PerfilNome = consolo.Perfil.Nome,
				Perfil = consolo.Perfil,
				MassaPorMetro = consolo.Perfil.MassaPorMetro,
				ComprimentoTeoricoM = consolo.ComprimentoM,
				ComprimentoDeCorteM = consolo.ComprimentoM,
				Quantidade = c.Projeto.NumeroDePilares,
				Aco = consolo.Perfil.Aco.Nome,
			});
		}
		if (c.ConsoloDoMezaninoNoConcreto is { } con2)
		{
			ConsoloMetalicoDimensionado consoloDoMezanino;
			consoloDoMezanino = con2.Consolo;
			pecas.Add(new PecaDeFabricacao
			{
				Marca = "CM2",
				Descricao = "Consolo do mezanino",
				Tipo = TipoDePeca.VigaDeAlmaCheia,
				PerfilNome = consoloDoMezanino.Perfil.Nome,
				Perfil = consoloDoMezanino.Perfil,
				MassaPorMetro = consoloDoMezanino.Perfil.MassaPorMetro,
				ComprimentoTeoricoM = consoloDoMezanino.ComprimentoM,
				ComprimentoDeCorteM = consoloDoMezanino.ComprimentoM,
				Quantidade = c.Projeto.NumeroDePorticos,
				Aco = consoloDoMezanino.Perfil.Aco.Nome,
			});
		}

		// Linhas de corrente: barra redonda, uma por face de cobertura de mesmo
		// comprimento, em cada baia
		if (c.DiametroDaCorrenteMm > 0 && p.LinhasDeCorrenteEfetivas > 0)
		{
			// Mass per metre is the round bar's area in m² times 7850 kg/m³. A 10 mm bar gives
			// π·0.01²/4·7850 ≈ 0.617 kg/m.
			double massa = Math.PI * Math.Pow(c.DiametroDaCorrenteMm * 0.001, 2) / 4 * 7850;
			var porLado = m.Vento.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura)
				.Select(f => f.Barras.Sum(b => m.Geometria.Comprimento(m.Geometria.Barras[b])))
				.GroupBy(x => Math.Round(x * 1000));
			int i = 0;
			foreach (var g in porLado)
			{
				i++;
				pecas.Add(new PecaDeFabricacao
				{
					Marca = $"LC{i}",
					Descricao = "Linha de corrente",
					Tipo = TipoDePeca.Corrente,
					PerfilNome = "Barra redonda ø" + c.DiametroDaCorrenteMm.ToString("0.#",
						System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " mm",
					MassaPorMetro = massa,
					ComprimentoTeoricoM = g.First(),
					ComprimentoDeCorteM = g.First(),
					Quantidade = g.Count() * p.LinhasDeCorrenteEfetivas * baias,
					Aco = "barra redonda",
				});
			}
		}

		// Cortes mais oblíquos do que a serra permite
		var corteComFolha = pecas.Where(x => Math.Max(Math.Abs(90 - x.AnguloInicioGraus),
				Math.Abs(90 - x.AnguloFimGraus)) > o.DesvioMaximoDaSerraGraus + 1e-9)
			.Select(x => x.Marca).ToList();
		if (corteComFolha.Count > 0)
			avisos.Add($"Corte com mais de {o.DesvioMaximoDaSerraGraus:0}° de desvio do esquadro em {string.Join(", ", corteComFolha)}: " +
				"passa da capacidade da maioria das serras de fita — corte a maçarico ou plasma, ou detalhe o nó.");

		// Chapas de ligação e parafusos ou chumbadores
		var ligacoes = LigacoesDoGalpao.ParaAFabricacao(c, o);

		var (listaChapas, listaParafusos) = ChapasEParafusos(ligacoes);

		var resultado = new FabricacaoDoGalpao
		{
			Calculo = c,
			Opcoes = o,
			Conjuntos = listaConjuntos,
			Pecas = pecas,
			EmendasDeTransporte = emendasDeTransporte,
			PlanoDeCorte = PlanoDeCorte.Otimizar(pecas, o),
			Pilar = ArmacaoDoPilar.Montar(c),
			Ligacoes = ligacoes,
			Chapas = listaChapas,
			Parafusos = listaParafusos,
		};
		// Distinct is needed because Partir and Corte can add the same warning once per chain or
		// per bar.
		resultado.Avisos.AddRange(avisos.Distinct());
		if (resultado.Pilar != null) resultado.Avisos.AddRange(resultado.Pilar.Avisos);
		resultado.Avisos.AddRange(resultado.PlanoDeCorte.Avisos);
		return resultado;
	}

	/// <summary>Chapas e parafusos de todas as ligações. Chapas iguais (mesma
	/// espessura, dimensões e área) saem numa linha só, com a quantidade somada.
	/// </summary>
	internal static (List<ChapaDeFabricacao> Chapas, List<ParafusoDeFabricacao> Parafusos)
		ChapasEParafusos(IReadOnlyList<LigacaoProjetada> ligacoes)
	{
		var chapas = new List<ChapaDeFabricacao>();
		foreach (var g in ligacoes.SelectMany(l => l.Chapas.Select(ch => new { Lig = l, Chapa = ch }))
			.GroupBy(x => new { E = Math.Round(x.Chapa.Espessura * 10000),
				Curto = Math.Round(Math.Min(x.Chapa.Largura, x.Chapa.Altura) * 1000),
				Longo = Math.Round(Math.Max(x.Chapa.Largura, x.Chapa.Altura) * 1000),
				A = Math.Round(x.Chapa.Area * 10000) })
			.OrderBy(g => g.Key.E).ThenBy(g => g.Key.Longo))
		{
			var ch = g.First().Chapa;
			chapas.Add(new ChapaDeFabricacao($"CH{chapas.Count + 1}", ch.Nome, ch.Espessura,
				Math.Min(ch.Largura, ch.Altura), Math.Max(ch.Largura, ch.Altura),
				ch.Area, g.Sum(x => x.Chapa.PorLigacao * x.Lig.Quantidade), g.First().Lig.Nome));
		}

		var parafusos = ligacoes.SelectMany(l => l.Parafusos.Select(pf => new { Lig = l, Pf = pf }))
			.GroupBy(x => new { x.Pf.Classe.Nome, Diam = Math.Round(x.Pf.Diametro * 10000),
				Comp = Math.Round(x.Pf.Comprimento * 1000) })
			.Select(g => {
				var pf = g.First().Pf;
				// An empty gauge falls back to the diameter in millimetres.
				string bitola = pf.Bitola.Length > 0 ? pf.Bitola : $"{pf.Diametro * 1000:0.#} mm";
				// The first connection in the group decides whether the item is named an anchor
				// bolt or a bolt.
				bool chumbador = LigacoesProjetadas.EntraNoConcreto(g.First().Lig.Tipo);
				return new ParafusoDeFabricacao(
					$"{(chumbador ? "Chumbador" : "Parafuso")} ø{bitola} × {pf.Comprimento * 1000:0} mm {pf.Classe.Nome}",
					pf.Diametro, pf.Comprimento, g.Sum(x => x.Pf.PorLigacao * x.Lig.Quantidade), pf.MassaKg);
			})
			.OrderBy(x => x.Diametro).ThenBy(x => x.Comprimento)
			.ToList();

		return (chapas, parafusos);
	}

	private static PecaDeFabricacao Terca(string marca, double comprimento, int quantidade, SteelProfile perfil) => new()
	{
		Marca = marca,
		Descricao = "Terça",
		Tipo = TipoDePeca.Terca,
		PerfilNome = perfil.Nome,
		Perfil = perfil,
		MassaPorMetro = perfil.MassaPorMetro,
		ComprimentoTeoricoM = comprimento,
		ComprimentoDeCorteM = comprimento,
		Quantidade = quantidade,
		Aco = perfil.Aco.Nome,
	};

	/// <summary>Prefixo da marca pelo nome do grupo; fora dos grupos conhecidos,
	/// pelo papel da barra.</summary>
	internal static string Prefixo(string grupo, PapelDaBarra papel)
	{
		if (grupo.Equals("Banzo superior", StringComparison.OrdinalIgnoreCase)) return "BS";
		if (grupo.Equals("Banzo inferior", StringComparison.OrdinalIgnoreCase)) return "BI";
		if (grupo.Equals("Diagonais", StringComparison.OrdinalIgnoreCase)) return "D";
		if (grupo.Equals("Montantes", StringComparison.OrdinalIgnoreCase)) return "M";
		if (grupo.Equals("Viga", StringComparison.OrdinalIgnoreCase)) return "V";
		if (grupo.Equals("Mísula da cumeeira", StringComparison.OrdinalIgnoreCase)) return "MC";
		if (grupo.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase)) return "MS";
		return papel switch
		{
			PapelDaBarra.BanzoSuperior => "BS",
			PapelDaBarra.BanzoInferior => "BI",
			PapelDaBarra.Diagonal => "D",
			PapelDaBarra.Montante => "M",
			PapelDaBarra.Viga => "V",
			_ => "P",
		};
	}

	/// <summary>Assinatura da peça: só se funde com outra de mesmo perfil,
	/// mesmo comprimento de corte e mesmos ângulos nas pontas.</summary>
	private static string Assinatura(
		string perfil, double corte, double a, double b)
	{
		double menor = Math.Min(a, b), maior = Math.Max(a, b);
		// Pieces merge only when these rounded values match. The cut length is rounded to the
		// millimetre and each angle to the nearest half degree. The two angles are sorted so a
		// piece turned end for end gets the same signature. For example, 2.3456 m with 44.7° and
		// 90° gives "perfil|2346|44.5|90.0". Math.Round rounds halves to even, so 44.75° becomes
		// 44.5°, not 45°.
		return $"{perfil}|{Math.Round(corte * 1000):0}|{Math.Round(menor * 2) / 2:0.0}|{Math.Round(maior * 2) / 2:0.0}";
	}
	private static bool EhBanzo(PapelDaBarra p) =>
		p is PapelDaBarra.Viga or PapelDaBarra.BanzoSuperior or PapelDaBarra.BanzoInferior;

	/// <summary>Uma cadeia: os nós em ordem de x crescente e as barras entre um nó e o
	/// próximo.</summary>
	private sealed class Cadeia
	{
		public required string Grupo { get; init; }
		public required PapelDaBarra Papel { get; init; }
		public required SteelProfile Perfil { get; init; }
		public List<No> Nos { get; } = new();
		public List<Barra> Barras { get; } = new();
	}

	/// <summary>Encadeia as barras em cadeias: num nó tocado por só mais uma barra
	/// do mesmo grupo e perfil, alinhada com a anterior, a cadeia segue; nos apoios
	/// do meio ela para.</summary>
	private static List<Cadeia> Encadear(List<Barra> barras, ModeloDoGalpao m)
	{
		var grupoDe = barras.ToDictionary(b => b, m.GrupoDe);
		var usado = new HashSet<Barra>();
		var cadeias = new List<Cadeia>();
		// Every support except the first and the last is an intermediate support, and a chain
		// always stops there. With two or fewer supports this set is empty.
		var apoiosDoMeio = new HashSet<No>(m.Apoios.Skip(1).Take(Math.Max(0, m.Apoios.Count - 2)));

		// As outras barras que tocam o nó, de mesmo grupo e perfil
		IEnumerable<Barra> Lado(No n, Barra b) => barras.Where(x => x != b
			&& (x.Inicio == n || x.Fim == n) && grupoDe[x] == grupoDe[b]
			&& x.Perfil.Nome == b.Perfil.Nome);

		// A barra que segue pelo nó, se ele só for tocado por mais uma do mesmo
		// perfil e ela continuar alinhada (nó de apoio do meio fica de fora)
		Barra? Seguinte(No n, Barra b)
		{
			if (apoiosDoMeio.Contains(n)) return null;
			var lado = Lado(n, b).ToList();
			if (lado.Count != 1) return null;
			var x = lado[0];
			No de = b.Inicio == n ? b.Fim : b.Inicio, para = x.Inicio == n ? x.Fim : x.Inicio;
			var (acx, acy) = Direcao(de, n);
			var (dcx, dcy) = Direcao(n, para);
			double cruz = acx * dcy - acy * dcx;
			double escalar = acx * dcx + acy * dcy;
			// A non-positive dot product means the next bar turns back, so it is rejected.
			// Otherwise the turn must stay under 0.5°, and past that the chain ends at the node.
			if (escalar <= 0 || Math.Abs(Math.Atan2(cruz, escalar)) >= Colinear) return null;
			return x;
		}

		// Seeds are taken leftmost first, with Id breaking ties, so the chains and the later marks
		// come out the same on every run.
		foreach (Barra semente in barras
			.OrderBy(b => Math.Min(b.Inicio.X, b.Fim.X)).ThenBy(b => b.Id))
		{
			if (!usado.Add(semente)) continue;
			Barra atual = semente; No no = semente.Inicio;
			// Starting from the seed, the chain is first walked to one of its ends. The second
			// loop then collects it from that end onward.
			while (true)
			{
				Barra? prox = Seguinte(no, atual);
				if (prox == null || usado.Contains(prox)) break;
				usado.Add(prox);
				no = prox.Inicio == no ? prox.Fim : prox.Inicio;
				atual = prox;
			}
			var c = new Cadeia { Grupo = grupoDe[semente], Papel = semente.Papel, Perfil = semente.Perfil };
			c.Nos.Add(no);
			Barra? b0 = atual; No n0 = no; var visto = new HashSet<Barra>();
			// The visto set stops the walk if the bars close a loop back onto themselves.
			while (b0 != null && visto.Add(b0))
			{
				usado.Add(b0);
				No outro = b0.Inicio == n0 ? b0.Fim : b0.Inicio;
				c.Barras.Add(b0); c.Nos.Add(outro); n0 = outro;
				b0 = Seguinte(n0, b0);
			}
			double inicio = c.Nos[0].X, fim = c.Nos[^1].X;
			// The chain is reversed so its nodes run by increasing x. A vertical chain runs by
			// increasing y instead.
			if (inicio > fim + 1e-9 || (Math.Abs(inicio - fim) < 1e-9 && c.Nos[0].Y > c.Nos[^1].Y))
			{ c.Nos.Reverse(); c.Barras.Reverse(); }
			cadeias.Add(c);
		}
		return cadeias;
	}

	/// <summary>Onde a estrutura se divide para o transporte: as divisões de cada
	/// trecho entre apoios (da ponta ao primeiro apoio do meio, entre apoios e do
	/// último à outra ponta) e as abscissas dos apoios do meio.</summary>
	private static (List<double> Emendas, List<double> PorApoio) Divisoes(ModeloDoGalpao m, OpcoesDeFabricacao o, List<string> avisos, Func<No, Point2> local)
	{
		var tesoura = m.Tesoura.ToList();
		double x1 = tesoura.Min(b => Math.Min(local(b.Inicio).X, local(b.Fim).X));
		double x2 = tesoura.Max(b => Math.Max(local(b.Inicio).X, local(b.Fim).X));
		var apDaTesoura = m.Apoios.Skip(1).Take(Math.Max(0, m.Apoios.Count - 2)).Select(a => local(a).X).ToList();
		var limites = new List<double> { x1 };
		limites.AddRange(apDaTesoura);
		limites.Add(x2);
		var emendas = new List<double>();
		// Cada trecho entre limites, em partes iguais
		for (int i = 0; i + 1 < limites.Count; i++)
		{
			double comp = limites[i + 1] - limites[i];
			int n = PartesDeTransporte(m.Projeto, comp, o, avisos);
			// A span is split into n equal lengths. For example, 30 m with a 12 m maximum gives n
			// = 3 and divisions at 10 m and 20 m from the start of the span.
			for (int k = 1; k < n; k++)
				emendas.Add(limites[i] + k * comp / n);
		}
		// The intermediate supports are returned apart from the equal-part divisions. The
		// support-to-chain splice search in PontosDeEmenda uses only the equal-part divisions.
		return (emendas, apDaTesoura);
	}

	/// <summary>Em quantas peças sai um trecho: pelo comprimento máximo da peça,
	/// ou o número fixado no projeto, com aviso se a peça ficar maior que o
	/// caminhão.</summary>
	public static int PartesDeTransporte(ProjetoDeGalpao p, double comprimento, OpcoesDeFabricacao o, List<string> avisos)
	{
		// Subtracting 1e-9 keeps a span of exactly 24 m with a 12 m maximum at 2 pieces instead of
		// 3. At least one piece is always returned, even for a zero length.
		int porComprimento = Math.Max(1, (int)Math.Ceiling(
			comprimento / o.ComprimentoMaximoDePecaM - 1e-9));
		// A count of zero or less in the project means the count comes from the piece length. A
		// fixed count is used even when it makes pieces too long, and then a warning is added.
		if (p.PecasDaTesoura <= 0) return porComprimento;
		if (p.PecasDaTesoura < porComprimento) avisos.Add(
			$"A tesoura vai em {p.PecasDaTesoura} peça(s) de {comprimento / p.PecasDaTesoura:0.0#} m — " +
			$"mais que o maior caminhão da fábrica ({o.ComprimentoMaximoDePecaM:0.##} m).");
		return p.PecasDaTesoura;
	}

	/// <summary>Os nós internos de um banzo mais próximos de cada divisão de
	/// transporte que cai dentro dele.</summary>
	private static SortedSet<int> CortesDeTransporte(Cadeia cadeia, IReadOnlyList<double> emendas, Func<No, Point2> local)
	{
		var cortes = new SortedSet<int>();
		// Only chords and full-web beams are cut for transport. Web bars are never split here.
		if (!EhBanzo(cadeia.Papel)) return cortes;
		foreach (double x in emendas)
		{
			double xa = local(cadeia.Nos[0]).X;
			double xb = local(cadeia.Nos[^1]).X;
			// A division at or within 1 mm of a chain end is ignored, because the chain already
			// ends there.
			if (x <= Math.Min(xa, xb) + 1e-6 || x >= Math.Max(xa, xb) - 1e-6) continue;
			int melhor = -1;
			double menor = double.MaxValue;
			for (int i = 1; i < cadeia.Nos.Count - 1; i++)
			{
				double d = Math.Abs(local(cadeia.Nos[i]).X - x);
				if (d < menor) { menor = d; melhor = i; }
			}
			// Only interior nodes are candidates. A chain with no interior node is never cut, and
			// two divisions that land on the same nearest node give a single cut.
			if (melhor > 0) cortes.Add(melhor);
		}
		return cortes;
	}

	/// <summary>Os pontos em que os banzos se emendam: onde o transporte ou o
	/// comprimento máximo os partem, e onde duas cadeias de banzo se encontram
	/// junto de uma divisão.</summary>
	public static IReadOnlyList<PontoDeEmenda> PontosDeEmenda(ModeloDoGalpao m, OpcoesDeFabricacao opcoes)
	{
		var o = opcoes ?? new OpcoesDeFabricacao();
		No apoio = m.Apoios[0];
		Point2 Local(No n) => new Point2(n.X - apoio.X, n.Y - apoio.Y);

		var cadeias = Encadear(m.Tesoura.ToList(), m);
		// Warnings are discarded here, because Montar already reports them for the same divisions.
		var (emendas, porApoio) = Divisoes(m, o, new List<string>(), Local);
		var emendasDeTransporte = emendas.Concat(porApoio).OrderBy(x => x).ToList();
		var pontos = new List<PontoDeEmenda>();
		foreach (Cadeia cd in cadeias.Where(x => EhBanzo(x.Papel)))
		{
			var cortes = CortesDeTransporte(cd, emendasDeTransporte, Local);
			// The start index of each segment after the first is a splice node. The bars on either
			// side are the bars before and after that index.
			var trechos = Partir(cd, emendasDeTransporte, o.ComprimentoMaximoDePecaM, Local, new List<string>()).ToList();
			for (int i = 1; i < trechos.Count; i++)
			{
				int k = trechos[i].Ini;
				pontos.Add(new PontoDeEmenda(cd.Nos[k], cd.Barras[k - 1], cd.Barras[k], cd.Grupo, cortes.Contains(k)));
			}
		}

		// Duas cadeias de mesmo papel que terminam no mesmo nó, o mais próximo da
		// divisão: o encontro delas é a emenda
		var banzos = cadeias.Where(x => EhBanzo(x.Papel)).ToList();
		foreach (double divisao in emendas)
		{
			for (int s = 0; s < banzos.Count; s++)
			{
				for (int t = s + 1; t < banzos.Count; t++)
				{
					Cadeia c1 = banzos[s], c2 = banzos[t];
					if (c1.Papel != c2.Papel) continue;
					No? comum = new[] { c1.Nos[0], c1.Nos[^1] }
						.FirstOrDefault(n => n == c2.Nos[0] || n == c2.Nos[^1]);
					if (comum == null) continue;
					double dComum = Math.Abs(Local(comum).X - divisao);
					// Two chains meeting at a common node make a splice only if no node of either
					// chain lies closer to the division.
					if (c1.Nos.Concat(c2.Nos).Any(n => Math.Abs(Local(n).X - divisao) < dComum - 1e-6)) continue;
					// A node already found as a split point is not added twice.
					if (pontos.Any(pe => pe.No == comum)) continue;
					Barra b1 = comum != c1.Nos[^1] ? c1.Barras[0] : c1.Barras[^1];
					Barra b2 = comum != c2.Nos[0] ? c2.Barras[^1] : c2.Barras[0];
					pontos.Add(new PontoDeEmenda(comum, b1, b2, c1.Grupo, true));
				}
			}
		}
		return pontos;
	}

	/// <summary>Parte uma cadeia nos cortes de transporte e, onde um trecho passa
	/// do comprimento máximo, no último nó que ainda cabe.</summary>
	private static IEnumerable<(Cadeia C, int Ini, int Fim)> Partir(Cadeia cadeia, IReadOnlyList<double> emendas, double maximo, Func<No, Point2> local, List<string> avisos)
	{
		var cortes = new SortedSet<int>();
		cortes.UnionWith(CortesDeTransporte(cadeia, emendas, local));
		var acumulado = new double[cadeia.Nos.Count];
		for (int i = 1; i < cadeia.Nos.Count; i++)
			acumulado[i] = acumulado[i - 1] + cadeia.Nos[i - 1].DistanciaAte(cadeia.Nos[i]);

		var marcos = new List<int> { 0 };
		marcos.AddRange(cortes);
		marcos.Add(cadeia.Nos.Count - 1);

		var finais = new List<int> { 0 };
		for (int e = 1; e < marcos.Count; e++)
		{
			int ini = finais[^1];
			int fim = marcos[e];
			// The split is greedy: it cuts at the last node still within the maximum from the
			// current start, then repeats. It always stays inside the segment between two
			// transport cuts.
			while (acumulado[fim] - acumulado[ini] > maximo + 1e-6)
			{
				int ultimo = ini;
				for (int i = ini + 1; i < fim; i++)
					if (acumulado[i] - acumulado[ini] <= maximo + 1e-6) ultimo = i;
				// When even the next node is beyond the maximum, no split point exists. The
				// segment is left whole and a warning is added.
				if (ultimo == ini)
				{
					avisos.Add($"Um trecho do {cadeia.Grupo.ToLowerInvariant()} passa de {maximo:0.##} m sem nó para emendar: " +
						"a peça sai mais longa que a barra comercial.");
					break;
				}
				finais.Add(ultimo);
				ini = ultimo;
			}
			// The segment end is added unless the loop already stopped there, so no zero-length
			// piece is produced.
			if (fim != finais[^1]) finais.Add(fim);
		}

		for (int k = 1; k < finais.Count; k++)
			yield return (cadeia, finais[k - 1], finais[k]);
	}

	/// <summary>O comprimento de corte e os ângulos de corte nas duas pontas de
	/// uma peça. No banzo, o corte é o meio ângulo com o banzo que continua do
	/// outro lado do nó; nas barras de alma, o ângulo com o banzo em que chegam,
	/// descontado o encaixe.</summary>
	private static (double Modelo, double DoA, double DoB) Corte(Cadeia cadeia, No a, No b, List<Barra> barras, double teorico, ModeloDoGalpao m,
		OpcoesDeFabricacao o, List<string> avisos)
	{
		// Os banzos que não são desta peça
		var banzos = m.Tesoura.Where(x => EhBanzo(x.Papel) && !barras.Contains(x)).ToList();
		if (EhBanzo(cadeia.Papel))
		{
			double angDe(No n, No dentro)
			{
				var (ux, uy) = DirecaoOuHorizontal(n, dentro);
				foreach (var fora in banzos.Where(x => x.Inicio == n || x.Fim == n))
				{
					var (fx, fy) = DirecaoOuHorizontal(n, fora.Inicio == n ? fora.Fim : fora.Inicio);
					// ang is the angle between this chord and the outer chord at the node. Each
					// side is cut at half of it, so the two ends meet in a mitre. For example, ang
					// = 170° gives an 85° cut on each side.
					double ang = Math.Acos(Math.Clamp(ux * fx + uy * fy, -1, 1));
					// When the chords are nearly in line (ang close to 180°), the end is cut
					// square at 90°.
					if (Math.Abs(ang - Math.PI) < Colinear) return 90;
					return ang / 2 * 180 / Math.PI;
				}
				// An end with no other chord at the node, such as an eave or a free end, is cut
				// square.
				return 90;
			}

			No vizinhoDeA = barras[0].Inicio == a ? barras[0].Fim : barras[0].Inicio;
			No vizinhoDeB = barras[^1].Inicio != b ? barras[^1].Inicio : barras[^1].Fim;
			return (teorico, angDe(a, vizinhoDeA), angDe(b, vizinhoDeB));
		}

		// O banzo que chega ao nó e o que a barra perde dentro dele
		var (vx, vy) = DirecaoOuHorizontal(a, b);
		double desconto = 0;
		double Canto(No n, double dx, double dy)
		{
			Barra? melhor = null; double mc = -1;
			foreach (var banzo in banzos.Where(x => x.Inicio == n || x.Fim == n))
			{
				var (ex, ey) = DirecaoOuHorizontal(banzo.Inicio, banzo.Fim);
				// The cross product is the sine of the angle between the bar and the chord. The
				// chord that meets the bar most nearly at a right angle is the one chosen to seat
				// it.
				double cruz = Math.Abs(dx * ey - dy * ex);
				if (cruz > mc) { mc = cruz; melhor = banzo; }
			}
			// With no chord at the node, the end is cut square and nothing is deducted.
			if (melhor == null) return 90;
			double sen = Math.Sin(o.AnguloMinimoGraus * Math.PI / 180);
			// Below the minimum angle, the sine is raised to that minimum. This keeps the
			// half-height/sine deduction from growing without limit.
			if (mc < sen)
			{ avisos.Add($"Uma barra de {cadeia.Grupo.ToLowerInvariant()} chega ao banzo a menos de {o.AnguloMinimoGraus:0}°: " +
				$"o encaixe dela precisa de detalhe próprio."); mc = sen; }
			double meia = melhor.Perfil.P.Altura / 2;
			// Each end loses the fit gap. When fitting to the chord face, it also loses the
			// chord's half-height divided by the sine of the angle. For example, a 0.10 m chord at
			// 45° gives 0.05/0.707 ≈ 0.071 m, plus the gap.
			desconto += (o.Encaixe == EncaixeDaAlma.FaceDoBanzo ? meia / mc : 0) + o.FolgaNoEncaixeM;
			return Math.Asin(Math.Clamp(mc, 0, 1)) * 180 / Math.PI;
		}
		double ca = Canto(a, vx, vy), cb = Canto(b, -vx, -vy);
		double teo = teorico - desconto;
		// A bar is never made shorter than 5 cm. Below that, the length is held at 5 cm and a
		// warning is raised.
		if (teo < 0.05)
		{ avisos.Add($"Uma barra de {cadeia.Grupo.ToLowerInvariant()} fica com menos de 5 cm depois do encaixe: " +
			$"o nó precisa de detalhe próprio.");
			teo = Math.Max(teo, 0.05); }
		return (teo, ca, cb);
	}

	/// <summary>Direção unitária de <paramref name="de"/> para <paramref name="para"/>;
	/// zero se os nós coincidem.</summary>
	internal static (double X, double Y) Direcao(No de, No para)
	{
		double dx = para.X - de.X, dy = para.Y - de.Y, len = Math.Sqrt(dx * dx + dy * dy);
		// Coincident nodes give a zero vector, so dot and cross products with it come out zero.
		return len > 1e-12 ? (dx / len, dy / len) : (0, 0);
	}

	/// <summary>Direção unitária de <paramref name="de"/> para <paramref name="para"/>;
	/// o eixo x se os nós coincidem.</summary>
	internal static (double X, double Y) DirecaoOuHorizontal(No de, No para)
	{
		double dx = para.X - de.X, dy = para.Y - de.Y, len = Math.Sqrt(dx * dx + dy * dy);
		// Coincident nodes give the x axis instead of zero, so the acos and half-angle
		// calculations still have a direction.
		return len > 1e-12 ? (dx / len, dy / len) : (1, 0);
	}
}

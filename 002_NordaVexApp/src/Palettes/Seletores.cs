using System.Globalization;
using System.Windows;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.Core.Model;

namespace NordaVex.App.Palettes;

/// <summary>Um tipo de linha para o seletor: nome, valor da propriedade (null = PorCamada) e a amostra do traço.</summary>
public sealed class TipoDeLinhaVm
{
	public TipoDeLinhaVm(string nome, string? valor, Geometry amostra)
	{
		Nome = nome;
		Valor = valor;
		Amostra = amostra;
	}

	public string Nome { get; }
	public string? Valor { get; }
	public Geometry Amostra { get; }
}

/// <summary>Uma espessura para o seletor: rótulo, valor em mm (null = PorCamada) e a grossura do traço de amostra em px.</summary>
public sealed class EspessuraVm
{
	public EspessuraVm(string nome, double? valor, double pixels)
	{
		Nome = nome;
		Valor = valor;
		Pixels = pixels;
	}

	public string Nome { get; }
	public double? Valor { get; }
	public double Pixels { get; }
}

/// <summary>
/// Seletores ricos (estilo AutoCAD) para cor, tipo de linha e espessura da paleta de propriedades:
/// listas de itens prontos.
/// </summary>
public static class SeletoresDePropriedade
{
	/// <summary>Primeiro item de todo seletor: "segue a camada" (propriedade limpa).</summary>
	public const string PorCamada = "PorCamada";

	/// <summary>Último item das galerias de cor: abre o seletor do Windows para cor exata.</summary>
	public const string MaisCores = "Mais cores…";

	/// <summary>
	/// A fixed culture so labels always use a decimal comma, whatever the machine's regional
	/// settings.
	/// </summary>
	private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");

	/// <summary>Espessuras padrão (mm) oferecidas no seletor.</summary>
	public static readonly double[] EspessurasPadrao =
	{
		0, 0.05, 0.09, 0.13, 0.15, 0.18, 0.2, 0.25, 0.3, 0.35, 0.4, 0.5, 0.53, 0.6, 0.7, 0.8, 0.9, 1, 1.2, 1.4, 2,
	};

	/// <summary>
	/// Galeria de cor: PorCamada (com a cor da camada), as cores da paleta do seletor, a seleção atual
	/// (se for de fora da galeria) e "Mais cores…".
	/// </summary>
	public static List<CorVm> Cores(ColorRgb corDaCamada, ColorRgb? propria, bool fundoClaro)
	{
		// As amostras usam a mesma conversão do desenho no papel atual: a galeria
		// não pode mostrar o preto aceito pelo DWG como branco num papel claro.
		var itens = new List<CorVm> { new(PorCamada, corDaCamada, fundoClaro) };
		itens.AddRange(PaletaDeCores.ParaSeletor(fundoClaro));
		// Skip(1) ignores the PorCamada entry, so an explicit colour equal to the layer colour
		// still gets its own entry if the palette lacks it.
		if (propria is { } cor && itens.Skip(1).All(c => c.Cor != cor))
			itens.Add(new CorVm(SeletorDeCor.NomeDe(cor), cor, fundoClaro));
		// The layer colour here only fills the swatch; IndiceDaCor recognises this entry by name
		// and never matches it.
		itens.Add(new CorVm(MaisCores, corDaCamada, fundoClaro));
		return itens;
	}

	/// <summary>Índice da cor na galeria (-1 = fora da galeria, p.ex. cor DWG customizada).</summary>
	public static int IndiceDaCor(IReadOnlyList<CorVm> lista, ColorRgb? cor)
	{
		if (cor is null)
			return 0; // PorCamada
		// Starts at 1 because index 0 is PorCamada, which is only chosen for a null colour.
		for (int i = 1; i < lista.Count; i++)
			if (lista[i].Nome != MaisCores && lista[i].Cor == cor.Value)
				return i;
		// -1 means no entry matches, so the caller should show no selection rather than pick a
		// wrong one.
		return -1;
	}

	/// <summary>
	/// Tipos de linha da tabela, cada um com a amostra do padrão desenhada em geometria (não usa o
	/// StrokeDashArray do WPF, que multiplica pela espessura). Inclui o "PorCamada", com a amostra do
	/// tipo da camada.
	/// </summary>
	public static List<TipoDeLinhaVm> TiposDeLinha(LineTypeTable tabela, string tipoDaCamada)
	{
		var itens = new List<TipoDeLinhaVm>
		{
			new(PorCamada, null, AmostraDoTraco(tabela.Get(tipoDaCamada))),
		};
		foreach (LineTypeDef tipo in tabela.Todos)
			itens.Add(new TipoDeLinhaVm(tipo.Name, tipo.Name, AmostraDoTraco(tipo)));
		return itens;
	}

	/// <summary>Espessuras padrão (mm), com a grossura do traço de amostra (px): 0,8 + mm·3, entre 1 e 7.</summary>
	public static List<EspessuraVm> Espessuras(double espessuraDaCamada)
	{
		var itens = new List<EspessuraVm> { new(PorCamada, null, PixelsDe(espessuraDaCamada)) };
		foreach (double mm in EspessurasPadrao)
			itens.Add(new EspessuraVm(Formatar(mm), mm, PixelsDe(mm)));
		return itens;
	}

	/// <summary>Espessura em pt-BR ("0,25 mm").</summary>
	public static string Formatar(double mm) => mm.ToString("0.00", Ptbr) + " mm";

	/// <summary>Grossura (px) do traço de amostra da galeria para a espessura em mm.</summary>
	public static double PixelsDe(double mm) => Math.Clamp(0.8 + mm * 3d, 1d, 7d);

	/// <summary>Geometria do traço do tipo sobre uma faixa de <paramref name="largura"/> px, na altura 4 da amostra.</summary>
	public static Geometry AmostraDoTraco(LineTypeDef tipo, double largura = 54)
	{
		var geometria = new StreamGeometry();
		using (StreamGeometryContext ctx = geometria.Open())
		{
			// An empty or near-zero pattern length would make the scale factor below infinite, so
			// it is drawn as a solid line.
			if (tipo.IsContinuous || tipo.PatternLength <= 1e-9)
			{
				ctx.BeginFigure(new Point(0, 4), false, false);
				ctx.LineTo(new Point(largura, 4), true, false);
			}
			else
			{
				// Três padrões por amostra; distâncias negativas são os gaps do padrão.
				double fator = largura / 3 / tipo.PatternLength;
				// Example: width 54 with a pattern length of 0.75 gives a factor of 24 px per
				// unit, so the pattern repeats three times.
				double x = 0;
				int isegmento = 0;
				// The 200-step limit ends the loop even if the pattern has zero-length gaps, which
				// would otherwise never move x forward.
				while (x < largura && isegmento < 200)
				{
					double dist = tipo.Pattern[isegmento % tipo.Pattern.Count];
					isegmento++;
					if (dist < 0)
					{
						x += -dist * fator;
						continue;
					}
					// Dashes are at least 1 px so dots (length 0) stay visible; the last dash is
					// cut at the strip's end.
					double comp = Math.Max(1, dist * fator);
					double fim = Math.Min(largura, x + comp);
					ctx.BeginFigure(new Point(x, 4), false, false);
					ctx.LineTo(new Point(fim, 4), true, false);
					x = fim;
				}
			}
		}
		geometria.Freeze();
		return geometria;
	}
}

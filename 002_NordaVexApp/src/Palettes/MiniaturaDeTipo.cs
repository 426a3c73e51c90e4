using System.IO;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using SkiaSharp;
using WpfImageSource = System.Windows.Media.ImageSource;

namespace NordaVex.App.Palettes;

/// <summary>
/// Miniatura de um tipo de elemento (estilo AutoCAD DesignCenter): um elemento amostra do tipo
/// desenhado pelo caminho normal (PlanGenerator + renderer de desenho), recortado na própria
/// geometria e exportado como PNG.
/// </summary>
public static class MiniaturaDeTipo
{
	/// <summary>Comprimento do elemento amostra (m).</summary>
	private const double AmostraM = 1.6;

	/// <summary>
	/// The key includes size and theme because the same type renders with different colours on
	/// light and dark paper.
	/// </summary>
	private static readonly Dictionary<string, WpfImageSource> Cache =
		new(StringComparer.Ordinal);

	/// <summary>
	/// A miniatura (quadrada, fundo transparente) do tipo. Cacheada pelo Id do tipo + tamanho + tema.
	/// `null` em falha (a view cai no ícone genérico).
	/// </summary>
	public static WpfImageSource? De(ElementType tipo, int lado, bool fundoClaro)
	{
		var chave = $"{tipo.Id}|{lado}|{fundoClaro}";
		if (Cache.TryGetValue(chave, out WpfImageSource? cacheada))
			return cacheada;
		WpfImageSource? imagem = Desenhar(tipo, lado, fundoClaro);
		// Failures are not cached, so a type that fails is drawn again on every call.
		if (imagem is not null)
			Cache[chave] = imagem;
		return imagem;
	}

	/// <summary>Descarta o cache.</summary>
	public static void LimparCache()
	{
		Cache.Clear();
	}

	private static WpfImageSource? Desenhar(ElementType tipo, int lado, bool fundoClaro)
	{
		try
		{
			// A throwaway document and model hold only the sample element, so the bounds below
			// cover just that element.
			var doc = new Document();
			var modelo = new BuildingModel();
			Level pav = modelo.PavimentoAtual;
			Amostrar(modelo, tipo, pav);
			List<Entity> ents = PlanGenerator.Gerar(modelo, pav, doc,
				new PlanOptions { Unidade = DrawingUnit.Milimetro, DesenharFolhaDaPorta = true });
			if (ents.Count == 0)
				return null;
			doc.ModelEntities.AddRange(ents);
			BoundingBox b = doc.CalculateBounds();
			if (!b.TemConteudo)
				return null;
			using SKPicture pic = DocumentRenderer.Record(doc, fundoClaro);

			using var bitmap = new SKBitmap(lado, lado, false);
			using (var canvas = new SKCanvas(bitmap))
			{
				canvas.Clear(SKColors.Transparent);
				// Escala pelo MAIOR lado do recorte (figura quadrada, 18% de folga).
				double escala = 0.82 * lado / Math.Max(Math.Max(b.Largura, b.Altura), 1e-6);
				Point2 c = b.Centro;
				// The transforms apply in reverse order: the bounds centre moves to the origin, Y
				// is flipped and scaled, then everything moves to the bitmap centre.
				canvas.Translate(lado / 2f, lado / 2f);
				canvas.Scale((float)escala, (float)-escala); // Y para cima (convenção do desenho)
				canvas.Translate((float)-c.X, (float)-c.Y);
				canvas.DrawPicture(pic);
			}
			return ParaWpf(bitmap);
		}
		catch (Exception)
		{
			// Any exception from model building, plan generation or rendering ends up here and
			// gives null.
			return null; // miniatura é cosmética: falha => ícone genérico na view
		}
	}

	/// <summary>
	/// Elementos amostra por família — coordenadas MUNDO normais (Y acima), a partir da origem.
	/// </summary>
	private static void Amostrar(BuildingModel modelo, ElementType tipo, Level pav)
	{
		switch (tipo.Especie)
		{
			case ElementKind.Parede:
				modelo.Acrescentar(new WallElement
				{
					Tipo = tipo,
					Inicio = new Point2(0, 0),
					Fim = new Point2(AmostraM, 0),
				});
				break;
			case ElementKind.Esquadria:
				// Hospedeira: a própria peça do tipo como vão de uma parede-padrão.
				// Peça alta (> 1,90 m) é porta: peitoril zero; janela recebe o peitoril 1,10 m.
				ElementType hospedeira = ElementTypeCatalog.PadraoDe(ElementKind.Parede);
				// The wall is twice the opening width with the opening at its middle, and never
				// narrower than 0.6 m on each side, so even tiny openings have a host around them.
				double meio = Math.Max(tipo.LarguraM, 0.6);
				var parede = new WallElement
				{
					Tipo = hospedeira,
					Inicio = new Point2(0, 0),
					Fim = new Point2(meio * 2, 0),
				};
				parede.Vaos.Add(new OpeningElement
				{
					Tipo = tipo,
					Posicao = meio,
					PeitorilM = tipo.AlturaM > 1.9 ? 0 : 1.10,
				});
				modelo.Acrescentar(parede);
				break;
			case ElementKind.Viga:
				modelo.Acrescentar(new BeamElement
				{
					Tipo = tipo,
					Inicio = new Point2(0, 0),
					Fim = new Point2(AmostraM, 0),
				});
				break;
			case ElementKind.Pilar:
				modelo.Acrescentar(new ColumnElement
				{
					Tipo = tipo,
					Centro = Point2.Origin,
				});
				break;
			case ElementKind.Tesoura:
				modelo.Acrescentar(new TrussElement
				{
					Tipo = tipo,
					Inicio = new Point2(0, 0),
					Fim = new Point2(Math.Max(tipo.LarguraM, AmostraM), 0),
				});
				break;
			case ElementKind.Terca:
				modelo.Acrescentar(new PurlinElement
				{
					Tipo = tipo,
					Inicio = new Point2(0, 0),
					Fim = new Point2(AmostraM, 0),
				});
				break;
			case ElementKind.Fundacao:
				modelo.Acrescentar(new PileElement
				{
					Tipo = tipo,
					Centro = Point2.Origin,
				});
				break;
			case ElementKind.Mobiliario:
				modelo.Acrescentar(new FurnitureElement
				{
					Tipo = tipo,
					Posicao = Point2.Origin,
				});
				break;
			case ElementKind.Ponto:
				modelo.Acrescentar(new DeviceElement
				{
					Tipo = tipo,
					Posicao = Point2.Origin,
					AlturaDeMontagemM = tipo.AlturaM,
				});
				break;
			case ElementKind.Rede:
				var rede = new NetworkElement { Tipo = tipo };
				rede.Caminho.Add(new Point2(0, 0));
				rede.Caminho.Add(new Point2(AmostraM, 0));
				// Só o gás fica sem condutor (só o trajeto-guia).
				if (tipo.Camada != "FLEX-GAS")
					rede.Condutores.Add(new Conductor(2.5, 3));
				modelo.Acrescentar(rede);
				break;
			default: // área: papel furado (cômodo/cobertura) ou preenchida (piso)
				var area = new AreaElement { Tipo = tipo };
				area.Contorno.Add(new Point2(0, 0));
				area.Contorno.Add(new Point2(AmostraM, 0));
				area.Contorno.Add(new Point2(AmostraM, AmostraM));
				area.Contorno.Add(new Point2(0, AmostraM));
				modelo.Acrescentar(area);
				break;
		}
	}

	/// <summary>
	/// SKBitmap → BitmapImage (PNG em memória; sem disco, sem System.Drawing).
	/// </summary>
	private static WpfImageSource ParaWpf(SKBitmap bitmap)
	{
		using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
		var image = new System.Windows.Media.Imaging.BitmapImage();
		image.BeginInit();
		// OnLoad decodes the whole PNG during EndInit, so the stream is not needed afterwards;
		// Freeze makes the image usable from other threads.
		image.StreamSource = new MemoryStream(data.ToArray());
		image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
		image.EndInit();
		image.Freeze();
		return image;
	}
}

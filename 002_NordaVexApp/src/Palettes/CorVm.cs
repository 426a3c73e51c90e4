using NordaVex.Core.Model;

namespace NordaVex.App.Palettes;

/// <summary>Uma amostra de cor para os seletores (combo/galeria): nome e a cor a desenhar.</summary>
public class CorVm
{
	/// <param name="fundoClaro">Papel/fundo de tela claro — o mesmo critério de <see cref="DisplaySettings.FundoClaro"/>.</param>
	public CorVm(string nome, ColorRgb cor, bool fundoClaro)
	{
		Nome = nome;
		Cor = cor;
		// A mesma resolução de cor da área de desenho (`DocumentRenderer.ResolveDisplayColor`):
		// papel claro torna o branco preto; fundo escuro faz o preto aparecer branco.
		var tela = DocumentRenderer.ResolveDisplayColor(cor, fundoClaro);
		Brush = new System.Windows.Media.SolidColorBrush(
			System.Windows.Media.Color.FromRgb(tela.Red, tela.Green, tela.Blue));
		// Frozen brushes cannot change later and can be shared between the many swatches bound to
		// them.
		Brush.Freeze();
	}

	public string Nome { get; }
	public ColorRgb Cor { get; }
	public System.Windows.Media.SolidColorBrush Brush { get; }
}

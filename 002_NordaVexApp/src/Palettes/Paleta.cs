using System.Windows;
using System.Windows.Controls;

namespace NordaVex.App.Palettes;

/// <summary>
/// Uma paleta lateral do estilo "auto-hide": quando <see cref="Recolhida"/>, fica reduzida a uma
/// tira vertical com o título e algumas ferramentas encostada na borda da janela, para não tirar
/// área de desenho. Pode também ser <see cref="Flutuando"/> (top-level solta) e <see cref="Fechou">fechada</see>.
/// O conteúdo e o cabeçalho são preenchidos pelo painel que usa os controles.
/// </summary>
public class Paleta : HeaderedContentControl
{
	public static readonly DependencyProperty RecolhidaProperty =
		DependencyProperty.Register(nameof(Recolhida), typeof(bool), typeof(Paleta), new PropertyMetadata(false));

	public static readonly DependencyProperty FlutuandoProperty =
		DependencyProperty.Register(nameof(Flutuando), typeof(bool), typeof(Paleta), new PropertyMetadata(false));

	static Paleta()
	{
		// Without this override the control would not pick up a default style from the theme
		// dictionary, so it would have no template and none of the PART_ buttons below.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(Paleta),
			new FrameworkPropertyMetadata(typeof(Paleta)));
	}

	/// <summary>Identificador da paleta (para salvar a disposição na configuração).</summary>
	public string Chave { get; set; } = "";

	/// <summary>Quando <c>true</c>, vira a tira recolhida encostada na borda.</summary>
	public bool Recolhida
	{
		get => (bool)GetValue(RecolhidaProperty);
		set => SetValue(RecolhidaProperty, value);
	}

	/// <summary>Quando <c>true</c>, vive como janela consultiva solta (sempre na frente).</summary>
	public bool Flutuando
	{
		get => (bool)GetValue(FlutuandoProperty);
		set => SetValue(FlutuandoProperty, value);
	}

	/// <summary>Disparado ao clicar no "x" — o painel pode reabrí-la depois.</summary>
	public event EventHandler? Fechou;

	/// <summary>Disparado ao clicar em "flutuar"/"encaixar" — o painel alterna a janela solta.</summary>
	public event EventHandler? AlternouFlutuar;

	/// <summary>
	/// Each template part is optional: a template without a given button just leaves that action
	/// unavailable.
	/// </summary>
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		if (GetTemplateChild("PART_Recolher") is Button recolher)
			recolher.Click += (_, _) => Recolhida = !Recolhida;
		if (GetTemplateChild("PART_Flutuar") is Button flutuar)
			flutuar.Click += (_, _) => AlternouFlutuar?.Invoke(this, EventArgs.Empty);
		if (GetTemplateChild("PART_Fechar") is Button fechar)
			fechar.Click += (_, _) => Fechou?.Invoke(this, EventArgs.Empty);
	}
}

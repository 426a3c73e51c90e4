using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.Structural.Model;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace NordaVex.App.Structural.Livre;

/// <summary>A etapa "Estrutura livre": a estrutura inteira num desenho de verdade, como um
/// programa de CAD. O desenho é <see cref="EditorLivreNaTela"/>: grade, snap, ortogonal, nós
/// por astral, cursor-mira, caixa de seleção, copiar e colar, raio-X (para ver de novo sem
/// escolher a vista) e um painel com as distâncias do que está escolhido. Na lateral ficam a
/// vista (3D, ou uma 2D num plano — sempre de frente para o olho, sem a vista se mexer) e as
/// ferramentas. Nada disso lembra matriz, cabeçalho nem célula: chama-se trecho.</summary>
public partial class JanelaEstruturaLivre
{
	/// <summary>Monta a barra de cima: a vista e o plano dela, as camadas do que se vê (números,
	/// perfis, cargas, o sólido) e o que o desenho calculado mostra no lugar das cores.</summary>
	private void MontarBarraDaVista()
	{
		_caixaDaVista = new ComboBox { Width = 110, ToolTip = "3D para ver e escolher; planta, frente e lateral para desenhar" };
		foreach ((ModoDaVista modo, string nome) in new[]
		{
			(ModoDaVista.TresD, "3D"),
			(ModoDaVista.Planta, "Planta (XY)"),
			(ModoDaVista.Frente, "Frente (XZ)"),
			(ModoDaVista.Lateral, "Lateral (YZ)")
		})
			_caixaDaVista.Items.Add(new ComboBoxItem { Content = nome, Tag = modo });
		_caixaDaVista.SelectionChanged += (_, _) =>
		{
			// The flag is raised while AtualizarBarraDaVista selects the item in code. Without
			// this check, that sync would call TrocarVista again and re-centre the view on the
			// selected node.
			if (_sincronizandoVista || _caixaDaVista.SelectedItem is not ComboBoxItem item || item.Tag is not ModoDaVista modo) return;
			TrocarVista(modo);
		};
		BarraDaVista.Children.Add(_caixaDaVista);
		BarraDaVista.Children.Add(new TextBlock { Text = "  no plano", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextoApagado") });
		_caixaDaCota = new TextBox { Width = 60, Margin = new Thickness(6, 0, 0, 0), ToolTip = "A coordenada do plano da vista 2D, em metros (Enter aplica)" };
		_caixaDaCota.KeyDown += (_, e) =>
		{
			// Text that does not parse is ignored and the key is left unhandled, so the view keeps
			// its depth.
			if (e.Key != Key.Enter || !LerNumero(_caixaDaCota.Text, out double v)) return;
			_editor.Vista.Cota = v;
			Desenho.InvalidateVisual();
			// Focus returns to the drawing so keyboard shortcuts reach it after Enter.
			Desenho.Focus();
			e.Handled = true;
		};
		BarraDaVista.Children.Add(_caixaDaCota);
		BotaoDaBarra("Pelo nó escolhido", () =>
		{
			// -1 is the "nothing chosen" marker, which works because node codes are non-negative.
			// With only bars chosen, end A of the first bar gives the plane.
			int no = _editor.Selecao.Nos.FirstOrDefault(-1);
			// Assumes the selected bar code is still in Modelo.Barras.
			if (no < 0 && _editor.Selecao.Barras.Count > 0) no = _editor.Modelo.Barras[_editor.Selecao.Barras.First()].A;
			if (no < 0) { StatusText.Text = "Escolha antes um nó (ou uma barra) do plano que quer ver."; return; }
			// From 3D there is no plane to keep, so the view goes to Frente. A 2D view keeps its
			// mode and only moves its depth.
			ModoDaVista novo = _editor.Vista.Modo == ModoDaVista.TresD ? ModoDaVista.Frente : _editor.Vista.Modo;
			_editor.Vista.IrPara(novo, _editor.Modelo.Nos[no].Posicao, _editor.Modelo);
			AtualizarBarraDaVista();
			Desenho.InvalidateVisual();
		}, "Passa a vista 2D para o plano que passa pelo nó escolhido — é como se troca de pórtico ou de nível");
		BotaoDaBarra("Enquadrar", () => { _editor.Vista.Enquadrar(_editor.Modelo); Desenho.InvalidateVisual(); }, "Enquadra a estrutura");
		BotaoDaBarra("Plano por 3 nós", PlanoPorTresNos,
			"Escolha três nós (a água de um telhado, um pórtico inclinado) e desenhe no plano deles como numa vista 2D");
		BotaoDaBarra("Guardar plano…", GuardarPlano, "Guarda o plano de trabalho da vista com um nome (vai no arquivo)");
		// Os planos guardados: escolher um vira a vista — é assim que se volta a um nível já feito
		_caixaDosPlanos = new ComboBox { Width = 130, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Os planos de trabalho guardados" };
		_caixaDosPlanos.SelectionChanged += (_, _) =>
		{
			// Filling the list also fires SelectionChanged. This guard keeps a refill from jumping
			// the view to a plane.
			if (_preenchendoPlanos || _caixaDosPlanos.SelectedItem is not ComboBoxItem item
				|| item.Tag is not NordaVex.Structural.Livre.PlanoDeTrabalho plano) return;
			_editor.Vista.IrParaOPlano(plano, _editor.Modelo);
			// Reassigning the tool lets it react to the new plane, as in TrocarVista.
			_editor.Ferramenta = _editor.Ferramenta;
			AtualizarBarraDaVista();
			Desenho.InvalidateVisual();
		};
		BarraDaVista.Children.Add(_caixaDosPlanos);
		BotaoDaBarra("Isolar", () => { _editor.IsolarEscolhido(); StatusText.Text = _editor.Recado; },
			"Esconde tudo o que não está escolhido, para trabalhar só naquilo (o cálculo continua vendo tudo)");
		BotaoDaBarra("Ocultar", () => { _editor.OcultarEscolhido(); StatusText.Text = _editor.Recado; },
			"Esconde o que está escolhido (só da tela)");
		BotaoDaBarra("Mostrar tudo", () => { _editor.MostrarTudo(); StatusText.Text = _editor.Recado; },
			"Traz de volta tudo o que estava escondido");
		// O engate: no que o nó anda colado ao mover, desenhar ou copiar (o menu fica aberto
		// para ligar e desligar vários de uma vez)
		var engates = new Button { Content = "Engates…", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0),
			ToolTip = "Liga e desliga cada tipo de engate: nó, cruzamento, perpendicular, eixos, prolongamento, meio, terços…" };
		engates.Click += (_, _) => AbrirMenuDeEngates(engates);
		BarraDaVista.Children.Add(engates);
		// A grade, as inscrições (os números dos nós e das barras, o perfil de cada barra) e os
		// resultados com cor no próprio desenho.
		var grade = new ComboBox { Width = 92, Margin = new Thickness(8, 0, 0, 0), ToolTip = "O passo da grade em que o cursor gruda" };
		// A step of 0 means no grid snapping. The other steps are in metres.
		foreach ((string nome, double m) in new[] { ("sem grade", 0.0), ("grade 1 cm", 0.01), ("grade 5 cm", 0.05),
			("grade 10 cm", 0.10), ("grade 50 cm", 0.50), ("grade 1 m", 1.0) })
			grade.Items.Add(new ComboBoxItem { Content = nome, Tag = m });
		// This is set before the handler is attached, so it does not write _editor.GradeM. The
		// editor keeps whatever step it already had.
		grade.SelectedIndex = 2;
		grade.SelectionChanged += (_, _) =>
		{
			if (grade.SelectedItem is ComboBoxItem item && item.Tag is double m) _editor.GradeM = m;
			Desenho.InvalidateVisual();
		};
		BarraDaVista.Children.Add(grade);
		CaixaDaBarra("Nºs", _editor.MostrarNumeros, v => _editor.MostrarNumeros = v, "Os números dos nós e das barras");
		CaixaDaBarra("Perfis", _editor.MostrarPerfis, v => _editor.MostrarPerfis = v, "O perfil de cada barra");
		CaixaDaBarra("Cargas", _editor.MostrarCargas, v => _editor.MostrarCargas = v, "As cargas do caso escolhido na etapa Cargas");
		// TrocarSolido is used instead of setting a field, since switching the solid needs more
		// than a redraw.
		_caixaDoSolido = CaixaDaBarra("Sólido", _editor.Solido, v => TrocarSolido(v),
			"Os perfis de verdade no 3D (o calculado; sem cálculo, o mais leve de cada grupo). O clique continua escolhendo pelas barras");
		BarraDaVista.Children.Add(new TextBlock { Text = "   Mostrar", VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextoApagado") });
		_caixaDoResultado = new ComboBox { Width = 140, Margin = new Thickness(6, 0, 0, 0), ToolTip = "O que o desenho mostra do cálculo (com ele em dia)" };
		foreach ((ResultadoNoDesenho modo, string nome) in new[]
		{
			(ResultadoNoDesenho.Nenhum, "só a estrutura"),
			(ResultadoNoDesenho.Aproveitamento, "aproveitamento"),
			(ResultadoNoDesenho.Deformada, "deformada"),
			(ResultadoNoDesenho.Normal, "esforço normal"),
			(ResultadoNoDesenho.Cortante, "cortante"),
			(ResultadoNoDesenho.MomentoForte, "momento (eixo forte)"),
			(ResultadoNoDesenho.MomentoFraco, "momento (eixo fraco)"),
			(ResultadoNoDesenho.Reacoes, "reações")
		})
			_caixaDoResultado.Items.Add(new ComboBoxItem { Content = nome, Tag = modo });
		// This is also set before subscribing, so _editor.Resultado and the colours are not
		// touched here.
		_caixaDoResultado.SelectedIndex = 1;
		_caixaDoResultado.SelectionChanged += (_, _) =>
		{
			if (_caixaDoResultado.SelectedItem is not ComboBoxItem item || item.Tag is not ResultadoNoDesenho modo) return;
			_editor.Resultado = modo;
			// The flag is kept in step with the mode before the colours are recomputed, because
			// AtualizarCoresDoResultado runs right after.
			_mostrarAproveitamento = modo == ResultadoNoDesenho.Aproveitamento;
			AtualizarCoresDoResultado();
		};
		BarraDaVista.Children.Add(_caixaDoResultado);
		_caixaDaCombinacao = new ComboBox { Width = 200, Margin = new Thickness(6, 0, 0, 0), ToolTip = "A combinação do resultado no desenho" };
		_caixaDaCombinacao.SelectionChanged += (_, _) =>
		{
			// This skips the events fired while the list is being refilled, so a rebuild does not
			// reset the chosen combination.
			if (_preenchendoCombinacoes) return;
			// When no combination is selected (empty list or item without an int tag), null is
			// passed instead of a code.
			_editor.CombinacaoDoResultado = _caixaDaCombinacao.SelectedItem is ComboBoxItem item && item.Tag is int codigo ? codigo : null;
			Desenho.InvalidateVisual();
		};
		BarraDaVista.Children.Add(_caixaDaCombinacao);
		AtualizarBarraDaVista();
	}

	/// <summary>Um botão da barra de cima, no formato dos outros da tela.</summary>
	private void BotaoDaBarra(string rotulo, Action acao, string dica, Panel onde = null)
	{
		// Same padding and margin as the Engates button, so all bar buttons line up.
		var botao = new Button { Content = rotulo, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0), ToolTip = dica };
		botao.Click += (_, _) => acao();
		(onde ?? BarraDaVista).Children.Add(botao);
	}

	/// <summary>Uma caixinha de marcar na barra de cima; <paramref name="aplicar"/> recebe o valor
	/// marcado e o desenho é refeito.</summary>
	private CheckBox CaixaDaBarra(string rotulo, bool valor, Action<bool> aplicar, string dica)
	{
		var caixa = new CheckBox { Content = rotulo, IsChecked = valor, Margin = new Thickness(10, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center, ToolTip = dica };
		// Click fires only on user clicks, not on code setting IsChecked. A null (indeterminate)
		// state counts as unchecked.
		caixa.Click += (_, _) => { aplicar(caixa.IsChecked == true); Desenho.InvalidateVisual(); };
		BarraDaVista.Children.Add(caixa);
		return caixa;
	}

	/// <summary>Troca a vista. Na planta/frente/lateral a vista já passa pelo nó escolhido.</summary>
	private void TrocarVista(ModoDaVista modo)
	{
		Vetor3? ponto = null;
		int no = _editor.Selecao.Nos.FirstOrDefault(-1);
		// A chosen node fixes the plane, so the new view passes through it.
		if (no >= 0) ponto = _editor.Modelo.Nos[no].Posicao;
		if (ponto == null && modo != ModoDaVista.TresD)
		{
			// Sem nó escolhido, a vista plana já começa no plano dos nós mais usado do modelo
			var plano = _editor.Modelo.Nos.GroupBy(n => Math.Round(PlanoDe(modo, n.Posicao), 3))
				.OrderByDescending(g => g.Count()).Select(g => (Vetor3?)g.First().Posicao).FirstOrDefault();
			// A model with no nodes yields no group, so the view falls back to the origin plane.
			ponto = plano ?? Vetor3.Zero;
		}
		_editor.Vista.IrPara(modo, ponto, _editor.Modelo);
		// Both this line and the same assignment in the saved-plane handler rely on the Ferramenta
		// setter's side effects, so the self-assignment must stay.
		_editor.Ferramenta = _editor.Ferramenta;   // realça o que a vista nova mostra
		AtualizarBarraDaVista();
		Desenho.InvalidateVisual();
	}

	/// <summary>O valor do ponto no eixo de profundidade do plano de um modo.</summary>
	private static double PlanoDe(ModoDaVista modo, Vetor3 p) => modo switch
	{
		ModoDaVista.Planta => p.Z,
		ModoDaVista.Frente => p.Y,
		ModoDaVista.Lateral => p.X,
		_ => 0
	};

	/// <summary>Põe a barra de cima a par da vista (escolhida por outro caminho, pelo nó escolhido).</summary>
	private void AtualizarBarraDaVista()
	{
		// This is called at the end of MontarBarraDaVista but can run earlier by another path.
		// Until both boxes exist there is nothing to sync.
		if (_caixaDaVista == null || _caixaDaCota == null) return;
		_sincronizandoVista = true;
		foreach (ComboBoxItem item in _caixaDaVista.Items)
			if (item.Tag is ModoDaVista modo && modo == _editor.Vista.Modo) _caixaDaVista.SelectedItem = item;
		_sincronizandoVista = false;
		_caixaDaCota.Text = Fmt(_editor.Vista.Cota);
		// The depth only makes sense in a 2D view, so the box is disabled in 3D while still
		// showing the value.
		_caixaDaCota.IsEnabled = _editor.Vista.EhPlana;
		PreencherPlanos();
	}

	/// <summary>Monta a pilha de ferramentas na lateral, em grupos com títulos. O N que gera os
	/// nós e o que a treliça tem em cada corda andam numa caixinha só, na dica de cada uma.</summary>
	private void MontarBarraDeFerramentas()
	{
		// Each group adds a small title followed by one button per tool, all in the given order.
		void Grupo(string titulo, params (FerramentaLivre ferramenta, string rotulo, string dica)[] itens)
		{
			BarraDeFerramentas.Children.Add(new TextBlock { Text = titulo, FontSize = 11, FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(2, 8, 0, 3), Foreground = (Brush)FindResource("TextoApagado") });
			foreach ((FerramentaLivre ferramenta, string rotulo, string dica) in itens)
				BotaoDeFerramenta(ferramenta, rotulo, dica);
		}
		Grupo("Editar",
			(FerramentaLivre.Escolher, "Escolher", "Escolhe nó e barra; Ctrl soma, Shift tira; arraste no vazio para a janela"),
			(FerramentaLivre.Mover, "Mover", "Escolha os elementos (Enter), clique o ponto de base e o de destino — as barras vizinhas esticam"),
			(FerramentaLivre.Copiar, "Copiar", "Escolha os elementos (Enter), clique a base e um destino por cópia; Esc termina"),
			(FerramentaLivre.Apagar, "Apagar", "Apaga o nó ou a barra clicada (Delete apaga o escolhido)"));
		Grupo("Nós",
			(FerramentaLivre.No, "Nó", "Parte a barra clicada, ou põe um nó solto (no plano, num eixo, na origem)"),
			(FerramentaLivre.GerarNos, "Gerar nós", "Clique em dois nós: o trecho entre eles sai em N barras iguais"),
			(FerramentaLivre.Apoio, "Apoio", "Dá ao nó clicado o apoio escolhido no formulário"));
		Grupo("Barras",
			(FerramentaLivre.Barra, "Barra", "Barras em sequência: cada clique liga ao anterior (Esc termina)"),
			(FerramentaLivre.Dividir, "Dividir", "Divide a barra clicada em N partes iguais"),
			(FerramentaLivre.Estender, "Estender", "Clique na barra limite e depois nas que vão até ela; a que passa é aparada do lado clicado"),
			(FerramentaLivre.LigarNos, "Ligar nós", "Clique nos nós e Enter: barras em sequência ou em leque"),
			(FerramentaLivre.Trelica, "Treliça", "Clique no banzo de cima e no de baixo: montantes e diagonais em N painéis"));
		Grupo("Consultar",
			(FerramentaLivre.Medir, "Medir", "Clique em dois pontos: a distância, as componentes e o ângulo"));
		NovaLinha();
		// O N de Dividir, Gerar nós e da Treliça, numa caixinha só
		BarraDeFerramentas.Children.Add(new TextBlock { Text = "N =", VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 4, 0), Foreground = (Brush)FindResource("TextoNormal") });
		_caixaDasPartes = new TextBox { Width = 38, Text = _editor.Partes.ToString(), VerticalAlignment = VerticalAlignment.Center,
			ToolTip = "Em quantas partes Dividir e Gerar nós partem o trecho, e quantos painéis tem a Treliça (2 a 100)" };
		_caixaDasPartes.LostFocus += LerDasPartes;
		// LerDasPartes is shared with LostFocus, so it must accept null sender and args.
		_caixaDasPartes.KeyDown += (_, e) => { if (e.Key == Key.Enter) LerDasPartes(null, null); };
		BarraDeFerramentas.Children.Add(_caixaDasPartes);
		SeparadorDaBarra();
		BotaoDaBarra("Desfazer", () => _editor.Desfazer(), "Ctrl+Z", BarraDeFerramentas);
		BotaoDaBarra("Refazer", () => _editor.Refazer(), "Ctrl+Y", BarraDeFerramentas);
		SeparadorDaBarra();
		// Só para escolher: cada critério percorre a estrutura que está à vista
		NovaLinha();
		BarraDeFerramentas.Children.Add(new TextBlock { Text = "Escolha", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 6, 0), Foreground = (Brush)FindResource("TextoApagado") });
		BotaoDaBarra("Tabela", () => AbrirTabela(),
			"Os nós e as barras numa planilha: mudar coordenadas, apoios, grupos; colar nós do Excel", BarraDeFerramentas);
		BotaoDaBarra("Escolher por…", () => EscolherPor(),
			"Escolhe as barras por grupo, papel, perfil, direção ou comprimento", BarraDeFerramentas);
		BotaoDaBarra("Inverter", () =>
		{
			// The visible bars that are not chosen become the choice.
			var antes = _editor.Selecao.Barras;
			_editor.Selecionar(NordaVex.Structural.Livre.Selecao.DeBarras(Enumerable.Range(0, _editor.Modelo.Barras.Count)
				.Where(codigo => _editor.BarraVisivel(codigo) && !antes.Contains(codigo))));
			Desenho.InvalidateVisual();
		}, "Escolhe tudo o que NÃO está escolhido (entre o que está à vista)", BarraDeFerramentas);
	}

	/// <summary>Abre o menu do engate: um item de ligar e desligar por tipo, e um que liga todos.
	/// Os itens são caixinhas, e o menu fica aberto para ligar e desligar mais de um.</summary>
	private void AbrirMenuDeEngates(FrameworkElement onde)
	{
		// The menu is rebuilt on every click, so each check mark reflects the current flags.
		var menu = new ContextMenu { PlacementTarget = onde, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		foreach ((EngatesLivres tipo, string nome) in EditorLivreNaTela.NomesDosEngates)
		{
			// StaysOpenOnClick lets several types be toggled without reopening the menu.
			var item = new MenuItem { Header = nome, IsCheckable = true, IsChecked = (_editor.Engates & tipo) != 0, StaysOpenOnClick = true };
			item.Click += (_, _) =>
			{
				// Each item toggles only its own bit and leaves the other snap types as they are.
				_editor.Engates = item.IsChecked ? _editor.Engates | tipo : _editor.Engates & ~tipo;
				Desenho.InvalidateVisual();
			};
			menu.Items.Add(item);
		}
		menu.Items.Add(new Separator());
		var tudo = new MenuItem { Header = "Ligar todos" };
		// This turns on every type at once. The checkboxes in this open menu are not updated, but
		// they will be right the next time it opens.
		tudo.Click += (_, _) => { _editor.Engates = EngatesLivres.Todos; Desenho.InvalidateVisual(); }; menu.Items.Add(tudo);
		menu.IsOpen = true;
	}
}

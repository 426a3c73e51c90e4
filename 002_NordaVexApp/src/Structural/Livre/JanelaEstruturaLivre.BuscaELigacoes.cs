/*
 * Builds the search palette's entries (steps, tools, ready-made and saved models, fixed actions),
 * maps tool shortcut keys, and decides from a right-button press, move and release whether to open
 * the drawing menu. It also toggles the solid view and fills the panel section for connections
 * between members and for the foundation. The right-button methods share `_direitoEm`,
 * `_direitoQuando` and `_direitoMoveu`, so they must run in order: `AnotarDireito` on press,
 * `AcompanharDireito` on each move, then `SoltarDireito` on release. The panel section reads
 * `_editor.Modelo` and `CalculoEmDia`, and writes changes back through `MudarModelo` and
 * `MudarFundacao`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Structural.Ancoragem;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Materials;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window, System.Windows.Markup.IComponentConnector
{
	/// <summary>
	/// Abre a paleta de busca da janela, criando-a na primeira vez.
	/// </summary>
	private void AbrirBusca()
	{
		// The palette is built once and reused on later openings; the cast throws if the window
		// content is not a `UIElement`.
		if (_busca == null)
		{
			// `EntradasDaBusca` is passed as a method, not as a ready list, so the palette gets a
			// function that builds the entries.
			_busca = new PaletaDeBusca((UIElement)base.Content, EntradasDaBusca);
		}
		_busca.Abrir();
	}

	/// <summary>
	/// O leque do que a busca sabe achar nesta janela — uma etapa, uma ferramenta,
	/// um modelo pronto ou meu, um comando de ação: a entrada escolhida já faz.
	/// </summary>
	private IReadOnlyList<EntradaDaBusca> EntradasDaBusca()
	{
		// One entry per step, with the step's phase in the subtitle and `PalavrasDa` supplying the
		// words that searching matches.
		List<EntradaDaBusca> entradas = _lista.Etapas.Select((EtapaLivre e) => new EntradaDaBusca(NomeDaEtapa(e), "etapa · " + _lista.FaseDe(e), PalavrasDa(e), delegate
		{
			MostrarEtapa(e);
		})).ToList();
		(FerramentaLivre, string, string)[] ferramentas = NomesDasFerramentas;
		for (int i = 0; i < ferramentas.Length; i++)
		{
			// Deconstructing into locals inside the loop body gives each delegate its own
			// `ferramenta`, so every entry selects its own tool.
			var (ferramenta, nome, descricao) = ferramentas[i];
			entradas.Add(new EntradaDaBusca(nome, "ferramenta" + Atalho(ferramenta), descricao, delegate
			{
				EscolherFerramenta(ferramenta);
			}));
		}
		// Each ready-made model yields two entries: one uses the model and then shows the
		// ready-models step, the other inserts it into the current structure.
		foreach (ModeloPronto item in CatalogoDeModelos.Todos)
		{
			entradas.Add(new EntradaDaBusca(item.Nome, "modelo pronto", "modelo " + item.Descricao, delegate
			{
				UsarModelo(item);
				MostrarEtapa(EtapaLivre.ModelosProntos);
			}));
			entradas.Add(new EntradaDaBusca("Inserir: " + item.Nome, "modelo pronto, dentro da estrutura", "inserir " + item.Descricao, delegate
			{
				InserirModelo(item);
			}));
		}
		// Saved models come as name and path pairs, and the path is what `UsarModeloMeu` receives.
		foreach (var (nome, caminho) in ModelosMeus())
		{
			entradas.Add(new EntradaDaBusca(nome, "modelo meu", "modelo meu guardado", delegate
			{
				UsarModeloMeu(caminho);
			}));
		}
		// The declared length of 12 must equal the number of initializers, or the code does not
		// compile.
		entradas.AddRange(new EntradaDaBusca[12]
		{
			new EntradaDaBusca("Calcular", "ação · F5", "calcular dimensionar rodar", PedirCalculo),
			new EntradaDaBusca("Ligação aço × concreto", "ação", "chumbador ancoragem parabolt hardbolt químico chapa de base inserto fixação parede laje", delegate
			{
				App.AbrirLigacaoAcoConcreto();
			}),
			new EntradaDaBusca("Salvar", "ação · Ctrl+S", "salvar gravar arquivo", delegate
			{
				Salvar();
			}),
			new EntradaDaBusca("Abrir…", "ação · Ctrl+O", "abrir arquivo raltavik", Abrir),
			new EntradaDaBusca("Nova estrutura", "ação · Ctrl+N", "novo em branco", Novo),
			new EntradaDaBusca("Tabela de nós e barras", "ação", "tabela planilha excel colar coordenadas", AbrirTabela),
			new EntradaDaBusca("Escolher por…", "ação", "filtro escolher selecionar grupo perfil direção comprimento", EscolherPor),
			new EntradaDaBusca("Isolar o escolhido", "ação", "isolar esconder ver só", delegate
			{
				_editor.IsolarEscolhido();
				StatusText.Text = _editor.Recado;
			}),
			new EntradaDaBusca("Mostrar tudo", "ação", "mostrar tudo escondido ocultos", delegate
			{
				_editor.MostrarTudo();
				StatusText.Text = _editor.Recado;
			}),
			new EntradaDaBusca("Enquadrar", "ação", "enquadrar zoom tudo", delegate
			{
				// Reframing only changes the view state, so the drawing is invalidated to repaint.
				_editor.Vista.Enquadrar(_editor.Modelo);
				Desenho.InvalidateVisual();
			}),
			new EntradaDaBusca("Vista sólida", "ação", "sólido perfis 3D render arame", delegate
			{
				// Flips the current state, so choosing this entry twice returns to the starting
				// view.
				TrocarSolido(!_editor.Solido);
			}),
			new EntradaDaBusca("Guardar em modelos meus", "ação", "guardar biblioteca modelo meu salvar escolhido", delegate
			{
				// Passes true only when something is selected.
				GuardarEmModelosMeus(!_editor.Selecao.EhVazia);
			})
		});
		return entradas;
	}

	/// <summary>Só para o teste: a busca com as entradas desta janela.</summary>
	internal IReadOnlyList<EntradaDaBusca> BuscarDeTeste(string texto)
	{
		// Builds a fresh set of entries on each call, then filters it by the text.
		return PaletaDeBusca.Buscar(EntradasDaBusca(), texto);
	}

	/// <summary>A ferramenta deste atalho de tecla, ou nulo quando a tecla não é atalho.</summary>
	private static FerramentaLivre? FerramentaDaTecla(Key k)
	{
		// The cast to a nullable type makes a key with no shortcut return null rather than the
		// enum's default value.
		return AtalhosDasFerramentas.Where(((FerramentaLivre Ferramenta, Key Tecla) a) => a.Tecla == k).Select(((FerramentaLivre Ferramenta, Key Tecla) a) => (FerramentaLivre?)a.Ferramenta).FirstOrDefault();
	}

	/// <summary>Anota onde e quando o botão direito desceu.</summary>
	private void AnotarDireito(Point p)
	{
		// Records the press and clears the move flag, so a drag from an earlier press does not
		// carry over.
		_direitoEm = p;
		_direitoQuando = DateTime.UtcNow;
		_direitoMoveu = false;
	}

	/// <summary>Marca se o botão direito arrastou mais de 5 pixels.</summary>
	private void AcompanharDireito(Point p)
	{
		// Movement is measured as the sum of the X and Y distances; with a threshold of 5, moving
		// 3 px right and 3 px down gives 6 and counts as a drag. Nothing happens when no press was
		// recorded.
		if (_direitoEm.HasValue && (Math.Abs(p.X - _direitoEm.Value.X) + Math.Abs(p.Y - _direitoEm.Value.Y) > LimiarDoDireitoPx))
		{
			_direitoMoveu = true;
		}
	}

	/// <summary>
	/// O botão direito solto sem arrastar e em menos de 400 ms abre o menu do desenho.
	/// </summary>
	private void SoltarDireito()
	{
		// All three must hold: a recorded press, no drag, and a release within the time limit.
		bool mostrar = _direitoEm.HasValue && !_direitoMoveu && (DateTime.UtcNow - _direitoQuando).TotalMilliseconds < TempoDoDireitoMs;
		// The press is cleared before the menu opens, so a release with no new press does not open
		// it again.
		_direitoEm = null;
		if (mostrar)
		{
			AbrirMenuDoDesenho();
		}
	}

	/// <summary>Abre o menu do desenho, menos quando a janela roda no teste.</summary>
	private void AbrirMenuDoDesenho()
	{
		// Under test the menu is not even built.
		if (!RodandoEmTeste)
		{
			MontarMenuDoDesenho().IsOpen = true;
		}
	}

	/// <summary>O Enter do menu: confirma o digitado, a ligação ou a seleção; sem nada disso, cancela o gesto em curso.</summary>
	private void ConfirmarPeloMenu()
	{
		// Typed text takes priority over everything else.
		if (_editor.Digitado.Length > 0)
		{
			_editor.ConfirmarDigitado();
		}
		else if (!_editor.ConfirmarLigacao() && !_editor.ConfirmarSelecao() && _editor.NoMeioDeUmGesto)
		{
			_editor.Cancelar();
		}
	}

	/// <summary>Liga ou desliga a vista sólida, acertando a caixa de marcar e passando a vista a 3D.</summary>
	private void TrocarSolido(bool ligado)
	{
		_editor.Solido = ligado;
		// The checkbox can still be null, so it is checked before use.
		if (_caixaDoSolido != null)
		{
			_caixaDoSolido.IsChecked = ligado;
		}
		// Turning the view on forces 3D, while turning it off leaves the mode as it is; the view
		// bar is refreshed only when the mode actually changed.
		if (ligado && _editor.Vista.Modo != ModoDaVista.TresD)
		{
			_editor.Vista.Modo = ModoDaVista.TresD;
			AtualizarBarraDaVista();
		}
		StatusText.Text = (ligado ? "Vista sólida: os perfis de verdade (o calculado; sem cálculo, o mais leve de cada grupo). O clique continua escolhendo pelas barras." : "Vista em traço.");
		Desenho.InvalidateVisual();
	}

	/// <summary>Só para o teste: a caixa do sólido, como se a tivessem marcado.</summary>
	internal void TrocarSolidoDeTeste(bool ligado)
	{
		TrocarSolido(ligado);
	}

	internal static TipoDeSolo SoloPeloNomeLivre(string nome)
	{
		// A name that matches no soil type falls back to `Argila`.
		return Enum.GetValues<TipoDeSolo>().FirstOrDefault((TipoDeSolo s) => EstacaPeloSpt.Nome(s) == nome, TipoDeSolo.Argila);
	}

	internal ObservableCollection<JanelaEstrutural.LinhaDeSondagem> SondagemLivreDeTeste { get; private set; }

	private static string NomeDaFundacao(TipoDeFundacaoLivre t)
	{
		// Every value other than the three listed, including `Nenhuma`, maps to the "do not
		// compute" text.
		return t switch
		{
			TipoDeFundacaoLivre.Sapata => "Sapata isolada", 
			TipoDeFundacaoLivre.Estacas => "Estacas pela sondagem, com bloco", 
			TipoDeFundacaoLivre.PilarEmbutido => "Pilar metálico enterrado no bloco (engastados)", 
			_ => "Não calcular (só as reações)", 
		};
	}

	/// <summary>
	/// Monta no painel as ligações entre barras e a fundação da estrutura livre,
	/// com os resultados do cálculo quando ele está em dia.
	/// </summary>
	private void MontarLigacoesEFundacao()
	{
		// Both are read once; a null `calculo` makes both sections show the F5 hint instead of
		// results.
		ModeloLivre modelo = _editor.Modelo;
		ModeloLivreCalculado calculo = CalculoEmDia;
		Titulo("Ligações entre barras");
		Explicacao("O programa reconhece cada nó pela geometria e pelo papel das peças: a que termina noutra (a viga no pilar, a terça na viga), a que passa por cima de outra que manda mais, o nó de treliça (diagonais e montantes chegando ao banzo, com chapa), a emenda onde a fabricação parte a peça e a ponta da barra redonda. Os esforços são os da ponta, combinação a combinação (NBR 8800:2008, seção 6).");
		Escolha("Os nós", new LigacaoDosNos[2]
		{
			LigacaoDosNos.Soldada,
			LigacaoDosNos.Parafusada
		}, modelo.Opcoes.LigacaoDosNos, (LigacaoDosNos l) => (l == LigacaoDosNos.Soldada) ? "Soldados na fábrica" : "Parafusados (chapa de topo, aba)", delegate(LigacaoDosNos l)
		{
			// `with` makes a new record that differs only in the connection type, and
			// `MudarModelo` applies that new record.
			MudarModelo((ModeloLivre x) => x with
			{
				Opcoes = x.Opcoes with
				{
					LigacaoDosNos = l
				}
			});
		}, "soldados: filete em volta do perfil (ou penetração total, quando o filete não basta); parafusados: chapa de topo na ponta engastada e aba na rotulada", 260.0);
		if (calculo == null)
		{
			Explicacao("As ligações saem do cálculo (F5).");
		}
		else
		{
			// Every connection in the free structure is designed from the calculation result.
			LigacoesProjetadas ligacoesProjetadas = LigacoesDoGalpao.TodasDaEstruturaLivre(calculo);
			if (ligacoesProjetadas.Itens.Count == 0)
			{
				Explicacao("Nenhuma ligação reconhecida.");
			}
			foreach (LigacaoProjetada item in ligacoesProjetadas.Itens)
			{
				// `P0` shows the utilization as a whole percentage, so 0.873 appears as roughly
				// 87%.
				string linha = $"{item.Nome} — {item.Quantidade} un: {item.Resumo} ({item.Aproveitamento:P0})";
				if (item.Passa)
				{
					Explicacao(linha);
				}
				else
				{
					Alerta(linha + " — NÃO PASSA");
				}
				AncoragemVerificada ancoragem = item.Ancoragem;
				// The anchorage button appears only for items that carry an anchorage check; the
				// lambda captures that item's check.
				if (ancoragem != null)
				{
					Botao("Abrir na calculadora de ancoragem", delegate
					{
						JanelaDaAncoragem.AbrirComLigacao(ancoragem.Ligacao, this);
					}, "a planta, os cortes e a memória de cada modo da EN 1992-4 — para conferir ou ajustar à mão");
				}
			}
			// Connection warnings are shown as non-severe alerts.
			foreach (string aviso in ligacoesProjetadas.Avisos)
			{
				Alerta(aviso, grave: false);
			}
		}
		DadosDaFundacaoLivre fundacao = modelo.Opcoes.Fundacao;
		Titulo("Fundação");
		Explicacao("Uma fundação para cada grupo de apoios iguais (os mesmos da base do pilar), com as reações de todos eles. Com chapa de base, a chapa é o \"pilar\" da fundação; com o pilar enterrado, o programa dá quantos metros o perfil desce no concreto (a pressão do concreto nas faces equilibra o momento) e as medidas do bloco — só nos apoios engastados; os rotulados seguem com chapa e chumbadores. Os números do solo vêm do projeto — os padrões são referência, e a sondagem e o engenheiro de fundações é que os confirmam.");
		Escolha("Tipo", Enum.GetValues<TipoDeFundacaoLivre>(), fundacao.Tipo, NomeDaFundacao, delegate(TipoDeFundacaoLivre t)
		{
			MudarFundacao((DadosDaFundacaoLivre x) => x with
			{
				Tipo = t
			});
			// Changing the type also schedules a rebuild, because the fields shown below depend on
			// the type.
			AgendarRemontar();
		}, "", 280.0);
		// `Sapata` and `PilarEmbutido` share the soil fields; `Estacas` asks for the pile type,
		// diameter and soundings; `Nenhuma` shows no fields.
		switch (fundacao.Tipo)
		{
		case TipoDeFundacaoLivre.Sapata:
		case TipoDeFundacaoLivre.PilarEmbutido:
			Numero("Tensão admissível do solo, kN/m²", fundacao.TensaoAdmissivelKPa, delegate(double? v)
			{
				// A null value compares as false, so an empty or non-positive entry is ignored and
				// the previous value stays.
				if (v > 0.0)
				{
					MudarFundacao((DadosDaFundacaoLivre x) => x with
					{
						TensaoAdmissivelKPa = v.Value
					});
				}
			}, "referência: 150 kN/m² (0,15 MPa) — o valor de verdade sai da sondagem", null, 110.0, false, 150.0);
			Numero("Profundidade da base, m", fundacao.ProfundidadeM, delegate(double? v)
			{
				// Depth also accepts zero, unlike the other soil fields.
				if (v >= 0.0)
				{
					MudarFundacao((DadosDaFundacaoLivre x) => x with
					{
						ProfundidadeM = v.Value
					});
				}
			}, "", null, 110.0, false, 1.0);
			Numero("tg δ (atrito da base com o solo)", fundacao.TangenteDoAtrito, delegate(double? v)
			{
				if (v > 0.0)
				{
					MudarFundacao((DadosDaFundacaoLivre x) => x with
					{
						TangenteDoAtrito = v.Value
					});
				}
			}, "referência: 0,40 — confere o deslizamento, (N + P)·tg δ ≥ 1,5·H", null, 110.0, false, 0.4);
			Numero("Peso médio da sapata com o solo, kN/m³", fundacao.PesoEspecificoMedio, delegate(double? v)
			{
				if (v > 0.0)
				{
					MudarFundacao((DadosDaFundacaoLivre x) => x with
					{
						PesoEspecificoMedio = v.Value
					});
				}
			}, "", null, 110.0, false, 20.0);
			break;
		case TipoDeFundacaoLivre.Estacas:
			// The pile name is shown with its first letter in upper case.
			Escolha("Tipo de estaca", Enum.GetValues<TipoDeEstaca>(), fundacao.TipoDeEstaca, (TipoDeEstaca t) => char.ToUpper(EstacaPeloSpt.Nome(t)[0]) + EstacaPeloSpt.Nome(t).Substring(1), delegate(TipoDeEstaca t)
			{
				MudarFundacao((DadosDaFundacaoLivre x) => x with
				{
					TipoDeEstaca = t
				});
			}, "", 200.0);
			Numero("Diâmetro da estaca, m", fundacao.DiametroDaEstacaM, delegate(double? v)
			{
				if (v > 0.0)
				{
					MudarFundacao((DadosDaFundacaoLivre x) => x with
					{
						DiametroDaEstacaM = v.Value
					});
				}
			}, "", null, 110.0, false, 0.3);
			// `MudarFundacao` is passed so that edits in the sounding table are written to the
			// same foundation data.
			MontarSondagemLivre(fundacao, MudarFundacao);
			break;
		}
		// The concrete grade, the data check and the sizing run only when a foundation type is
		// chosen.
		if (fundacao.Tipo != TipoDeFundacaoLivre.Nenhuma)
		{
			Escolha("Concreto", ConcreteGrade.Catalogo, fundacao.Concreto, (ConcreteGrade x) => x.Nome, delegate(ConcreteGrade x)
			{
				MudarFundacao((DadosDaFundacaoLivre y) => y with
				{
					Concreto = x
				});
			}, "", 120.0);
			// A non-null problem text means the foundation data is invalid; the alert is shown and
			// sizing stops there.
			string problema = fundacao.Problema();
			if (problema != null)
			{
				Alerta(problema);
				return;
			}
			if (calculo == null)
			{
				Explicacao("A fundação sai das reações do cálculo (F5).");
				return;
			}
			// The foundations are sized from the reactions in the current calculation.
			IReadOnlyList<FundacaoDoApoioLivre> fundacoes = FundacaoDaEstruturaLivre.Dimensionar(calculo);
			if (fundacoes.Count == 0)
			{
				Explicacao("Nenhum apoio com pilar de aço chegando nele.");
			}
			foreach (FundacaoDoApoioLivre apoio in fundacoes)
			{
				string linha = $"{apoio.Nome} — {apoio.Quantidade} un: {apoio.Resumo} ({apoio.Verificacao.Aproveitamento:P0})";
				if (apoio.Passa)
				{
					Explicacao(linha);
				}
				else
				{
					Alerta(linha + " — NÃO PASSA");
				}
				// Only the first two warnings of each support are shown.
				foreach (string aviso in apoio.Verificacao.Avisos.Take(2))
				{
					Alerta(aviso, grave: false);
				}
			}
		}
	}

}

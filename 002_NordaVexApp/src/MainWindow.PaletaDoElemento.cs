using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using NordaVex.App.Editing;
using NordaVex.App.Dialogs;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Point = System.Windows.Point;
using EspecieDoElemento = NordaVex.Core.Building.ElementKind;
namespace NordaVex.App;
public partial class MainWindow : Window
{
    void ComponenteEscolhido(object? sender, RoutedEventArgs e)
    {
        if (ListaDeComponentes.SelectedItem is not ComponenteVm sel)
        {
            return;
        }

        // The type is adopted before the command runs, so the tool that starts already draws the
        // chosen type.
        AdotarTipo(sel.Tipo.Especie, sel.Tipo);

        // Openings are split by height: above 1.90 the door tool is used, otherwise the window
        // tool. A run with no known layer falls back to conduit, and any kind not listed starts
        // the slab tool.
        var comando = sel.Tipo.Especie switch
        {
            EspecieDoElemento.Parede => AppCommand.Parede,
            EspecieDoElemento.Pilar => AppCommand.Pilar,
            EspecieDoElemento.Viga => AppCommand.Viga,
            EspecieDoElemento.Esquadria
                => sel.Tipo.AlturaM > 1.90 ? AppCommand.Porta : AppCommand.Janela,
            EspecieDoElemento.Tesoura => AppCommand.Tesoura,
            EspecieDoElemento.Terca => AppCommand.Terca,
            EspecieDoElemento.Estaca => AppCommand.Estaca,
            // Bloco carrega o próprio SymbolKind em Tipo.Simbolo, então a
            // ferramenta certa sai dele sem adivinhar pelo nome.
            // Interruptor é as cinco variações juntas, nunca uma ferramenta por gangue.
            EspecieDoElemento.Ponto => ComandoDoSimbolo(sel.Tipo.Simbolo),
            // Cada ferramenta de trecho carrega a própria camada, então o clique
            // cai em FLEX-GAS, FLEX-REDE ou FLEX-HIDRAULICA já pela ferramenta.
            EspecieDoElemento.Rede
                => sel.Tipo.Camada == "FLEX-GAS"
                    ? AppCommand.RedeDeGas
                    : sel.Tipo.Camada == "FLEX-REDE"
                        ? AppCommand.Cabeamento
                        : sel.Tipo.Camada == "FLEX-HIDRAULICA"
                            ? AppCommand.RedeHidraulica
                            : AppCommand.Eletroduto,
            _ => AppCommand.Laje,
        };

        ExecutarComando(comando);
    }

    // Cada família de símbolo tem a própria ferramenta.
    static AppCommand ComandoDoSimbolo(SymbolKind simbolo) => simbolo switch
    {
        SymbolKind.LuzTeto or SymbolKind.LuzParede
            or SymbolKind.Spot or SymbolKind.LuminariaFluorescente => AppCommand.PontoDeLuz,
        SymbolKind.InterruptorSimples or SymbolKind.InterruptorParalelo
            or SymbolKind.InterruptorDuplo or SymbolKind.InterruptorTriplo
            or SymbolKind.InterruptorIntermediario => AppCommand.Interruptor,
        SymbolKind.PontoDeAr or SymbolKind.CondensadoraDeAr => AppCommand.PontoDeAr,
        SymbolKind.PontoDeGas or SymbolKind.MedidorDeGas => AppCommand.PontoDeGas,
        SymbolKind.PontoHidraulico => AppCommand.Aparelho,
        SymbolKind.PontoDeDados or SymbolKind.PontoDeTv
            or SymbolKind.RackDeRede or SymbolKind.PontoWifi => AppCommand.PontoDeLogica,
        SymbolKind.SensorDeAlarme or SymbolKind.CameraCftv
            or SymbolKind.Interfone => AppCommand.PontoDeSeguranca,
        SymbolKind.ModuloDeAutomacao or SymbolKind.CentralDeAutomacao or SymbolKind.SensorDePresenca
            or SymbolKind.MotorDeCortina => AppCommand.PontoDeAutomacao,
        _ => AppCommand.Tomada,
    };

    void AtualizarPaletaDoElemento() => AtualizarPaletaDePropriedades();

    // Monta a caixa Elemento a partir da seleção: 0 = caixa escondida, 1 =
    // tipo + geometria + composição, N = só o tipo válido para todos.
    void PreencherSecaoDoElemento(List<BuildingElement> elementos, bool antesDeColocar)
    {
        // An empty selection hides the whole section and shows no message.
        if (elementos.Count == 0)
        {
            MostrarSecoesDoPainel(false, false, false, null);
            return;
        }

        // Comparing runtime types rejects a selection that mixes, say, walls and beams, even
        // though the fields below are built only from elements[0].
        if (elementos.Select(e => e.GetType()).Distinct().Count() > 1)
        {
            MostrarSecoesDoPainel(false, false, false, "A seleção mistura espécies diferentes do modelo.");
            return;
        }

        // The third flag is false before placing because the composition list only makes sense
        // once the element exists.
        MostrarSecoesDoPainel(true, true, !antesDeColocar, null);
        BuildingElement unico = elementos[0];
        double mpd = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);

        if (antesDeColocar)
        {
            ElemTitulo.Text = $"{Nome(unico.Tipo.Especie)} nova — {unico.Tipo.Nome}";
            ElemResumo.Text = "O que vai ser desenhado no próximo clique. "
                + "Estes campos não entram no desfazer: nada foi colocado ainda.";
        }
        else if (elementos.Count == 1)
        {
            ElemTitulo.Text = unico.Tipo.Nome;
            ElemResumo.Text = unico.Resumo(mpd) + "\nPavimento: " + unico.Pavimento;
        }
        else
        {
            ElemTitulo.Text = $"{elementos.Count} {Nome(unico.Tipo.Especie)}(s) selecionados";
            ElemResumo.Text = "";
        }

        // Antes de colocar, a mudança não passa pelo modelo nem pelo desfazer:
        // só remonta a barra de opções e repinta.
        Action<string, Action> aplicar = antesDeColocar
            ? (_, mudanca) => { mudanca(); MontarBarraDeOpcoes(); CanvasView.InvalidateVisual(); }
            : AlterarModelo;

        // Os controles se preenchem em silêncio, para que o preenchimento não
        // grave de volta o que o modelo acabou de dizer.
        _preenchendoElemento = true;
        // The flag is reset in finally, so an exception while the fields are being built cannot
        // leave every handler muted.
        try
        {
            MontarSeletorDeTipo(elementos, antesDeColocar);
            MontarCamposDeInstancia(elementos, aplicar);
        }
        finally { _preenchendoElemento = false; }

        // Composition lines appear only for a single placed element. A multiple selection sends
        // the user to the full takeoff instead.
        if (elementos.Count == 1 && !antesDeColocar)
        {
            List<QuantityItem> itens = ItensDoElemento(unico);
            ElemComposicoes.ItemsSource = itens
                .Select(i => new LinhaDeComposicaoVm
                {
                    ComposicaoId = i.ComposicaoId,
                    Descricao = i.Descricao,
                    Quantidade = MeasurementUnits.Formatar(i.Quantidade) + " " + i.Sigla,
                })
                .ToList();
            ElemRodape.Text = itens.Count == 0
                ? "Este tipo não tem composição amarrada, então ele desenha e mede, "
                    + "mas sai sem preço. Um id inventado produziria orçamento errado "
                    + "com cara de certo."
                : "Quantidades na unidade do desenho ("
                    + MeasurementUnits.Sigla(_ultimaUnidade) + "). O quantitativo "
                    + "completo, já com preço, sai em QUANTIMODELO (QM).";
        }
        else
        {
            ElemComposicoes.ItemsSource = null;
            ElemRodape.Text = antesDeColocar
                ? "As composições aparecem depois de o elemento existir — antes do "
                    + "clique não há comprimento nem área para medir."
                : "Seleção múltipla — o quantitativo completo, já com preço, sai em "
                    + "QUANTIMODELO (QM).";
        }
    }

    void MontarSeletorDeTipo(List<BuildingElement> elementos, bool antesDeColocar = false)
    {
        EspecieDoElemento especie = elementos[0].Tipo.Especie;
        List<ElementType> tiposDaEspecie = antesDeColocar
            ? TiposParaEscolher(especie, elementos[0].Tipo)
            : Modelo.Tipos.Values
                .Where(t => t.Especie == especie)
                .OrderBy(t => t.Nome)
                .ToList();
        // Types that are not in the list, such as a type outside the pre-placement choices, are
        // appended so the current type can still be shown as selected.
        foreach (BuildingElement el in elementos)
        {
            if (!tiposDaEspecie.Any(t => t.Id == el.Tipo.Id))
            {
                tiposDaEspecie.Add(el.Tipo);
            }
        }

        ElemTipoCombo.ItemsSource = tiposDaEspecie;
        ElemTipoCombo.DisplayMemberPath = nameof(ElementType.Nome);

        // When the selection mixes types the combo is left empty instead of showing one element's
        // type as if it were everyone's.
        bool mesmoTipo = elementos.Select(e => e.Tipo.Id).Distinct().Count() == 1;
        ElemTipoCombo.SelectedItem = mesmoTipo
            ? tiposDaEspecie.FirstOrDefault(t => t.Id == elementos[0].Tipo.Id)
            : null;
    }

    void ElemTipoMudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while the panel is filling itself, and any change made
        // when no model is loaded.
        if (_preenchendoElemento || Modelo == null)
        {
            return;
        }

        if (ElemTipoCombo.SelectedItem is not ElementType novoTipo)
        {
            return;
        }

        // Nenhum elemento selecionado com ferramenta de colocar na mão é o
        // engenheiro escolhendo o tipo do que vai colocar, e o próximo clique já
        // sai no certo.
        List<BuildingElement> elementos = ElementosDaSelecao();
        if (elementos.Count == 0)
        {
            if (_barraEspecie is { } especie)
            {
                AdotarTipo(especie, novoTipo);
            }
            return;
        }
        // Re aplicar o mesmo tipo, o que acontece ao repreencher o painel da
        // seleção, não é mudança nenhuma e não pode virar uma entrada nova do
        // desfazer.
        if (elementos.All(el => el.Tipo.Id == novoTipo.Id))
        {
            return;
        }
        AlterarModelo("Trocar tipo", () =>
        {
            foreach (BuildingElement el in elementos)
            {
                el.Tipo = novoTipo;
            }
        });
    }

    // Abre o catálogo de tipos no tipo em uso; o tipo escolhido entra no
    // modelo e passa a valer para toda a seleção.
    void ElemEditarTipoClick(object sender, RoutedEventArgs e)
    {
        List<BuildingElement> elementos = ElementosDaSelecao();
        if (elementos.Count == 0 || Modelo == null)
        {
            return;
        }
        BuildingElement exemplo = elementos[0];
        ElementType? escolhido = GerenciadorDeTipos.Abrir(
            this, exemplo.Tipo.Especie, exemplo.Tipo, Modelo,
            (exemplo as OpeningElement)?.EhPorta);
        if (escolhido == null)
        {
            return;
        }
        // The chosen type is stored in the model by Id before the change runs, replacing any entry
        // with the same Id. This storing is not part of the undo step.
        Modelo.Tipos[escolhido.Id] = escolhido;
        AlterarModelo("Trocar tipo", () =>
        {
            foreach (BuildingElement el in elementos)
            {
                el.Tipo = escolhido;
            }
        });
    }

    // Um campo por CampoDeElemento devolvido por CamposDoElemento.De, cada
    // um com rótulo e dica. Acrescentar um campo é acrescentar uma linha
    // nessa lista, o painel acha sozinho.
    //
    // `aplicar` decide o que a mudança faz: com elementos colocados, ela
    // entra no desfazer; antes de colocar, vale para o próximo clique.
    void MontarCamposDeInstancia(IReadOnlyList<BuildingElement> elementos,
        Action<string, Action> aplicar)
    {
        // The grid is rebuilt from scratch on every fill. The old controls and their handlers are
        // dropped along with the old selection.
        ElemCampos.Children.Clear();
        ElemCampos.RowDefinitions.Clear();
        ElemCampos.ColumnDefinitions.Clear();
        ElemCampos.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 96 });
        ElemCampos.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int linha = 0;
        // The field list comes only from the first element. Running the same-type check in
        // PreencherSecaoDoElemento first ensures these fields fit the whole selection.
        foreach (CampoDeElemento campo in CamposDoElemento.De(elementos[0]))
        {
            ElemCampos.RowDefinitions.Add(
                new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            switch (campo)
            {
                case CampoNumerico num:
                    {
                        System.Windows.Controls.TextBox caixa = CampoNumero(
                            ValorComum(elementos.Select(num.Ler)));
                        if (num.Dica.Length > 0)
                        {
                            caixa.ToolTip = num.Dica;
                        }
                        caixa.LostFocus += (_, _) =>
                        {
                            double? v = ValorDigitado(caixa);
                            // An empty or unreadable entry returns null and is ignored, so
                            // clearing the box never sets zero. The 1e-6 tolerance keeps a value
                            // that only reformats, such as 2.5 shown as "2,5", from becoming a new
                            // undo entry.
                            if (v is not { } valor || elementos.All(el => Math.Abs(num.Ler(el) - valor) < 1e-6))
                            {
                                return;
                            }
                            aplicar("Alterar " + num.Rotulo.ToLower(),
                                () => { foreach (var el in elementos) num.Aplicar(el, valor); });
                        };
                        RotularCampo(ElemCampos, linha++, num.Rotulo, caixa);
                        break;
                    }
                case CampoDeTextoLivre txt:
                    {
                        List<string> valoresTxt = [.. elementos.Select(txt.Ler).Distinct()];
                        string original = valoresTxt.Count == 1 ? valoresTxt[0] : "";
                        var caixa = new System.Windows.Controls.TextBox
                        {
                            Text = original,
                            Margin = new Thickness(4, 3, 0, 3),
                        };
                        if (txt.Dica.Length > 0)
                        {
                            caixa.ToolTip = txt.Dica;
                        }
                        caixa.LostFocus += (_, _) =>
                        {
                            string digitado = caixa.Text.Trim();
                            // Comparing with the original text stops a plain focus pass from
                            // writing. For a mixed selection the original is "", so leaving the
                            // box empty writes nothing, and any other text is applied to every
                            // element.
                            if (digitado == original
                                || elementos.All(el => Equals(txt.Ler(el), digitado)))
                            {
                                return;
                            }
                            aplicar("Alterar " + txt.Rotulo.ToLower(),
                                () => { foreach (var el in elementos) txt.Aplicar(el, digitado); });
                        };
                        RotularCampo(ElemCampos, linha++, txt.Rotulo, caixa);
                        break;
                    }
                case CampoDeEscolha esc:
                    {
                        var combo = new System.Windows.Controls.ComboBox
                        {
                            Margin = new Thickness(4, 3, 0, 3),
                            ItemsSource = esc.Opcoes,
                        };
                        if (esc.Dica.Length > 0)
                        {
                            combo.ToolTip = esc.Dica;
                        }
                        List<string> valoresEsc = [.. elementos.Select(esc.Ler).Distinct()];
                        combo.SelectedItem = valoresEsc.Count == 1 ? valoresEsc[0] : null;
                        combo.SelectionChanged += (_, _) =>
                        {
                            // The combos are filled while _preenchendoElemento is set, so setting
                            // SelectedItem during the fill does not write back to the model.
                            if (_preenchendoElemento
                                || combo.SelectedItem is not string novaEscolha
                                || elementos.All(el => Equals(esc.Ler(el), novaEscolha)))
                            {
                                return;
                            }
                            aplicar("Alterar " + esc.Rotulo.ToLower(),
                                () => { foreach (var el in elementos) esc.Aplicar(el, novaEscolha); });
                        };
                        RotularCampo(ElemCampos, linha++, esc.Rotulo, combo);
                        break;
                    }
                case CampoMarcavel liga:
                    {
                        var caixa = new System.Windows.Controls.CheckBox
                        {
                            Content = liga.Rotulo,
                            Margin = new Thickness(4, 3, 0, 3),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsChecked = liga.Ler(elementos[0]),
                        };
                        caixa.Click += (_, _) =>
                        {
                            if (caixa.IsChecked is not { } novoValor
                                || elementos.All(el => Equals(liga.Ler(el), novoValor)))
                            {
                                return;
                            }
                            // The undo label is chosen from the inverse of the new value:
                            // unchecking reads "Pôr 1ª demão" and checking reads "Tirar 1ª demão".
                            // Whoever relies on these labels should follow this mapping, not the
                            // checkbox text.
                            aplicar(!novoValor ? "Pôr 1ª demão" : "Tirar 1ª demão",
                                () => { foreach (var el in elementos) liga.Aplicar(el, novoValor); });
                        };
                        System.Windows.Controls.Grid.SetRow(caixa, linha);
                        System.Windows.Controls.Grid.SetColumn(caixa, 1);
                        ElemCampos.Children.Add(caixa);
                        linha++;
                        break;
                    }
            }
        }

        // Vãos moram na parede que os hospeda, então o pavimento deles não se
        // troca aqui.
        if (elementos[0] is not OpeningElement)
        {
            CampoPavimento(elementos, aplicar, ref linha);
        }
    }

    // Só oferece os pavimentos da obra; se o nome escolhido não achar
    // pavimento, o elemento só troca o nome, ver BuildingModel.BuscarPavimento.
    void CampoPavimento(IReadOnlyList<BuildingElement> elementos,
        Action<string, Action> aplicar, ref int linha)
    {
        ElemCampos.RowDefinitions.Add(
            new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        var combo = new System.Windows.Controls.ComboBox
        {
            Margin = new Thickness(4, 3, 0, 3),
            ItemsSource = Modelo.Pavimentos.Select(p => p.Nome).ToList(),
        };
        // When the floors disagree the combo is left empty. Picking any floor then moves the whole
        // selection to it.
        bool mesmo = elementos.Select(el => el.Pavimento).Distinct().Count() == 1;
        combo.SelectedItem = mesmo ? elementos[0].Pavimento : null;
        combo.SelectionChanged += (_, _) =>
        {
            if (_preenchendoElemento
                || combo.SelectedItem is not string novoPavimento)
            {
                return;
            }
            // The floor lookup runs inside the change, so redo resolves it again against the
            // current floors. If a floor is found, the model moves the element; otherwise only the
            // name changes.
            aplicar("Trocar pavimento", () =>
            {
                Level? alvo = Modelo.BuscarPavimento(novoPavimento);
                foreach (BuildingElement el in elementos)
                {
                    if (alvo != null)
                    {
                        Modelo.MoverParaPavimento(el, alvo);
                    }
                    else
                    {
                        el.Pavimento = novoPavimento;
                    }
                }
            });
        };
        RotularCampo(ElemCampos, linha++, "Pavimento", combo);
    }

    // Devolve null quando os elementos já divergem, em vez do valor de um deles
    // como se fosse o de todos.
    static double? ValorComum(IEnumerable<double> valores)
    {
        List<double> distintos = [.. valores.Distinct()];
        return distintos.Count == 1 ? distintos[0] : null;
    }

    static System.Windows.Controls.TextBox CampoNumero(double? valor)
    {
        System.Windows.Controls.TextBox caixa = new()
        {
            Text = valor?.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) ?? "",
            Margin = new Thickness(4, 3, 0, 3),
        };
        return caixa;
    }

    static double? ValorDigitado(System.Windows.Controls.TextBox caixa)
    {
        string texto = caixa.Text.Trim();
        if (texto.Length == 0)
        {
            return null;
        }
        // The comma is turned into a point and the text is parsed with the invariant culture, so
        // both "2,5" and "2.5" give 2.5. A number with thousand separators, such as "1.234,5",
        // becomes "1.234.5" and fails, returning null.
        return double.TryParse(texto.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double n)
            ? n : null;
    }

    // Par rótulo + campo na grade da caixa Elemento.
    static void RotularCampo(System.Windows.Controls.Grid grade, int linha,
        string texto, FrameworkElement campo)
    {
        var rotulo = new System.Windows.Controls.TextBlock
        {
            Text = texto,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 3, 8, 3),
            MinWidth = 96,
        };
        // O rótulo é construído em código, então a cor vem do recurso TextoDestaque por referência.
        rotulo.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextoDestaque");
        System.Windows.Controls.Grid.SetRow(rotulo, linha);
        System.Windows.Controls.Grid.SetColumn(rotulo, 0);
        grade.Children.Add(rotulo);

        System.Windows.Controls.Grid.SetRow(campo, linha);
        System.Windows.Controls.Grid.SetColumn(campo, 1);
        grade.Children.Add(campo);
    }

    // O pavimento do elemento, pelo nome que ele carrega, cai no pavimento atual
    // da obra se o nome sumiu, e nunca como null.
    Level PavimentoDe(BuildingElement elemento) =>
        Modelo?.Pavimentos
            .FirstOrDefault(p => string.Equals(p.Nome, elemento.Pavimento, StringComparison.OrdinalIgnoreCase))
        ?? Modelo?.PavimentoAtual
        ?? new Level { Nome = "Térreo" };

    List<QuantityItem> ItensDoElemento(BuildingElement elemento)
    {
        if (Modelo is null)
        {
            return [];
        }
        // Levanta o elemento numa folha à parte, com o pavimento dele. Um vão é
        // medido contra a parede que o hospeda, então vai junto uma cópia da
        // parede e só as composições do vão ficam.
        var folha = new BuildingModel();
        Level pavimento = PavimentoDe(elemento);
        folha.GarantirPavimento(pavimento.Nome, pavimento.CotaM,
           pavimento.PeDireitoM);
        if (elemento is OpeningElement vao)
        {
            // A wall opening has no host reference of its own, so the host is found by scanning
            // every wall for an opening with the same Id. With no host there is nothing to measure
            // against, and the list comes back empty.
            WallElement hospedeiro = Modelo.Elementos.OfType<WallElement>()
                .FirstOrDefault(parede => parede.Vaos.Any(v => v.Id == vao.Id));
            if (hospedeiro == null)
            {
                return [];
            }
            // The copied wall keeps the host's type, height and endpoints so the opening is
            // measured in the same geometry, but it carries only this one opening, so the other
            // openings in the host do not change the result.
            var isolada = new WallElement
            {
                Tipo = hospedeiro.Tipo,
                Pavimento = pavimento.Nome,
                AlturaM = hospedeiro.AlturaM,
                Inicio = hospedeiro.Inicio,
                Fim = hospedeiro.Fim,
            };
            isolada.Vaos.Add(vao);
            folha.Acrescentar(isolada);
            // Only items whose composition id appears in the opening type's layers are kept, so
            // the wall's own items drop out. For example, a wall with plaster and brick plus a
            // door with a frame returns only the frame line.
            HashSet<string> idsDoVao = [.. vao.Tipo.Camadas.Select(c => c.ComposicaoId)];
            return ModelTakeoff.Levantar(folha, _ultimaUnidade)
                .Where(i => idsDoVao.Contains(i.ComposicaoId)).ToList();
        }
        // The element's floor name is rewritten to the resolved floor before takeoff, so a name
        // that no longer matches any floor, or differs only in case, is measured on the fallback
        // floor; the live element's original name and floor id are restored once the takeoff is
        // done.
        (string pavimentoOriginal, Guid idOriginal) = (elemento.Pavimento, elemento.PavimentoId);
        elemento.Pavimento = pavimento.Nome;
        try
        {
            folha.Acrescentar(elemento);
            return ModelTakeoff.Levantar(folha, _ultimaUnidade);
        }
        finally { (elemento.Pavimento, elemento.PavimentoId) = (pavimentoOriginal, idOriginal); }
    }
}

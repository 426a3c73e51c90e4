using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Palettes;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Plugins;

namespace NordaVex.App;

/// <summary>A janela principal: cabeçalho, faixa de opções e paletas de propriedades.</summary>
public partial class MainWindow : Window
{
    private void DividirCircuitosAutomatico()
    {
        if (!PodeModelar())
            return;
        var divisao = DivisaoDeCircuitos.Propor(Modelo, 127, TolerânciaPixels, 16d);
        // With no circuits proposed, Avisos is expected to hold the reason in its first entry.
        if (divisao.Circuitos.Count == 0)
        {
            Registrar($"DIVIDIR CIRCUITOS: {divisao.Avisos[0]}");
            return;
        }
        // Rodando linhas de comando, o relatório abriria um diálogo no meio do lote.
        if (RodandoLinhas)
        {
            AlterarModelo("Dividir em circuitos", () => DivisaoDeCircuitos.Aplicar(Modelo, divisao));
            Registrar($"Divisão: {divisao.Circuitos.Count} circuito(s) criado(s).");
            return;
        }
        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine($"DIVISÃO EM CIRCUITOS — NBR 5410:2004, 4.2.5.5 e 9.5.3");
        relatorio.AppendLine();
        // Numbering continues after the highest existing circuit number, not the count: with
        // circuits 1, 2 and 5 present, the new ones are listed from C6.
        int n = Modelo.Circuitos.Count == 0 ? 1 : Modelo.Circuitos.Max(c => c.Numero) + 1;
        foreach (var c in divisao.Circuitos)
            relatorio.AppendLine($"C{n++} — {c.Nome}: {c.Pontos.Count} ponto(s), {c.PotenciaVA:0} VA, IB {c.CorrenteA:0.0} A → {c.SecaoMm2:0.#} mm², disjuntor {c.DisjuntorA} A");
        relatorio.AppendLine();
        relatorio.AppendLine($"{divisao.Circuitos.Count} circuito(s) novo(s) para {divisao.Circuitos.Sum(c => c.Pontos.Count)} ponto(s).");
        if (divisao.PontosJaEmCircuito > 0)
            relatorio.AppendLine($"{divisao.PontosJaEmCircuito} ponto(s) já estavam em circuito e não foram tocados.");
        relatorio.AppendLine();
        foreach (var aviso in divisao.Avisos)
            relatorio.AppendLine($"• {aviso}");
        relatorio.AppendLine();
        relatorio.AppendLine("Seção e disjuntor saem das Tabelas 36 e 47 (método B1, PVC 70 °C, 30 °C, circuito sozinho no eletroduto) e a queda de tensão só se confere depois do traçado do eletroduto (QUADRODECARGAS). Responsabilidade técnica de quem assina.");
        Dialogos.Relatorio(this, "Divisão em circuitos", relatorio.ToString(), TomDoAviso.Informacao,
            confirmar: true, sim: "Continuar", nao: "Cancelar");
        // Cancelling here keeps the report already shown but leaves the model untouched.
        if (!Dialogos.Confirmar(this, $"Criar os {divisao.Circuitos.Count} circuito(s) e ligar os pontos a eles?\n\nUm Ctrl+Z desfaz tudo.", "Divisão em circuitos",
                sim: "Criar", nao: "Só o relatório"))
            return;
        int criados = 0;
        // The whole split goes through one AlterarModelo call, so a single undo reverts every
        // circuit created.
        AlterarModelo("Dividir em circuitos", () => criados = DivisaoDeCircuitos.Aplicar(Modelo, divisao));
        Registrar($"Divisão: {criados} circuito(s) criado(s). Confira em CIRCUITOS e trace os eletrodutos.");
    }

    internal void PrevisaoEletricaDeTeste() => MostrarPrevisaoEletrica();

    internal string HistoricoDeTeste => HistoricoBox.Text + InfoText.Text;

    internal void SugerirEletrodutosDeTeste() => SugerirEletrodutos();

    /// <summary>O comando DIVISAODECIRCUITOS, sem diálogo: para os testes.</summary>
    internal int DividirCircuitosDeTeste()
    {
        var divisao = DivisaoDeCircuitos.Propor(Modelo, 127, TolerânciaPixels, 16d);
        int criados = 0;
        AlterarModelo("Dividir em circuitos", () => criados = DivisaoDeCircuitos.Aplicar(Modelo, divisao));
        return criados;
    }

    internal void LuminotecnicoDeTeste() => MostrarLuminotecnico();

    /// <summary>O lançamento da previsão elétrica, sem diálogo: para os testes.</summary>
    internal int LancarPrevisaoDeTeste()
    {
        var ambientes = AmbientesNomeados();
        var itens = PrevisaoEletrica.Prever(ambientes.Select(a => a.Item2).ToList(), LancadosNoAmbiente);
        return LancarPrevisao(ambientes, itens);
    }

    internal (int Novos, int Ligados) LancadosDeTeste(string ambiente) => LancadosNoAmbiente(ambiente);

    /// <summary>O comando da camada pela paleta: troca o que está selecionado (um ChangePropertiesCommand,
    /// desfazível); sem seleção, é a camada dos próximos objetos.</summary>
    internal void EscolherCamada(Layer camada)
    {
        if (_session == null) return;
        // With a selection the change goes through the undo stack; without one only the session
        // default changes, which undo does not revert.
        if (_session.Selection.Count > 0)
            AplicarPropriedades(new ChangePropertiesCommand(_session.Selection, camada: camada));
        else
            DefinirCamadaAtual(camada);
    }

    /// <summary>Torna a camada a atual (em que entram os próximos objetos) — o desfazer NÃO desfaz a
    /// camada, e os objetos já desenhados continuam na camada em que foram feitos.</summary>
    internal void DefinirCamadaAtual(Layer camada)
    {
        if (_session == null) return;
        // A locked layer is refused as the current layer; the palette is still refreshed so the
        // selector returns to the layer that stays active.
        if (camada.IsLocked)
        {
            Registrar($"A camada \"{camada.Name}\" está travada — destrave-a antes de desenhar nela.");
            AtualizarPaletaDePropriedades();
            return;
        }
        _session.ActiveLayer = camada;
        // Exactly one layer view model is flagged current, matched by reference to the chosen
        // layer.
        foreach (var v in _layers)
            v.EhAtual = v.Camada == camada;
        Registrar(camada.IsVisible
            ? $"Camada atual: {camada.Name}. Os objetos novos entram nela."
            : $"Camada atual: {camada.Name} — ela está DESLIGADA: o que você desenhar não vai aparecer até ligá-la.");
        AtualizarPaletaDePropriedades();
    }

    /// <summary>O comando da COR pela paleta: na seleção, um ChangePropertiesCommand (desfazível);
    /// sem seleção, é a cor dos próximos objetos ("PorCamada" = a própria camada).</summary>
    internal void EscolherCor(ColorRgb? cor)
    {
        if (_session == null) return;
        if (_session.Selection.Count > 0)
            AplicarPropriedades(new ChangePropertiesCommand(_session.Selection, cor: new ChangePropertiesCommand.Campo<ColorRgb?>(cor)));
        else
        {
            _session.CorAtual = cor;
            Registrar("Cor dos próximos objetos: " + (cor.HasValue ? SeletorDeCor.NomeDe(cor.Value) : "PorCamada") + ".");
            AtualizarPaletaDePropriedades();
        }
    }

    /// <summary>O comando da ESPESSURA pela paleta (mesma regra da cor); null = PorCamada.</summary>
    internal void EscolherEspessura(double? mm)
    {
        if (_session == null) return;
        if (_session.Selection.Count > 0)
            AplicarPropriedades(new ChangePropertiesCommand(_session.Selection, espessura: new ChangePropertiesCommand.Campo<double?>(mm)));
        else
        {
            _session.EspessuraAtual = mm;
            Registrar("Espessura dos próximos objetos: " + (mm.HasValue ? SeletoresDePropriedade.Formatar(mm.Value) : "PorCamada") + ".");
            AtualizarPaletaDePropriedades();
        }
    }

    /// <summary>O comando do TIPO DE LINHA pela paleta (mesma regra da cor); null = PorCamada.</summary>
    internal void EscolherTipoDeLinha(string? nome)
    {
        if (_session == null) return;
        if (_session.Selection.Count > 0)
            AplicarPropriedades(new ChangePropertiesCommand(_session.Selection, tipoDeLinha: new ChangePropertiesCommand.Campo<string>(nome)));
        else
        {
            _session.TipoDeLinhaAtual = nome;
            Registrar("Tipo de linha dos próximos objetos: " + (nome ?? "PorCamada") + ".");
            AtualizarPaletaDePropriedades();
        }
    }

    /// <summary>A cor que está valendo (do objeto selecionado, ou dos próximos), e o seletor do próprio app.</summary>
    private void EscolherOutraCor()
    {
        if (_session == null) return;
        bool comSelecao = _session.Selection.Count > 0;
        // The value shown as current is the first selected object's override colour, falling back
        // to its layer's colour; with nothing selected, the next-object colour or the active
        // layer's.
        var atual = comSelecao
            ? (_session.Selection[0].OverrideColor ?? _session.Selection[0].Layer.Color)
            : (_session.CorAtual ?? _session.ActiveLayer.Color);
        var escolhida = SeletorDeCor.Escolher(this, atual, _ui.FundoClaro,
            titulo: comSelecao ? "Cor do objeto" : "Cor dos próximos objetos");
        if (escolhida == null)
        {
            // Cancelling the picker still refreshes the palette so the "Mais cores…" item does not
            // stay selected.
            AtualizarPaletaDePropriedades(); // tira a marcação de "Mais cores…"
            return;
        }
        EscolherCor(escolhida);
    }

    /// <summary>Aplica o comando à seleção pela pilha DESFAZER, registra e reabastece a paleta
    /// (os tipos/camadas/cores podem ter mudado).</summary>
    private void AplicarPropriedades(ChangePropertiesCommand comando)
    {
        // _session is not null here because every caller returns early when it is null.
        _session!.Run(comando);
        AtualizarTitulo();
        Registrar(comando.Description);
        AtualizarPaletaDePropriedades();
    }

    /// <summary>Liga os quatro seletores de um jogo (camada, cor, tipo de linha, espessura) aos comandos
    /// da paleta; enquanto eles são preenchidos, as trocas de seleção não viram comandos.</summary>
    private void LigarSeletores(JogoDeSeletores jogo)
    {
        if (jogo.Camada is { } camada)
        {
            Preparar(camada, "ItemDeCamada");
            camada.SelectionChanged += (_, _) =>
            {
                if (!_preenchendoPropriedades && camada.SelectedItem is LayerVm c)
                    EscolherCamada(c.Camada);
            };
        }
        if (jogo.Cor is { } cor)
        {
            Preparar(cor, "ItemDeCor");
            cor.SelectionChanged += (_, _) =>
            {
                if (_preenchendoPropriedades || cor.SelectedItem is not CorVm c)
                    return;
                if (c.Nome == "Mais cores…")
                {
                    EscolherOutraCor();
                    return;
                }
                // The "PorCamada" item maps to null, which means "use the layer's colour".
                ColorRgb? escolhida = c.Nome == "PorCamada" ? null : c.Cor;
                EscolherCor(escolhida);
            };
        }
        if (jogo.TipoDeLinha is { } tipo)
        {
            Preparar(tipo, "ItemDeTipoDeLinha");
            tipo.SelectionChanged += (_, _) =>
            {
                if (!_preenchendoPropriedades && tipo.SelectedItem is TipoDeLinhaVm c)
                    EscolherTipoDeLinha(c.Valor);
            };
        }
        if (jogo.Espessura is { } espessura)
        {
            Preparar(espessura, "ItemDeEspessura");
            espessura.SelectionChanged += (_, _) =>
            {
                if (!_preenchendoPropriedades && espessura.SelectedItem is EspessuraVm c)
                    EscolherEspessura(c.Valor);
            };
        }

        void Preparar(ComboBox caixa, string modelo)
        {
            caixa.SetResourceReference(ItemsControl.ItemTemplateProperty, modelo);
            // The ComboBoxes must not follow a shared current item, otherwise the palette and
            // ribbon selectors bound to the same _layers would move each other.
            caixa.IsSynchronizedWithCurrentItem = false;
            caixa.MaxDropDownHeight = 420;
        }
    }

    /// <summary>Preenche os seletores com a seleção (ou, sem ela, com o que vale para os próximos
    /// objetos); quando a seleção mistura valores, o seletor fica em branco.</summary>
    private void PreencherSeletores(JogoDeSeletores jogo)
    {
        if (_session == null) return;
        var selecao = _session.Selection;
        bool comSelecao = selecao.Count > 0;
        var camadaBase = comSelecao ? selecao[0].Layer : _session.ActiveLayer;
        // The previous flag value is saved and restored instead of reset to false, so a fill
        // nested inside another fill does not re-enable the SelectionChanged handlers too early.
        bool antes = _preenchendoPropriedades;
        // Setting SelectedItem or ItemsSource below raises SelectionChanged; with this flag up the
        // handlers in LigarSeletores ignore it, so refilling never turns into a
        // ChangePropertiesCommand.
        _preenchendoPropriedades = true;
        try
        {
            if (jogo.Camada is { } caixaCamada)
            {
                // The layer list is assigned only when it changes, so the shared _layers
                // collection is not reattached on every refresh.
                if (caixaCamada.ItemsSource != _layers)
                    caixaCamada.ItemsSource = _layers;
                var (unica, mostrada) = comSelecao ? Igual(selecao.Select(e => e.Layer)) : (true, _session.ActiveLayer);
                // Mixed layers leave the box blank (null) instead of showing the first object's
                // layer.
                caixaCamada.SelectedItem = unica ? _layers.FirstOrDefault(v => v.Camada == mostrada) : null;
            }
            if (jogo.Cor is { } caixaCor)
            {
                var (unica, cor) = comSelecao ? Igual(selecao.Select(e => e.OverrideColor)) : (true, _session.CorAtual);
                // The colour list is rebuilt each time because its PorCamada entry shows the base
                // layer's colour, which follows the first selected object or the active layer.
                var cores = SeletoresDePropriedade.Cores(camadaBase.Color, unica ? cor : null, _ui.FundoClaro);
                caixaCor.ItemsSource = cores;
                caixaCor.SelectedIndex = unica ? SeletoresDePropriedade.IndiceDaCor(cores, cor) : -1;
            }
            if (jogo.TipoDeLinha is { } caixaTipo)
            {
                var (unica, valor) = comSelecao ? Igual(selecao.Select(e => e.LineTypeName)) : (true, _session.TipoDeLinhaAtual);
                var tipos = SeletoresDePropriedade.TiposDeLinha(_session.Document.LineTypes, camadaBase.LineTypeName);
                caixaTipo.ItemsSource = tipos;
                // Index 0 is the PorCamada entry for a null line type; -1 blanks the box for a
                // mixed selection. Names compare case-insensitively.
                caixaTipo.SelectedIndex = !unica ? -1
                    : valor == null ? 0
                    : tipos.FindIndex(t => string.Equals(t.Valor, valor, StringComparison.OrdinalIgnoreCase));
            }
            if (jogo.Espessura is { } caixaEspessura)
            {
                var (unica, valor) = comSelecao ? Igual(selecao.Select(e => e.LineWeightMm)) : (true, _session.EspessuraAtual);
                var espessuras = SeletoresDePropriedade.Espessuras(camadaBase.LineWeightMm);
                caixaEspessura.ItemsSource = espessuras;
                // Weights compare with a 1e-9 tolerance, so a stored 0.25 matches the listed 0.25
                // even after floating-point round-off.
                caixaEspessura.SelectedIndex = !unica ? -1
                    : !valor.HasValue ? 0
                    : espessuras.FindIndex(t => t.Valor is double v && Math.Abs(v - valor.Value) < 1e-9);
            }
        }
        finally
        {
            _preenchendoPropriedades = antes;
        }
    }

    internal ComboBox? SeletorDaFaixaDeTeste(string qual) => qual switch
    {
        "camada" => _seletoresDaFaixa?.Camada,
        "cor" => _seletoresDaFaixa?.Cor,
        "tipo" => _seletoresDaFaixa?.TipoDeLinha,
        "espessura" => _seletoresDaFaixa?.Espessura,
        _ => null,
    };

    /// <summary>Se todos os valores são o mesmo: (true, o valor); senão (ou sem valores), (false, padrão).</summary>
    private static (bool, T) Igual<T>(IEnumerable<T> valores)
    {
        // Take(2) is enough to tell "one value" from "mixed"; a selection of thousands stops after
        // the second distinct value. An empty sequence gives Count 0 and so (false, default).
        var distintos = valores.Distinct().Take(2).ToList();
        // Nulls count as a value: a selection where every object is PorCamada yields (true, null),
        // which the callers map to index 0.
        return distintos.Count == 1 ? (true, distintos[0]) : (false, default(T)!);
    }

    private void AtualizarControlesDePropriedades()
    {
        // A faixa acompanha a paleta.
        if (_seletoresDaFaixa is { } jogoDaFaixa)
            PreencherSeletores(jogoDaFaixa);
        AtualizarEtiquetaDaCamada();
    }

    /// <summary>A etiqueta da camada atual no cabeçalho: o que "camada atual" quer dizer, e que a que
    /// está travada barra o desenho.</summary>
    private void AtualizarEtiquetaDaCamada()
    {
        if (_session == null)
        {
            CamadaAtualNome.Text = "—";
            CamadaAtualAmostra.Fill = System.Windows.Media.Brushes.Transparent;
            return;
        }
        var camada = _session.ActiveLayer;
        CamadaAtualNome.Text = camada.Name;
        CamadaAtualAmostra.Fill = PincelDaCamada(camada);
        CamadaAtualNome.Opacity = camada.IsVisible ? 1d : 0.55;
        CamadaAtualBotao.ToolTip = camada.IsLocked
            ? $"Camada atual: {camada.Name} (TRAVADA). Clique para trocar."
            : camada.IsVisible
                ? $"Camada atual: {camada.Name}. Os objetos novos entram nela — clique para trocar."
                : $"Camada atual: {camada.Name} (DESLIGADA: o que você desenhar não aparece).";
        // A escala e a unidade ativas.
        EscalaTexto.Text = $"{_ultimaEscala} · {MeasurementUnits.Sigla(_ultimaUnidade)}";
    }

    /// <summary>Reabastece a paleta de propriedades: a seleção atual (ou, sem nada selecionado, as
    /// propriedades dos PRÓXIMOS objetos) — e o seletor da faixa.</summary>
    private void AtualizarPaletaDePropriedades()
    {
        ExpandirSelecaoPorGrupos();
        AtualizarControlesDePropriedades();
        AtualizarAbaContextual();

        if (_session == null || _seletoresDaPaleta == null)
            return;

        var elementos = ElementosDaSelecao();
        bool obraSeca = false;
        // With nothing selected but a construction bar armed, a prototype element stands in so the
        // palette shows the properties of what will be placed.
        if (elementos.Count == 0 && _barraEspecie is { } especie && Modelo != null)
        {
            elementos = [Proto(especie, _barraPorta)];
            obraSeca = true;
        }
        // Com elementos na seleção ou barra armada, a paleta abre na hora; com as propriedades
        // rápidas, também com qualquer seleção.
        if ((elementos.Count > 0 || (_config.PropriedadesRapidas && _session.Selection.Count > 0))
            && PaletaPropriedades.Visibility != Visibility.Visible)
            _doca?.Mostrar("propriedades");
        // Nothing more is filled while the palette is hidden; the next refresh after it opens does
        // it.
        if (PaletaPropriedades.Visibility != Visibility.Visible)
            return;

        var selecao = _session.Selection;
        // All() on an empty selection is true, so with the prototype element (obraSeca) or only
        // construction/plugin objects the general sections are hidden.
        bool obraOuPlugin = elementos.Count > 0 && (obraSeca || selecao.All(e => e.OwnerElement is not null || e.Derivada));
        if (obraOuPlugin) // um elemento da obra não tem tipo de linha/camada/cor: a paleta tira essas seções
        {
            PropResumo.Visibility = Visibility.Collapsed;
            PropSemSelecao.Visibility = Visibility.Collapsed;
            PropSecaoGeral.Visibility = Visibility.Collapsed;
        }
        else
        {
            PropResumo.Visibility = Visibility.Visible;
            PropSecaoGeral.Visibility = Visibility.Visible;
            PreencherSeletores(_seletoresDaPaleta);
            if (selecao.Count == 0)
            {
                PropResumo.Text = "Nada selecionado";
                PropSemSelecao.Visibility = Visibility.Visible;
                PropSemSelecao.Text = "Estas são as propriedades do PRÓXIMO objeto que você desenhar. Selecione algo para ver e mudar as dele.";
            }
            else
            {
                PropSemSelecao.Visibility = Visibility.Collapsed;
                PropResumo.Text = selecao.Count == 1
                    ? NomeAmigavel(selecao[0].GetType().Name)
                    : $"{selecao.Count} objetos — {ResumoDosTipos(selecao)}";
            }
        }

        PreencherSecaoDoElemento(elementos, obraSeca);
        // For construction or plugin elements the geometry section receives an empty list and so
        // shows nothing.
        PreencherGeometria(obraOuPlugin ? new List<Entity>() : selecao);
    }
}

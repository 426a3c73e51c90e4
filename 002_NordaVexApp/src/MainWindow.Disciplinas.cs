using NordaVex.App.Interop;
using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.App.Documents;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Core.Rede;

namespace NordaVex.App;

// Comandos da faixa que o ExecutarComando chama: instalações (circuitos, quadro de cargas, entrada
// de energia, legenda, rede lógica, composições), janelas de vista, dividir/medir e desagrupar. Cada
// um chama o Core, que faz a conta. Aqui também ficam o painel da direita, o modelo gravado ao lado
// do DWG e os ajustes que vão para o disco ao fechar.
public partial class MainWindow : Window
{
    // ── Ambientes ──────────────────────────────────────────────────────────

    /// <summary>Os ambientes do pavimento atual, como o modelo os guarda.</summary>
    private IReadOnlyList<Room> AmbientesDoPavimento()
    {
        if (Modelo is null) return Array.Empty<Room>();
        return Modelo.Do(Modelo.PavimentoAtual).OfType<RoomElement>().Where(r => r.Contorno.Count >= 3)
            .Select(r => { var sala = ComoRoom(r.Contorno); sala.Nome = r.Nome; return sala; }).ToList();
    }

    /// <summary>O nome do ambiente em que o ponto cai ("" fora de todos).</summary>
    private string AmbienteEm(Point2 ponto) => AmbientesDoPavimento().FirstOrDefault(a => a.Contem(ponto))?.Nome ?? "";

    // ── Elétrica ───────────────────────────────────────────────────────────

    /// <summary>O circuito em que os próximos pontos entram: escolhido da lista do modelo, ou um novo; false se desistiu.</summary>
    private bool EscolherCircuitoAtual()
    {
        if (Modelo is null) return false;
        var opcoes = Modelo.Circuitos.Select(c => c.ToString()).Append("(novo circuito)").ToList();
        var atual = Modelo.Circuitos.FirstOrDefault(c => c.Id == _circuitoAtual);
        var escolha = PromptDialog.PerguntarEscolha(this, "Circuito", "Circuito dos próximos pontos:", opcoes,
            atual?.ToString() ?? opcoes[^1]);
        if (escolha is null) return false;
        int i = opcoes.IndexOf(escolha);
        if (i < Modelo.Circuitos.Count) { _circuitoAtual = Modelo.Circuitos[i].Id; Registrar($"Circuito atual: {escolha}."); return true; }
        var novo = new Circuit(Guid.NewGuid(), Modelo.Circuitos.Count == 0 ? 1 : Modelo.Circuitos.Max(c => c.Numero) + 1,
            "Circuito", CircuitKind.TUG, 20, 2.5);
        AlterarModelo("Novo circuito", () => Modelo.Circuitos.Add(novo));
        _circuitoAtual = novo.Id;
        Registrar($"Circuito {novo.Etiqueta} criado; os próximos pontos entram nele.");
        return true;
    }

    /// <summary>CIRCUITO: a lista dos circuitos do modelo, qual recebe os próximos pontos, e o número, o disjuntor e a bitola dele.</summary>
    private void GerenciarCircuitos()
    {
        if (!PodeModelar() || !EscolherCircuitoAtual()) return;
        int i = Modelo!.Circuitos.FindIndex(c => c.Id == _circuitoAtual);
        var circuito = Modelo.Circuitos[i];
        if (PromptDialog.PerguntarNumeros(this, "Circuito " + circuito.Etiqueta, ("Número:", circuito.Numero, 1),
                ("Disjuntor (A):", circuito.DisjuntorA, 1), ("Bitola (mm²):", circuito.SecaoMm2, 0.5)) is { } v)
        {
            var editado = circuito with { Numero = (int)v[0], DisjuntorA = (int)v[1], SecaoMm2 = v[2] };
            AlterarModelo("Editar circuito", () => Modelo.Circuitos[i] = editado);
            Registrar($"Circuito: {editado}.");
        }
        int semCircuito = DivisaoDeCircuitos.Propor(Modelo).Circuitos.SelectMany(c => c.Pontos).Select(p => p.Ponto)
            .Intersect(Modelo.Do(Modelo.PavimentoAtual)).Count();
        if (semCircuito > 0) Registrar($"{semCircuito} ponto(s) ainda sem circuito neste pavimento (DIVIDIRCIRCUITOS distribui).");
    }

    /// <summary>QUADRODECARGAS: a tabela dos circuitos dimensionados pela NBR 5410, desenhada onde se clicar.</summary>
    private void MostrarQuadroDeCargas() => ExecutarComandoInterativo("QUADRODECARGAS", async ctx =>
    {
        if (!PodeModelar()) return "";
        if (Modelo!.Circuitos.Count == 0)
            return "QUADRODECARGAS: não há circuito nenhum. Rode DIVIDIRCIRCUITOS (ou CIRCUITO) primeiro.";
        var dims = DimensionadorDeCircuitos.DoModelo(Modelo!, PanelScheduleBuilder.Somar(Modelo!, _ultimaUnidade), _instalacaoEletrica);
        var canto = await ctx.GetPointAsync(new PointPromptOptions("QUADRODECARGAS: canto superior esquerdo do quadro"));
        if (canto.Status != PromptStatus.OK) return null;
        var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-ELETRICA");
        var entidades = TableBuilder.Build(PanelScheduleBuilder.QuadroDimensionado(dims, AlturaDeAnotacao()), canto.Point, camada);
        _session.Run(new AddEntitiesCommand(entidades, "Quadro de cargas"));
        return $"Quadro de cargas: {dims.Count} circuito(s).";
    });

    /// <summary>LEGENDA: a legenda dos símbolos de instalação usados no pavimento.</summary>
    private void DesenharLegendaDeSimbolos() => ExecutarComandoInterativo("LEGENDA", async ctx =>
    {
        if (!PodeModelar()) return "";
        var canto = await ctx.GetPointAsync(new PointPromptOptions("LEGENDA: canto superior esquerdo"));
        if (canto.Status != PromptStatus.OK) return null;
        var entidades = SymbolLegendBuilder.Gerar(Modelo!, canto.Point, _session.Document,
            OpcoesDaPlanta, Modelo!.PavimentoAtual);
        if (entidades.Count == 0) return "LEGENDA: não há símbolo de instalação neste pavimento.";
        _session.Run(new AddEntitiesCommand(entidades, "Legenda de símbolos"));
        return "Legenda de símbolos desenhada.";
    });

    /// <summary>ENTRADA: o fornecimento da concessionária (fases, tensão, aterramento, exposição a raios), guardado nos
    /// ajustes, e o uso da unidade; o relatório diz se o DPS é exigido e dá a demanda do modelo com a categoria de atendimento.</summary>
    private void EscolherEntradaDeEnergia()
    {
        var sistemas = Enum.GetNames<SistemaDeFornecimento>();
        var sistema = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "Fornecimento:", sistemas, _entradaDeEnergia.Sistema.ToString());
        if (sistema is null) return;
        var tensao = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "Tensão fase-neutro (V):", new[] { "127", "220" },
            _entradaDeEnergia.TensaoFaseNeutroV.ToString());
        if (tensao is null) return;
        var esquemas = Enum.GetNames<EsquemaDeAterramento>();
        var esquema = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "Esquema de aterramento:", esquemas, _entradaDeEnergia.Esquema.ToString());
        if (esquema is null) return;
        string[] simNao = { "Sim", "Não" };
        var aerea = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "A linha que chega ao lote é aérea (postes)?", simNao,
            _entradaDeEnergia.LinhaAerea ? "Sim" : "Não");
        if (aerea is null) return;
        var trovoada = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "A região tem mais de 25 dias de trovoada por ano (AQ2)?", simNao,
            _entradaDeEnergia.MaisDe25DiasDeTrovoada ? "Sim" : "Não");
        if (trovoada is null) return;
        var direta = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "A edificação está exposta a descargas diretas (AQ3)?", simNao,
            _entradaDeEnergia.ExposicaoDireta ? "Sim" : "Não");
        if (direta is null) return;
        var usos = Enum.GetValues<UsoDaUnidade>();
        var uso = PromptDialog.PerguntarEscolha(this, "Entrada de energia", "Uso da unidade (para a demanda da concessionária):",
            usos.Select(DemandaDaConcessionaria.NomeDoUso), DemandaDaConcessionaria.NomeDoUso(_usoDaUnidade));
        if (uso is null) return;
        _usoDaUnidade = usos.First(u => DemandaDaConcessionaria.NomeDoUso(u) == uso);
        _entradaDeEnergia = _entradaDeEnergia with
        {
            Sistema = Enum.Parse<SistemaDeFornecimento>(sistema),
            TensaoFaseNeutroV = int.Parse(tensao),
            Esquema = Enum.Parse<EsquemaDeAterramento>(esquema),
            LinhaAerea = aerea == "Sim",
            MaisDe25DiasDeTrovoada = trovoada == "Sim",
            ExposicaoDireta = direta == "Sim",
        };
        var demanda = DemandaDoModelo(out var semGrupo);
        if (RodandoLinhas)
        {
            Registrar($"Entrada de energia: DPS {(EntradaDeEnergia.Dps(_entradaDeEnergia).Exigido ? "exigido" : "não exigido")}; demanda " +
                      (demanda is null ? "sem carga no modelo." : $"{demanda.DemandaKVA:0.00} kVA, categoria {demanda.Categoria?.Codigo ?? "—"}."));
            return;
        }
        var texto = new System.Text.StringBuilder();
        texto.AppendLine($"ENTRADA DE ENERGIA — {_entradaDeEnergia.Sistema}, {_entradaDeEnergia.TensaoFaseNeutroV}/{_entradaDeEnergia.TensaoEntreFasesV} V, esquema {_entradaDeEnergia.Esquema}");
        foreach (var linha in EntradaDeEnergia.Descrever(_entradaDeEnergia)) texto.AppendLine("• " + linha);
        texto.AppendLine();
        texto.AppendLine($"DEMANDA DA UNIDADE — {DemandaDaConcessionaria.NomeDoUso(_usoDaUnidade)}, {DemandaDaConcessionaria.Fonte}");
        if (demanda is null) texto.AppendLine("Não há carga no modelo: lance os pontos (TOMADA, PONTO DE LUZ…) para ter a demanda.");
        else foreach (var linha in DemandaDaConcessionaria.Descrever(demanda)) texto.AppendLine("• " + linha);
        if (semGrupo.Count > 0) texto.AppendLine("• Contados como iluminação e tomadas (tipo fora da tabela): " + string.Join(", ", semGrupo.Distinct()) + ".");
        Dialogos.Relatorio(this, "Entrada de energia", texto.ToString());
    }

    /// <summary>REDE: o levantamento da rede lógica (pontos, cabos, racks) por ambiente.</summary>
    private void MostrarLevantamentoLogico()
    {
        if (!PodeModelar()) return;
        var levantamento = LogicaDoModelo.Levantar(Modelo!, AmbientesDoPavimento(),
            MeasurementUnits.MetrosPorUnidade(_ultimaUnidade), Modelo!.PavimentoAtual.Nome);
        var texto = new System.Text.StringBuilder();
        foreach (var a in levantamento.Ambientes)
            texto.AppendLine($"{a.Nome} — {a.AreaM2:0.0} m², {a.Total} ponto(s): dados {a.Dados}, TV {a.Tv}, Wi-Fi {a.Wifi}, CFTV {a.Cftv}, " +
                             $"interfone {a.Interfone}, alarme {a.Alarme}, módulos {a.Modulos}, presença {a.Presenca}, cortinas {a.Cortinas}" +
                             (a.DistanciaAoWifiM is { } d ? $"; AP Wi-Fi a {d:0.0} m do centro" : ""));
        texto.AppendLine($"Cabo Cat6: {levantamento.CaboCat6M:0.#} m · coaxial: {levantamento.CaboCoaxialM:0.#} m · " +
                         $"racks: {levantamento.Racks} · centrais de automação: {levantamento.CentraisDeAutomacao}");
        foreach (var aviso in levantamento.Avisos) texto.AppendLine("• " + aviso);
        if (RodandoLinhas) { Registrar($"Rede lógica: {levantamento.Ambientes.Count} ambiente(s), {levantamento.CaboCat6M:0.#} m de Cat6."); return; }
        Dialogos.Relatorio(this, "Levantamento da rede lógica", texto.ToString());
    }

    /// <summary>COMPOSICOES: as composições das instalações, num pacote para o sistema de gestão (arquivo e, com endereço, o site).</summary>
    private async void ExportarComposicoesDeInstalacoes()
    {
        var pacote = new PacoteDeComposicoes(InstallationCompositions.Todas);
        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Composições das instalações",
            Filter = "Composições (*.json)|*.json",
            FileName = "composicoes-instalacoes.json",
        };
        if (dialogo.ShowDialog(this) != true) return;
        System.IO.File.WriteAllText(dialogo.FileName, pacote.ParaJson(), new System.Text.UTF8Encoding(false));
        Registrar($"{pacote.Composicoes.Count} composição(ões) gravada(s) em {System.IO.Path.GetFileName(dialogo.FileName)}.");
        if (_config.UrlDoSistema.Length > 0) await EnviarPacoteAoSistemaAsync(pacote);
    }

    // ── Janelas de vista ───────────────────────────────────────────────────

    private void IniciarNovaJanela()
    {
        if (_session?.Document.ActiveLayout is null)
        {
            Registrar("JANELADEVISTA só existe numa prancha. Escolha uma aba de prancha embaixo (ou crie uma com LAYOUT).");
            return;
        }
        ExecutarComandoInterativo("JANELADEVISTA", ExecuteWindowsAsync);
    }

    /// <summary>ESCALAJANELA: a escala 1:N de uma janela de vista, na unidade do desenho.</summary>
    private void IniciarEscalaDaJanela() => ExecutarComandoInterativo("ESCALAJANELA", async ctx =>
    {
        if (await EscolherObjeto(ctx, "ESCALAJANELA: clique na borda da janela de vista", e => e is ViewportEntity) is not ViewportEntity janela)
            return null;
        double atual = janela.DenominadorDaEscala(_ultimaUnidade);
        if (await ctx.PerguntarAsync("ESCALAJANELA", "escala (ex.: 1:50)", $"1:{atual:0.#}") is not { } escala) return null;
        if (!LerDenominador(escala, out double denominador))
            return "ESCALAJANELA: diga a escala como 1:50 ou 50.";
        var prova = (ViewportEntity)janela.CloneEntity();
        prova.DefinirEscala(_ultimaUnidade, denominador);
        _session.Run(new ChangeViewportViewCommand(janela, janela.ViewCenter, prova.ViewHeight));
        return $"Janela de vista em 1:{denominador:0.#}.";
    });

    /// <summary>CAMADAJANELA: congela (ou descongela) camadas só dentro de uma janela de vista.</summary>
    private void IniciarCamadaDaJanela() => ExecutarComandoInterativo("CAMADAJANELA", async ctx =>
    {
        if (await EscolherObjeto(ctx, "CAMADAJANELA: clique na borda da janela de vista", e => e is ViewportEntity) is not ViewportEntity janela)
            return null;
        var r = await ctx.GetStringAsync(new StringPromptOptions("CAMADAJANELA: nomes das camadas a congelar nesta janela, separados por vírgula (vazio descongela todas)")
        {
            Padrao = string.Join(",", janela.CamadasCongeladas),
            PermiteVazio = true,
        });
        if (r.Status == PromptStatus.Cancel) return null;
        var nomes = r.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var desconhecidas = nomes.Where(n => !_session.Document.Layers.Any(l => l.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (desconhecidas.Count > 0) return "CAMADAJANELA: não há camada " + string.Join(", ", desconhecidas) + ".";
        _session.Run(new ChangeViewportFrozenLayersCommand(janela, nomes));
        return nomes.Length == 0 ? "Todas as camadas descongeladas nesta janela." : $"{nomes.Length} camada(s) congelada(s) nesta janela.";
    });

    // ── Dividir, medir, desagrupar ─────────────────────────────────────────

    /// <summary>DIVIDIR (em N partes iguais) ou MEDIR (a cada intervalo): marca pontos ao longo do objeto.</summary>
    private void IniciarDividirOuMedir(bool dividir) => ExecutarComandoInterativo(dividir ? "DIVIDIR" : "MEDIRPONTOS", async ctx =>
    {
        string nome = dividir ? "DIVIDIR" : "MEDIRPONTOS";
        if (await EscolherObjeto(ctx, $"{nome}: clique no objeto", e => e is LineEntity or ArcEntity or CircleEntity or PolylineEntity) is not { } alvo)
            return null;
        var valor = await PerguntarMedida(ctx, dividir ? "Em quantas partes" : "Distância entre os pontos", dividir ? 4 : 100, true);
        if (valor is not { } v) return null;
        var pontos = dividir ? ModifyBuilders.Dividir(alvo, (int)Math.Round(v)) : ModifyBuilders.Medir(alvo, v);
        if (pontos.Count == 0) return $"{nome}: nada a marcar com esse valor.";
        var marcas = pontos.Select(p => (Entity)new PointEntity { Position = p, Layer = _session.ActiveLayer }).ToList();
        _session.Run(new AddEntitiesCommand(marcas, nome));
        return $"{nome}: {marcas.Count} ponto(s) marcado(s).";
    });

    /// <summary>DESAGRUPAR: desfaz os grupos dos objetos escolhidos (os objetos ficam).</summary>
    private void Desagrupar() => PedirSelecaoEntao("DESAGRUPAR", () =>
    {
        var escolhidos = _session.Selection.ToHashSet();
        int antes = Vinculos.Grupos.Count;
        Vinculos.Grupos.RemoveAll(g => g.Membros.Any(escolhidos.Contains));
        Registrar($"{antes - Vinculos.Grupos.Count} grupo(s) desfeito(s).");
    });

    /// <summary>Clicar num membro de grupo seleciona o grupo todo.</summary>
    private void ExpandirSelecaoPorGrupos()
    {
        foreach (var grupo in Vinculos.Grupos.Where(g => g.Membros.Any(_session.Selection.Contains)).ToList())
            foreach (var membro in grupo.Membros.Where(m => !_session.Selection.Contains(m)))
                _session.Selection.Add(membro);
    }
}

public partial class MainWindow
{
    // ── Plantas dos pavimentos, em faixa ao lado do prédio ─────────────────

    private List<VistaColocada> PlantasNaFaixa()
        => _aba?.VistasGeradas.Where(v => v.Receita.Especie == ViewKind.Planta).ToList() ?? new List<VistaColocada>();

    /// <summary>Tira uma planta da faixa: a geometria sai do desenho e a vista da galeria, num passo só do desfazer.</summary>
    private void TirarDaFaixa(VistaColocada planta)
    {
        var galeria = _aba.VistasGeradas;
        _session.Run(new DeleteEntitiesCommand(planta.Geometria));
        _session.Run(new UndoableStateCommand(planta.Titulo, () => galeria.Remove(planta), () => galeria.Add(planta)));
    }

    /// <summary>Uma planta por pavimento, à direita do que o desenho já ocupa; devolve quantas.</summary>
    private int MontarAFaixa()
    {
        if (Modelo is null) return 0;
        var faixa = PlantasDosPavimentos.Montar(Modelo, Modelo.Pavimentos, _session.Document, OpcoesDaPlanta,
            TirarAsVistas(_session.Document.CalculateBounds()));
        int feitas = 0;
        foreach (var lugar in faixa.Lugares)
        {
            if (Modelo.Pavimentos.FirstOrDefault(p => p.Id == lugar.PavimentoId) is not { } pavimento) continue;
            var receita = PlantasDosPavimentos.Receita(pavimento, new Point2(faixa.Comum.MinX, faixa.Comum.MinY),
                new Point2(faixa.Comum.MaxX, faixa.Comum.MaxY), lugar.Deslocamento);
            if (PorNaFaixa(pavimento, receita)) feitas++;
        }
        return feitas;
    }

    /// <summary>A planta do pavimento pela receita: a geometria entra no desenho e a vista na galeria; falso se não há o que desenhar.</summary>
    private bool PorNaFaixa(Level pavimento, ViewRecipe receita)
    {
        var opcoes = OpcoesDaPlanta;
        var geometria = PlantasDosPavimentos.Gerar(Modelo, pavimento, _session.Document, opcoes, receita);
        if (geometria.Count == 0) return false;
        var colocada = new VistaColocada { Receita = receita, Trecho = PlantasDosPavimentos.Enquadramento(receita, PlotScale.AlturaNoDesenho(5, opcoes.Unidade, opcoes.DenominadorDaEscala)) };
        colocada.Geometria.AddRange(geometria);
        var galeria = _aba.VistasGeradas;
        _session.Run(new AddEntitiesCommand(geometria, receita.Titulo));
        _session.Run(new UndoableStateCommand(receita.Titulo, () => galeria.Add(colocada), () => galeria.Remove(colocada)));
        return true;
    }

    // ── Elevação ───────────────────────────────────────────────────────────

    /// <summary>ELEVACAO: a fachada vista de um dos quatro lados, colocada onde se clicar.</summary>
    private void GerarElevacao() => ExecutarComandoInterativo("ELEVACAO", async ctx =>
    {
        if (!ModeloDisponivel()) return "";
        var lado = await ctx.GetStringAsync(new StringPromptOptions("ELEVACAO: de que lado se olha")
        {
            Palavras = new KeywordCollection(new Keyword("Frente", "F"), new Keyword("Fundos", "U"), new Keyword("Esquerda", "E"), new Keyword("Direita", "D")),
            Padrao = "Frente",
            PermiteVazio = true,
        });
        if (lado.Status == PromptStatus.Cancel) return null;
        string nome = lado.Keyword ?? "Frente";
        // A direção é para onde se olha: de frente (do sul) olha-se para +Y.
        var direcao = nome switch
        {
            "Fundos" => new Point3(0, -1, 0),
            "Esquerda" => new Point3(1, 0, 0),
            "Direita" => new Point3(-1, 0, 0),
            _ => new Point3(0, 1, 0),
        };
        var receita = new ViewRecipe { Especie = ViewKind.Elevacao, Titulo = "ELEVAÇÃO " + nome.ToUpperInvariant(), Direcao = direcao };
        var vista = SectionBuilder.Refazer(Modelo, receita, OpcoesDeVista);
        if (vista.Vazia) return "O modelo não tem volume para projetar.";
        var onde = await PerguntarOndeColocar(ctx, vista);
        if (onde is null) return null;
        return ColocarVista(vista, receita, onde.Value);
    });

    // ── Painel da direita ──────────────────────────────────────────────────

    private void AjustarPainelDireito(bool visivel)
    {
        PainelDireito.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
        DivisorDireito.Visibility = PainelDireito.Visibility;
        ColunaDoPainel.Width = visivel ? new GridLength(_config.LarguraDoPainel) : new GridLength(0);
        ColunaDoDivisor.Width = visivel ? GridLength.Auto : new GridLength(0);
    }

    private void AlternarPainelDireito()
    {
        if (PainelDireito.Visibility == Visibility.Visible && ColunaDoPainel.ActualWidth > 0)
            _config.LarguraDoPainel = ColunaDoPainel.ActualWidth;
        AjustarPainelDireito(PainelDireito.Visibility != Visibility.Visible);
    }

    // ── O modelo ao lado do desenho, e os ajustes ──────────────────────────

    /// <summary>O modelo de construção (.flexmodel.json) ao lado do DWG: lido na abertura.</summary>
    private void CarregarModelo(Documents.DrawingTab aba, string caminho)
    {
        aba.Modelo = ModelStore.Ler(caminho, out string? aviso);
        aba.AvisoDoModelo = aviso;
        // A geometria que o modelo gerou volta a ter dono pelos handles gravados, e o RegerarPlanta a troca.
        foreach (var e in aba.Session.Document.ModelEntities)
            if (aba.Modelo.DonoDaGeometria.TryGetValue(e.SourceHandle, out var dono)) e.OwnerElement = dono;
        // As vistas gravadas voltam à galeria com a geometria que os seus handles acham no desenho.
        foreach (var gravada in ModelStore.LerVistas(caminho))
        {
            var handles = gravada.Geometria.ToHashSet();
            var colocada = new VistaColocada { Receita = gravada.Receita };
            colocada.Geometria.AddRange(aba.Session.Document.ModelEntities.Where(e => handles.Contains(e.SourceHandle)));
            colocada.Trecho = TrechoDe(colocada.Geometria);
            aba.VistasGeradas.Add(colocada);
        }
        if (aviso is not null) Registrar(aviso);
    }

    /// <summary>O modelo gravado ao lado do DWG, na unidade do desenho.</summary>
    private void GravarModelo(Documents.DrawingTab aba, string caminho)
    {
        if (aba.Modelo.Vazio) return;
        // Os handles da geometria gerada vão junto, para a reabertura saber o que é do modelo.
        aba.Modelo.HandlesGerados.Clear();
        aba.Modelo.DonoDaGeometria.Clear();
        foreach (var e in aba.Session.Document.ModelEntities.Where(e => e.OwnerElement is not null && e.SourceHandle != 0))
        {
            aba.Modelo.HandlesGerados.Add(e.SourceHandle);
            aba.Modelo.DonoDaGeometria[e.SourceHandle] = e.OwnerElement!.Value;
        }
        var vistas = aba.VistasGeradas.Select(v => new ModelStore.VistaGravada(v.Receita,
            v.Geometria.Where(e => e.SourceHandle != 0).Select(e => e.SourceHandle).ToList())).ToList();
        if (!ModelStore.Gravar(aba.Modelo, caminho, aba.Unidade, vistas, out string? erro))
            Dialogos.Erro(this, "O desenho foi salvo, mas o modelo não:\n" + erro);
    }

    /// <summary>O estado da interface volta aos ajustes e eles vão para o disco (ao fechar).</summary>
    private void GuardarConfiguracao()
    {
        _ui.Gravar(_config);
        if (_doca is not null) _config.Paletas = _doca.LerEstado();
        _config.Maximizada = WindowState == WindowState.Maximized;
        _config.Salvar();
    }

    private static bool IgualNomeDePapel(string nome, string pedido)
        => string.Equals(TextNormalizer.Normalizar(nome), TextNormalizer.Normalizar(pedido), StringComparison.Ordinal);
}

public partial class MainWindow
{
    // ── Matriz associativa ─────────────────────────────────────────────────

    /// <summary>Linhas, colunas e as distâncias entre elas; null se o usuário desistiu.</summary>
    private async Task<(int Linhas, int Colunas, double DeltaX, double DeltaY)?> PerguntarMatriz(CommandContext ctx,
        int linhas, int colunas, double dx, double dy)
    {
        var l = await PerguntarMedida(ctx, "Quantas linhas", linhas, true);
        if (l is null) return null;
        var c = await PerguntarMedida(ctx, "Quantas colunas", colunas, true);
        if (c is null) return null;
        var x = await PerguntarMedida(ctx, "Distância entre colunas", dx, false);
        if (x is null) return null;
        var y = await PerguntarMedida(ctx, "Distância entre linhas", dy, false);
        if (y is null) return null;
        return (Math.Max(1, (int)Math.Round(l.Value)), Math.Max(1, (int)Math.Round(c.Value)), x.Value, y.Value);
    }

    private static double MaiorLargura(IEnumerable<Entity> entidades) => TrechoDe(entidades).Largura;

    private static double MaiorAltura(IEnumerable<Entity> entidades) => TrechoDe(entidades).Altura;

    /// <summary>As cópias da fonte em cada célula da grade, menos a célula (0,0), que é a própria fonte.</summary>
    private List<Entity> CopiasDaMatriz(IReadOnlyList<Entity> fonte, int linhas, int colunas, double dx, double dy)
    {
        var copias = new List<Entity>();
        for (int i = 0; i < linhas; i++)
            for (int j = 0; j < colunas; j++)
            {
                if (i == 0 && j == 0) continue;
                foreach (var original in fonte)
                {
                    var copia = _session.Estampar(original.CloneEntity());
                    copia.Translate(j * dx, i * dy);
                    copias.Add(copia);
                }
            }
        return copias;
    }
}

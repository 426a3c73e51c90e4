using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NordaVex.App.Structural.Formularios;

/// <summary>
/// Painel lateral das etapas, recolhível por fase.
///
/// Clica no cabeçalho e a fase dobra ou abre — é o modo de ver tudo de uma vez, que a
/// lateral, larga e rasa, precisa para a leitura de um modelo. As fases recolhidas não
/// ocupam lugar nenhum: o que interessa aparece e o resto espera.
///
/// É provisório e de propósito à parte. Montar o modelo vai ser um fluxograma de blocos
/// no editor de nós, e quando isso chegar este painel morre sem levar junto o que o
/// formulário já ensinou — o que a etapa ignora, o que destrava, se o resultado existe.
/// Por isso as regras que ele mostra não moram aqui: moram no <c>PainelDeEtapa</c>,
/// que aproveita tudo na troca.
/// </summary>
internal sealed class ListaDeFases<TEtapa> where TEtapa : struct, Enum
{
    /// <summary>
    /// Every row is a ListBoxItem whose Tag is either a phase name (string) for a header or a
    /// TEtapa for a step; AoTrocar tells them apart by that Tag.
    /// </summary>
    private readonly ListBox _lista;
    private readonly IReadOnlyList<FaseDaLista<TEtapa>> _fases;
    private readonly Func<TEtapa, string> _nome;
    private readonly Func<TEtapa, (SinalDaEtapa Sinal, string Explicacao)> _sinal;

    /// <summary>
    /// Set while the code itself rewrites Items or SelectedItem, so AoTrocar ignores the
    /// SelectionChanged events those writes raise instead of treating them as clicks.
    /// </summary>
    private bool _remontando;

    /// <summary>
    /// Fases que o usuário fechou. Guardado à parte de <see cref="Atual"/> pela mesma
    /// razão que a aberta: remontar a lista não pode esquecer o que foi recolhido, ou
    /// qualquer troca de estado as reabriria de uma vez.
    /// </summary>
    private readonly HashSet<string> _recolhidas = [];

    public ListaDeFases(
        ListBox lista,
        IReadOnlyList<FaseDaLista<TEtapa>> fases,
        Func<TEtapa, string> nome,
        Func<TEtapa, (SinalDaEtapa Sinal, string Explicacao)> sinal)
    {
        _lista = lista;
        _fases = fases;
        _nome = nome;
        _sinal = sinal;

        // Subscribed before the first Montar, so the initial build already depends on _remontando
        // to stay silent.
        _lista.SelectionChanged += AoTrocar;
        Montar();
    }

    /// <summary>A etapa aberta agora.</summary>
    public TEtapa? Atual { get; private set; }

    /// <summary>Todas as tarefas, na ordem do fluxo.</summary>
    public IEnumerable<TEtapa> Etapas => _fases.SelectMany(f => f.Etapas);

    /// <summary>Em que fase uma tarefa está — para a paleta mostrar onde ela mora.</summary>
    public string FaseDe(TEtapa etapa) => _fases.First(f => f.Etapas.Contains(etapa)).Nome;

    /// <summary>Fases recolhidas agora.</summary>
    public IReadOnlyCollection<string> Recolhidas => _recolhidas;

    /// <summary>
    /// O sinal de uma tarefa — o que a lista vai desenhar.
    ///
    /// Fica exposto porque o resumo da página de resultados lista quais análises
    /// foram feitas e com que resultado, e essa lista tem que bater com o que o
    /// usuário viu na barra. Pedir de novo ao formulário é o que abria espaço para
    /// as duas divergirem.
    /// </summary>
    public SinalDaEtapa SinalDe(TEtapa etapa) => _sinal(etapa).Sinal;

    /// <summary>
    /// A próxima tarefa que pede conta sua, ou nulo se acabou.
    ///
    /// Pula a desligada de propósito. Terminar uma análise desligando outra — a rigidez
    /// antes da sísmica — tem que seguir para a sísmica, e o formulário não sabe disso:
    /// só a lista conhece o fluxo como um todo.
    /// </summary>
    public TEtapa? Seguinte(TEtapa etapa)
    {
        List<TEtapa> todas = Etapas.ToList();

        // IndexOf returns -1 for a step outside the flow, so the scan starts at 0 and returns the
        // first step that is not switched off.
        for (int i = todas.IndexOf(etapa) + 1; i < todas.Count; i++)
        {
            // Only Desligada is skipped; Nada, Reprova and the rest still count as next. Each call
            // reruns _sinal for every step it passes.
            if (_sinal(todas[i]).Sinal != SinalDaEtapa.Desligada)
                return todas[i];
        }
        return null;
    }

    /// <summary>
    /// Abre a tarefa — por clique do usuário ou por atalho.
    ///
    /// Passa por aqui e não pelo formulário porque a paleta também precisa abrir a
    /// etapa, e por caminho nenhum pode contar com a lista ter a barra à vista.
    /// </summary>
    public void Selecionar(TEtapa etapa)
    {
        Atual = etapa;

        // Uma página aberta tem que aparecer, não esperar o usuário achar a fase.
        if (_recolhidas.Remove(FaseDe(etapa)))
            Montar();
        else
            MarcarAtual();
    }

    /// <summary>Seleciona nada — chamado antes de trocar de modelo ou ir para resultados.</summary>
    public void Desmarcar()
    {
        Atual = null;
        MarcarAtual();
    }

    public void AlternarFase(string fase)
    {
        // Remove succeeding means the phase was collapsed and is now reopened; only a failed
        // Remove leads on to collapsing.
        if (!_recolhidas.Remove(fase))
        {
            // Recolher a fase da tarefa aberta deixaria a página e o título falando de
            // algo que a barra já não mostra — e a validação, que tranca a troca de
            // aba, trancaria a aba inteira sem o usuário ver onde. Aqui o recolhido tem
            // que ser o que está visível: a aba volta a funcionar porque a tela é a mesma.
            if (Atual is TEtapa aberta && FaseDe(aberta) == fase)
                return;

            _recolhidas.Add(fase);
        }
        // Also runs when the phase is reopened, so the hidden steps are added back.
        Montar();
    }

    /// <summary>Redesenha tudo — uma tarefa aplicável acendendo é mudança de conteúdo.</summary>
    public void Atualizar() => Montar();

    /// <summary>
    /// Desenha a lista do zero.
    /// Com uma marca para cada etapa colorida por estado, o usuário vê de relance
    /// qual está pendente ou inválida sem precisar abrir cada página.
    /// </summary>
    private void Montar()
    {
        _remontando = true;
        try
        {
            // Items are rebuilt from scratch, so the selection is lost and has to be restored from
            // Atual by MarcarAtual below.
            _lista.Items.Clear();

            foreach (FaseDaLista<TEtapa> fase in _fases)
            {
                bool recolhida = _recolhidas.Contains(fase.Nome);
                _lista.Items.Add(Titulo(fase, recolhida));

                if (!recolhida)
                    foreach (TEtapa etapa in fase.Etapas)
                        _lista.Items.Add(Item(etapa));
            }

            MarcarAtual();
        }
        finally { _remontando = false; }
    }

    private void MarcarAtual()
    {
        // The previous value is saved and restored rather than reset to false, because Montar
        // calls this while already inside its own guard and must stay guarded until its finally.
        bool antes = _remontando;
        _remontando = true;
        try
        {
            // Header rows never match (their Tag is a string), so with Atual null or its phase
            // collapsed the selection becomes null.
            _lista.SelectedItem = _lista.Items.OfType<ListBoxItem>()
                .FirstOrDefault(i => i.Tag is TEtapa e && e.Equals(Atual));
        }
        finally { _remontando = antes; }
    }

    private void AoTrocar(object? sender, SelectionChangedEventArgs e)
    {
        if (_remontando)
            return;

        // A null selection, as after Clear, falls through both cases and does nothing.
        switch ((_lista.SelectedItem as ListBoxItem)?.Tag)
        {
            case string fase:
                AlternarFase(fase);
                // A seleção troca antes do clique entrar, e o destaque que ela pintou
                // ficaria no cabeçalho — marcando uma etapa que não foi aberta.
                MarcarAtual();
                break;

            case TEtapa etapa:
                // Atual is set here before Escolheu runs, so handlers already see the new step
                // through Atual.
                Atual = etapa;
                Escolheu?.Invoke(etapa);
                break;
        }
    }

    public event Action<TEtapa>? Escolheu;

    /// <summary>
    /// O cabeçalho da fase. Clicar dobra ou abre — e quando está dobrada diz quantas
    /// tarefas reprovam, que é o que faz valer a pena recolher.
    /// </summary>
    private ListBoxItem Titulo(FaseDaLista<TEtapa> fase, bool recolhida)
    {
        var texto = new TextBlock
        {
            Text = (recolhida ? "▸" : "▾") + "  " + fase.Nome.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };
        texto.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        if (recolhida)
        {
            // Only failing steps are counted; warnings do not show on a collapsed header.
            int reprovadas = fase.Etapas.Count(x => _sinal(x).Sinal == SinalDaEtapa.Reprova);
            if (reprovadas > 0)
                texto.Text += $"   ✗ {reprovadas}";
        }

        return new ListBoxItem
        {
            Content = texto,
            Tag = fase.Nome,
            Padding = new Thickness(12, 12, 10, 4),
            ToolTip = recolhida ? "Clique para abrir a fase" : "Clique para recolher a fase"
        };
    }

    private ListBoxItem Item(TEtapa etapa)
    {
        (SinalDaEtapa sinal, string explicacao) = _sinal(etapa);

        var marca = new TextBlock
        {
            Text = sinal switch
            {
                SinalDaEtapa.Ok => "✓",
                SinalDaEtapa.Aviso => "!",
                SinalDaEtapa.Reprova => "✗",
                SinalDaEtapa.Desligada => "–",
                _ => ""
            },
            Width = 18,
            FontWeight = FontWeights.Bold,
            Foreground = CorDo(sinal)
        };

        // Desligada e não pedida aparecem apagadas: sem apagar, a lista leria como se as
        // tarefas estivessem em outra ordem, e não é — elas só não contam.
        if (sinal is SinalDaEtapa.Desligada or SinalDaEtapa.Nenhum)
            marca.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        var nome = new TextBlock
        {
            Text = _nome(etapa)
        };

        if (sinal == SinalDaEtapa.Desligada)
        {
            nome.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            nome.Text += " (desligado)";
        }

        var caixa = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        caixa.Children.Add(marca);
        caixa.Children.Add(nome);

        return new ListBoxItem
        {
            Content = caixa,
            Tag = etapa,
            Padding = new Thickness(14, 6, 10, 6),
            ToolTip = explicacao
        };
    }

    /// <summary>Verde pronta, laranja com aviso, vermelho reprovada.</summary>
    private static Brush CorDo(SinalDaEtapa s) => s switch
    {
        SinalDaEtapa.Ok => Pincel(0x2E, 0x9E, 0x5B),
        SinalDaEtapa.Aviso => Pincel(0xE8, 0x50, 0x0A),
        SinalDaEtapa.Reprova => Pincel(0xD6, 0x45, 0x45),
        _ => Brushes.Gray
    };

    /// <summary>
    /// Frozen brushes cannot be changed, and WPF can share them across elements without tracking
    /// changes; a new one is made on every rebuild.
    /// </summary>
    private static SolidColorBrush Pincel(byte r, byte g, byte b)
    {
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
        b2.Freeze();
        return b2;
    }
}

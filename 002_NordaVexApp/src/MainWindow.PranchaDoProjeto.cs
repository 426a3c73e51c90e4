using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

public partial class MainWindow
{
    // A prancha que une as plantas e os cortes de um projeto num conjunto só: uma janela de vista para
    // cada coisa que já foi gerada.

    private async Task<string> ExecutePranchaDoProjetoAsync(CommandContext ctx)
    {
        // Without an open session or tab there is nothing to build; an empty string is returned
        // instead of null.
        if (_session == null || _aba == null) return "";

        // O que já foi gerado, na ordem em que foi gerado: a planta de princípio (quando o modelo tem
        // conteúdo e não há plantas na faixa), as plantas da faixa e, por fim, os cortes e as
        // elevações. Cada trecho é a área do desenho que aquele trabalho ocupou.
        var trechos = new List<(string Titulo, BoundingBox Trecho)>();

        // Numa praça de projeto, a prancha é da disciplina ativa. Numa praça sem disciplinas, nada
        // muda: é a prancha de sempre, de tudo.
        Disciplina? daPrancha = EhProjeto ? DisciplinaAtiva : null;

        IReadOnlyList<VistaColocada> plantas = PlantasNaFaixa();
        double alturaDoTitulo = PlotScale.AlturaNoDesenho(5.0, _ultimaUnidade, DenominadorDaEscala);
        // The overall plan is only added when the model has content and no plans exist in the
        // strip, so plans already placed are never framed twice.
        if (_session.Document.CalculateBounds().TemConteudo && plantas.Count == 0)
        {
            // O título das plantas de princípio.
            string topicoDaPlanta = daPrancha is Disciplina disciplinaDaPlanta
                ? "PLANTA — " + Disciplinas.Nome(disciplinaDaPlanta).ToUpperInvariant() : "PLANTA BAIXA";
            // The views are taken out of the drawing bounds so the overall plan frames only the
            // drawing itself.
            trechos.Add((topicoDaPlanta, TirarAsVistas(_session.Document.CalculateBounds())));
        }
        trechos.AddRange(plantas.Select(v => (v.Titulo, v.Trecho)));

        // Os cortes e as elevações; as plantas baixas ficam de fora, que já vieram acima. Numa prancha
        // de uma disciplina, só entram quando a disciplina as leva.
        if (daPrancha is not Disciplina filtro || PranchaPorDisciplina.VistaEntra(filtro))
            trechos.AddRange(_aba.VistasGeradas
                .Where(v => v.Receita.Especie != ViewKind.Planta)
                .Select(v => (v.Titulo, v.Trecho)));

        // With nothing generated there is nothing to frame, so no layout is created and no prompt
        // is shown.
        if (trechos.Count == 0)
            return "Não há nada para montar: gere um CORTE ou uma ELEVAÇÃO antes.";

        // A folha e o carimbo são do jeito do FAIXA.
        PromptStringResult folha = await ctx.GetStringAsync(new StringPromptOptions(
            "PRANCHA DO PROJETO: tamanho da folha")
        {
            Palavras = new KeywordCollection(PaperSize.Todos.Select(p => new Keyword(p.Nome, "")).ToArray()),
            Padrao = _ultimoPapel,
        });
        // Only cancel aborts; any other status falls back to the last paper used.
        if (folha.Status == PromptStatus.Cancel) return null;
        string nomeDoPapel = folha.Keyword ?? _ultimoPapel;
        PaperSize papel = PaperSize.Todos.First(p => IgualNomeDePapel(p.Nome, nomeDoPapel));
        _ultimoPapel = papel.Nome;

        var modelos = new KeywordCollection(new[]
        {
            new Keyword("Flex", "F"),
            new Keyword("PrefeituraDeNaviraí", "PN"),
        });
        PromptStringResult modelo = await ctx.GetStringAsync(new StringPromptOptions("Modelo do carimbo")
        {
            Palavras = modelos,
            Padrao = _ultimoModeloDeCarimbo == "VELLAZA" ? "PrefeituraDeNaviraí" : "Flex",
        });
        if (modelo.Status == PromptStatus.Cancel) return null;
        // With no keyword chosen the Flex title block is used; the choice is stored as "VELLAZA"
        // or "FLEX" to preselect it next time.
        bool naviraí = (modelo.Keyword ?? "Flex") == "PrefeituraDeNaviraí";
        _ultimoModeloDeCarimbo = naviraí ? "VELLAZA" : "FLEX";

        string nome = NomeLivreDePrancha();
        var alvoLayout = new Layout { Name = nome,
            PaperWidth = papel.LarguraMm, PaperHeight = papel.AlturaMm,
            TabOrder = _session.Document.Layouts.Count + 1 };
        // The layout is added before any field is asked, so cancelling a later prompt leaves this
        // empty layout in the document.
        _session.Document.Layouts.Add(alvoLayout);

        // O texto do carimbo recebe a camada FLEX-TEXTO.
        Layer camadaTexto = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-TEXTO");
        SheetResult prancha;
        if (!naviraí)
        {
            // On a discipline sheet the default contents name the discipline; otherwise the last
            // title block contents are offered again.
            string conteudoDaPrancha = await PerguntarCampo(ctx, "Conteúdo desta prancha",
                daPrancha is Disciplina escolhida ? "Planta " + Disciplinas.Nome(escolhida) : _carimbo.Conteudo);
            if (conteudoDaPrancha == null) return null;
            // The date is restamped on every run, in day/month/year form.
            _carimbo = _carimbo with { Conteudo = conteudoDaPrancha, Data = DateTime.Now.ToString("dd/MM/yyyy") };
            prancha = SheetBuilder.Build(papel, 1.0, default(DrawingUnit), Point2.Origin, camadaTexto, Escritorio.NoCarimbo(_carimbo));
        }
        else
        {
            // O carimbo da Prefeitura de Naviraí pede mais do que o nosso: o diálogo colhe os dados
            // dele, partindo do que já foi digitado numa rodada anterior.
            VellazaTitleBlockData dados = CarimboVellazaDialog.Editar(this, Escritorio.NoCarimbo(_carimboVellaza));
            if (dados == null) return null;
            string conteudo = await PerguntarCampo(ctx, "Conteúdo desta prancha",
                daPrancha is Disciplina escolhida ? "Planta " + Disciplinas.Nome(escolhida) : dados.Conteudo);
            if (conteudo == null) return null;
            // The text scale is cleared, and the data entered is kept as the starting point for
            // the next run.
            _carimboVellaza = dados with { Conteudo = conteudo, EscalaTexto = "", Data = DateTime.Now.ToString("dd/MM/yyyy") };
            prancha = VellazaSheetBuilder.Build(papel, 1.0, default(DrawingUnit), Point2.Origin, camadaTexto, _carimboVellaza);
        }
        alvoLayout.Entities.AddRange(prancha.Entidades);

        // Layers are only hidden when there is both a discipline and a model; otherwise null is
        // passed and every window shows everything.
        HashSet<string> camadasEscondidas = daPrancha is Disciplina d && Modelo is not null
            ? PranchaPorDisciplina.CamadasParaCongelar(_session.Document, Modelo, d)
            : null;
        alvoLayout.Entities.AddRange(Janelas(alvoLayout, trechos, camadaTexto, camadasEscondidas));

        // The layout was changed directly rather than through an undo command, so the document is
        // marked dirty explicitly.
        _session.Undo.MarcarSujo();
        AtualizarAbasDeLayout();
        AtivarEspaco(alvoLayout);

        string aviso = daPrancha is Disciplina disciplina
            ? $" Só a disciplina {Disciplinas.Nome(disciplina)}"
              + (Disciplinas.EhConstrucao(disciplina) ? "" : " (com a arquitetura de base)")
              + $": {camadasEscondidas?.Count ?? 0} camada(s) escondida(s) em cada janela."
            : "";
        return $"Prancha {nome} montada com {trechos.Count} janela(s) de vista.{aviso} "
             + "Ajuste cada uma com ESCALAJANELA.";
    }
}

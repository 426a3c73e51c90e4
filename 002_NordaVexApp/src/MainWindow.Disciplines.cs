using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.Core.Building;
using NordaVex.Core.Model;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Se esta janela mostra um projeto (com disciplinas) ou um desenho solto.
    /// </summary>
    internal bool EhProjeto { get; }

    /// <summary>
    /// Em <c>null</c>, é o desenho solto, ou o projeto mostrado por inteiro: nenhuma
    /// disciplina impedida. Num projeto com disciplina escolhida, é ela que define o
    /// que pode ser editado e o que fica à vista.
    /// </summary>
    internal Disciplina? DisciplinaAtiva { get; private set; }

    internal void EscolherDisciplina(Disciplina? d, bool lembrar = true)
    {
        if (!EhProjeto) return;                    // num desenho solto não há disciplina
        // The current tab's name is saved so it can be found again after the visible tabs are
        // recalculated.
        string abaAtual = _abaDaFaixa >= 0 && _abaDaFaixa < AbasVisiveis.Count
            ? AbasVisiveis[_abaDaFaixa].Titulo : "";
        DisciplinaAtiva = d;
        RecalcularAbasVisiveis();
        int idx = AbasVisiveis.Select(a => a.Titulo).ToList().IndexOf(abaAtual);
        // Ao selecionar uma disciplina, ir direto à aba dela.
        // Disciplina sem aba fica na atual.
        if (d is { } doDesenho)
        {
            var aoLado = AbasVisiveis.FirstOrDefault(a => a.Disciplina == doDesenho);
            // A tab belonging to the chosen discipline takes precedence over keeping the current
            // tab.
            if (aoLado != null) idx = AbasVisiveis.ToList().IndexOf(aoLado);
        }
        // If the old tab vanished and the discipline has none, this falls back to the initial tab.
        _abaDaFaixa = idx >= 0 ? idx : AbaInicialDe(AbasVisiveis);
        MontarFaixa();
        AtualizarVisibilidadeDasDisciplinas();
        AtualizarShellDoProjeto();
        // A escolha é lembrada de uma abertura para a outra.
        if (lembrar) _config.DisciplinaAtiva = d == null ? -1 : (int)d.Value;
        Registrar(d == null
            ? "Disciplina: todas — a faixa mostra as ferramentas de todas as disciplinas."
            : "Disciplina: " + Disciplinas.Nome(d.Value) + ". O que é de outra disciplina fica em cinza e não se deixa pegar.");
    }

    /// <summary>Ponto de entrada do teste: a disciplina, sem lembrar a escolha.</summary>
    internal void EscolherDisciplinaDeTeste(Disciplina? d) => EscolherDisciplina(d, lembrar: false);

    /// <summary>Ponto de entrada do teste: abre a aba pelo nome.</summary>
    internal void AbrirAbaDaFaixaDeTeste(string nome)
    {
        int i = AbasVisiveis.Select(a => a.Titulo).ToList().IndexOf(nome);
        if (i >= 0) AbrirAbaDaFaixa(i);
    }

    /// <summary>Ponto de entrada do teste: as abas hoje, na ordem em que aparecem.</summary>
    internal IReadOnlyList<string> AbasDaFaixaDeTeste() => AbasVisiveis.Select(a => a.Titulo).ToList();

    /// <summary>
    /// Se a entidade pode ser editada na disciplina ativa. O que é de outra
    /// disciplina fica em cinza — não se deixa pegar nem editar.
    /// </summary>
    internal bool EditavelNaDisciplina(Entity e)
    {
        // O desenho sem elemento dono (COTA, TEXTO, MARCA) não pertence a
        // ninguém e, portanto, responde em qualquer disciplina.
        if (!EhProjeto || !DisciplinaAtiva.HasValue || e.OwnerElement is not { } dono) return true;
        // An owner that is missing from the model, or has no type, leaves the entity editable.
        var tipo = Modelo.Buscar(dono)?.Tipo;
        return tipo == null || Disciplinas.Editavel(tipo.Disciplina, DisciplinaAtiva);
    }

    // ------------------------------------------------------------------------
    // Camadas do modelo visíveis ou não, por disciplina
    // ------------------------------------------------------------------------

    /// <summary>
    /// As entidades do modelo cujo elemento dono não é editável na disciplina ativa.
    /// Conta-se por <c>OwnerElement</c>; as entidades sem dono não entram no conjunto.
    /// Devolve <c>null</c> quando nada está apagado — o renderizador nem chama o filtro.
    /// </summary>
    private Func<Entity, bool>? ApagadaNaDisciplina(DrawingTab aba)
    {
        // Returning null means there is no filter at all, which spares the renderer a check per
        // entity.
        if (!EhProjeto || DisciplinaAtiva is not { } ativa) return null;
        // Ids are collected once per scene, so the filter is a set lookup instead of a model
        // search for each entity.
        var apagados = new HashSet<Guid>(aba.Modelo.Elementos
            .Where(el => !Disciplinas.Editavel(el.Tipo.Disciplina, ativa)).Select(el => el.Id));
        if (apagados.Count == 0) return null;
        // Entities without an owner are never greyed, matching EditavelNaDisciplina.
        return e => e.OwnerElement is { } dono && apagados.Contains(dono);
    }

    /// <summary>
    /// Reconstrói a cena com a disciplina atual. A escolha fica só nesta janela.
    /// </summary>
    private void AtualizarVisibilidadeDasDisciplinas() => AgendarReconstrucao();

    /// <summary>ESCADA: desenha um lance de escada.</summary>
    private void DesenharEscada() => DesenharLance(ElementKind.Escada, "ESCADA");

    /// <summary>RAMPA: o mesmo desenho de lance, como rampa.</summary>
    private void DesenharRampa() => DesenharLance(ElementKind.Rampa, "RAMPA");

    /// <summary>
    /// The cast assumes Proto returns a StairElement for both Stair and Ramp.
    /// </summary>
    private StairElement ProtoDoLance(ElementKind especie) => (StairElement)Proto(especie, false);
}

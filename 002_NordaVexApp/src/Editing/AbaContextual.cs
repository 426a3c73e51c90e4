using NordaVex.Core.Building;

namespace NordaVex.App.Editing;

// Montagem da aba contextual de MODIFICAÇÃO: quando o usuário tem elementos selecionados, a faixa ganha uma aba extra "Modificar | <tipo>" com os
// comandos de editar, do elemento e de ver. Os botões são os MESMOS do catálogo da faixa, sem o "só de menu" e no tamanho pequeno.
public static class AbaContextual
{
    // A aba contextual para um grupo de elementos selecionados: Modificar|<espécie> — paredes e vigas ganham Esticar/Aparar/Estender, e só
    // paredes ganham Offset e o grupo de vãos. Nula com seleção vazia.
    public static AbaDaFaixa? Para(IReadOnlyList<BuildingElement> selecionados)
    {
        if (selecionados.Count == 0) return null;
        // Several distinct kinds in the selection make the tab label "Seleção" and turn off the
        // wall-only commands.
        var especies = selecionados.Select(e => e.Tipo.Especie).Distinct().ToList();
        var soParedes = especies.Count == 1 && especies[0] == ElementKind.Parede;
        // One wall or beam in a mixed selection is enough to add Esticar/Aparar/Estender.
        var temBarra = selecionados.Any(e => e is WallElement or BeamElement); // Aparar/Estender cortam nas cotas das paredes e dos vãos das vigas

        List<AppCommand> comandos = [AppCommand.Mover, AppCommand.Copiar, AppCommand.Girar, AppCommand.Espelhar];
        if (temBarra) comandos.AddRange([AppCommand.Esticar, AppCommand.Aparar, AppCommand.Estender]);
        if (soParedes) comandos.Add(AppCommand.Offset);
        // Apagar is always added last, after whichever optional commands apply.
        comandos.Add(AppCommand.Apagar);

        var grupos = new List<GrupoDaFaixa>
        {
            new("Editar", Botoes(comandos), PainelDaFaixa.Nenhum),
            // Trocar o tipo, ver as propriedades, copiar a formatação e selecionar os semelhantes do elemento selecionado.
            new("Elemento", Botoes(AppCommand.TipoDeElemento, AppCommand.Propriedades, AppCommand.CopiarFormatacao, AppCommand.SelecionarSemelhantes), PainelDaFaixa.Nenhum),
        };
        if (soParedes) grupos.Add(new("Vãos", Botoes(AppCommand.Porta, AppCommand.Janela), PainelDaFaixa.Nenhum));
        grupos.Add(new("Ver", Botoes(AppCommand.Vista3D), PainelDaFaixa.Nenhum));

        // Marked contextual so help pages describe this tab as appearing with the selection.
        return new AbaDaFaixa("Modificar | " + Rotulo(especies), grupos, Contextual: true);
    }

    public static string Rotulo(IReadOnlyList<ElementKind> especies) => especies.Count != 1 ? "Seleção" : especies[0] switch
    {
        ElementKind.Parede => "Paredes",
        ElementKind.Pilar => "Pilares",
        ElementKind.Viga => "Vigas",
        ElementKind.Laje => "Lajes",
        ElementKind.Esquadria => "Esquadrias",
        ElementKind.Piso => "Pisos",
        ElementKind.Cobertura => "Coberturas",
        ElementKind.Fundacao => "Fundações",
        ElementKind.Tesoura => "Tesouras",
        ElementKind.Terca => "Terças",
        ElementKind.Estaca => "Estacas",
        ElementKind.Forro => "Forros",
        ElementKind.Escada => "Escadas",
        ElementKind.Rampa => "Rampas",
        _ => "Elementos",
    };

    // Igualdade estrutural do que aparece na faixa (nome + comandos dos grupos).
    public static bool Iguais(AbaDaFaixa? a, AbaDaFaixa? b)
    {
        // Two null tabs are equal; a null and a non-null tab never are.
        if (a is null || b is null) return a is null && b is null;
        // Group names and button properties are ignored: two tabs with the same name and the same
        // command sequence count as equal even if they are grouped differently.
        return a.Titulo == b.Titulo && a.Grupos.SelectMany(g => g.Botoes).Select(x => x.Comando)
            .SequenceEqual(b.Grupos.SelectMany(g => g.Botoes).Select(x => x.Comando));
    }

    // Pega cada comando no catálogo e tira o "só de menu" e o tamanho grande (cabe na faixa).
    private static List<BotaoDaFaixa> Botoes(params AppCommand[] comandos) => Botoes((IEnumerable<AppCommand>)comandos);
    private static List<BotaoDaFaixa> Botoes(IEnumerable<AppCommand> comandos)
    {
        // When a command appears more than once in the catalogue, the first entry wins; a command
        // missing from the catalogue throws KeyNotFoundException.
        var doCatalogo = FaixaDeOpcoes.Todos().GroupBy(b => b.Comando).ToDictionary(g => g.Key, g => g.First());
        // The with-copy changes only the flag and the size, leaving name, hint and the rest as the
        // catalogue has them.
        return [.. comandos.Select(c => doCatalogo[c] with { SoNoMenu = false, Grande = false })];
    }
}

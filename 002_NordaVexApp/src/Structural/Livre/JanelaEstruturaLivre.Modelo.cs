using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NordaVex.Structural.Livre.Modelos;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    // ------------------------------------------------------------------ modelos prontos

    private RoutedEventHandler AoUsarModelo(ModeloPronto pronto) => (_, _) => UsarModelo(pronto);

    /// <summary>
    /// Returns a handler that binds this ready-made model, so each menu item can subscribe with its
    /// own model.
    /// </summary>
    private RoutedEventHandler AoInserirModelo(ModeloPronto pronto) => (_, _) => InserirModelo(pronto);

    /// <summary>Refaz o modelo pronto com os parâmetros que o geraram.</summary>
    private void RegerarModeloAtual(ModeloPronto atual) =>
        Regerar(atual, _editor.Modelo.ParametrosDaOrigem, true);

    /// <summary>Refaz o modelo pronto com um parâmetro trocado.</summary>
    private void RegerarComParametro(ModeloPronto atual, string chave, double novo)
    {
        // Copies the parameters the model came from, so the current model keeps its own
        // dictionary; only the given key is replaced or added.
        var parametros = new Dictionary<string, double>(_editor.Modelo.ParametrosDaOrigem) { [chave] = novo };
        Regerar(atual, parametros, true);
    }

    private void RegerarComParametro(ModeloPronto atual, string chave, double? novo)
    {
        // A blank field gives null and is ignored, so regeneration always runs with a value.
        if (novo is { } valor) RegerarComParametro(atual, chave, valor);
    }

    /// <summary>O rótulo de uma opção de parâmetro.</summary>
    private static string RotuloDaOpcao(IReadOnlyList<(double Valor, string Rotulo)> opcoes, double o) =>
        opcoes.First(k => k.Valor == o).Rotulo;

    // ------------------------------------------------------------------ inserção

    private void DefinirGiroDaInsercao(double? v)
    {
        // A blank field leaves the current rotation as it is.
        if (v is { } giro) _editor.GiroDaInsercao = giro;
    }

    private void GirarInsercao90()
    {
        // The rotation only changes editor state; the redraw is scheduled so the preview shows it.
        _editor.GirarInsercao90();
        AgendarRemontar();
    }

    /// <summary>Troca um parâmetro do modelo que está sendo inserido e o gera de novo no ponteiro.</summary>
    private void TrocarParametroAInserir(ModeloPronto pronto, string chave, double novo)
    {
        // The change goes into the dictionary kept between changes, so earlier edits to other
        // parameters carry over into the new preview.
        _parametrosAInserir[chave] = novo;
        _editor.TrocarOQueInserir(pronto.Gerar(_parametrosAInserir));
    }

    private void TrocarParametroAInserir(ModeloPronto pronto, string chave, double? novo)
    {
        if (novo is { } valor) TrocarParametroAInserir(pronto, chave, valor);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    /// <summary>Os campos de flambagem das barras marcadas: <b>K e L forte/fraco, Lb e o L/…</b>
    /// da flecha-limite. Em branco, o automático de cada barra.</summary>
    private void MostrarCamposDeFlambagem(ModeloLivre m, List<int> barras, Action<Func<BarraLivre, BarraLivre>> mudarBarras)
    {
        // The automatic values are shown only for a single bar; with several bars selected they
        // can differ, so only the general rule is shown.
        if (barras.Count == 1)
        {
            var f = CalculoLivre.Flambagens(m)[barras[0]];
            Explicacao($"Automático desta barra: forte L = {f.LForte:0.##} m, K = {f.KForte:0.##}; "
                + $"fraco L = {f.LFraco:0.##} m, K = {f.KFraco:0.##}; FLT Lb = {f.Lb:0.##} m"
                + (f.CadeiaDeBarras ? " (atravessa barras em linha)." : "."));
        }
        else Explicacao("Em branco = automático (o comprimento até os nós travados; "
              + "K = 2,1 na ponta solta de um balanço).");
        // All five buckling fields share one row; each one writes only its own property on every
        // marked bar.
        var linha = Fila();
        // NaN stands for "no override" on a bar; Comum receives those per bar, so a mixed
        // selection can show the field without a common value.
        CampoOpcional("K forte",
            Comum(barras.Select(i => m.Barras[i].KForte ?? double.NaN)),
            linha, v => mudarBarras(x => x with { KForte = v }));
        CampoOpcional("L forte (m)",
            Comum(barras.Select(i => m.Barras[i].LForteM ?? double.NaN)),
            linha, v => mudarBarras(x => x with { LForteM = v }));
        CampoOpcional("K fraco",
            Comum(barras.Select(i => m.Barras[i].KFraco ?? double.NaN)),
            linha, v => mudarBarras(x => x with { KFraco = v }));
        CampoOpcional("L fraco (m)",
            Comum(barras.Select(i => m.Barras[i].LFracoM ?? double.NaN)),
            linha, v => mudarBarras(x => x with { LFracoM = v }));
        CampoOpcional("Lb (m)",
            Comum(barras.Select(i => m.Barras[i].LbM ?? double.NaN)),
            linha, v => mudarBarras(x => x with { LbM = v }));
        // A flecha-limite de serviço: em branco, o padrão do papel; 0 = não conferir.
        var flecha = Comum(barras.Select(i => m.Barras[i].DivisorDaFlecha ?? double.NaN));
        // A NaN common value becomes null, so the field is left blank instead of showing NaN. A
        // value of 0 is kept, because 0 means the check is turned off.
        Numero("Flecha-limite L / …", flecha is { } limite && !double.IsNaN(limite) ? limite : null,
            v => mudarBarras(x => x with { DivisorDaFlecha = v }),
            "em branco = o padrão do papel (viga, caibro, terça, ripa: L/250; travessa: L/180; "
            + "os outros não conferem); 0 = não conferir", null, 110, true, null);
    }

    /// <summary>Rótula no início da barra: liga os dois momentos; ao desligar, solta também a torção.</summary>
    private static BarraLivre ComRotulaNoInicio(BarraLivre b, bool v) => b with
    {
        LiberacoesNoInicio = v
            ? b.LiberacoesNoInicio | Liberacao.My | Liberacao.Mz
            : b.LiberacoesNoInicio & ~(Liberacao.T | Liberacao.My | Liberacao.Mz)
    };

    /// <summary>Rótula no fim da barra: os dois momentos.</summary>
    private static BarraLivre ComRotulaNoFim(BarraLivre b, bool v) => b with
    {
        LiberacoesNoFim = v
            ? b.LiberacoesNoFim | Liberacao.My | Liberacao.Mz
            : b.LiberacoesNoFim & ~(Liberacao.My | Liberacao.Mz)
    };
}

using System.Windows.Controls;
using NordaVex.App.Editing;
using NordaVex.App.Licenca;
using NordaVex.Core.Licenca;

namespace NordaVex.App.Structural;

/// <summary>
/// O veredito do RaltaVik — o cálculo é RaltaVik Aço: só passa quando o plano inclui esse módulo.
/// </summary>
internal static class PortaoDoRaltaVik
{
    /// <summary>Direitos alternativos pra teste sem editar o arquivo de licença fixo da máquina.</summary>
    internal static Direitos? DireitosDeTeste { get; set; }

    /// <summary>Os direitos em vigor — os de teste quando há, os da licença da máquina nos outros casos.</summary>
    public static Direitos Atuais => DireitosDeTeste ?? Licenciamento.Atual;

    /// <summary>Liberado: o plano tem o módulo RaltaVik Aço.</summary>
    public static bool Liberado => PlanosDosComandos.Libera(Atuais, ModuloDeVenda.RaltaVik);

    /// <summary>
    /// <c>null</c> quando o comando passa; senão o recado de por quê recusa — distinto quando a licença
    /// está em <b>somente leitura</b>.
    /// </summary>
    public static string? Recusa(string oQue)
    {
        // Test rights, when set, replace the machine licence for this check and for the message
        // below.
        if (Liberado) return null;
        var d = Atuais;
        // Read-only licences get their own message pointing to the licence screen; any other
        // refusal names the plan that lacks the module.
        return d.SomenteLeitura
            ? $"Não dá para {oQue}: modo leitura ({d.Resumo}). O RaltaVik abre e mostra o projeto, " +
              "mas não calcula nem salva. Veja em Minha licença (no NordaVex, comando LICENCA)."
            : $"Não dá para {oQue}: o cálculo faz parte do RaltaVik Aço, que a sua licença ({d.Plano}) não inclui.";
    }

    /// <summary>
    /// Passa o botão no tom bloqueado, ou devolve ao normal quando o cálculo está liberado.
    /// </summary>
    public static void Marcar(params System.Windows.Controls.Button[] botoes)
    {
        // One verdict for all buttons, computed before the loop, so a single call never leaves
        // them in mixed states.
        string? porQue = Recusa("usar");
        foreach (Button? b in botoes)
        {
            // Null entries in the params array are skipped instead of throwing.
            if (b is null) continue;
            b.Opacity = porQue is null ? 1d : 0.42; // a marca visível no botão bloqueado
            // Tooltip is set only when blocked and never cleared when released, so a button
            // unlocked later keeps the old refusal text.
            if (porQue is not null) b.ToolTip = porQue;
        }
    }

    /// <summary>Calcula a estrutura livre só com o módulo liberado; recusado, lança com o recado.</summary>
    public static NordaVex.Structural.Livre.ModeloLivreCalculado Calcular(NordaVex.Structural.Livre.ModeloLivre modelo) =>
        Recusa("calcular") is { } porQue ? throw new InvalidOperationException(porQue) : NordaVex.Structural.Livre.CalculoLivre.Calcular(modelo);

    /// <summary>O sufixo do título pro estado <b>somente leitura</b> — vazio quando o plano roda o RaltaVik.</summary>
    public static string SufixoDoTitulo => Liberado ? "" : " — somente leitura";
}

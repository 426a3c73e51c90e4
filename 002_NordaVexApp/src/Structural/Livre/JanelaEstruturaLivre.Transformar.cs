/*
 * Reads move, copy, mirror, rotate and array values from text boxes and passes the current model
 * and selection to the matching EditorLivre function. Each result is applied through
 * _editor.Aplicar. Ler takes each box with 0 as the second argument for coordinates and 1 for
 * counts.
 */
using System;
using System.Windows.Controls;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    // ------------------------------------------------------------------ mover, copiar, espelhar, girar, matriz

    private static Vetor3 PosicaoDoNo(ModeloLivre m, int i) => m.Nos[i].Posicao;

    private static Vetor3 LerDeslocamento(TextBox dx, TextBox dy, TextBox dz) =>
        new(Ler(dx, 0), Ler(dy, 0), Ler(dz, 0));

    private void MoverSelecao(TextBox dx, TextBox dy, TextBox dz) =>
        _editor.Aplicar(EditorLivre.Mover(_editor.Modelo, _editor.Selecao, LerDeslocamento(dx, dy, dz)));

    /// <summary>
    /// The repeat count is rounded, then raised to at least 1, so 0.4 becomes 1 and 2.6 becomes 3.
    /// </summary>
    private void CopiarSelecao(TextBox dx, TextBox dy, TextBox dz, TextBox vezes) =>
        _editor.Aplicar(EditorLivre.Copiar(_editor.Modelo, _editor.Selecao, LerDeslocamento(dx, dy, dz),
            Math.Max(1, (int)Math.Round(Ler(vezes, 1)))));

    /// <summary>Ao trocar o eixo do espelho, o plano passa pelo centro da seleção.</summary>
    private static void MostrarPlanoPeloCentro(ComboBox eixo, TextBox valor, Vetor3 centro) =>
        valor.Text = Fmt(eixo.SelectedIndex switch
        {
            0 => centro.X,
            1 => centro.Y,
            _ => centro.Z,
        });

    private void EspelharSelecao(ComboBox eixo, TextBox valor, CheckBox copiar)
    {
        var normal = eixo.SelectedIndex switch
        {
            0 => Vetor3.EixoX,
            1 => Vetor3.EixoY,
            _ => Vetor3.EixoZ,
        };
        // The plane's point is the typed value times the axis normal, so Y with 3 gives (0, 3, 0),
        // the plane y = 3.
        _editor.Aplicar(EditorLivre.Espelhar(_editor.Modelo, _editor.Selecao, Ler(valor, 0) * normal, normal,
            copiar.IsChecked == true));
    }

    private void GirarSelecao(ComboBox eixoDoGiro, TextBox cx, TextBox cy, TextBox cz, TextBox angulo, CheckBox copiar)
    {
        // This box maps indices differently from the mirror box: 1 is X, 2 is Y, and 0 or any
        // other index is Z.
        var eixo = eixoDoGiro.SelectedIndex switch
        {
            1 => Vetor3.EixoX,
            2 => Vetor3.EixoY,
            _ => Vetor3.EixoZ,
        };
        _editor.Aplicar(EditorLivre.Girar(_editor.Modelo, _editor.Selecao,
            new Vetor3(Ler(cx, 0), Ler(cy, 0), Ler(cz, 0)), eixo, Ler(angulo, 0), copiar.IsChecked == true));
    }

    /// <summary>
    /// The two counts are rounded but not clamped, and a fixed default and 1 fill the last two
    /// arguments.
    /// </summary>
    private void MatrizDaSelecao(TextBox ax, TextBox ay, TextBox az, TextBox an,
        TextBox bx, TextBox by, TextBox bz, TextBox bn) =>
        _editor.Aplicar(EditorLivre.Matriz(_editor.Modelo, _editor.Selecao,
            new Vetor3(Ler(ax, 0), Ler(ay, 0), Ler(az, 0)), (int)Math.Round(Ler(an, 1)),
            new Vetor3(Ler(bx, 0), Ler(by, 0), Ler(bz, 0)), (int)Math.Round(Ler(bn, 1)),
            default, 1));
}

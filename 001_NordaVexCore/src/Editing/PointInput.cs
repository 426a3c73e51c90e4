using System;
using System.Globalization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

/// <summary>
/// Entrada de posição por teclado, como nos aplicativos de CAD-CAM: <c>500,300</c> é a
/// coordenada absoluta (500, 300); <c>@500,300</c> é o deslocamento de 500 em X e 300 em Y
/// a partir do ponto de referência (o primeiro clique do comando em andamento);
/// <c>500&lt;45</c> é uma coordenada polar absoluta a 500 unidades da origem, a 45 graus
/// no sentido anti-horário a partir do eixo X, e <c>@500&lt;45</c> mede a mesma coisa a
/// partir do ponto de referência.
/// <para>
/// Um número sem separador é a distância direta: o próximo ponto fica a essa distância
/// da âncora de rastreio, ou da referência na falta dela, na direção em que o cursor
/// está. Sem nenhum dos dois, a entrada devolve um erro.
/// </para>
/// </summary>
public static class PointInput
{
    /// <param name="referencia">
    /// O primeiro ponto do comando em andamento, ou <c>null</c> quando ainda não foi dado.
    /// <para>
    /// <paramref name="ancoraDeRastreio"/> tem precedência sobre ela nas distâncias diretas;
    /// os pontos com <c>@</c> dependem só da referência e dão o erro quando não há.
    /// </para>
    /// </param>
    public static bool TryParse(string texto, Point2? referencia, Point2 cursor, out PointInputResult resultado, out string? erro, Point2? ancoraDeRastreio = null)
    {
        resultado = default;
        erro = null;

        var sintaxe = texto.Trim();
        // Blank input returns false with no error, so the caller can treat it as not a point
        // entry.
        if (sintaxe.Length == 0) return false;

        var relativo = sintaxe.StartsWith('@');
        if (relativo) sintaxe = sintaxe[1..].Trim();
        if (sintaxe.Length == 0) return false;

        // The '<' must have text before it. A leading '<' skips the polar branch, and then fails
        // as a plain number.
        var separador = sintaxe.IndexOf('<');
        if (separador > 0)
        {
            // The radius comes before '<' and the angle, in degrees, after it. For example, 500<90
            // gives about (0, 500) and @500<90 from (100, 0) gives about (100, 500).
            if (!Numero(sintaxe[..separador], out var raio) || !Numero(sintaxe[(separador + 1)..], out var angulo)) return false;
            var rad = angulo * Math.PI / 180d;
            var delta = new Point2(Math.Cos(rad) * raio, Math.Sin(rad) * raio);
            if (!relativo)
            {
                resultado = new PointInputResult(delta, PointInputKind.PolarAbsoluto);
                return true;
            }
            // Returning true with erro set means the text was recognised but can't be placed.
            // resultado stays default, so callers must check erro before using it.
            if (referencia is not { } origemPolar)
            {
                erro = "Ainda não há um ponto de partida para o deslocamento. Clique o primeiro ponto ou digite a coordenada sem o @.";
                return true;
            }
            resultado = new PointInputResult(new Point2(origemPolar.X + delta.X, origemPolar.Y + delta.Y), PointInputKind.PolarRelativo);
            return true;
        }

        // The comma is always the X,Y separator. With invariant-culture numbers it is never a
        // decimal mark, so "1,5" means X=1 and Y=5.
        var virgula = sintaxe.IndexOf(',');
        if (virgula > 0)
        {
            if (!Numero(sintaxe[..virgula], out var dx) || !Numero(sintaxe[(virgula + 1)..], out var dy)) return false;
            if (!relativo)
            {
                resultado = new PointInputResult(new Point2(dx, dy), PointInputKind.Absoluto);
                return true;
            }
            if (referencia is not { } origem)
            {
                erro = "Ainda não há um ponto de partida para o deslocamento. Clique o primeiro ponto ou digite a coordenada sem o @.";
                return true;
            }
            resultado = new PointInputResult(new Point2(origem.X + dx, origem.Y + dy), PointInputKind.Relativo);
            return true;
        }

        // Sem separador, o número é a distância da âncora de rastreio — ou da referência
        // na falta dela — ao próximo ponto, na direção do cursor.
        if (!Numero(sintaxe, out var distancia)) return false;
        // The tracking anchor overrides the reference only here. Relative @ entries above never
        // use it.
        if (ancoraDeRastreio is { } ancora) referencia = ancora;

        if (referencia is not { } ponto)
        {
            erro = "Digite a distância depois de marcar o primeiro ponto, ou pare o cursor sobre um ponto para medir a partir dele.";
            return true;
        }

        var dirX = cursor.X - ponto.X;
        var dirY = cursor.Y - ponto.Y;
        var comprimento = Math.Sqrt(dirX * dirX + dirY * dirY);
        // With the cursor on the base point there is no direction to measure along.
        if (comprimento < 1e-12)
        {
            erro = "Afaste o mouse na direção desejada antes de digitar a distância.";
            return true;
        }

        // The offset is the unit vector toward the cursor scaled by the distance. For example,
        // base (0,0), cursor (3,4) and 10 give (6,8). A negative distance lands opposite the
        // cursor.
        resultado = new PointInputResult(
            new Point2(ponto.X + dirX / comprimento * distancia, ponto.Y + dirY / comprimento * distancia),
            PointInputKind.DistanciaDireta);
        return true;
    }

    /// <summary>
    /// The invariant culture keeps '.' as the only decimal mark, whatever the user's locale.
    /// </summary>
    private static bool Numero(string texto, out double valor)
        => double.TryParse(texto.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
}

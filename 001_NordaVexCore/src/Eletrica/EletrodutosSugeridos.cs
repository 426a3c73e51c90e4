using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Eletrica;

/// <summary>Proposta inicial de eletroduto para um circuito ainda sem traçado — o "fio guia" que
/// o projetista depois ajusta. Cada circuito sem rede elétrica lançada recebe uma rota ortogonal
/// que parte do quadro e segue, de ponto em ponto, pelo vizinho mais próximo. Só entram os pontos
/// do pavimento do quadro; os demais são contados nos avisos.</summary>
public static class EletrodutosSugeridos
{
    /// <summary>
    /// Returns an empty route list with one warning when no distribution board exists, so callers
    /// always get a result and never need a null check.
    /// </summary>
    public static SugestaoDeEletrodutos Propor(BuildingModel modelo)
    {
        var avisos = new List<string>();
        var pontos = modelo.Elementos.OfType<DeviceElement>().ToList();
        var quadro = pontos.FirstOrDefault(p => p.Tipo.Simbolo == SymbolKind.QuadroDeDistribuicao);
        if (quadro is null)
        {
            avisos.Add("Não há quadro de distribuição lançado: lance um (TOMADA → tipo \"Quadro de distribuição\") para o traçado sair dele.");
            return new SugestaoDeEletrodutos([], avisos);
        }

        // Circuitos já atendidos por alguma rede: o projetista escolheu esse caminho.
        var atendidos = modelo.Elementos.OfType<NetworkElement>()
            .Where(r => r.Tipo.Camada == "FLEX-ELETRICA")
            .SelectMany(r => r.Circuitos).ToHashSet();

        var sugeridos = new List<TrechoSugerido>();
        // Counts points left out because they sit on another floor, summed over every circuit that
        // is not already routed, even when none of its points is on the board's floor.
        var foraDoPavimento = 0;
        foreach (var c in modelo.Circuitos.Where(c => c.Especie != CircuitKind.Reserva).OrderBy(c => c.Numero))
        {
            if (atendidos.Contains(c.Id)) continue;
            // The board is excluded by reference, so a board tagged with this circuit does not
            // become a stop on its own route.
            var dele = pontos.Where(p => p.CircuitoId == c.Id && p != quadro).ToList();
            // Floor names are compared case-insensitively, so "Térreo" and "térreo" count as the
            // same floor.
            var noPavimento = dele.Where(p => string.Equals(p.Pavimento, quadro.Pavimento, StringComparison.OrdinalIgnoreCase)).ToList();
            foraDoPavimento += dele.Count - noPavimento.Count;
            if (noPavimento.Count == 0) continue; // todos em outro pavimento: a prumada fica de fora (ver avisos)

            // Vizinho mais próximo: da partida para o ponto mais perto, depois deste para o próximo.
            var rota = new List<Point2> { quadro.Posicao };
            var atual = quadro.Posicao;
            var faltam = new List<DeviceElement>(noPavimento);
            while (faltam.Count > 0)
            {
                // Greedy choice: ties keep list order, because OrderBy is stable. Cost is
                // quadratic in the number of points, which is fine for one circuit.
                var prox = faltam.OrderBy(p => p.Posicao.DistanceTo(atual)).First();
                faltam.Remove(prox);
                // Trecho em "L": primeiro na horizontal até o X do ponto, depois na vertical.
                // Se o ponto já está alinhado com o atual, o canto não é criado.
                if (Math.Abs(prox.Posicao.X - atual.X) > 1e-9 && Math.Abs(prox.Posicao.Y - atual.Y) > 1e-9)
                    rota.Add(new Point2(prox.Posicao.X, atual.Y));
                // Skips a point that coincides with the last vertex, so a duplicate point or one
                // already aligned adds no zero-length segment.
                if (prox.Posicao.DistanceTo(rota[^1]) > 1e-9) rota.Add(prox.Posicao);
                atual = prox.Posicao;
            }

            // A section of zero or less means none was set, so the standard minimum applies, with
            // lighting getting its own minimum.
            var secao = c.SecaoMm2 > 0 ? c.SecaoMm2 : Nbr5410.SecaoMinimaMm2(c.Especie == CircuitKind.Iluminacao);
            // Three conductors per suggested run.
            var sugerido = new Conductor(secao, 3, "");
            sugeridos.Add(new TrechoSugerido(c, rota, noPavimento.Count, [sugerido]));
        }

        if (foraDoPavimento > 0)
            avisos.Add($"{foraDoPavimento} ponto(s) em outro pavimento ficaram de fora: a prumada entre pavimentos não é modelada.");
        if (sugeridos.Count == 0)
            avisos.Add("Não há circuito com ponto no pavimento do quadro e sem eletroduto: nada a sugerir.");
        else
            avisos.Add("Traçado indicativo: ortogonal, de ponto em ponto pelo vizinho mais próximo, sem ver paredes, vigas ou forro. Cada circuito leva o caminho inteiro desde o quadro (metragem do lado seguro).");
        return new SugestaoDeEletrodutos(sugeridos, avisos);
    }
}

/// <summary>Sugestão inicial geral: um trecho por circuito do pavimento e os avisos do que faltou.</summary>
public sealed record SugestaoDeEletrodutos(IReadOnlyList<TrechoSugerido> Trechos, IReadOnlyList<string> Avisos);

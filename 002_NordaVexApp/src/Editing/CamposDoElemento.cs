using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;

namespace NordaVex.App.Editing;

/// <summary>
/// Os campos de instância de cada espécie de elemento (o que não é do tipo): a barra de opções e a
/// paleta mostram um controle por campo, e o protótipo passa os seus valores para a peça nova.
/// Acrescentar um campo é acrescentar uma linha aqui.
/// </summary>
public static class CamposDoElemento
{
    public static IEnumerable<CampoDeElemento> De(BuildingElement elemento)
    {
        yield return new CampoNumerico("Altura (m)", e => e.AlturaM, (e, v) => e.AlturaM = v) { NaBarra = elemento is WallElement or ColumnElement, Dica = "Altura da peça; zero usa a do tipo" };
        switch (elemento)
        {
            case WallElement:
                yield return new CampoDeEscolha("Locação", Enum.GetNames<WallLocationLine>(),
                    e => ((WallElement)e).Justificacao.ToString(), (e, v) => ((WallElement)e).Justificacao = Enum.Parse<WallLocationLine>(v)) { NaBarra = true, Dica = "A linha do desenho: eixo ou uma das faces" };
                yield return new CampoNumerico("Deslocamento (m)", e => ((WallElement)e).DeslocamentoM, (e, v) => ((WallElement)e).DeslocamentoM = v) { PermiteNegativo = true, Dica = "Afasta a parede da linha desenhada" };
                yield return new CampoNumerico("Base acima do nível (m)", e => ((WallElement)e).DeslocamentoDaBaseM, (e, v) => ((WallElement)e).DeslocamentoDaBaseM = v) { PermiteNegativo = true };
                yield return new CampoDeEscolha("Topo", Enum.GetNames<TopoDaParede>(),
                    e => ((WallElement)e).Topo.ToString(), (e, v) => ((WallElement)e).Topo = Enum.Parse<TopoDaParede>(v));
                yield return new CampoNumerico("Deslocamento do topo (m)", e => ((WallElement)e).DeslocamentoDoTopoM, (e, v) => ((WallElement)e).DeslocamentoDoTopoM = v) { PermiteNegativo = true };
                break;
            case OpeningElement:
                yield return new CampoNumerico("Peitoril (m)", e => ((OpeningElement)e).PeitorilM, (e, v) => ((OpeningElement)e).PeitorilM = v) { NaBarra = true };
                yield return new CampoMarcavel("Abre para a esquerda", e => ((OpeningElement)e).AbreParaEsquerda, (e, v) => ((OpeningElement)e).AbreParaEsquerda = v);
                yield return new CampoMarcavel("Dobradiça no início", e => ((OpeningElement)e).DobradicaNoInicio, (e, v) => ((OpeningElement)e).DobradicaNoInicio = v);
                break;
            case ColumnElement:
                yield return new CampoNumerico("Giro (graus)", e => ((ColumnElement)e).Rotacao * 180 / Math.PI, (e, v) => ((ColumnElement)e).Rotacao = v * Math.PI / 180) { NaBarra = true, PermiteNegativo = true };
                break;
            case StairElement:
                yield return new CampoNumerico("Largura (m)", e => ((StairElement)e).LarguraM, (e, v) => ((StairElement)e).LarguraM = v) { NaBarra = true };
                yield return new CampoNumerico("Cota do pé (m)", e => ((StairElement)e).CotaDoPeM, (e, v) => ((StairElement)e).CotaDoPeM = v) { PermiteNegativo = true };
                break;
            case FurnitureElement:
                yield return new CampoNumerico("Giro (graus)", e => ((FurnitureElement)e).Rotacao * 180 / Math.PI, (e, v) => ((FurnitureElement)e).Rotacao = v * Math.PI / 180) { NaBarra = true, PermiteNegativo = true };
                break;
            case RoomElement:
                yield return new CampoDeTextoLivre("Nome", e => ((RoomElement)e).Nome, (e, v) => ((RoomElement)e).Nome = v) { NaBarra = true };
                yield return new CampoDeTextoLivre("Número", e => ((RoomElement)e).Numero, (e, v) => ((RoomElement)e).Numero = v);
                yield return new CampoDeTextoLivre("Uso", e => ((RoomElement)e).Uso, (e, v) => ((RoomElement)e).Uso = v);
                yield return new CampoMarcavel("Aberto", e => ((RoomElement)e).Aberto, (e, v) => ((RoomElement)e).Aberto = v);
                break;
            case AreaElement:
                yield return new CampoNumerico("Inclinação (%)", e => ((AreaElement)e).InclinacaoPercentual, (e, v) => ((AreaElement)e).InclinacaoPercentual = v);
                yield return new CampoNumerico("Desnível (m)", e => ((AreaElement)e).DesnivelM, (e, v) => ((AreaElement)e).DesnivelM = v) { NaBarra = true, PermiteNegativo = true };
                break;
        }
        yield return new CampoDeTextoLivre("Observação", e => e.Observacao, (e, v) => e.Observacao = v);
    }

    /// <summary>Os valores de instância do protótipo passam para a peça nova (da mesma espécie).</summary>
    public static void CopiarInstancia(BuildingElement proto, BuildingElement novo)
    {
        if (proto.GetType() != novo.GetType()) return;
        foreach (var campo in De(proto).Where(c => c is not CampoDeTextoLivre { Rotulo: "Nome" or "Número" }))
            campo.Copiar(proto, novo);
    }
}

using System;
using System.Collections.Generic;
using NordaVex.Core.Building;

namespace NordaVex.Core.Geometry3;

/// <summary>
/// Cores de disciplina da vista federada 3D: a cor de cada face do volume passa a
/// identificá-la pela disciplina de que veio (Arquitetura, Estrutura, Hidrossanitário,
/// Elétrica, Gás). Determinístico — o mesmo modelo dá a mesma imagem; a face que não
/// pertence a nenhum elemento recai na arquitetura, ou na estrutura se for de estrutura.
/// </summary>
public static class VistaFederada
{
    /// <summary>
    /// Opacidade das disciplinas de fundo (todas exceto a "em foco"). Valor 70/255.
    /// </summary>
    public const byte OpacidadeDeFundo = 70;

    /// <summary>
    /// Cor da disciplina como RGB opaco. A tupla é o contrato da engine sem GDI —
    /// no cliente vira Color.
    /// </summary>
    public static (byte r, byte g, byte b) Cor(Disciplina d) => d switch
    {
        // Cada disciplina tem a sua cor fixa.
        Disciplina.Arquitetura => (216, 200, 168), // areia/bege
        Disciplina.Estrutura => (62, 123, 209), // azul
        Disciplina.Eletrica or Disciplina.Iluminacao => (224, 160, 32), // mostarda/âmbar
        Disciplina.Hidrossanitario => (42, 168, 154), // verde-água
        Disciplina.Climatizacao => (138, 107, 200), // lilás/violeta
        Disciplina.Gas => (216, 90, 58), // terracota
        _ => (154, 160, 168), // cinza neutro
    };

    /// <summary>
    /// Opacidade de foco por disciplina: sem "em foco" todas opacas; com ela, as demais
    /// passam a <see cref="OpacidadeDeFundo"/> e a em foco segue opaca.
    /// </summary>
    public static byte Opacidade(Disciplina d, Disciplina? emFoco) =>
        emFoco is null || emFoco == d ? (byte)255 : OpacidadeDeFundo;

    /// <summary>
    /// Disciplina de cada elemento do modelo, vãos incluídos: as faces de uma porta
    /// recortada recebem a cor da disciplina do próprio elemento.
    /// </summary>
    public static Dictionary<Guid, Disciplina> Mapa(BuildingModel modelo)
    {
        // Later entries overwrite earlier ones with the same Id, so a repeated element keeps the
        // discipline of its last occurrence instead of throwing.
        var mapa = new Dictionary<Guid, Disciplina>();
        // Openings are included so that faces cut by a door or window take the colour of that
        // element rather than falling back to architecture.
        foreach (var el in modelo.TodosComVaos())
            mapa[el.Id] = Disciplinas.DoTipo(el.Tipo);
        return mapa;
    }

    /// <summary>Disciplina de origem da face: elementos pelo mapa; fora dele, estrutura se a face for de estrutura, senão arquitetura.</summary>
    public static Disciplina DaFace(Face3 face, IReadOnlyDictionary<Guid, Disciplina> mapa) =>
        mapa.TryGetValue(face.Elemento, out var d)
            ? d
            : face.Especie == FaceKind.Estrutura ? Disciplina.Estrutura : Disciplina.Arquitetura;

    /// <summary>
    /// Cor RGBA da face na vista federada, pelo mapa elemento→disciplina e o foco
    /// opcional.
    /// </summary>
    public static (byte r, byte g, byte b, byte a) CorDaFace(
        Face3 face, IReadOnlyDictionary<Guid, Disciplina> mapa, Disciplina? emFoco)
    {
        // Faces whose Elemento is absent from the map fall back by face kind, so an empty map
        // still colours every face as structure or architecture.
        var d = DaFace(face, mapa);
        var (r, g, b) = Cor(d);
        // Colour never changes with focus; only alpha drops to 70 for disciplines other than the
        // one in focus, and with no focus everything stays at 255.
        return (r, g, b, Opacidade(d, emFoco));
    }
}

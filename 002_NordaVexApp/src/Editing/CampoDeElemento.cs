using System;
using System.Collections.Generic;
using NordaVex.Core.Building;

namespace NordaVex.App.Editing;

/// <summary>
/// Um campo editável da barra de propriedades. Cada subclasse é tipada de verdade —
/// <see cref="CampoNumerico"/> guarda <c>Func&lt;BuildingElement, double&gt;</c>,
/// nunca um <c>object</c> que o cliente precise converter. Não importa o que esteja
/// na planta: parede, janela ou coluna são <see cref="BuildingElement"/>, e a
/// “espessura” de um e o “peso” do outro são o mesmo <see cref="CampoNumerico"/>.
///
/// O contrato de Ler (que devolve o valor) e de Aplicar (que o grava) vem do cliente:
/// a barra passa a ser uma malha de mapeamentos, sem switch por tipo de elemento.
/// </summary>
public abstract record class CampoDeElemento(string Rotulo)
{
    /// <summary>
    /// Defaults to false, so a field stays off the bar unless an initializer sets it.
    /// </summary>
    public bool NaBarra { get; init; }

    public string Dica { get; init; } = "";

    /// <summary>Copia este campo de <paramref name="de"/> para <paramref name="para"/>.</summary>
    public abstract void Copiar(BuildingElement de, BuildingElement para);
}

/// <summary>Campo numérico, com leitura e gravação tipadas.</summary>
public sealed record class CampoNumerico(
    string Rotulo,
    Func<BuildingElement, double> Ler,
    Action<BuildingElement, double> Aplicar) : CampoDeElemento(Rotulo)
{
    /// <summary>Indica se o campo admite valores negativos.</summary>
    public bool PermiteNegativo { get; init; }

    /// <summary>
    /// Ler runs fully before Aplicar, so copying an element onto itself writes back the value it
    /// already had. The value goes to Aplicar as read, and PermiteNegativo is not consulted here.
    /// </summary>
    public override void Copiar(BuildingElement de, BuildingElement para) => Aplicar(para, Ler(de));
}

/// <summary>Texto livre.</summary>
public sealed record class CampoDeTextoLivre(
    string Rotulo,
    Func<BuildingElement, string> Ler,
    Action<BuildingElement, string> Aplicar) : CampoDeElemento(Rotulo)
{
    /// <summary>
    /// Unlike CampoDeEscolha, there is no null check: a null from Ler reaches Aplicar for the
    /// target.
    /// </summary>
    public override void Copiar(BuildingElement de, BuildingElement para) => Aplicar(para, Ler(de));
}

/// <summary>Campo marcável (sim/não).</summary>
public sealed record class CampoMarcavel(
    string Rotulo,
    Func<BuildingElement, bool> Ler,
    Action<BuildingElement, bool> Aplicar) : CampoDeElemento(Rotulo)
{
    public override void Copiar(BuildingElement de, BuildingElement para) => Aplicar(para, Ler(de));
}

/// <summary>Campo escolha entre um conjunto fixo de opções.</summary>
public sealed record class CampoDeEscolha(
    string Rotulo,
    IReadOnlyList<string> Opcoes,
    Func<BuildingElement, string> Ler,
    Action<BuildingElement, string> Aplicar) : CampoDeElemento(Rotulo)
{
    public override void Copiar(BuildingElement de, BuildingElement para)
    {
        var valor = Ler(de);
        // A null read skips the write, so the target keeps its current choice. CampoDeTextoLivre,
        // by contrast, passes whatever Ler returns straight to Aplicar.
        if (valor is not null) Aplicar(para, valor);
    }
}

using System;
using System.Collections.Generic;

namespace NordaVex.App.Structural.Formularios;

/// <summary>
/// Uma FASE dentro de uma folha de passos: um nome e os seus passos, em ordem.
/// </summary>
/// <param name="Nome">Como aparece no passo (Fase 1, Fase 2; Trem 1, Trem 2).</param>
/// <param name="Etapas">Os passos desta fase NA ORDEM em que a tela os serve.</param>
internal sealed record FaseDaLista<TEtapa>(string Nome, IReadOnlyList<TEtapa> Etapas) where TEtapa : struct, Enum;

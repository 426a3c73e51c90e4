/*
 * Record pairing a named, described plugin command with its context action.
 */
using NordaVex.Plugins;

namespace NordaVex.App;

public sealed record ComandoDePlugin(string Nome, string Descricao, string Plugin, Action<IFlexContexto> Acao);

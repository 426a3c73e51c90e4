/*
 * Two-value enum EixoDeFlexao; X is zero and therefore the default.
 */
using NordaVex.Structural.Design;

namespace NordaVex.Structural.Design;
public enum EixoDeFlexao { X, Y }

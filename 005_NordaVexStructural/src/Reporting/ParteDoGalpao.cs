/*
 * Six-member enum ParteDoGalpao; Estrutura is zero and thus its default.
 */
using NordaVex.Structural.Reporting;

namespace NordaVex.Structural.Reporting;
public enum ParteDoGalpao { Estrutura, PilarEFundacao, PonteRolante, Mezanino, Ligacoes, Seguranca }

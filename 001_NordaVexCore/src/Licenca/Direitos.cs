/*
 * An immutable record of what the current license allows, plus the texts shown about it. Editing
 * depends only on Modulos: an empty set means read-only, and Inclui tests one module against it.
 * Resumo formats a one-line status from Situacao, Plano and ValidaAte, with pt-BR dates. Two
 * shared instances cover the development and no-license cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace NordaVex.Core.Licenca;

public sealed record Direitos
{
    public SituacaoDaLicenca Situacao { get; init; }

    /// <summary>
    /// Each instance defaults to its own empty set, so a record built without Modulos is read-only.
    /// </summary>
    public IReadOnlySet<NordaVex.Core.Licenca.ModuloDeVenda> Modulos { get; init; } = new HashSet<NordaVex.Core.Licenca.ModuloDeVenda>();

    public IReadOnlySet<NordaVex.Core.Licenca.ModuloDeVenda> Antecipado { get; init; } = new HashSet<NordaVex.Core.Licenca.ModuloDeVenda>();

    public bool Interno { get; init; }
    public bool Estudante { get; init; }

    public string Plano { get; init; } = "";
    public string Titular { get; init; } = "";
    public string Email { get; init; } = "";
    public string IdDaLicenca { get; init; } = "";

    public DateTime? ValidaAte { get; init; }
    public DateTime? ConferirAte { get; init; }
    public int? DiasRestantes { get; init; }

    public string Mensagem { get; init; } = "";

    /// <summary>
    /// Situacao plays no part here. A Vencida or Invalida result is read-only only because its
    /// Modulos is left empty.
    /// </summary>
    public bool SomenteLeitura => Modulos.Count == 0;

    public bool Inclui(NordaVex.Core.Licenca.ModuloDeVenda m) => Modulos.Contains(m);

    public string Resumo
    {
        get
        {
            string nome = Plano.Length > 0 ? Plano : "NordaVex";
            CultureInfo cultura = CultureInfo.GetCultureInfo("pt-BR");

            // States not listed, such as Vencida or OutraMaquina, fall through to the read-only
            // suffix. The student tag appears only on the usable states.
            return Situacao switch
            {
                SituacaoDaLicenca.Desenvolvimento => "Desenvolvimento (tudo liberado)",
                SituacaoDaLicenca.SemLicenca => "Visualizador grátis (somente leitura)",
                SituacaoDaLicenca.Ativa or SituacaoDaLicenca.Teste or SituacaoDaLicenca.TesteAntigo =>
                    (ValidaAte is { } fim ? $"{nome} — válida até {fim.ToString("dd/MM/yyyy", cultura)}" : nome) +
                    (Estudante ? " (uso educacional)" : ""),
                _ => nome + " — somente leitura",
            };
        }
    }

    public static Direitos Desenvolvimento { get; } = new()
    {
        Situacao = SituacaoDaLicenca.Desenvolvimento,
        Modulos = ModulosDeVenda.Todos,
        Interno = true,
        Plano = "Desenvolvimento",
    };

    /// <summary>
    /// Built with no modules, so SomenteLeitura reports it as read-only.
    /// </summary>
    public static Direitos Visualizador { get; } = new()
    {
        Situacao = SituacaoDaLicenca.SemLicenca,
        Plano = "Visualizador",
        Mensagem = "Sem licença neste computador: o NordaVex funciona como Visualizador grátis — " +
                   "abre, mede, mostra o 3D, imprime e exporta, mas não edita. " +
                   "Comece o teste grátis de 30 dias ou ative a sua licença em Minha licença.",
    };
}

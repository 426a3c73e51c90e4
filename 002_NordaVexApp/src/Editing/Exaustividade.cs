using NordaVex.Core.Licenca;

namespace NordaVex.App.Editing;

/// <summary>Quem guarda o quê da licença, e quem passa livre.</summary>
public sealed record PlanoDoComando(ModuloDeVenda Modulo, NaturezaDoComando Natureza);

/// <summary>
/// Cada comando do <see cref="AppCommand"/> aparece aqui uma vez e em um só grupo.
/// </summary>
public static class PlanosDosComandos
{
    /// <summary>O que abre e exporta, sem editar: fica de fora de todo plano, até o trial.</summary>
    private static readonly AppCommand[] Livres =
    {
        AppCommand.Abrir, AppCommand.NovoDesenho, AppCommand.FecharDesenho,
        AppCommand.Salvar, AppCommand.SalvarComo,
        AppCommand.ExportarPdf, AppCommand.Imprimir, AppCommand.Publicar, AppCommand.Empacotar,
        AppCommand.ExportarIfc,
        AppCommand.Sair, AppCommand.Ajuda, AppCommand.Guia, AppCommand.OQueFazer, AppCommand.Painel,
        AppCommand.MinhaLicenca, AppCommand.Atualizacoes, AppCommand.DadosDoEscritorio,
        AppCommand.PrimeirosPassos, AppCommand.Suporte,
        AppCommand.Engates, AppCommand.Orto, AppCommand.Polar,
        AppCommand.Desfazer, AppCommand.Refazer, AppCommand.ZoomEstendido, AppCommand.ZoomJanela,
        AppCommand.ZoomAnterior,
        AppCommand.Medir, AppCommand.Area, AppCommand.Listar, AppCommand.IdDoPonto,
        AppCommand.SelecionarTudo, AppCommand.SelecaoRapida, AppCommand.SelecionarSemelhantes,
        AppCommand.IsolarCamada, AppCommand.DesisolarCamada, AppCommand.DesligarCamada,
        AppCommand.LigarCamadas, AppCommand.GerenciadorDeCamadas,
        AppCommand.Propriedades, AppCommand.PropriedadesRapidas,
        AppCommand.MudarEspaco, AppCommand.IrParaModelo,
        AppCommand.Vista3D, AppCommand.AlternarDoisTresD, AppCommand.Estilo3D,
        AppCommand.Imagem3D, AppCommand.Navegador, AppCommand.RealcarModelo,
        AppCommand.RodarScript, AppCommand.Plugins, AppCommand.ConfigurarIa,
        AppCommand.Estrutural
    };

    /// <summary>
    /// Commands that change the drawing, grouped by the paid module that unlocks them; each group
    /// becomes an Edicao plan keyed to its module.
    /// </summary>
    private static readonly (ModuloDeVenda Modulo, AppCommand[] Comandos)[] DeEdicao =
    {
        (ModuloDeVenda.Desenho, new[]
        {
            AppCommand.Linha, AppCommand.Polilinha, AppCommand.Spline, AppCommand.Retangulo,
            AppCommand.Circulo, AppCommand.Arco, AppCommand.Elipse, AppCommand.Poligono,
            AppCommand.Texto, AppCommand.Explodir, AppCommand.JuntarPolilinha, AppCommand.Quebrar,
            AppCommand.Alinhar, AppCommand.Dividir, AppCommand.MedirPontos,
            AppCommand.Alongar, AppCommand.Esticar, AppCommand.NuvemDeRevisao,
            AppCommand.Limpar, AppCommand.Tabela, AppCommand.CamadaAtual,
            AppCommand.Ambientes, AppCommand.Quantitativo, AppCommand.CotarAuto,
            AppCommand.Auditoria, AppCommand.Padronizar, AppCommand.ImportarGoogleEarth,
            AppCommand.CalibrarImagem, AppCommand.EscalaDoDesenho, AppCommand.UnidadeDoDesenho,
            AppCommand.Cota, AppCommand.CotaAlinhada, AppCommand.CotaContinua,
            AppCommand.CotaRaio, AppCommand.CotaDiametro, AppCommand.CotaAngular,
            AppCommand.Chamada, AppCommand.InserirDeArquivo, AppCommand.AnexarFundo,
            AppCommand.AnexarImagem, AppCommand.AnexarReferencia, AppCommand.RecarregarReferencias,
            AppCommand.EstiloDeCota, AppCommand.EstiloDeTexto,
            AppCommand.Hachurar, AppCommand.HachurarArea,
            AppCommand.TrazerParaFrente, AppCommand.EnviarParaTras,
            AppCommand.Prancha, AppCommand.CriarBloco, AppCommand.InserirBloco,
            AppCommand.EditarCampos, AppCommand.Mover, AppCommand.Copiar, AppCommand.Girar,
            AppCommand.Escalar, AppCommand.Espelhar, AppCommand.Offset, AppCommand.Aparar,
            AppCommand.Estender, AppCommand.Concordancia, AppCommand.Chanfro,
            AppCommand.CopiarFormatacao, AppCommand.RepetirGrade, AppCommand.RepetirCircular,
            AppCommand.Apagar, AppCommand.Achar, AppCommand.CopiarComBase,
            AppCommand.ColarComoBloco, AppCommand.GravarBloco, AppCommand.RecortarImagem,
            AppCommand.VistasComNome, AppCommand.DefinirCampo, AppCommand.ExtrairCampos,
            AppCommand.NovoLayout, AppCommand.ApagarLayout, AppCommand.RenomearLayout,
            AppCommand.NovaJanela, AppCommand.EscalaDaJanela, AppCommand.CamadaDaJanela,
            AppCommand.ApagarDuplicados, AppCommand.CamadaDoObjeto, AppCommand.TravarCamada,
            AppCommand.DestravarCamada, AppCommand.MudarParaCamada, AppCommand.FundirCamadas,
            AppCommand.ApagarCamada, AppCommand.Contorno, AppCommand.Inverter,
            AppCommand.FatorDoTracejado, AppCommand.EditarPolilinha, AppCommand.DesenharPonto,
            AppCommand.CotaDaBase, AppCommand.Desagrupar, AppCommand.Agrupar,
            AppCommand.EditarMatriz, AppCommand.MatrizAssoc, AppCommand.AtualizarCampos,
            AppCommand.Campo, AppCommand.Semirreta, AppCommand.LinhaInfinita,
            AppCommand.EscalaAnotativa, AppCommand.Janelas, AppCommand.SistemaDeCoordenadasDoUsuario,
            AppCommand.ListaDePranchas, AppCommand.Recuperar, AppCommand.Comparar,
            AppCommand.Degrade, AppCommand.Tolerancia, AppCommand.CotaDeOrdenada,
            AppCommand.CotaDeArco, AppCommand.Mesclar, AppCommand.BarrasParaCalculo
        }),
        (ModuloDeVenda.Projeto, new[]
        {
            AppCommand.Parede, AppCommand.Laje, AppCommand.Porta, AppCommand.Janela,
            AppCommand.Pavimento, AppCommand.NovoProjeto, AppCommand.Escada, AppCommand.Rampa,
            AppCommand.Muro, AppCommand.Mobiliario, AppCommand.Terreno, AppCommand.Calcada,
            AppCommand.Forro, AppCommand.QuadroDeEsquadrias, AppCommand.QuadroDeAcabamentos,
            AppCommand.Telhado, AppCommand.TipoDeElemento, AppCommand.QuantitativoDoModelo,
            AppCommand.RegerarModelo, AppCommand.Modelar, AppCommand.Copiloto,
            AppCommand.Corte, AppCommand.Elevacao, AppCommand.Implantacao,
            AppCommand.Isometrico, AppCommand.PranchaDoProjeto, AppCommand.PlantasDosPavimentos,
            AppCommand.Compatibilizar, AppCommand.Alca
        }),
        (ModuloDeVenda.Estrutura, new[]
        {
            AppCommand.Pilar, AppCommand.Viga, AppCommand.EstruturaDeConcreto,
            AppCommand.VentoDaResidencia, AppCommand.SoloDaResidencia, AppCommand.MemorialDaCasa,
            AppCommand.VigasSobParedes, AppCommand.PranchaDaEstrutura, AppCommand.PranchaDaArmacao
        }),
        // Instalação elétrica projetada.
        (ModuloDeVenda.Eletrica, new[]
        {
            AppCommand.PrevisaoEletrica, AppCommand.DividirCircuitos,
            AppCommand.FormaDeInstalarEletrica, AppCommand.Unifilar, AppCommand.Multifilar,
            AppCommand.EntradaDeEnergia, AppCommand.SugerirEletrodutos, AppCommand.Luminotecnico,
            AppCommand.PontoDeLuz, AppCommand.Interruptor, AppCommand.Tomada,
            AppCommand.PontoDeAr, AppCommand.CargaTermica, AppCommand.Eletroduto,
            AppCommand.PontoDeLogica, AppCommand.PontoDeSeguranca, AppCommand.PontoDeAutomacao,
            AppCommand.Cabeamento, AppCommand.LevantamentoLogico, AppCommand.Circuito,
            AppCommand.QuadroDeCargas, AppCommand.LegendaDeSimbolos
        }),
        // Instalação hidráulica projetada — a paralela da elétrica.
        (ModuloDeVenda.Hidrossanitario, new[]
        {
            AppCommand.AguaFria, AppCommand.PontoDeGas, AppCommand.Aparelho,
            AppCommand.RedeHidraulica, AppCommand.Hidraulica, AppCommand.Pluvial,
            AppCommand.Esgoto, AppCommand.IsometricoHidro,
            AppCommand.CalculoDeGas, AppCommand.RedeDeGas
        }),
        (ModuloDeVenda.RaltaVik, new[]
        {
            AppCommand.Galpao, AppCommand.Tesoura, AppCommand.Terca, AppCommand.Estaca
        })
    };

    /// <summary>
    /// O que fala com o sistema de gestão: só roda na licença interna.
    /// </summary>
    private static readonly (ModuloDeVenda? Modulo, AppCommand[] Comandos)[] DoErp =
    {
        (null, new[] { AppCommand.ConfigurarSistema }),
        (ModuloDeVenda.Eletrica, new[] { AppCommand.ExportarComposicoes })
    };

    /// <summary>
    /// Builds the lookup once from the three lists. Dictionary.Add throws on a repeated key, so a
    /// command listed twice, or in two groups, fails the static initializer and the first use of
    /// the class throws TypeInitializationException.
    /// </summary>
    private static Dictionary<AppCommand, PlanoDoComando> Montar()
    {
        // Livres goes in first, then DeEdicao, then DoErp; a duplicate surfaces at the second
        // occurrence, in whichever list comes later.
        var tabela = new Dictionary<AppCommand, PlanoDoComando>();
        foreach (var comando in Livres)
        {
            // Free commands still get a module, Desenho, but their Leitura nature makes Recusa pass
            // them before any module check.
            tabela.Add(comando, new PlanoDoComando(ModuloDeVenda.Desenho, NaturezaDoComando.Leitura));
        }

        foreach (var (modulo, comandos) in DeEdicao)
        {
            foreach (var comando in comandos)
            {
                // The module comes straight from the group, so moving a command between groups
                // changes which license unlocks it.
                tabela.Add(comando, new PlanoDoComando(modulo, NaturezaDoComando.Edicao));
            }
        }

        // ERP commands carry two checks: the internal license first, then the module, which falls
        // back to Desenho when the entry has none.
        foreach (var (modulo, comandos) in DoErp)
        {
            foreach (var comando in comandos)
            {
                // A null module means Desenho, so ConfigurarSistema also needs a license that is not
                // read-only.
                tabela.Add(comando, new PlanoDoComando(modulo ?? ModuloDeVenda.Desenho, NaturezaDoComando.Erp));
            }
        }

        return tabela;
    }

    /// <summary>
    /// Built when the class is first touched, so any duplicate in the lists shows up at that moment
    /// rather than on a later lookup.
    /// </summary>
    private static readonly Dictionary<AppCommand, PlanoDoComando> Tabela = Montar();

    /// <summary>
    /// Cada entrada das tabelas de uma vez.
    /// </summary>
    internal static IEnumerable<AppCommand> TodasAsEntradas() =>
        Livres.Concat(DeEdicao.SelectMany(g => g.Comandos))
              .Concat(DoErp.SelectMany(g => g.Comandos));

    /// <summary>O plano de um comando, ou <c>null</c> se ele não consta na tabela.</summary>
    public static PlanoDoComando? De(AppCommand comando)
        => Tabela.GetValueOrDefault(comando);

    /// <summary>
    /// Allowed exactly when Recusa has no message, so both always agree.
    /// </summary>
    public static bool Permite(Direitos direitos, AppCommand comando)
        => Recusa(direitos, comando) is null;

    /// <summary>
    /// Por que <paramref name="comando"/> não pode rodar com esta licença, ou null se pode.
    /// </summary>
    /// <remarks>
    /// O comando ainda não catalogado recusa como pacote de modelagem.
    /// </remarks>
    public static string? Recusa(Direitos direitos, AppCommand comando)
    {
        // An unlisted command is treated as a Projeto edit, so it refuses unless the license
        // includes Projeto.
        var plano = De(comando) ?? new PlanoDoComando(ModuloDeVenda.Projeto, NaturezaDoComando.Edicao);
        // Read-only commands pass every license, read-only and trial included, before any module
        // is checked.
        if (plano.Natureza == NaturezaDoComando.Leitura)
        {
            return null;
        }
        // Checked before the module, so a non-internal license gets this message even when it
        // includes the module.
        if (plano.Natureza == NaturezaDoComando.Erp && !direitos.Interno)
        {
            return "Este comando fala com o sistema de gestão da Orvalia e só existe na licença interna da Orvalia.";
        }
        // For an ERP command an internal license still needs the module; ExportarComposicoes also
        // needs Eletrica.
        if (Libera(direitos, plano.Modulo))
        {
            return null;
        }
        // A read-only license gets the read-only message for any blocked module, not the
        // missing-module one.
        if (direitos.SomenteLeitura)
        {
            return "Modo leitura (" + direitos.Resumo + "): o NordaVex abre, mede, "
                 + "imprime e exporta, mas não edita. Veja em Minha licença (comando LICENCA).";
        }
        return $"Este comando faz parte do {ModulosDeVenda.Nome(plano.Modulo)}, que a sua licença ({direitos.Plano}) não inclui. "
             + "Veja em Minha licença (comando LICENCA).";
    }

    /// <summary>
    /// Se a licença libera o módulo: o básico passa com qualquer licença que não seja só de leitura.
    /// </summary>
    public static bool Libera(Direitos direitos, ModuloDeVenda modulo)
    {
        // Paid modules depend only on the license listing them; SomenteLeitura is not checked on
        // this path.
        if (modulo != ModuloDeVenda.Desenho)
        {
            return direitos.Inclui(modulo);
        }
        // Desenho is never looked up in the module list, so any license that is not read-only unlocks
        // it.
        return !direitos.SomenteLeitura;
    }

    /// <summary>Se a licença inclui algum módulo além do básico.</summary>
    public static bool EditaOModelo(Direitos direitos)
        => direitos.Modulos.Any(m => m != ModuloDeVenda.Desenho);
}

namespace NordaVex.App.Editing;

/// <summary>
/// Comandos da app. Cada linha do menu/atalho vira um desses.
/// </summary>
public enum AppCommand
{
    // Desenhar
    Linha, Polilinha, Spline, Retangulo, Circulo, Arco, Elipse, Poligono, Texto,
    // Modificar
    Explodir, JuntarPolilinha, Area, Quebrar, Alinhar, Dividir, MedirPontos,
    /// <summary>
    /// Members get values by position, so inserting a command before the end shifts the number of
    /// every later command.
    /// </summary>
    Alongar, Esticar, NuvemDeRevisao, Limpar, Tabela, RodarScript, CamadaAtual,
    Ambientes, Quantitativo, CotarAuto, Auditoria, Padronizar,
    // Modelar
    Parede, Pilar, Viga, Laje, Porta, Janela, Pavimento, NovoProjeto,
    // Instalações elétricas
    PrevisaoEletrica, DividirCircuitos, FormaDeInstalarEletrica,
    /// <summary>
    /// This run continues without a heading, so its members count on from the electrical ones
    /// above.
    /// </summary>
    Unifilar, Multifilar, EntradaDeEnergia, SugerirEletrodutos,
    /// <summary>
    /// This line mixes unrelated modelling and schedule commands; the names, not their grouping,
    /// tell them apart.
    /// </summary>
    AguaFria, Escada, Rampa, Muro, Mobiliario, Terreno, Calcada, Forro, QuadroDeEsquadrias, QuadroDeAcabamentos, Luminotecnico, Telhado, TipoDeElemento, QuantitativoDoModelo,
    RegerarModelo, Modelar, RealcarModelo, Galpao, Tesoura, Terca, Estaca,
    ExportarIfc,
    Plugins,
    /// <summary>
    /// Vista3D, Estilo3D and Imagem3D stay separate commands, even though they touch the same 3D
    /// view.
    /// </summary>
    Vista3D, Estilo3D, Imagem3D,
    Copiloto, ConfigurarIa,
    Corte, Elevacao, Implantacao, Isometrico,
    PranchaDoProjeto, PlantasDosPavimentos, Alca, OQueFazer,
    ImportarGoogleEarth, CalibrarImagem,
    EscalaDoDesenho, UnidadeDoDesenho,
    /// <summary>
    /// AlternarDoisTresD flips between the 2D and 3D views; it is its own command, apart from
    /// Vista3D.
    /// </summary>
    Navegador, AlternarDoisTresD,
    // Cotar
    Cota, CotaAlinhada, CotaContinua, CotaRaio, CotaDiametro, CotaAngular, Chamada,
    // Referências
    InserirDeArquivo, AnexarFundo, AnexarImagem, AnexarReferencia,
    /// <summary>
    /// The two style commands sit in the references group even though they edit style tables.
    /// </summary>
    RecarregarReferencias, EstiloDeCota, EstiloDeTexto,
    // Hachura
    Hachurar, HachurarArea,
    // Projeto — prancha, ordem de desenho e blocos
    TrazerParaFrente, EnviarParaTras, Prancha, CriarBloco, InserirBloco, EditarCampos,
    // Editar
    Mover, Copiar, Girar, Escalar, Espelhar, Offset, Aparar, Estender, Concordancia,
    Chanfro, CopiarFormatacao, RepetirGrade, RepetirCircular, Propriedades,
    /// <summary>
    /// Orto, Polar, Desfazer and Refazer share the edit group with commands that change geometry.
    /// </summary>
    Orto, Polar, Apagar, Desfazer, Refazer,
    // Arquivo
    Abrir, NovoDesenho, FecharDesenho, Salvar, SalvarComo, Achar,
    // Intercâmbio — clipboard, blocos, gerenciador de blocos, campos, layouts,
    // janelas, planejamento, impressão/publicação, espaço, zoom
    CopiarComBase, ColarComoBloco, GravarBloco, RecortarImagem, VistasComNome,
    DefinirCampo, ExtrairCampos,
    /// <summary>
    /// Layout and viewport commands follow the clipboard ones and keep that positional order.
    /// </summary>
    NovoLayout, ApagarLayout, RenomearLayout, NovaJanela, EscalaDaJanela,
    CamadaDaJanela, IrParaModelo, ExportarPdf, Imprimir, Publicar, MudarEspaco,
    ZoomEstendido, ZoomJanela, ZoomAnterior, ApagarDuplicados, Medir,
    // Controle
    Ajuda, SelecionarTudo, Painel, Engates, ConfigurarSistema, Guia, Sair,
    /// <summary>
    /// The building-services points and networks sit after the control commands, without a heading
    /// of their own.
    /// </summary>
    PontoDeLuz, Interruptor, Tomada, PontoDeAr, PontoDeGas, Aparelho, RedeHidraulica, Hidraulica, Pluvial, Esgoto, IsometricoHidro,
    CargaTermica, CalculoDeGas, Eletroduto, RedeDeGas,
    PontoDeLogica, PontoDeSeguranca, PontoDeAutomacao, Cabeamento, LevantamentoLogico,
    Compatibilizar, Circuito, QuadroDeCargas, LegendaDeSimbolos, ExportarComposicoes,
    // Gestão do desenho — visibilidade, cor e rede de camadas
    SelecionarSemelhantes, CamadaDoObjeto,
    /// <summary>
    /// Isolating and switching off layers come in pairs, so each action has a matching command that
    /// undoes it.
    /// </summary>
    IsolarCamada, DesisolarCamada, DesligarCamada, LigarCamadas,
    TravarCamada, DestravarCamada, MudarParaCamada, FundirCamadas, ApagarCamada,
    Contorno, Listar, IdDoPonto, SelecaoRapida, Inverter, FatorDoTracejado, EditarPolilinha,
    // Desenhar ponto, cota da base, gerenciador de camadas
    DesenharPonto, CotaDaBase, GerenciadorDeCamadas,
    // Módulo estrutural
    Estrutural,
    // Módulo de concreto
    EstruturaDeConcreto, VentoDaResidencia, SoloDaResidencia,
    // Grupos, matriz e campos
    Desagrupar, Agrupar, EditarMatriz, MatrizAssoc, AtualizarCampos, Campo,
    // Novos tipos de entidade, escala anotativa, janelas, sistema de coordenadas,
    // propriedades rápidas, lista de pranchas
    Semirreta, LinhaInfinita, EscalaAnotativa, Janelas,
    SistemaDeCoordenadasDoUsuario, PropriedadesRapidas, ListaDePranchas,
    // Administração do desenho: recuperar/comparar/empacotar, degradê,
    // tolerância geométrica, mesclar; cotas de ordenada e de arco
    Recuperar, Comparar, Empacotar, Degrade, Tolerancia, CotaDeOrdenada, CotaDeArco, Mesclar,
    // A casa completa: memorial, vigas sob paredes e folha da armação
    MemorialDaCasa, VigasSobParedes, PranchaDaEstrutura, PranchaDaArmacao,
    // Barras para o calculista
    BarrasParaCalculo,
    // Licença e atualizações
    MinhaLicenca, Atualizacoes, DadosDoEscritorio,
    // Onboarding
    PrimeirosPassos,
    // Suporte remoto
    Suporte,
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.App.Editing;

/// <summary>
/// Mapeia o que o usuário digita na linha de comando para um <see cref="AppCommand"/>.
/// Aceita os apelidos do AutoCAD (em português e inglês) e faz a normalização de acentos
/// e de caixa, para "Círculo" e "circulo" caírem no mesmo lugar.
/// </summary>
/// <remarks>
/// Atenção quando for acrescentar um apelido: cada um TEM que terminar num comando que
/// de fato funciona. A faixa de comandos e o autocomplete oferecem os apelidos daqui,
/// e um apelido cujo destino é "sem efeito" deixa o desenhista num beco: ele aceita o
/// comando, pede os dados, e nada acontece.
/// </remarks>
public static class CommandRegistry
{
    /// <summary>Resolve o texto digitado num comando do editor, ou <c>null</c> se não for um.</summary>
    public static AppCommand? Resolve(string digitado)
    {
        // The typed text is normalized before lookup, so "Círculo" and "circulo" end on the same
        // key as the table entry CIRCULO.
        string chave = Normalizar(digitado);
        // An unknown word returns null instead of throwing. The caller has to treat null as "not a
        // command".
        return Apelidos.TryGetValue(chave, out AppCommand comando) ? comando : null;
    }

    /// <summary>
    /// The initializer uses indexer assignments, not Add, so a key written twice does not throw at
    /// startup: the later entry silently replaces the earlier one. A new alias must be searched for
    /// in the whole table before it goes in, or it may take a word away from another command. The
    /// dictionary uses the default ordinal, case-sensitive string comparer, so a key only matches
    /// if it is spelled exactly as Normalizar produces it. Every alias here also shows up in
    /// Listar, AtalhoDe and Sugerir, so adding one changes the command list, can change a command's
    /// shortcut, and changes what autocomplete offers.
    /// </summary>
    private static readonly Dictionary<string, AppCommand> Apelidos = new()
    {
        // ----- desenho -----
        ["LINHA"] = AppCommand.Linha, ["LINE"] = AppCommand.Linha, ["L"] = AppCommand.Linha,
        ["POLILINHA"] = AppCommand.Polilinha, ["POLYLINE"] = AppCommand.Polilinha,
        ["PLINE"] = AppCommand.Polilinha, ["PL"] = AppCommand.Polilinha,

        ["SPLINE"] = AppCommand.Spline, ["SPL"] = AppCommand.Spline,
        ["CURVA"] = AppCommand.Spline,
        ["RETANGULO"] = AppCommand.Retangulo, ["RECTANGLE"] = AppCommand.Retangulo,
        ["RECTANG"] = AppCommand.Retangulo, ["REC"] = AppCommand.Retangulo,
        ["CIRCULO"] = AppCommand.Circulo, ["CIRCLE"] = AppCommand.Circulo,
        ["C"] = AppCommand.Circulo,
        ["ARCO"] = AppCommand.Arco, ["ARC"] = AppCommand.Arco, ["A"] = AppCommand.Arco,
        ["ELIPSE"] = AppCommand.Elipse, ["ELLIPSE"] = AppCommand.Elipse,
        ["EL"] = AppCommand.Elipse,
        ["POLIGONO"] = AppCommand.Poligono, ["POLYGON"] = AppCommand.Poligono,
        ["POL"] = AppCommand.Poligono,
        ["EXPLODIR"] = AppCommand.Explodir, ["EXPLODE"] = AppCommand.Explodir,
        ["X"] = AppCommand.Explodir,       // no AutoCAD, EXPLODE = X
        ["JUNTAR"] = AppCommand.JuntarPolilinha, ["JOIN"] = AppCommand.JuntarPolilinha,
        ["EDITARPL"] = AppCommand.JuntarPolilinha,
        ["PEDIT"] = AppCommand.EditarPolilinha, ["PE"] = AppCommand.EditarPolilinha,
        ["EDITARPOLILINHA"] = AppCommand.EditarPolilinha,
        ["AREA"] = AppCommand.Area, ["ÁREA"] = AppCommand.Area,
        ["TEXTO"] = AppCommand.Texto, ["TEXT"] = AppCommand.Texto,
        ["DTEXT"] = AppCommand.Texto, ["T"] = AppCommand.Texto,
        ["COTA"] = AppCommand.Cota, ["COTAR"] = AppCommand.Cota,
        ["DIM"] = AppCommand.Cota, ["DIMLINEAR"] = AppCommand.Cota, ["D"] = AppCommand.Cota,

        // o "D" fica com a cota linear; a cota alinhada fica com DAL.
        ["COTAALINHADA"] = AppCommand.CotaAlinhada, ["DIMALIGNED"] = AppCommand.CotaAlinhada,
        ["DAL"] = AppCommand.CotaAlinhada,
        ["COTARAIO"] = AppCommand.CotaRaio, ["RAIO"] = AppCommand.CotaRaio,
        ["DIMRADIUS"] = AppCommand.CotaRaio, ["DRA"] = AppCommand.CotaRaio,
        ["COTADIAMETRO"] = AppCommand.CotaDiametro, ["DIAMETRO"] = AppCommand.CotaDiametro,
        ["DIMDIAMETER"] = AppCommand.CotaDiametro, ["DDI"] = AppCommand.CotaDiametro,
        ["COTAANGULAR"] = AppCommand.CotaAngular, ["ANGULO"] = AppCommand.CotaAngular,
        ["DIMANGULAR"] = AppCommand.CotaAngular, ["DAN"] = AppCommand.CotaAngular,
        ["CHAMADA"] = AppCommand.Chamada, ["LEADER"] = AppCommand.Chamada,
        ["MLEADER"] = AppCommand.Chamada, ["LE"] = AppCommand.Chamada,

        // INSERT/INSERIR do AutoCAD insere um BLOCO -- este aqui pede um arquivo da
        // biblioteca, e fica com IB.
        ["INSERIRDEARQUIVO"] = AppCommand.InserirDeArquivo,
        ["BIBLIOTECA"] = AppCommand.InserirDeArquivo,
        ["IB"] = AppCommand.InserirDeArquivo,

        // anexar um trecho do desenho de outro arquivo como fundo
        ["ANEXARFUNDO"] = AppCommand.AnexarFundo,
        ["FUNDO"] = AppCommand.AnexarFundo,
        ["COPIARDESENHO"] = AppCommand.AnexarFundo,

        // referência externa -- o xref do AutoCAD
        ["XREF"] = AppCommand.AnexarReferencia, ["REFEXTERNA"] = AppCommand.AnexarReferencia,
        ["REFERENCIAEXTERNA"] = AppCommand.AnexarReferencia,
        ["XATTACH"] = AppCommand.AnexarReferencia, ["XA"] = AppCommand.AnexarReferencia,
        ["RECARREGARXREF"] = AppCommand.RecarregarReferencias,
        ["RECARREGAR"] = AppCommand.RecarregarReferencias, ["XREFRELOAD"] = AppCommand.RecarregarReferencias,

        // anexar uma IMAGEM do computador -- o IMAGEATTACH do AutoCAD
        ["IMAGEM"] = AppCommand.AnexarImagem, ["IMAGE"] = AppCommand.AnexarImagem,
        ["ANEXARIMAGEM"] = AppCommand.AnexarImagem, ["IMAGEATTACH"] = AppCommand.AnexarImagem,
        ["DECALQUE"] = AppCommand.AnexarImagem,
        ["IM"] = AppCommand.AnexarImagem,

        // estilos de texto e de cota
        ["ESTILOTEXTO"] = AppCommand.EstiloDeTexto,
        ["ESTILODETEXTO"] = AppCommand.EstiloDeTexto,
        ["STYLE"] = AppCommand.EstiloDeTexto, ["ST"] = AppCommand.EstiloDeTexto,
        ["ESTILOCOTA"] = AppCommand.EstiloDeCota,
        ["ESTILODECOTA"] = AppCommand.EstiloDeCota,
        ["DIMSTYLE"] = AppCommand.EstiloDeCota, ["DDIM"] = AppCommand.EstiloDeCota,
        ["BLOCO"] = AppCommand.CriarBloco, ["BLOCK"] = AppCommand.CriarBloco, ["B"] = AppCommand.CriarBloco,
        // o INSERIR do AutoCAD insere um BLOCO
        ["INSERIR"] = AppCommand.InserirBloco, ["INSERT"] = AppCommand.InserirBloco, ["I"] = AppCommand.InserirBloco,
        ["CAMPOS"] = AppCommand.EditarCampos, ["ATRIBUTOS"] = AppCommand.EditarCampos, ["ATTEDIT"] = AppCommand.EditarCampos,
        ["EATTEDIT"] = AppCommand.EditarCampos,

        // hachurar uma área; H é a sigla
        ["HACHURAR"] = AppCommand.HachurarArea,
        ["HACHURA"] = AppCommand.HachurarArea, ["HATCH"] = AppCommand.HachurarArea,
        ["H"] = AppCommand.HachurarArea,

        // hachurar por SELEÇÃO: hachurar o que já foi desenhado é outro comando (HS)
        ["HACHURARSELECAO"] = AppCommand.Hachurar,
        ["HS"] = AppCommand.Hachurar,

        // ordem de desenho: os comandos do AutoCAD (DRAWORDER / TEXTTOFRONT / HATCHTOBACK).
        ["FRENTE"] = AppCommand.TrazerParaFrente, ["TRAZERPARAFRENTE"] = AppCommand.TrazerParaFrente,
        ["BRINGTOFRONT"] = AppCommand.TrazerParaFrente,
        ["TRAS"] = AppCommand.EnviarParaTras, ["ENVIARPARATRAS"] = AppCommand.EnviarParaTras,
        ["SENDTOBACK"] = AppCommand.EnviarParaTras,

        // folha + carimbo
        ["PRANCHA"] = AppCommand.Prancha,
        ["FOLHA"] = AppCommand.Prancha, ["CARIMBO"] = AppCommand.Prancha,

        // ----- modificação -----
        ["GIRAR"] = AppCommand.Girar, ["ROTACIONAR"] = AppCommand.Girar,
        ["ROTATE"] = AppCommand.Girar, ["RO"] = AppCommand.Girar,
        ["ESCALAR"] = AppCommand.Escalar, ["SCALE"] = AppCommand.Escalar, ["SC"] = AppCommand.Escalar,
        ["ESPELHAR"] = AppCommand.Espelhar, ["MIRROR"] = AppCommand.Espelhar, ["MI"] = AppCommand.Espelhar,

        ["OFFSET"] = AppCommand.Offset, ["PARALELA"] = AppCommand.Offset, ["O"] = AppCommand.Offset,
        ["APARAR"] = AppCommand.Aparar, ["TRIM"] = AppCommand.Aparar, ["TR"] = AppCommand.Aparar,
        ["ESTENDER"] = AppCommand.Estender, ["EXTEND"] = AppCommand.Estender, ["EX"] = AppCommand.Estender,
        ["CONCORDANCIA"] = AppCommand.Concordancia, ["FILLET"] = AppCommand.Concordancia, ["F"] = AppCommand.Concordancia,
        ["REPETIR"] = AppCommand.RepetirGrade, ["MATRIZ"] = AppCommand.RepetirGrade,
        ["ARRAY"] = AppCommand.RepetirGrade, ["AR"] = AppCommand.RepetirGrade,
        ["REPETIRCIRCULAR"] = AppCommand.RepetirCircular, ["MATRIZPOLAR"] = AppCommand.RepetirCircular,
        ["ARRAYPOLAR"] = AppCommand.RepetirCircular, ["ARP"] = AppCommand.RepetirCircular,
        ["PROPRIEDADES"] = AppCommand.Propriedades, ["PROPERTIES"] = AppCommand.Propriedades, ["PR"] = AppCommand.Propriedades,
        ["CHANFRO"] = AppCommand.Chanfro, ["CHAMFER"] = AppCommand.Chanfro, ["CH"] = AppCommand.Chanfro,

        ["COPIARFORMATACAO"] = AppCommand.CopiarFormatacao, ["PINCEL"] = AppCommand.CopiarFormatacao,
        ["MATCHPROP"] = AppCommand.CopiarFormatacao, ["MA"] = AppCommand.CopiarFormatacao,

        // Orto/Polar: dois comandos, cada um com o seu.
        ["ORTO"] = AppCommand.Orto, ["ORTHO"] = AppCommand.Orto,
        ["POLAR"] = AppCommand.Polar,

        // Mover/Copiar
        ["MOVER"] = AppCommand.Mover, ["MOVE"] = AppCommand.Mover, ["M"] = AppCommand.Mover,
        ["COPIAR"] = AppCommand.Copiar, ["COPY"] = AppCommand.Copiar,

        // No AutoCAD COPY sai "CO" e ERASE/DELETE saem "E".
        ["CO"] = AppCommand.Copiar, ["CP"] = AppCommand.Copiar,
        ["APAGAR"] = AppCommand.Apagar, ["ERASE"] = AppCommand.Apagar, ["DELETE"] = AppCommand.Apagar,
        ["E"] = AppCommand.Apagar,

        // ----- sistema -----
        ["DESFAZER"] = AppCommand.Desfazer, ["UNDO"] = AppCommand.Desfazer, ["U"] = AppCommand.Desfazer,
        ["REFAZER"] = AppCommand.Refazer, ["REDO"] = AppCommand.Refazer,
        ["ABRIR"] = AppCommand.Abrir, ["OPEN"] = AppCommand.Abrir,
        ["NOVO"] = AppCommand.NovoDesenho, ["NEW"] = AppCommand.NovoDesenho,
        ["FECHAR"] = AppCommand.FecharDesenho, ["CLOSE"] = AppCommand.FecharDesenho,
        ["LAYOUT"] = AppCommand.NovoLayout, ["NOVOLAYOUT"] = AppCommand.NovoLayout, ["NOVAPRANCHA"] = AppCommand.NovoLayout,
        ["APAGARLAYOUT"] = AppCommand.ApagarLayout, ["RENOMEARLAYOUT"] = AppCommand.RenomearLayout,
        ["JANELADEVISTA"] = AppCommand.NovaJanela, ["MVIEW"] = AppCommand.NovaJanela, ["MV"] = AppCommand.NovaJanela, ["VISTA"] = AppCommand.NovaJanela,
        ["ESCALAJANELA"] = AppCommand.EscalaDaJanela, ["ESCALAVP"] = AppCommand.EscalaDaJanela,
        ["CAMADAJANELA"] = AppCommand.CamadaDaJanela, ["VPLAYER"] = AppCommand.CamadaDaJanela,
        ["MODELO"] = AppCommand.IrParaModelo, ["MODEL"] = AppCommand.IrParaModelo,
        ["SALVAR"] = AppCommand.Salvar, ["SAVE"] = AppCommand.Salvar,
        ["SALVARCOMO"] = AppCommand.SalvarComo, ["SAVEAS"] = AppCommand.SalvarComo, ["DXFOUT"] = AppCommand.SalvarComo,
        ["ACHAR"] = AppCommand.Achar, ["FIND"] = AppCommand.Achar,
        ["COPIARBASE"] = AppCommand.CopiarComBase, ["COPYBASE"] = AppCommand.CopiarComBase,
        ["COLARBLOCO"] = AppCommand.ColarComoBloco, ["PASTEBLOCK"] = AppCommand.ColarComoBloco,
        ["GRAVARBLOCO"] = AppCommand.GravarBloco, ["WBLOCK"] = AppCommand.GravarBloco,
        ["W"] = AppCommand.GravarBloco,
        ["RECORTARIMAGEM"] = AppCommand.RecortarImagem, ["IMAGECLIP"] = AppCommand.RecortarImagem,
        ["ICL"] = AppCommand.RecortarImagem,

        // vistas nomeadas: o VIEW do AutoCAD guarda e restaura vistas
        ["VISTAS"] = AppCommand.VistasComNome, ["VIEW"] = AppCommand.VistasComNome,
        ["VISTANOME"] = AppCommand.VistasComNome,

        // atributos: definir um campo num bloco, e o ATTEXT do AutoCAD para extrair os campos
        ["NOVOCAMPO"] = AppCommand.DefinirCampo, ["ATTDEF"] = AppCommand.DefinirCampo,
        ["ATT"] = AppCommand.DefinirCampo,
        ["EXTRAIRCAMPOS"] = AppCommand.ExtrairCampos, ["ATTEXT"] = AppCommand.ExtrairCampos,

        // PDF, e PLOT/PRINT para imprimir
        ["PDF"] = AppCommand.ExportarPdf, ["EXPORTARPDF"] = AppCommand.ExportarPdf,
        ["IMPRIMIR"] = AppCommand.Imprimir, ["PLOT"] = AppCommand.Imprimir,
        ["PRINT"] = AppCommand.Imprimir, ["PLOTAR"] = AppCommand.Imprimir,
        // PUBLISH do AutoCAD: publicar o conjunto de folhas
        ["PUBLICAR"] = AppCommand.Publicar, ["PUBLISH"] = AppCommand.Publicar,
        ["MUDARESPACO"] = AppCommand.MudarEspaco, ["CHSPACE"] = AppCommand.MudarEspaco,
        ["ZOOM"] = AppCommand.ZoomEstendido, ["Z"] = AppCommand.ZoomEstendido,

        // zoom janela e zoom anterior
        ["ZOOMJANELA"] = AppCommand.ZoomJanela, ["ZJ"] = AppCommand.ZoomJanela, ["ZW"] = AppCommand.ZoomJanela,
        ["ZOOMANTERIOR"] = AppCommand.ZoomAnterior, ["ZA"] = AppCommand.ZoomAnterior,

        ["ZP"] = AppCommand.ZoomAnterior, // ZOOM PREVIOUS é a sigla de quem usou AutoCAD a vida inteira

        ["APAGARDUPLICADOS"] = AppCommand.ApagarDuplicados,
        ["DUPLICADOS"] = AppCommand.ApagarDuplicados, ["OVERKILL"] = AppCommand.ApagarDuplicados,
        ["MEDIR"] = AppCommand.Medir, ["DIST"] = AppCommand.Medir, ["DI"] = AppCommand.Medir,
        ["AJUDA"] = AppCommand.Ajuda, ["HELP"] = AppCommand.Ajuda, ["?"] = AppCommand.Ajuda,
        ["QUEBRAR"] = AppCommand.Quebrar, ["BREAK"] = AppCommand.Quebrar, ["BR"] = AppCommand.Quebrar,

        // ALINHAR (AL) -- mover, girar e escalar para encaixar um objeto em dois
        // pontos da origem
        // DIVIDIR (DIV) -- marcar n partes iguais sobre uma linha
        ["ALINHAR"] = AppCommand.Alinhar, ["ALIGN"] = AppCommand.Alinhar, ["AL"] = AppCommand.Alinhar,
        ["DIVIDIR"] = AppCommand.Dividir, ["DIVIDE"] = AppCommand.Dividir, ["DIV"] = AppCommand.Dividir,
        ["MEDIRPONTOS"] = AppCommand.MedirPontos, ["MEASURE"] = AppCommand.MedirPontos, ["ME"] = AppCommand.MedirPontos,

        // ALONGAR (LEN) -- muda o comprimento pela ponta mais próxima do clique,
        // mantendo o ângulo. Negativo encurta.
        // ESTICAR (S) -- move os vértices que caírem dentro de uma janela e deixa o
        // que ficou fora onde estava. "MOVER" continua no M.
        ["ALONGAR"] = AppCommand.Alongar, ["LENGTHEN"] = AppCommand.Alongar, ["LEN"] = AppCommand.Alongar,
        ["ESTICAR"] = AppCommand.Esticar, ["STRETCH"] = AppCommand.Esticar, ["S"] = AppCommand.Esticar,
        ["NUVEM"] = AppCommand.NuvemDeRevisao, ["REVISAO"] = AppCommand.NuvemDeRevisao, ["REVCLOUD"] = AppCommand.NuvemDeRevisao,
        ["SCRIPT"] = AppCommand.RodarScript, ["RODARSCRIPT"] = AppCommand.RodarScript, ["SCR"] = AppCommand.RodarScript,

        // TABELA (TB): cria ou atualiza um quadro de texto.
        ["TABELA"] = AppCommand.Tabela, ["QUADRO"] = AppCommand.Tabela,
        ["TABLE"] = AppCommand.Tabela, ["TB"] = AppCommand.Tabela,
        ["LIMPAR"] = AppCommand.Limpar, ["PURGE"] = AppCommand.Limpar, ["PU"] = AppCommand.Limpar,

        // cota continua: cada cota começa onde a anterior termina
        ["COTACONT"] = AppCommand.CotaContinua, ["COTACONTINUA"] = AppCommand.CotaContinua,
        ["DIMCONTINUE"] = AppCommand.CotaContinua, ["DIMCONT"] = AppCommand.CotaContinua,
        ["DCO"] = AppCommand.CotaContinua,
        ["CAMADA"] = AppCommand.CamadaAtual, ["CAMADAATUAL"] = AppCommand.CamadaAtual,
        ["LAYER"] = AppCommand.CamadaAtual, ["CLAYER"] = AppCommand.CamadaAtual,
        ["CAM"] = AppCommand.CamadaAtual,
        ["AMBIENTES"] = AppCommand.Ambientes, ["AMBIENTE"] = AppCommand.Ambientes,
        ["COMODOS"] = AppCommand.Ambientes, ["SPACE"] = AppCommand.Ambientes,
        ["AMB"] = AppCommand.Ambientes,
        ["QUANTITATIVO"] = AppCommand.Quantitativo, ["QUANTIDADES"] = AppCommand.Quantitativo,
        ["LEVANTAMENTO"] = AppCommand.Quantitativo, ["QT"] = AppCommand.Quantitativo,
        // O QDIM do AutoCAD faz cotas automáticas de um objeto selecionado.
        // CA/COTARAUTO são nossos.
        ["COTARAUTO"] = AppCommand.CotarAuto, ["COTAAUTO"] = AppCommand.CotarAuto,
        ["QDIM"] = AppCommand.CotarAuto, ["CA"] = AppCommand.CotarAuto,
        ["AUDITORIA"] = AppCommand.Auditoria, ["AUDITAR"] = AppCommand.Auditoria,
        ["CONFERIR"] = AppCommand.Auditoria, ["AUDIT"] = AppCommand.Auditoria,
        ["AUD"] = AppCommand.Auditoria,
        ["PADRONIZAR"] = AppCommand.Padronizar, ["PADRAO"] = AppCommand.Padronizar,
        ["CAMADASFLEX"] = AppCommand.Padronizar, ["PAD"] = AppCommand.Padronizar,

        // ----- desenho arquitetônico (BIM) -----
        ["PAREDE"] = AppCommand.Parede, ["PAREDES"] = AppCommand.Parede, ["WALL"] = AppCommand.Parede,
        ["PA"] = AppCommand.Parede,
        ["PILAR"] = AppCommand.Pilar, ["COLUNA"] = AppCommand.Pilar, ["COLUMN"] = AppCommand.Pilar,
        ["PIL"] = AppCommand.Pilar,
        ["VIGA"] = AppCommand.Viga, ["BEAM"] = AppCommand.Viga, ["VG"] = AppCommand.Viga,
        ["LAJE"] = AppCommand.Laje, ["PISO"] = AppCommand.Laje, ["SLAB"] = AppCommand.Laje,
        ["LJ"] = AppCommand.Laje,
        ["PORTA"] = AppCommand.Porta, ["DOOR"] = AppCommand.Porta, ["PT"] = AppCommand.Porta,
        ["JANELA"] = AppCommand.Janela, ["WINDOW"] = AppCommand.Janela, ["JN"] = AppCommand.Janela,
        ["ESCADA"] = AppCommand.Escada, ["STAIR"] = AppCommand.Escada,
        ["RAMPA"] = AppCommand.Rampa, ["RAMP"] = AppCommand.Rampa,
        ["MURO"] = AppCommand.Muro, ["MUROS"] = AppCommand.Muro,
        ["CALCADA"] = AppCommand.Calcada, ["CALCADAS"] = AppCommand.Calcada, ["PASSEIO"] = AppCommand.Calcada,

        // --- mobiliário: cômoda, bancada, louça ---
        ["MOBILIARIO"] = AppCommand.Mobiliario,
        ["MOVEL"] = AppCommand.Mobiliario, ["MOVEIS"] = AppCommand.Mobiliario,
        ["LOUCA"] = AppCommand.Mobiliario, ["LOUCAS"] = AppCommand.Mobiliario,
        ["FURNITURE"] = AppCommand.Mobiliario,
        ["TERRENO"] = AppCommand.Terreno, ["TOPOGRAFIA"] = AppCommand.Terreno, ["CURVASDENIVEL"] = AppCommand.Terreno,

        // ----- forro -----
        ["FORRO"] = AppCommand.Forro, ["FORROS"] = AppCommand.Forro, ["CEILING"] = AppCommand.Forro,

        // ----- quadros: esquadrias e acabamentos -----
        ["QUADROESQUADRIAS"] = AppCommand.QuadroDeEsquadrias,
        ["ESQUADRIAS"] = AppCommand.QuadroDeEsquadrias, ["QESQ"] = AppCommand.QuadroDeEsquadrias,
        ["QUADROACABAMENTOS"] = AppCommand.QuadroDeAcabamentos,
        ["ACABAMENTOS"] = AppCommand.QuadroDeAcabamentos, ["QACAB"] = AppCommand.QuadroDeAcabamentos,

        // ----- hidráulica -----
        // ÁGUA FRIA: o traçado dos ramais de água fria, a partir do reservatório e dos pontos.
        ["AGUAFRIA"] = AppCommand.AguaFria,
        ["RESERVATORIO"] = AppCommand.AguaFria, ["DIMAGUAFRIA"] = AppCommand.AguaFria,

        // ----- elétrica -----
        // SUGERIR ELETRODUTOS: traça os eletrodutos de cada circuito, com a fiação.
        // Complementa o DIVIDIR CIRCUITOS.
        ["SUGERIRELETRODUTOS"] = AppCommand.SugerirEletrodutos,
        ["ELETRODUTOSAUTO"] = AppCommand.SugerirEletrodutos, ["TRACADOAUTO"] = AppCommand.SugerirEletrodutos,
        // MULTIFILAR: o diagrama de conexão do quadro -- os DR e os disjuntores, cada DR
        // com seus circuitos. Em paralelo ao unifilar.
        ["MULTIFILAR"] = AppCommand.Multifilar, ["DIAGRAMAMULTIFILAR"] = AppCommand.Multifilar,
        // ENTRADA DE ENERGIA / DPS: o dispositivo de proteção contra surtos (DPS) e a proteção
        // principal (o DR geral ou o disjuntor de entrada).
        ["ENTRADA"] = AppCommand.EntradaDeEnergia, ["ENTRADADEENERGIA"] = AppCommand.EntradaDeEnergia,
        ["DPS"] = AppCommand.EntradaDeEnergia, ["SURTOS"] = AppCommand.EntradaDeEnergia,
        // UNIFILAR: o diagrama em UMA linha da casa inteira, a partir dos circuitos,
        // da previsão de carga e do quadro.
        ["UNIFILAR"] = AppCommand.Unifilar,
        ["DIAGRAMAUNIFILAR"] = AppCommand.Unifilar, ["UNIF"] = AppCommand.Unifilar,
        // FORMA DE INSTALAÇÃO: o método de instalação dos eletrodutos do traçado.
        ["FORMAINSTALACAO"] = AppCommand.FormaDeInstalarEletrica,
        ["INSTALACAOELETRICA"] = AppCommand.FormaDeInstalarEletrica,
        ["METODOINSTALACAO"] = AppCommand.FormaDeInstalarEletrica,
        // DIVIDIR CIRCUITOS: parte a carga em circuitos (NBR 5410).
        ["DIVIDIRCIRCUITOS"] = AppCommand.DividirCircuitos,
        ["CIRCUITOSAUTO"] = AppCommand.DividirCircuitos,
        // PREVISÃO DE CARGA ELÉTRICA: o que a casa puxa da rede -- iluminação + tomadas da
        // NBR 5410 + chuveiros, com a demanda.
        ["PREVISAOELETRICA"] = AppCommand.PrevisaoEletrica,
        ["PREVISAODECARGA"] = AppCommand.PrevisaoEletrica, ["PREVISAO"] = AppCommand.PrevisaoEletrica,
        // LUMINOTÉCNICO: por cômodo, o fluxo de que precisa, quanto já foi posto e a diferença.
        ["LUMINOTECNICO"] = AppCommand.Luminotecnico,
        ["ILUMINACAO"] = AppCommand.Luminotecnico, ["LUMENS"] = AppCommand.Luminotecnico,

        // NOVO PROJETO: começa um projeto a partir de um modelo -- folha, pavimentos e fachada.
        ["NOVOPROJETO"] = AppCommand.NovoProjeto,
        ["PROJETONOVO"] = AppCommand.NovoProjeto, ["NOVAOBRA"] = AppCommand.NovoProjeto,
        ["MODELODEPROJETO"] = AppCommand.NovoProjeto,

        // PAVIMENTOS: nomear e numerar os PAVIMENTOS do desenho (Térreo, 1º Pavimento).
        ["PAVIMENTO"] = AppCommand.Pavimento, ["PAVIMENTOS"] = AppCommand.Pavimento,
        ["NIVEL"] = AppCommand.Pavimento, ["LEVEL"] = AppCommand.Pavimento, ["PAV"] = AppCommand.Pavimento,
        ["TIPOELEMENTO"] = AppCommand.TipoDeElemento, ["TIPO"] = AppCommand.TipoDeElemento,
        ["COMPONENTE"] = AppCommand.TipoDeElemento, ["TIP"] = AppCommand.TipoDeElemento,
        ["TELHADO"] = AppCommand.Telhado, ["COBERTURA"] = AppCommand.Telhado,
        ["ROOF"] = AppCommand.Telhado, ["TEL"] = AppCommand.Telhado,

        // IA: abre o chat com o assistente (Claude), já com o contexto do desenho aberto.
        ["IA"] = AppCommand.Copiloto,
        ["COPILOTO"] = AppCommand.Copiloto, ["CLAUDE"] = AppCommand.Copiloto,
        ["ASSISTENTE"] = AppCommand.Copiloto, ["CONFIGURARIA"] = AppCommand.ConfigurarIa,
        ["CHAVEIA"] = AppCommand.ConfigurarIa,

        // plantas derivadas do modelo 3D (BIM): corte e elevação.
        ["CORTE"] = AppCommand.Corte, ["SECTION"] = AppCommand.Corte, ["CT"] = AppCommand.Corte,
        ["ELEVACAO"] = AppCommand.Elevacao, ["FACHADA"] = AppCommand.Elevacao, ["ELEVATION"] = AppCommand.Elevacao,
        ["ELE"] = AppCommand.Elevacao,

        // implantação, perspectiva isométrica e pranchas do projeto
        ["IMPLANTACAO"] = AppCommand.Implantacao, ["SITUACAO"] = AppCommand.Implantacao,
        ["IMP"] = AppCommand.Implantacao,
        ["ISOMETRICO"] = AppCommand.Isometrico, ["PERSPECTIVA"] = AppCommand.Isometrico,
        ["ISO"] = AppCommand.Isometrico,
        ["PRANCHADOPROJETO"] = AppCommand.PranchaDoProjeto, ["PROJETO"] = AppCommand.PranchaDoProjeto, ["PRJ"] = AppCommand.PranchaDoProjeto,
        ["PLANTASDOSPAVIMENTOS"] = AppCommand.PlantasDosPavimentos, ["PLANTAS"] = AppCommand.PlantasDosPavimentos,
        ["TODASASPLANTAS"] = AppCommand.PlantasDosPavimentos,
        ["ALCA"] = AppCommand.Alca, ["PUXARALCA"] = AppCommand.Alca,

        // OQUEFAZER -- procura textual em todos os comandos e sinônimos (CTRL+K).
        ["OQUEFAZER"] = AppCommand.OQueFazer, ["BUSCARCOMANDO"] = AppCommand.OQueFazer, ["CTRLK"] = AppCommand.OQueFazer,

        // Estrutural: o cálculo dos elementos a partir do desenho.
        ["ESTRUTURAL"] = AppCommand.Estrutural, ["CALCULO"] = AppCommand.Estrutural,
        ["CALCESTRUTURAL"] = AppCommand.Estrutural, ["DIMENSIONAR"] = AppCommand.Estrutural,
        ["RALTAVIK"] = AppCommand.Estrutural,
        ["ESTRUTURARESIDENCIAL"] = AppCommand.EstruturaDeConcreto, ["ESTRUTURACONCRETO"] = AppCommand.EstruturaDeConcreto,
        ["CONCRETOARMADO"] = AppCommand.EstruturaDeConcreto, ["CALCULARCONCRETO"] = AppCommand.EstruturaDeConcreto,

        // vento e solo da residência
        ["VENTORESIDENCIAL"] = AppCommand.VentoDaResidencia, ["VENTOCASA"] = AppCommand.VentoDaResidencia,
        ["VRES"] = AppCommand.VentoDaResidencia,
        ["SOLORESIDENCIAL"] = AppCommand.SoloDaResidencia, ["SOLOCASA"] = AppCommand.SoloDaResidencia,
        ["SRES"] = AppCommand.SoloDaResidencia,

        // ----- grupos -----
        ["DESAGRUPAR"] = AppCommand.Desagrupar, ["UNGROUP"] = AppCommand.Desagrupar,
        ["GRUPO"] = AppCommand.Agrupar, ["GROUP"] = AppCommand.Agrupar,

        // ----- matriz associativa -----
        ["EDITARMATRIZ"] = AppCommand.EditarMatriz, ["ARRAYEDIT"] = AppCommand.EditarMatriz,
        ["MATRIZASSOCIATIVA"] = AppCommand.MatrizAssoc, ["ARRAYASSOC"] = AppCommand.MatrizAssoc,

        // ----- campos @ -----
        // ATUALIZARCAMPOS refaz os campos; CAMPO é o FIELD do AutoCAD.
        ["ATUALIZARCAMPOS"] = AppCommand.AtualizarCampos, ["UPDATEFIELD"] = AppCommand.AtualizarCampos,
        ["CAMPO"] = AppCommand.Campo, ["FIELD"] = AppCommand.Campo,

        // ----- geometria de projeto -----
        ["SEMIRETA"] = AppCommand.Semirreta, ["RAY"] = AppCommand.Semirreta,
        ["LINHAINFINITA"] = AppCommand.LinhaInfinita, ["XLINE"] = AppCommand.LinhaInfinita, ["XL"] = AppCommand.LinhaInfinita,

        // ----- anotação -----
        ["ESCALAANOTATIVA"] = AppCommand.EscalaAnotativa, ["ANNOSCALE"] = AppCommand.EscalaAnotativa,

        // ----- janelas de plotagem -----
        ["JANELAS"] = AppCommand.Janelas, ["VPORTS"] = AppCommand.Janelas,

        // ----- sistema de coordenadas do usuário (SCU/UCS) -----
        ["SCU"] = AppCommand.SistemaDeCoordenadasDoUsuario, ["UCS"] = AppCommand.SistemaDeCoordenadasDoUsuario,

        // ----- propriedades rápidas -----
        ["PROPRIEDADESRAPIDAS"] = AppCommand.PropriedadesRapidas, ["QP"] = AppCommand.PropriedadesRapidas, ["QUICKPROPERTIES"] = AppCommand.PropriedadesRapidas,

        // ----- lista de pranchas -----
        ["LISTADEPRANCHAS"] = AppCommand.ListaDePranchas, ["SHEETSET"] = AppCommand.ListaDePranchas, ["CONJUNTODEPRANCHAS"] = AppCommand.ListaDePranchas,


        // ----- recuperação -----
        ["RECUPERAR"] = AppCommand.Recuperar, ["RECOVER"] = AppCommand.Recuperar,

        // ----- comparar DWG -----
        ["COMPARAR"] = AppCommand.Comparar, ["COMPARE"] = AppCommand.Comparar, ["DWGCOMPARE"] = AppCommand.Comparar,

        // ----- empacotar -----
        ["ETRANSMIT"] = AppCommand.Empacotar, ["EMPACOTAR"] = AppCommand.Empacotar,

        // ----- degradê -----
        ["DEGRADE"] = AppCommand.Degrade, ["GRADIENT"] = AppCommand.Degrade,

        // ----- tolerância geométrica -----
        ["TOLERANCIA"] = AppCommand.Tolerancia, ["TOLERANCE"] = AppCommand.Tolerancia, ["TOL"] = AppCommand.Tolerancia,

        // ----- cota de ordenada -----
        ["COTAORDENADA"] = AppCommand.CotaDeOrdenada, ["DIMORDINATE"] = AppCommand.CotaDeOrdenada, ["DOR"] = AppCommand.CotaDeOrdenada,

        // ----- cota de arco -----
        ["COTAARCO"] = AppCommand.CotaDeArco, ["DIMARC"] = AppCommand.CotaDeArco,




        // ----- mesclar contornos -----
        ["MESCLAR"] = AppCommand.Mesclar, ["BLEND"] = AppCommand.Mesclar,

        // vigas sob paredes e memorial da casa
        ["VIGASSOBPAREDES"] = AppCommand.VigasSobParedes, ["VIGASPAREDES"] = AppCommand.VigasSobParedes,
        ["MEMORIALCASA"] = AppCommand.MemorialDaCasa,
        ["MEMORIALCONCRETO"] = AppCommand.MemorialDaCasa,

        // ARMAÇÃO: a prancha da armação do concreto.
        ["PRANCHAARMACAO"] = AppCommand.PranchaDaArmacao,
        ["ARMACAO"] = AppCommand.PranchaDaArmacao,
        ["DETALHARARMACAO"] = AppCommand.PranchaDaArmacao,

        // FORMA: as pranchas da estrutura -- planta do pavimento, vigas, pilares e quadros.
        ["PRANCHAESTRUTURA"] = AppCommand.PranchaDaEstrutura,
        ["FORMAESTRUTURA"] = AppCommand.PranchaDaEstrutura,
        ["QUADROSDAESTRUTURA"] = AppCommand.PranchaDaEstrutura,

        // BARRAS PARA CÁLCULO: entrega as barras do desenho ao cálculo.
        ["BARRASPARACALCULO"] = AppCommand.BarrasParaCalculo,
        ["PARACALCULO"] = AppCommand.BarrasParaCalculo,
        ["ENVIARBARRAS"] = AppCommand.BarrasParaCalculo,

        // GALPÃO: treliças + terças a partir de vãos e quantidades.
        // TESOURA: uma treliça. TERÇA: perfis sobre as tesouras.
        ["GALPAO"] = AppCommand.Galpao,
        ["GALVAO"] = AppCommand.Galpao, ["BARRACAO"] = AppCommand.Galpao, ["GAL"] = AppCommand.Galpao,
        ["TESOURA"] = AppCommand.Tesoura,
        ["TRELICA"] = AppCommand.Tesoura, ["TRUSS"] = AppCommand.Tesoura, ["TES"] = AppCommand.Tesoura,
        ["TERCA"] = AppCommand.Terca,
        ["TERCAS"] = AppCommand.Terca, ["PURLIN"] = AppCommand.Terca, ["TER"] = AppCommand.Terca,

        // ESTACAS: fundação por estacas.
        ["ESTACA"] = AppCommand.Estaca,
        ["ESTACAS"] = AppCommand.Estaca, ["PILE"] = AppCommand.Estaca, ["ETC"] = AppCommand.Estaca,

        // IFC: troca de modelo com a obra (IFC 4).
        ["IFC"] = AppCommand.ExportarIfc,
        ["EXPORTARIFC"] = AppCommand.ExportarIfc, ["BIM"] = AppCommand.ExportarIfc,

        // módulos instalados (plugins)
        ["PLUGINS"] = AppCommand.Plugins,
        ["PLUGIN"] = AppCommand.Plugins, ["EXTENSOES"] = AppCommand.Plugins,

        // QUANTITATIVO DO MODELO -- orçamento a partir do modelo BIM.
        ["QUANTIMODELO"] = AppCommand.QuantitativoDoModelo,
        ["ORCAMENTO"] = AppCommand.QuantitativoDoModelo, ["QM"] = AppCommand.QuantitativoDoModelo,

        ["ESCALA"] = AppCommand.EscalaDoDesenho, ["ESCALADESENHO"] = AppCommand.EscalaDoDesenho,
        ["DIMSCALE"] = AppCommand.EscalaDoDesenho, ["ESCD"] = AppCommand.EscalaDoDesenho,
        ["NAVEGADOR"] = AppCommand.Navegador, ["NAV"] = AppCommand.Navegador,
        ["ARVORE"] = AppCommand.Navegador, ["NAVEGADORDOPROJETO"] = AppCommand.Navegador,

        // ----- vista: 2D <-> 3D -----
        ["ALTERNAR2D3D"] = AppCommand.AlternarDoisTresD, ["ALTERNARVISTA"] = AppCommand.AlternarDoisTresD,
        // ----- unidade do desenho -----
        ["UNIDADES"] = AppCommand.UnidadeDoDesenho, ["UNIDADE"] = AppCommand.UnidadeDoDesenho,
        ["UNIDADESDOPROJETO"] = AppCommand.UnidadeDoDesenho,
        ["UNITS"] = AppCommand.UnidadeDoDesenho, ["DDUNITS"] = AppCommand.UnidadeDoDesenho,
        // ----- regerar (remodela as peças que dependem do que se mexeu) -----
        ["REGERAR"] = AppCommand.RegerarModelo, ["REGERARMODELO"] = AppCommand.RegerarModelo,
        ["ATUALIZARMODELO"] = AppCommand.RegerarModelo,
        ["RG"] = AppCommand.RegerarModelo,
        // a CONVERSÃO de desenho 2D em BIM.
        ["MODELAR"] = AppCommand.Modelar, ["MDL"] = AppCommand.Modelar, ["CONVERTER"] = AppCommand.Modelar,
        ["VIRARPAREDE"] = AppCommand.Modelar,
        ["REALCARMODELO"] = AppCommand.RealcarModelo, ["REALCE"] = AppCommand.RealcarModelo,
        ["VERMODELO"] = AppCommand.RealcarModelo,
        // ----- vista 3D -----
        ["3D"] = AppCommand.Vista3D, ["2D"] = AppCommand.Vista3D, ["VISTA3D"] = AppCommand.Vista3D,
        ["ORBITA"] = AppCommand.Vista3D, ["ORBIT"] = AppCommand.Vista3D,
        ["3DORBIT"] = AppCommand.Vista3D,
        ["ESTILO3D"] = AppCommand.Estilo3D, ["SOMBREAR"] = AppCommand.Estilo3D, ["VISUALSTYLE"] = AppCommand.Estilo3D,
        ["VS"] = AppCommand.Estilo3D,
        ["IMAGEM3D"] = AppCommand.Imagem3D, ["SALVAR3D"] = AppCommand.Imagem3D, ["RENDER"] = AppCommand.Imagem3D,
        // importar do Google Earth (KML/KMZ)
        ["GOOGLEEARTH"] = AppCommand.ImportarGoogleEarth, ["KML"] = AppCommand.ImportarGoogleEarth,
        ["KMZ"] = AppCommand.ImportarGoogleEarth, ["EARTH"] = AppCommand.ImportarGoogleEarth,
        ["GE"] = AppCommand.ImportarGoogleEarth,

        // ----- imagem -----
        ["CALIBRAR"] = AppCommand.CalibrarImagem,
        ["ESCALARIMAGEM"] = AppCommand.CalibrarImagem, ["ESCALAIMAGEM"] = AppCommand.CalibrarImagem,

        ["CAL"] = AppCommand.CalibrarImagem,
        // ----- seleção -----
        ["SELTUDO"] = AppCommand.SelecionarTudo, ["SELECIONARTUDO"] = AppCommand.SelecionarTudo,
        ["SELTODOS"] = AppCommand.SelecionarTudo, ["SELECTALL"] = AppCommand.SelecionarTudo,
        ["SELSIMILAR"] = AppCommand.SelecionarSemelhantes, ["SELECIONARSIMILAR"] = AppCommand.SelecionarSemelhantes,
        ["SELSEMELHANTE"] = AppCommand.SelecionarSemelhantes, ["SELECIONARSEMELHANTES"] = AppCommand.SelecionarSemelhantes,

        // ----- camadas: edição na planta -----
        ["CAMADADOOBJETO"] = AppCommand.CamadaDoObjeto, ["LAYMCUR"] = AppCommand.CamadaDoObjeto,
        ["ISOLARCAMADA"] = AppCommand.IsolarCamada, ["LAYISO"] = AppCommand.IsolarCamada,

        ["DESISOLARCAMADA"] = AppCommand.DesisolarCamada, ["LAYUNISO"] = AppCommand.DesisolarCamada,
        ["DESLIGARCAMADA"] = AppCommand.DesligarCamada, ["LAYOFF"] = AppCommand.DesligarCamada,
        ["LIGARCAMADAS"] = AppCommand.LigarCamadas, ["LAYON"] = AppCommand.LigarCamadas,
        ["LAYFRZ"] = AppCommand.DesligarCamada, ["CONGELARCAMADA"] = AppCommand.DesligarCamada,
        ["LAYTHW"] = AppCommand.LigarCamadas,
        ["TRAVARCAMADA"] = AppCommand.TravarCamada, ["LAYLCK"] = AppCommand.TravarCamada,
        ["DESTRAVARCAMADA"] = AppCommand.DestravarCamada, ["LAYULK"] = AppCommand.DestravarCamada,
        ["MUDARPARACAMADA"] = AppCommand.MudarParaCamada, ["LAYMCH"] = AppCommand.MudarParaCamada,
        ["FUNDIRCAMADAS"] = AppCommand.FundirCamadas, ["LAYMRG"] = AppCommand.FundirCamadas,
        ["APAGARCAMADA"] = AppCommand.ApagarCamada, ["LAYDEL"] = AppCommand.ApagarCamada,

        // ----- contorno -----
        ["CONTORNO"] = AppCommand.Contorno,
        ["BOUNDARY"] = AppCommand.Contorno, ["BO"] = AppCommand.Contorno,
        // ----- ferramentas de consulta (LIST/ID/QSELECT/LTSCALE) -----
        ["LISTAR"] = AppCommand.Listar, ["LIST"] = AppCommand.Listar, ["LI"] = AppCommand.Listar,
        ["ID"] = AppCommand.IdDoPonto, ["COORDENADA"] = AppCommand.IdDoPonto,
        ["SELECAORAPIDA"] = AppCommand.SelecaoRapida, ["QSELECT"] = AppCommand.SelecaoRapida,
        ["SELRAPIDA"] = AppCommand.SelecaoRapida,
        ["ESCALATRACEJADO"] = AppCommand.FatorDoTracejado, ["LTSCALE"] = AppCommand.FatorDoTracejado, ["LTS"] = AppCommand.FatorDoTracejado,
        ["INVERTER"] = AppCommand.Inverter, ["REVERSE"] = AppCommand.Inverter,
        ["PONTO"] = AppCommand.DesenharPonto, ["POINT"] = AppCommand.DesenharPonto, ["PO"] = AppCommand.DesenharPonto,
        ["COTABASE"] = AppCommand.CotaDaBase, ["DIMBASELINE"] = AppCommand.CotaDaBase, ["DBA"] = AppCommand.CotaDaBase,
        // ----- gerenciador de camadas e painel -----
        ["CAMADAS"] = AppCommand.GerenciadorDeCamadas,
        ["GERENCIADORDECAMADAS"] = AppCommand.GerenciadorDeCamadas,
        ["LA"] = AppCommand.GerenciadorDeCamadas,
        ["PAINEL"] = AppCommand.Painel, ["PALETAS"] = AppCommand.Painel,

        // ENGATES: o diálogo dos engates e da precisão de uma vez só.
        ["ENGATES"] = AppCommand.Engates,
        ["OSNAP"] = AppCommand.Engates, ["DSETTINGS"] = AppCommand.Engates,
        ["PRECISAO"] = AppCommand.Engates, ["ES"] = AppCommand.Engates,
        ["SISTEMA"] = AppCommand.ConfigurarSistema,
        ["CONFIGURARSISTEMA"] = AppCommand.ConfigurarSistema,
        ["GESTAO"] = AppCommand.ConfigurarSistema, ["ERP"] = AppCommand.ConfigurarSistema,
        ["LICENCA"] = AppCommand.MinhaLicenca, ["MINHALICENCA"] = AppCommand.MinhaLicenca,
        ["ATIVAR"] = AppCommand.MinhaLicenca, ["ASSINATURA"] = AppCommand.MinhaLicenca,
        ["ATUALIZACOES"] = AppCommand.Atualizacoes,
        ["ATUALIZAR"] = AppCommand.Atualizacoes, ["NOVIDADES"] = AppCommand.Atualizacoes,
        ["VERSAO"] = AppCommand.Atualizacoes,
        // dados do escritório e planilha de preços
        ["ESCRITORIO"] = AppCommand.DadosDoEscritorio,
        ["DADOSDOESCRITORIO"] = AppCommand.DadosDoEscritorio, ["EMPRESA"] = AppCommand.DadosDoEscritorio,
        ["PRECOS"] = AppCommand.DadosDoEscritorio, ["PLANILHADEPRECOS"] = AppCommand.DadosDoEscritorio,
        ["PRIMEIROSPASSOS"] = AppCommand.PrimeirosPassos,
        ["COMECAR"] = AppCommand.PrimeirosPassos, ["TUTORIAL"] = AppCommand.PrimeirosPassos,
        ["SUPORTE"] = AppCommand.Suporte, ["FALECONOSCO"] = AppCommand.Suporte, ["RELATARPROBLEMA"] = AppCommand.Suporte,
        ["GUIA"] = AppCommand.Guia, ["MANUAL"] = AppCommand.Guia, ["COMOUSAR"] = AppCommand.Guia, ["F1"] = AppCommand.Guia,
        ["SAIR"] = AppCommand.Sair, ["QUIT"] = AppCommand.Sair, ["EXIT"] = AppCommand.Sair,

        // ----- pontos de elétrica, gás e hidráulica -----
        ["PONTOLUZ"] = AppCommand.PontoDeLuz, ["LUZ"] = AppCommand.PontoDeLuz, ["ILUMINACAO"] = AppCommand.PontoDeLuz, ["LUMINARIA"] = AppCommand.PontoDeLuz,
        ["INTERRUPTOR"] = AppCommand.Interruptor, ["COMANDO"] = AppCommand.Interruptor, ["INT"] = AppCommand.Interruptor,
        ["TOMADA"] = AppCommand.Tomada, ["TUG"] = AppCommand.Tomada, ["TOM"] = AppCommand.Tomada,
        ["PONTOAR"] = AppCommand.PontoDeAr, ["ARCONDICIONADO"] = AppCommand.PontoDeAr, ["SPLIT"] = AppCommand.PontoDeAr, ["AC"] = AppCommand.PontoDeAr,
        ["PONTOGAS"] = AppCommand.PontoDeGas, ["GAS"] = AppCommand.PontoDeGas,
        ["APARELHO"] = AppCommand.Aparelho, ["APARELHOSANITARIO"] = AppCommand.Aparelho, ["PONTOHIDRO"] = AppCommand.Aparelho, ["APAR"] = AppCommand.Aparelho,
        // ----- redes e relatórios de hidráulica -----
        ["REDEHIDRO"] = AppCommand.RedeHidraulica, ["TUBOAGUA"] = AppCommand.RedeHidraulica, ["RHID"] = AppCommand.RedeHidraulica,
        ["HIDRAULICA"] = AppCommand.Hidraulica, ["HIDRO"] = AppCommand.Hidraulica, ["RELHIDRO"] = AppCommand.Hidraulica,
        ["PLUVIAL"] = AppCommand.Pluvial, ["AGUASPLUVIAIS"] = AppCommand.Pluvial, ["CALHAS"] = AppCommand.Pluvial,
        ["ESGOTO"] = AppCommand.Esgoto, ["ESGOTOSANITARIO"] = AppCommand.Esgoto, ["NBR8160"] = AppCommand.Esgoto,
        ["ISOHIDRO"] = AppCommand.IsometricoHidro, ["ISOMETRICOHIDRO"] = AppCommand.IsometricoHidro,
        ["CAIXAINSPECAO"] = AppCommand.Aparelho, ["TUBODEQUEDA"] = AppCommand.Aparelho, ["CONDUTORPLUVIAL"] = AppCommand.Aparelho,
        ["BTU"] = AppCommand.CargaTermica, ["CARGATERMICA"] = AppCommand.CargaTermica, ["CLIMATIZACAO"] = AppCommand.CargaTermica,
        ["CALCGAS"] = AppCommand.CalculoDeGas, ["DIMGAS"] = AppCommand.CalculoDeGas, ["NBR15526"] = AppCommand.CalculoDeGas,
        ["ELETRODUTO"] = AppCommand.Eletroduto, ["DUTO"] = AppCommand.Eletroduto, ["FIACAO"] = AppCommand.Eletroduto, ["ED"] = AppCommand.Eletroduto,
        ["REDEGAS"] = AppCommand.RedeDeGas, ["TUBOGAS"] = AppCommand.RedeDeGas, ["RGAS"] = AppCommand.RedeDeGas,
        // ----- lógica, segurança e automação -----
        ["PONTOREDE"] = AppCommand.PontoDeLogica, ["LOGICA"] = AppCommand.PontoDeLogica, ["RJ45"] = AppCommand.PontoDeLogica,
        ["PONTOSEGURANCA"] = AppCommand.PontoDeSeguranca, ["SEGURANCA"] = AppCommand.PontoDeSeguranca, ["CFTV"] = AppCommand.PontoDeSeguranca,
        ["PONTOAUTOMACAO"] = AppCommand.PontoDeAutomacao, ["DOMOTICA"] = AppCommand.PontoDeAutomacao,
        ["CABEAMENTO"] = AppCommand.Cabeamento, ["CABOREDE"] = AppCommand.Cabeamento,
        ["LEVANTAMENTOLOGICA"] = AppCommand.LevantamentoLogico, ["REDELOGICA"] = AppCommand.LevantamentoLogico,
        ["COMPATIBILIZAR"] = AppCommand.Compatibilizar, ["COMPATIBILIZACAO"] = AppCommand.Compatibilizar,
        ["CONFLITOS"] = AppCommand.Compatibilizar, ["INTERFERENCIAS"] = AppCommand.Compatibilizar,
        ["CIRCUITO"] = AppCommand.Circuito, ["CIRCUITOS"] = AppCommand.Circuito,
        ["QUADRODECARGAS"] = AppCommand.QuadroDeCargas, ["QUADROCARGAS"] = AppCommand.QuadroDeCargas, ["CARGAS"] = AppCommand.QuadroDeCargas, ["QDC"] = AppCommand.QuadroDeCargas,
        // legenda de símbolos
        ["LEGENDASIMBOLOS"] = AppCommand.LegendaDeSimbolos, ["LEGENDA"] = AppCommand.LegendaDeSimbolos,
        ["SIMBOLOS"] = AppCommand.LegendaDeSimbolos, ["LEG"] = AppCommand.LegendaDeSimbolos,
        ["COMPOSICOES"] = AppCommand.ExportarComposicoes, ["EXPORTARCOMPOSICOES"] = AppCommand.ExportarComposicoes,
        ["COMPS"] = AppCommand.ExportarComposicoes,
    };

    /// <summary>
    /// Todo comando que o programa conhece, com os apelidos a que ele responde,
    /// separados por vírgula, em ordem do nome do comando.
    /// </summary>
    public static IEnumerable<(AppCommand Comando, string Apelidos)> Listar()
    {
        // Each command appears once, with all of its aliases joined by ", ". Groups are sorted by
        // the enum member's name as text, not by its numeric value, so the order follows the
        // spelling of the AppCommand names. Inside a group, aliases come in the dictionary's
        // enumeration order, which the ordering here does not control. A command with no entry in
        // Apelidos never appears in this list.
        return Apelidos
            .GroupBy(par => par.Value)
            .OrderBy(g => g.Key.ToString())
            .Select(g => (g.Key, string.Join(", ", g.Select(p => p.Key))));
    }

    /// <summary>
    /// O atalho de um comando: o seu apelido mais curto, ou <c>null</c> se não tiver nenhum.
    /// </summary>
    public static string? AtalhoDe(AppCommand comando)
    {
        // The shortcut is the shortest alias, and ties of equal length are broken by ordinal
        // order. For Linha (LINHA, LINE, L) it is "L". For Copiar (COPIAR, COPY, CO, CP) both
        // two-letter aliases tie, and "CO" wins because 'O' sorts before 'P'. For Area, "AREA" and
        // "ÁREA" both have four letters, and "AREA" wins because plain 'A' has a lower code than
        // 'Á'. Adding a shorter alias therefore changes the shortcut shown for that command.
        // FirstOrDefault on strings yields null when the command has no alias at all.
        return Apelidos
            .Where(par => par.Value == comando)
            .Select(par => par.Key)
            .OrderBy(a => a.Length)
            .ThenBy(a => a, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Sugestões enquanto se digita: os apelidos que começam com o que o usuário
    /// digitou, do mais curto para o mais longo.
    /// </summary>
    public static List<string> Sugerir(string digitado, int quantos)
    {
        // Normalizing before the prefix test makes "cír" and "CIR" suggest the same aliases as
        // each other.
        string chave = Normalizar(digitado);
        // An empty key would match every alias through StartsWith(""). Stopping here keeps an
        // empty or blank input from filling the suggestion list with the whole table.
        if (chave.Length == 0) return new List<string>();
        // Only prefix matches count, compared ordinally against the normalized key, so the input
        // must be normalized the same way the keys are written. Results go shortest first, then in
        // ordinal order. Typing "co" that normalizes to "CO" puts "CO" before "COPY", and "COPY"
        // before "COTA", because 'P' sorts before 'T'. Take(quantos) caps the list: zero or a
        // negative count gives an empty list, and a count larger than the number of matches just
        // returns all of them.
        return Apelidos.Keys
            .Where(a => a.StartsWith(chave, StringComparison.Ordinal))
            .OrderBy(a => a.Length)
            .ThenBy(a => a, StringComparer.Ordinal)
            .Take(quantos)
            .ToList();
    }
    /// <summary>
    /// Resolve and Sugerir both go through this one method, so lookup and autocomplete treat case
    /// and accents the same way. Any key added to Apelidos has to already be in the form this
    /// method returns, or neither path will ever reach it.
    /// </summary>
    private static string Normalizar(string texto) => TextNormalizer.Normalizar(texto);
}

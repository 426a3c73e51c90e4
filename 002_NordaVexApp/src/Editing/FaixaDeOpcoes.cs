/*
 * Declares the ribbon's whole layout as static, read-only data: tabs hold groups, groups hold
 * buttons, and each button ties an AppCommand to its label, icon name and tooltip. A group can
 * name a PainelDaFaixa block to activate, and a button can ask for a tall layout or a new column.
 * A tab's visibility is decided by VisivelEm, which reads only the project flag, the tab's
 * Disciplina and SoNoProjeto. In project mode a tab shows when either discipline is null or both
 * match; outside project mode it shows unless SoNoProjeto is set. Apart from the tabs, the file
 * keeps a quick-access list and a table of commands left out on purpose.
 */
using NordaVex.Core.Building;

// FaixaDeOpcoes.cs — O RIBBON, SOZINHO: QUE ABAS E QUE GRUPOS A FAIXA TEM, E QUE
// BOTÃO CAI EM CADA UM
//
// O que a faixa MOSTRA passa por AQUI, antes de virar telinha na janela principal.
namespace NordaVex.App.Editing;

/// <summary>
/// Uma aba da faixa. <see cref="Disciplina"/> nulo = aba sem disciplina: vale em
/// qualquer planta.
/// </summary>
public sealed record AbaDaFaixa(
    string Titulo,
    IReadOnlyList<GrupoDaFaixa> Grupos,
    Disciplina? Disciplina = null,
    bool ApenasParaLayout = false,
    bool ApenasParaTerreno = false,
    bool SoNoProjeto = false,
    bool Contextual = false)
{
    /// <summary>Esta aba aparece num modelo de disciplina?</summary>
    public bool VisivelEm(bool projeto, Disciplina? disciplina) =>
        projeto
            ? Disciplina is not { } d || disciplina is not { } projetoDe || d == projetoDe
            : !SoNoProjeto;

    /// <summary>Esta aba não tem botão em aba ganha: ela existe inteira no menu.</summary>
    public bool SoNoMenu =>
        Grupos.All(g => g.Painel == PainelDaFaixa.Nenhum)
        && Grupos.SelectMany(g => g.Botoes).All(b => b.SoNoMenu);
}

/// <summary>
/// Um grupo de botões. <see cref="Painel"/> nomeia o bloco que ganha vida quando este
/// grupo está selecionado; <see cref="PainelDaFaixa.Nenhum"/> quando o grupo são só
/// comandos soltos.
/// </summary>
public sealed record GrupoDaFaixa(
    string Titulo,
    IReadOnlyList<BotaoDaFaixa> Botoes,
    PainelDaFaixa Painel = PainelDaFaixa.Nenhum);

/// <summary>
/// Um botão da faixa: o comando, o que aparece escrito e o que a dica de tela diz.
/// </summary>
/// <param name="Grande">Botão alto, palavra em cima da imagem, para a ação principal da aba.</param>
/// <param name="QuebraAntesDeste">
/// Abre uma coluna nova dentro do grupo. Não é divisória nem título.
/// </param>
/// <param name="RotuloCurto">
/// Escrita do botão pequeno, quando o rótulo inteiro não cabe.
/// </param>
public sealed record BotaoDaFaixa(
    AppCommand Comando,
    string Rotulo,
    string Icone,
    string Dica,
    bool Grande = false,
    bool QuebraAntesDeste = false,
    string? RotuloCurto = null,
    bool SoNoMenu = false)
{
    /// <summary>
    /// The text the ribbon prints on the button, chosen by plain null-coalescing. The Imprimir
    /// button has Rotulo "Plotar…" and RotuloCurto "Plotar", so it shows "Plotar". The Abrir button
    /// gives no RotuloCurto, so it shows its full Rotulo "Abrir". Rotulo itself is left unchanged
    /// for places that want the long form.
    /// </summary>
    public string RotuloNaFaixa => RotuloCurto ?? Rotulo;
}

/// <summary>O bloco de condução que cada grupo pode ativar.</summary>
public enum PainelDaFaixa
{
    /// <summary>
    /// The first member and the default for GrupoDaFaixa.Painel, so any group built without a panel
    /// argument gets it. It is also the value AbaDaFaixa.SoNoMenu checks for: a tab can count as
    /// menu-only only if every one of its groups has Nenhum.
    /// </summary>
    Nenhum,
    /// <summary>
    /// In the catalog, only the "Camadas" group of the "Início" tab sets this. It is passed as the
    /// third positional argument, after the button list.
    /// </summary>
    Camadas,
    /// <summary>
    /// In the catalog, only the "Propriedades" group of the "Início" tab sets this. That group
    /// holds the format painter, the properties palette and the linetype-scale buttons.
    /// </summary>
    Propriedades,
}

public static class FaixaDeOpcoes
{
    /// <summary>
    /// Todos os botões da faixa, na ordem de exibição.
    /// </summary>
    public static IEnumerable<BotaoDaFaixa> Todos()
        => Abas.SelectMany(a => a.Grupos).SelectMany(g => g.Botoes);

    /// <summary>
    /// The list order is the display order, for tabs and for groups and buttons inside each tab.
    /// Most tabs pass no Disciplina, so VisivelEm treats them as valid in any plan. For example, in
    /// project mode with Disciplina.Eletrica, "Elétrica" matches and shows, "Gás" (Disciplina.Gas)
    /// is hidden, and "Início" (null) shows. Outside project mode every tab here shows, because
    /// none sets SoNoProjeto. "Projeto" is the only tab that sets ApenasParaLayout.
    /// QuebraAntesDeste starts a new column inside the group, and Grande makes the button tall.
    /// </summary>
    public static IReadOnlyList<AbaDaFaixa> Abas { get; } = new List<AbaDaFaixa>
    {
        new("Arquivo", new List<GrupoDaFaixa>
        {
            new("Desenho", new List<BotaoDaFaixa>
            {
                new(AppCommand.Abrir, "Abrir", "IcAbrir", "Abre um DWG ou DXF", Grande: true),
                new(AppCommand.Salvar, "Salvar", "IcSalvar", "Grava por cima do arquivo aberto", Grande: true),
                new(AppCommand.NovoDesenho, "Novo desenho", "IcNovo", "Começa um desenho em branco"),
                new(AppCommand.SalvarComo, "Salvar como…", "IcSalvarComo", "Grava noutro nome, escolhendo a versão do DWG"),
                new(AppCommand.FecharDesenho, "Fechar desenho", "IcFecharDesenho", "Fecha a aba deste desenho"),
            }),
            new("Plotar", new List<BotaoDaFaixa>
            {
                new(AppCommand.Imprimir, "Plotar…", "IcImprimir", "Impressora ou PDF, papel, área, escala e cores numa janela só, com prévia (Ctrl+P)", Grande: true, RotuloCurto: "Plotar"),
                new(AppCommand.ExportarPdf, "PDF", "IcPdf", "A mesma janela de plotagem, já com a saída em PDF", Grande: true),
                new(AppCommand.Publicar, "Publicar pranchas…", "IcPublicar", "Várias pranchas de uma vez: um PDF de várias páginas ou a impressora", Grande: true, RotuloCurto: "Publicar"),
            }),
            new("Utilidades", new List<BotaoDaFaixa>
            {
                new(AppCommand.Limpar, "Limpar não usados…", "IcLimpar", "Remove do arquivo camadas, blocos e estilos que ninguém usa"),
                new(AppCommand.RodarScript, "Rodar script (.scr)…", "IcScript", "Executa um roteiro de comandos, linha por linha"),
                new(AppCommand.Plugins, "Plugins…", "IcPlugin", "Extensões instaladas, e como escrever uma"),
                new(AppCommand.ConfigurarSistema, "Sistema de gestão…", "IcSistema", "Pasta das composições e endereço para onde o quantitativo é enviado"),
                new(AppCommand.DadosDoEscritorio, "Dados do escritório…", "IcEscritorio", "Nome, logotipo, responsável e CREA/CAU que saem no carimbo, nos memoriais e no IFC; e a planilha de preços do orçamento"),
                new(AppCommand.Sair, "Sair", "IcSair", "Fecha o NordaVex, perguntando o que ainda não foi salvo", QuebraAntesDeste: true),
                new(AppCommand.Empacotar, "Empacotar (ETRANSMIT)", "IcEmpacotar", "Junta o desenho, as referências externas e as imagens num .zip, com um LEIAME do que entrou e do que faltou (ETRANSMIT)"),
                new(AppCommand.Comparar, "Comparar desenhos", "IcComparar", "Compara este desenho com outro arquivo: o que sumiu e o que apareceu, marcado em verde e vermelho (COMPARE)"),
                new(AppCommand.Recuperar, "Recuperar desenho", "IcRecuperar", "Confere o desenho e conserta o que dá: objetos com coordenada inválida e camada inexistente (RECOVER)"),
            }),
        }),
        new("Início", new List<GrupoDaFaixa>
        {
            new("Desenhar", new List<BotaoDaFaixa>
            {
                new(AppCommand.Linha, "Linha", "IcLinha", "Traça linhas encadeadas", Grande: true),
                new(AppCommand.Polilinha, "Polilinha", "IcPolilinha", "Traço contínuo que vira um objeto só", Grande: true),
                new(AppCommand.Spline, "Spline", "IcSpline", "Curva suave por todos os pontos clicados (grava como polilinha)", QuebraAntesDeste: true),
                new(AppCommand.Circulo, "Círculo", "IcCirculo", "Círculo por centro e raio"),
                new(AppCommand.Arco, "Arco", "IcArco", "Arco por três pontos"),
                new(AppCommand.Retangulo, "Retângulo", "IcRetangulo", "Retângulo por dois cantos"),
                new(AppCommand.Elipse, "Elipse", "IcElipse", "Elipse por centro e dois eixos"),
                new(AppCommand.Poligono, "Polígono", "IcPoligono", "Polígono regular de N lados"),
                new(AppCommand.HachurarArea, "Hachurar clicando na área", "IcHachura", "Clique dentro de um contorno fechado e ele acha as bordas sozinho", RotuloCurto: "Hachura"),
                new(AppCommand.Hachurar, "Hachurar pelos contornos selecionados", "IcHachura", "Preenche a área cercada pelos objetos escolhidos", QuebraAntesDeste: true),
                new(AppCommand.DesenharPonto, "Ponto", "IcPonto", "Marca um ponto no desenho (POINT); o engate Nó o enxerga", QuebraAntesDeste: true),
                new(AppCommand.Mesclar, "Mesclar", "IcMesclar", "Une duas curvas abertas por uma curva suave, com a mesma direção nas duas pontas (BLEND)"),
                new(AppCommand.Degrade, "Degradê", "IcDegrade", "Preenche uma área fechada com um degradê entre duas cores (faixas sólidas; GRADIENT)"),
                new(AppCommand.LinhaInfinita, "Linha infinita", "IcLinhaInfinita", "Reta de construção que não acaba nos dois sentidos, por um ponto e uma direção (XLINE)"),
                new(AppCommand.Semirreta, "Semirreta", "IcSemirreta", "Reta de construção que sai de um ponto e não acaba (RAY)"),
            }),
            new("Modificar", new List<BotaoDaFaixa>
            {
                new(AppCommand.Mover, "Mover", "IcMover", "Desloca a seleção"),
                new(AppCommand.Copiar, "Copiar", "IcCopiar", "Copia a seleção para outro lugar"),
                new(AppCommand.Esticar, "Esticar (stretch)", "IcEsticar", "Alonga um trecho sem descolar o que está ligado nele", RotuloCurto: "Esticar"),
                new(AppCommand.Girar, "Girar", "IcGirar", "Gira a seleção em torno de um ponto"),
                new(AppCommand.Espelhar, "Espelhar", "IcEspelhar", "Reflete a seleção num eixo"),
                new(AppCommand.Escalar, "Escalar", "IcEscalar", "Aumenta ou reduz a seleção"),
                new(AppCommand.Aparar, "Aparar", "IcAparar", "Corta o que passa da aresta"),
                new(AppCommand.Estender, "Estender", "IcAlongar", "Estica até encostar na aresta"),
                new(AppCommand.Offset, "Offset (paralela)", "IcOffset", "Cria uma paralela a uma distância — a segunda face da parede", RotuloCurto: "Offset"),
                new(AppCommand.Concordancia, "Concordância (fillet)", "IcConcordancia", "Arredonda o canto entre dois traços", RotuloCurto: "Concordância"),
                new(AppCommand.Chanfro, "Chanfro", "IcChanfro", "Corta o canto em reta entre dois traços"),
                new(AppCommand.Apagar, "Apagar", "IcApagar", "Apaga a seleção"),
                new(AppCommand.Explodir, "Explodir", "IcExplodir", "Desmonta bloco, polilinha ou cota nas peças soltas"),
                new(AppCommand.RepetirGrade, "Repetir em grade…", "IcRepetir", "Copia em linhas e colunas", RotuloCurto: "Repetir"),
                new(AppCommand.RepetirCircular, "Repetir em círculo…", "IcRepetirCircular", "Copia em volta de um centro", RotuloCurto: "Em círculo"),
                new(AppCommand.TrazerParaFrente, "Trazer para a frente", "IcFrente", "Desenha por cima dos outros", RotuloCurto: "Para a frente"),
                new(AppCommand.EnviarParaTras, "Enviar para trás", "IcTras", "Desenha por baixo dos outros — é onde a hachura deve ficar", RotuloCurto: "Para trás"),
                new(AppCommand.Quebrar, "Quebrar", "IcQuebrar", "Abre uma falha no objeto entre dois pontos", QuebraAntesDeste: true),
                new(AppCommand.Alongar, "Alongar", "IcAlongar", "Muda o comprimento de um traço por medida", QuebraAntesDeste: true),
                new(AppCommand.Alinhar, "Alinhar", "IcAlinhar", "Move, gira e escala de uma vez, por dois pares de pontos", QuebraAntesDeste: true),
                new(AppCommand.JuntarPolilinha, "Juntar em polilinha", "IcJuntar", "Emenda traços encostados num objeto só", QuebraAntesDeste: true),
                new(AppCommand.EditarPolilinha, "Editar polilinha", "IcEditarPolilinha", "Fecha, abre, junta, descurva, inverte e mexe nos vértices de uma polilinha (PEDIT)", QuebraAntesDeste: true),
                new(AppCommand.Inverter, "Inverter o sentido", "IcInverter", "Troca o começo pelo fim de linhas e polilinhas (REVERSE)", QuebraAntesDeste: true),
                new(AppCommand.Dividir, "Dividir em partes iguais", "IcDividir", "Marca o objeto com pontos em N partes iguais", QuebraAntesDeste: true),
                new(AppCommand.MedirPontos, "Marcar de tanto em tanto", "IcDividir", "Marca o objeto com pontos a cada distância dada", QuebraAntesDeste: true),
                new(AppCommand.MatrizAssoc, "Matriz associativa", "IcMatrizAssoc", "Repete os objetos em linhas e colunas e guarda o vínculo, para mudar quantas e a distância depois (ARRAY)"),
                new(AppCommand.EditarMatriz, "Editar matriz", "IcEditarMatriz", "Muda quantas linhas e colunas e a distância de uma matriz associativa (ARRAYEDIT)"),
            }),
            new("Camadas", new List<BotaoDaFaixa>
            {
                new(AppCommand.GerenciadorDeCamadas, "Gerenciador de camadas", "IcCamadas", "Abre a lista completa: criar camada, cor, espessura, travar, não imprimir", Grande: true, RotuloCurto: "Camadas"),
                new(AppCommand.CamadaDoObjeto, "Camada do objeto vira a atual", "IcCamadaDoObjeto", "Clique num objeto: os próximos desenhos entram na camada dele"),
                new(AppCommand.IsolarCamada, "Isolar camada", "IcIsolarCamada", "Deixa ligadas só as camadas dos objetos escolhidos"),
                new(AppCommand.DesisolarCamada, "Desisolar", "IcDesisolarCamada", "Religa o que o Isolar desligou"),
                new(AppCommand.DesligarCamada, "Desligar camada do objeto", "IcDesligarCamada", "Desliga a camada dos objetos escolhidos"),
                new(AppCommand.LigarCamadas, "Ligar todas as camadas", "IcLigarCamadas", "Liga de volta todas as camadas do desenho"),
                new(AppCommand.TravarCamada, "Travar camada do objeto", "IcTravar", "Trava a camada dos objetos escolhidos: continuam à vista e deixam de se editar (LAYLCK)", QuebraAntesDeste: true),
                new(AppCommand.DestravarCamada, "Destravar camada pelo clique", "IcTravar", "Clique num objeto de camada travada para destravá-la (LAYULK)", QuebraAntesDeste: true),
                new(AppCommand.MudarParaCamada, "Levar para a camada de outro objeto", "IcCamadaDoObjeto", "Os objetos escolhidos vão para a camada do objeto que você clicar (LAYMCH)", QuebraAntesDeste: true),
                new(AppCommand.FundirCamadas, "Fundir camadas", "IcCamadas", "Tudo o que está nas camadas escolhidas vai para outra, no modelo e nas pranchas (LAYMRG)", QuebraAntesDeste: true),
                new(AppCommand.ApagarCamada, "Apagar o que há na camada", "IcLimpar", "Apaga todos os objetos das camadas escolhidas neste espaço — pergunta antes (LAYDEL)", QuebraAntesDeste: true),
            }, PainelDaFaixa.Camadas),
            new("Propriedades", new List<BotaoDaFaixa>
            {
                new(AppCommand.CopiarFormatacao, "Copiar formatação", "IcPincel", "Passa camada, cor e espessura de um objeto para outros (o pincel do AutoCAD)", Grande: true, RotuloCurto: "Pincel"),
                new(AppCommand.Propriedades, "Propriedades…", "IcPropriedades", "A paleta com tudo do que está selecionado — ou do próximo objeto (Ctrl+1)", Grande: true, RotuloCurto: "Propriedades"),
                new(AppCommand.FatorDoTracejado, "Escala do tracejado", "IcTracejado", "Estica ou encolhe o traço e o espaço de todas as linhas tracejadas (LTSCALE)", QuebraAntesDeste: true),
            }, PainelDaFaixa.Propriedades),
            new("Utilitários", new List<BotaoDaFaixa>
            {
                new(AppCommand.OQueFazer, "O que você quer fazer?", "IcBuscar", "Acha qualquer comando pelo nome, pela palavra da dica ou pelo nome do AutoCAD, e o executa (Ctrl+K)", RotuloCurto: "O que fazer?"),
                new(AppCommand.ZoomEstendido, "Zoom estendido", "IcEnquadrar", "Enquadra o desenho inteiro na tela (Z)", RotuloCurto: "Enquadrar"),
                new(AppCommand.ZoomJanela, "Zoom janela", "IcZoomJanela", "Enquadra o retângulo escolhido por dois cantos (ZJ)", RotuloCurto: "Zoom janela"),
                new(AppCommand.VistasComNome, "Vistas com nome", "IcVistas", "Guarda o enquadramento da tela com um nome e volta a ele depois (VIEW)", RotuloCurto: "Vistas"),
                new(AppCommand.ZoomAnterior, "Zoom anterior", "IcZoomAnterior", "Volta à vista de antes do último zoom ou pan (ZA)", RotuloCurto: "Anterior"),
                new(AppCommand.Medir, "Medir distância", "IcMedir", "Régua: mede a distância entre dois pontos sem desenhar nada", RotuloCurto: "Medir"),
                new(AppCommand.Area, "Área e perímetro", "IcArea", "Mede um contorno fechado, sem escrever nada no desenho", RotuloCurto: "Área"),
                new(AppCommand.SelecionarSemelhantes, "Selecionar similar", "IcSelecionarTudo", "Acrescenta à seleção os objetos do mesmo tipo e na mesma camada (o mesmo bloco, se for bloco)", RotuloCurto: "Similar"),
                new(AppCommand.SelecionarTudo, "Selecionar tudo", "IcSelecionarTudo", "Seleciona todo objeto em camada visível", QuebraAntesDeste: true),
                new(AppCommand.SelecaoRapida, "Seleção rápida", "IcSelecionarTudo", "Seleciona todos os objetos de um tipo e/ou de uma camada, sem clicar (QSELECT)", QuebraAntesDeste: true),
                new(AppCommand.Contorno, "Contorno de uma área", "IcPolilinha", "Clique dentro de uma área fechada: sai uma polilinha fechada no contorno (BOUNDARY)", QuebraAntesDeste: true),
                new(AppCommand.Listar, "Listar objetos", "IcPropriedades", "Tipo, camada, cor e medidas de cada objeto escolhido (LIST)", QuebraAntesDeste: true),
                new(AppCommand.IdDoPonto, "Coordenada de um ponto", "IcMedir", "Clique num ponto: o X e o Y vão para o histórico (ID)", QuebraAntesDeste: true),
                new(AppCommand.PropriedadesRapidas, "Propriedades rápidas", "IcPropriedadesRapidas", "Liga ou desliga a paleta que abre sozinha ao selecionar qualquer objeto, e não só elementos do modelo (QP)"),
                new(AppCommand.SistemaDeCoordenadasDoUsuario, "SCU", "IcSCU", "Muda o sistema de coordenadas do usuário: origem e giro. O que se digita e o orto passam a valer nele (UCS)"),
                new(AppCommand.Agrupar, "Agrupar", "IcAgrupar", "Junta objetos num grupo: clicar em um seleciona todos (GROUP; vale só nesta sessão)"),
                new(AppCommand.Desagrupar, "Desagrupar", "IcDesagrupar", "Desfaz o grupo do objeto escolhido (UNGROUP)"),
            }),
            new("Desfazer", new List<BotaoDaFaixa>
            {
                new(AppCommand.Desfazer, "Desfazer", "IcDesfazer", "Desfaz o último comando inteiro", QuebraAntesDeste: true),
                new(AppCommand.Refazer, "Refazer", "IcRefazer", "Refaz o que foi desfeito", QuebraAntesDeste: true),
            }),
        }),
        new("Inserir", new List<GrupoDaFaixa>
        {
            new("Blocos", new List<BotaoDaFaixa>
            {
                new(AppCommand.InserirBloco, "Inserir bloco…", "IcBloco", "Insere um bloco que já existe neste desenho", Grande: true, RotuloCurto: "Inserir"),
                new(AppCommand.CriarBloco, "Criar bloco da seleção…", "IcBlocoNovo", "Transforma o que está selecionado num bloco reutilizável", RotuloCurto: "Criar"),
                new(AppCommand.ColarComoBloco, "Colar como bloco", "IcBloco", "Cola o que foi copiado como um bloco só (PASTEBLOCK)", QuebraAntesDeste: true),
                new(AppCommand.GravarBloco, "Gravar seleção como desenho…", "IcBlocoGravar", "Grava os objetos escolhidos num DWG/DXF novo, com o ponto-base na origem (WBLOCK)", QuebraAntesDeste: true),
                new(AppCommand.CopiarComBase, "Copiar com ponto-base", "IcCopiar", "Copia a seleção segurando por um ponto que você escolhe (COPYBASE)", QuebraAntesDeste: true),
                new(AppCommand.InserirDeArquivo, "Trazer bloco de outro arquivo…", "IcAbrir", "Abre a biblioteca de blocos de outro DWG", RotuloCurto: "De outro arquivo"),
                new(AppCommand.DefinirCampo, "Novo campo de bloco", "IcNovoCampo", "Cria um campo preenchível (nome, texto padrão e posição) para entrar num bloco (ATTDEF)", QuebraAntesDeste: true),
                new(AppCommand.ExtrairCampos, "Extrair campos para planilha…", "IcExtrairCampos", "Grava num CSV o que está escrito nos campos dos blocos (ATTEXT)", QuebraAntesDeste: true),
                new(AppCommand.EditarCampos, "Preencher campos do bloco…", "IcCampos", "Preenche os campos preenchíveis de um bloco — a base do carimbo", RotuloCurto: "Campos"),
            }),
            new("Referências", new List<BotaoDaFaixa>
            {
                new(AppCommand.AnexarReferencia, "Referência externa (xref)…", "IcXref", "Vincula outro desenho: o conteúdo continua morando no arquivo dele", RotuloCurto: "Xref"),
                new(AppCommand.RecarregarReferencias, "Recarregar referências", "IcRecarregar", "Relê do disco os desenhos vinculados", RotuloCurto: "Recarregar"),
                new(AppCommand.AnexarImagem, "Imagem ou PDF de fundo…", "IcImagem", "Anexa uma imagem ou página de PDF para decalcar por cima", RotuloCurto: "Imagem / PDF"),
                new(AppCommand.RecortarImagem, "Recortar imagem", "IcRecortar", "Mostra só um retângulo ou polígono da imagem, ou tira o recorte (IMAGECLIP)", QuebraAntesDeste: true),
                new(AppCommand.AnexarFundo, "Desenho de fundo…", "IcFundo", "Copia outro desenho para dentro deste, em camada travada", RotuloCurto: "Fundo"),
            }),
            new("Terreno", new List<BotaoDaFaixa>
            {
                new(AppCommand.ImportarGoogleEarth, "Google Earth", "IcGoogleEarth", "Traz o lote desenhado no Google Earth (KML/KMZ) com medida de verdade", Grande: true),
                new(AppCommand.CalibrarImagem, "Calibrar", "IcCalibrar", "Põe a imagem de fundo em escala por dois pontos de medida conhecida", Grande: true),
            }),
        }),
        new("Anotar", new List<GrupoDaFaixa>
        {
            new("Cotas", new List<BotaoDaFaixa>
            {
                new(AppCommand.Cota, "Cota", "IcCota", "Cota horizontal ou vertical", Grande: true),
                new(AppCommand.CotaContinua, "Contínua", "IcCotaContinua", "Emenda cotas a partir da última — a fiada de vãos", Grande: true),
                new(AppCommand.CotaDaBase, "Cotas a partir da mesma base", "IcCotaDaBase", "Empilha cotas que partem do mesmo ponto, uma acima da outra (DIMBASELINE)", QuebraAntesDeste: true),
                new(AppCommand.CotaAlinhada, "Cota alinhada (inclinada)", "IcCotaAlinhada", "Cota paralela ao trecho medido", RotuloCurto: "Alinhada"),
                new(AppCommand.CotaRaio, "Cota de raio", "IcCotaRaio", "Mede o raio de um arco ou círculo", RotuloCurto: "Raio"),
                new(AppCommand.CotaDiametro, "Cota de diâmetro", "IcCotaDiametro", "Mede o diâmetro de um círculo", RotuloCurto: "Diâmetro"),
                new(AppCommand.CotaAngular, "Cota de ângulo", "IcCotaAngular", "Mede o ângulo entre dois traços", RotuloCurto: "Ângulo"),
                new(AppCommand.CotarAuto, "Cotar a seleção", "IcCotarAuto", "Cota em cadeia as pontas do que estiver selecionado, mais a cota total", RotuloCurto: "Cotar seleção"),
                new(AppCommand.CotaDeArco, "Cota de arco", "IcCotaArco", "Cota o comprimento de um arco: arco paralelo, linhas de extensão e o texto ⌒ (DIMARC)"),
                new(AppCommand.CotaDeOrdenada, "Cota de ordenada", "IcCotaOrdenada", "Cota a coordenada X ou Y de um ponto, com a chamada em ângulo reto (DIMORDINATE)"),
                new(AppCommand.Tolerancia, "Tolerância", "IcTolerancia", "Quadro de tolerância geométrica: símbolo, valor e até três referências (TOLERANCE)"),
            }),
            new("Texto", new List<BotaoDaFaixa>
            {
                new(AppCommand.Texto, "Texto", "IcTexto", "Escreve um texto no desenho", Grande: true),
                new(AppCommand.Achar, "Procurar e trocar texto", "IcAchar", "Acha um trecho nos textos do desenho, seleciona e, se quiser, troca (FIND)", QuebraAntesDeste: true),
                new(AppCommand.Chamada, "Chamada com texto", "IcChamada", "Seta apontando para um detalhe, com o texto na ponta"),
                new(AppCommand.Tabela, "Tabela (quadro)…", "IcTabela", "Quadro de linhas e colunas — sai como linhas e textos, e abre em qualquer CAD"),
                new(AppCommand.NuvemDeRevisao, "Nuvem de revisão", "IcNuvem", "Nuvem em volta do que mudou"),
                new(AppCommand.Campo, "Campo", "IcCampo", "Texto cujo valor sai de uma regra: data, nome do arquivo, área ou comprimento de um objeto (FIELD)"),
                new(AppCommand.AtualizarCampos, "Atualizar campos", "IcAtualizarCampos", "Recalcula os campos de texto do desenho, todos ou só os selecionados (UPDATEFIELD)"),
            }),
            new("Padrão do desenho", new List<BotaoDaFaixa>
            {
                new(AppCommand.EscalaDoDesenho, "Escala do desenho…", "IcEscalimetro", "A escala de impressão. É ela que decide o tamanho de cota, texto e seta"),
                new(AppCommand.UnidadeDoDesenho, "Unidade do desenho…", "IcEscalimetro", "Em que unidade este desenho foi feito. Manda no quantitativo e no preço"),
                new(AppCommand.EstiloDeCota, "Estilo de cota…", "IcEstilo", "Proporções, seta e casas decimais das cotas novas"),
                new(AppCommand.EstiloDeTexto, "Estilo de texto…", "IcEstilo", "Fonte e altura dos textos novos"),
                new(AppCommand.EscalaAnotativa, "Escala de anotação…", "IcEscalaAnotativa", "Troca a escala de anotação (cota, texto, seta) e, se quiser, reescala os textos já desenhados (ANNOSCALE)"),
            }),
        }),
        new("Levantar", new List<GrupoDaFaixa>
        {
            new("Medir o desenho", new List<BotaoDaFaixa>
            {
                new(AppCommand.Ambientes, "Ambientes", "IcAmbientes", "Acha os cômodos e escreve nome, área e perímetro", Grande: true),
                new(AppCommand.Quantitativo, "Quantitativo do desenho", "IcQuantitativo", "Levanta as quantidades por camada: quadro na prancha, CSV ou envio ao sistema", Grande: true, RotuloCurto: "Quantitativo"),
            }),
            new("Conferir e limpar", new List<BotaoDaFaixa>
            {
                new(AppCommand.Auditoria, "Auditoria", "IcAuditoria", "Linha duplicada, contorno aberto, texto fora de escala, xref quebrada", Grande: true),
                new(AppCommand.ApagarDuplicados, "Apagar duplicados", "IcLimpar", "Apaga linhas, arcos e círculos repetidos um em cima do outro — o lixo comum de arquivo de cliente", Grande: true, RotuloCurto: "Duplicados"),
                new(AppCommand.Padronizar, "Padronizar camadas…", "IcPadronizar", "Traz as camadas do arquivo para o padrão de camadas do NordaVex"),
            }),
            new("Calcular", new List<BotaoDaFaixa>
            {
                new(AppCommand.Estrutural, "Calcular…", "IcCalculo", "Abre o RaltaVik: análise e dimensionamento pelas normas brasileiras"),
                new(AppCommand.BarrasParaCalculo, "Barras ao RaltaVik", "IcBarrasAoCalculo", "Manda as linhas selecionadas à estrutura livre do RaltaVik: cada traço vira barra, cada camada um grupo"),
            }),
        }),
        new("Projeto", new List<GrupoDaFaixa>
        {
            new("Obra", new List<BotaoDaFaixa>
            {
                new(AppCommand.NovoProjeto, "Novo projeto…", "IcNovo", "Começa um projeto a partir de um modelo: casa térrea, sobrado, galpão (pavimentos, camadas e escala já prontos)", RotuloCurto: "Novo projeto"),
                new(AppCommand.Pavimento, "Pavimentos…", "IcPavimentos", "Cota e pé-direito de cada pavimento"),
                new(AppCommand.TipoDeElemento, "Tipo de elemento…", "IcTipo", "Tipo corrente de cada elemento — é ele que carrega a composição"),
                new(AppCommand.RegerarModelo, "Regerar a planta", "IcRegerar", "Refaz o desenho a partir do modelo"),
                new(AppCommand.Compatibilizar, "Compatibilizar disciplinas", "IcCompatibilizar", "Acha onde a instalação, a mobília e a construção se atrapalham (rede × pilar e viga, móvel × parede…), marca no desenho e deixa aceitar cada conflito", RotuloCurto: "Compatibilizar"),
            }),
            new("Ver", new List<BotaoDaFaixa>
            {
                new(AppCommand.Vista3D, "Alternar 2D / 3D", "IcDoisTresD", "Pula entre a planta e o volume do modelo, com órbita (F4). O arquivo continua 2D", Grande: true, RotuloCurto: "2D / 3D"),
                new(AppCommand.Navegador, "Navegador do projeto", "IcNavegador", "A árvore do projeto: plantas, 3D, cortes e pranchas", RotuloCurto: "Navegador"),
                new(AppCommand.Estilo3D, "Estilo da vista 3D…", "IcEstilo3D", "Sombreado, linha oculta ou arame, corte ao vivo e as vistas prontas", RotuloCurto: "Estilo 3D"),
                new(AppCommand.Imagem3D, "Gravar imagem do 3D…", "IcImagem3D", "Grava a vista atual como imagem, para a proposta", RotuloCurto: "Imagem 3D"),
            }),
            new("Vistas do projeto", new List<BotaoDaFaixa>
            {
                new(AppCommand.Corte, "Corte", "IcCorte", "Traça a linha de corte na planta e gera o corte", Grande: true),
                new(AppCommand.Elevacao, "Elevação", "IcElevacao", "A fachada norte, sul, leste ou oeste, com linha oculta", Grande: true),
                new(AppCommand.Implantacao, "Implantação", "IcImplantacao", "Lote, recuos cotados, norte e quadro de áreas"),
                new(AppCommand.Isometrico, "Isométrico", "IcBloco", "Perspectiva isométrica em linhas, para a prancha"),
                new(AppCommand.PranchaDoProjeto, "Prancha do projeto", "IcPranchaDoProjeto", "Monta a prancha com uma janela de vista para cada vista gerada"),
                new(AppCommand.PlantasDosPavimentos, "Plantas dos pavimentos", "IcPlantasDosPavimentos", "Todos os andares no desenho ao mesmo tempo, numa faixa ao lado do prédio"),
            }),
            new("Adotar o desenho", new List<BotaoDaFaixa>
            {
                new(AppCommand.Modelar, "Modelar", "IcModelar", "Seleciona linhas e as transforma em parede, pilar ou laje do modelo", Grande: true),
                new(AppCommand.RealcarModelo, "Realçar o modelo", "IcRealcarModelo", "Tinge o que veio do modelo, para separá-lo do desenho comum"),
            }),
            new("Orçar", new List<BotaoDaFaixa>
            {
                new(AppCommand.QuantitativoDoModelo, "Orçamento do modelo", "IcOrcamento", "Quantidades do modelo, já com a composição e o preço de cada item", Grande: true, RotuloCurto: "Orçamento"),
                new(AppCommand.ExportarIfc, "IFC", "IcIfc", "Exporta o modelo em IFC 4, com as composições em cada peça", Grande: true),
            }),
            new("Copiloto", new List<BotaoDaFaixa>
            {
                new(AppCommand.Copiloto, "IA", "IcCopiloto", "Conversa com o Claude para desenhar, explicar o arquivo e automatizar", Grande: true),
                new(AppCommand.ConfigurarIa, "Configurar a IA…", "IcTravar", "Chave da API e modelo — o NordaVex funciona inteiro sem eles"),
            }),
        }, ApenasParaLayout: true),
        new("Arquitetura", new List<GrupoDaFaixa>
        {
            new("Construir", new List<BotaoDaFaixa>
            {
                new(AppCommand.Parede, "Parede", "IcParede", "Paredes em cadeia, com espessura, encontros resolvidos e vãos", Grande: true),
                new(AppCommand.Porta, "Porta", "IcPorta", "Abre o vão na parede e desenha a folha", Grande: true),
                new(AppCommand.Janela, "Janela", "IcJanela", "Abre o vão na parede e desenha o vidro", Grande: true),
                new(AppCommand.Laje, "Laje, piso ou cobertura", "IcLaje", "Área construída por contorno: piso, laje ou cobertura plana", RotuloCurto: "Laje / piso"),
                new(AppCommand.Muro, "Muro", "IcMuro", "Paredes em cadeia já no tipo de muro (1,80 m, alvenaria rebocada dos dois lados)"),
                new(AppCommand.Calcada, "Calçada", "IcCalcada", "Contorno de piso externo, em bloquetes ou concreto (troque o tipo com T)"),
                new(AppCommand.Telhado, "Telhado", "IcTelhado", "Contorno e uma inclinação por aresta: as águas saem sozinhas"),
                new(AppCommand.Escada, "Escada", "IcEscada", "Dois cliques (pé e topo): os degraus saem do desnível, todos iguais, e o programa confere piso e espelho"),
                new(AppCommand.Rampa, "Rampa", "IcRampa", "Dois cliques (pé e topo): confere a inclinação da rampa"),
                new(AppCommand.Forro, "Forro", "IcForro", "Contorno do forro sob a laje, com tipo e composição; aceita rebaixo"),
                new(AppCommand.Terreno, "Terreno", "IcTerreno", "Pontos cotados: curvas de nível, superfície no 3D, linha de terra no corte e a plataforma com corte e aterro"),
                new(AppCommand.Mobiliario, "Mobiliário e louças", "IcMobiliario", "Cama, sofá, vaso, pia, fogão…: a peça no tamanho real e, nas louças, os pontos de água, esgoto, gás e tomada junto", RotuloCurto: "Mobiliário"),
                new(AppCommand.Alca, "Puxar a alça", "IcAlca", "Estica ou move parede, viga, pilar ou vértice da laje pela alça, com medida digitada (o mesmo que arrastar a alça)"),
            }),
            new("Quadros", new List<BotaoDaFaixa>
            {
                new(AppCommand.QuadroDeEsquadrias, "Quadro de esquadrias", "IcQuadroEsquadrias", "Marcas P1/J1 na planta e o quadro com medidas, quantidade e ambientes", RotuloCurto: "Esquadrias"),
                new(AppCommand.QuadroDeAcabamentos, "Quadro de acabamentos", "IcQuadroAcabamentos", "Piso, forro, paredes, área de parede e rodapé de cada ambiente", RotuloCurto: "Acabamentos"),
            }),
        }, Disciplina.Arquitetura),
        new("Estrutura", new List<GrupoDaFaixa>
        {
            new("Concreto", new List<BotaoDaFaixa>
            {
                new(AppCommand.Pilar, "Pilar", "IcPilar", "Pilar in loco ou pré-moldado"),
                new(AppCommand.Viga, "Viga", "IcViga", "Viga acima do plano de corte"),
                new(AppCommand.EstruturaDeConcreto, "Calcular casa", "IcConcretoArmado", "Dimensiona lajes, vigas, pilares e sapatas da residência desenhada, pela NBR 6118", Grande: true),
                new(AppCommand.VentoDaResidencia, "Vento", "IcVento", "Fixa V₀, terreno e vizinhança: o cálculo da casa passa a incluir o pórtico espacial com o vento"),
                new(AppCommand.SoloDaResidencia, "Solo", "IcTerreno", "Fixa a tensão do solo, a profundidade da sapata e, se quiser, a rigidez do solo sob as sapatas (molas no pórtico)"),
                new(AppCommand.VigasSobParedes, "Vigas sob paredes", "IcVigasSobParedes", "Lança no pavimento de baixo as vigas que faltam sob as paredes dos pavimentos de cima"),
                new(AppCommand.PranchaDaEstrutura, "Forma e quadros", "IcFormaEstrutura", "Marca a planta de forma (P, V, L) e desenha os quadros de pilares, vigas, lajes, baldrames e a tabela de aço"),
                new(AppCommand.PranchaDaArmacao, "Armação", "IcArmacao", "Desenha as barras: elevação e seções das vigas e baldrames, seção dos pilares e planta das sapatas, no tamanho verdadeiro"),
                new(AppCommand.MemorialDaCasa, "Memorial", "IcMemorialCasa", "Grava o memorial de cálculo da estrutura de concreto em PDF"),
            }),
            new("Galpão e metálico", new List<BotaoDaFaixa>
            {
                new(AppCommand.Galpao, "Galpão", "IcGalpao", "Galpão paramétrico: pórticos, tesouras, terças, telha e piso", Grande: true),
                new(AppCommand.Tesoura, "Tesoura", "IcTesoura", "Tesoura metálica de apoio a apoio"),
                new(AppCommand.Terca, "Terça", "IcTerca", "Terça: a barra que recebe a telha"),
                new(AppCommand.Estaca, "Estaca", "IcEstaca", "Estaca sob o pilar"),
            }),
        }, Disciplina.Estrutura),
        new("Elétrica", new List<GrupoDaFaixa>
        {
            new("Pontos e eletrodutos", new List<BotaoDaFaixa>
            {
                new(AppCommand.PontoDeLuz, "Ponto de luz", "IcLuz", "Lança pontos de luz: teto, arandela, spot ou fluorescente", Grande: true),
                new(AppCommand.Interruptor, "Interruptor", "IcInterruptor", "Lança o interruptor e a letra de comando que casa com a luz", Grande: true),
                new(AppCommand.Tomada, "Tomada", "IcTomada", "Lança tomadas baixa, média, alta ou de uso específico", Grande: true),
                new(AppCommand.Eletroduto, "Eletroduto", "IcEletroduto", "Traça o eletroduto e diz quantos fios correm dentro", Grande: true),
                new(AppCommand.SugerirEletrodutos, "Sugerir eletrodutos", "IcSugerirEletrodutos", "Propõe o traçado de cada circuito a partir do quadro (ortogonal, indicativo); você confirma e depois ajusta", RotuloCurto: "Sugerir traçado"),
            }),
            new("Previsão e iluminação", new List<BotaoDaFaixa>
            {
                new(AppCommand.PrevisaoEletrica, "Previsão de carga", "IcPrevisaoEletrica", "Iluminação e tomadas mínimas de cada ambiente (NBR 5410) e o que falta lançar; lança os pontos sugeridos", Grande: true, RotuloCurto: "Previsão"),
                new(AppCommand.Luminotecnico, "Luminotécnico", "IcLuminotecnico", "Luminárias por ambiente pelo método dos lúmens, com a grade de lançamento", Grande: true),
            }),
            new("Circuitos e quadros", new List<BotaoDaFaixa>
            {
                new(AppCommand.DividirCircuitos, "Dividir em circuitos", "IcDividirCircuitos", "Cria os circuitos dos pontos que ainda não têm: iluminação, tomadas, cozinha e uso específico separados (NBR 5410)", RotuloCurto: "Dividir"),
                new(AppCommand.Circuito, "Circuitos…", "IcCircuito", "Cria e edita os circuitos: número, disjuntor e bitola"),
                new(AppCommand.FormaDeInstalarEletrica, "Forma de instalar…", "IcPropriedades", "Como os cabos são instalados (método da Tabela 33, isolação e temperatura): vale para o dimensionamento do quadro", RotuloCurto: "Instalação"),
                new(AppCommand.EntradaDeEnergia, "Entrada e DPS…", "IcEntradaDeEnergia", "Fornecimento (mono, bi ou trifásico), tensão, aterramento e exposição a raios; diz se o DPS é exigido e como especificá-lo (NBR 5410)", RotuloCurto: "Entrada e DPS"),
                new(AppCommand.Unifilar, "Diagrama unifilar", "IcUnifilar", "Desenha o unifilar do quadro: entrada, DPS (quando exigido), geral, barramento e cada circuito com disjuntor, DR, cabo e carga", RotuloCurto: "Unifilar"),
                new(AppCommand.Multifilar, "Diagrama multifilar", "IcMultifilar", "Desenha o multifilar do quadro: fases, neutro e terra, o DPS e a fase de cada circuito, com a carga equilibrada entre as fases", RotuloCurto: "Multifilar"),
                new(AppCommand.QuadroDeCargas, "Quadro cargas", "IcQuadroDeCargas", "Soma pontos, potência e corrente por circuito", Grande: true),
                new(AppCommand.LegendaDeSimbolos, "Legenda de símbolos", "IcTabela", "Desenha a legenda dos símbolos usados, com a contagem"),
                new(AppCommand.ExportarComposicoes, "Exportar composições…", "IcSistema", "Grava as composições de instalações para importar no sistema de gestão", QuebraAntesDeste: true),
            }),
        }, Disciplina.Eletrica),
        new("Ar-condicionado", new List<GrupoDaFaixa>
        {
            new("Climatização", new List<BotaoDaFaixa>
            {
                new(AppCommand.PontoDeAr, "Ponto de ar", "IcArCondicionado", "Ponto de ar-condicionado: tomada, dreno e infraestrutura"),
                new(AppCommand.CargaTermica, "BTU", "IcCargaTermica", "Carga térmica de cada ambiente e o aparelho sugerido (referência de mercado)"),
            }),
        }, Disciplina.Climatizacao),
        new("Gás", new List<GrupoDaFaixa>
        {
            new("Rede de gás", new List<BotaoDaFaixa>
            {
                new(AppCommand.PontoDeGas, "Ponto de gás", "IcGas", "Ponto de gás para fogão, aquecedor ou medidor"),
                new(AppCommand.RedeDeGas, "Rede de gás", "IcEletroduto", "Traça a tubulação de cobre da rede de gás"),
                new(AppCommand.CalculoDeGas, "Dimensionar", "IcCalculoDeGas", "Potência, vazão, diâmetro mínimo e perda de carga da rede (NBR 15526), com a conferência do medidor"),
            }),
        }, Disciplina.Gas),
        new("Rede e lógica", new List<GrupoDaFaixa>
        {
            new("Pontos", new List<BotaoDaFaixa>
            {
                new(AppCommand.PontoDeLogica, "Dados, TV e Wi-Fi", "IcLogica", "Ponto de dados RJ45, de TV, de acesso Wi-Fi e o rack de distribuição", RotuloCurto: "Rede"),
                new(AppCommand.PontoDeSeguranca, "CFTV, interfone e alarme", "IcSeguranca", "Câmera de CFTV, interfone e sensor de alarme (a infraestrutura do ponto)", RotuloCurto: "Segurança"),
                new(AppCommand.Cabeamento, "Cabeamento", "IcCabeamento", "Traça o cabo UTP Cat6 ou coaxial entre os pontos e o rack"),
            }),
            new("Levantamento", new List<BotaoDaFaixa>
            {
                new(AppCommand.LevantamentoLogico, "Levantamento", "IcLevantamentoLogico", "Pontos de rede, segurança e automação por ambiente, metros de cabo, o que parece faltar e a cobertura de Wi-Fi (indicativa)"),
            }),
        }, Disciplina.Rede),
        new("Automação", new List<GrupoDaFaixa>
        {
            new("Dispositivos", new List<BotaoDaFaixa>
            {
                new(AppCommand.PontoDeAutomacao, "Automação", "IcAutomacao", "Módulo (relé/dimmer), sensor de presença, motor de cortina e central de automação"),
            }),
        }, Disciplina.Automacao),
        new("Hidrossanitário", new List<GrupoDaFaixa>
        {
            new("Aparelhos e redes", new List<BotaoDaFaixa>
            {
                new(AppCommand.Aparelho, "Aparelho", "IcAparelho", "Aparelho sanitário (bacia, lavatório, chuveiro, pia…) e dispositivos: caixa de inspeção, caixa de gordura, tubo de queda, condutor pluvial e caixa de areia — escolha o tipo na paleta"),
                new(AppCommand.RedeHidraulica, "Tubulação", "IcRedeHidraulica", "Traça a tubulação de água fria ou de esgoto"),
            }),
            new("Levantamento", new List<BotaoDaFaixa>
            {
                new(AppCommand.Hidraulica, "Levantamento", "IcLevantamentoHidro", "UHC, DN dos ramais e do coletor (NBR 8160) e vazão provável por ambiente"),
                new(AppCommand.AguaFria, "Água fria e reservatório", "IcAguaFria", "Diâmetro de cada ambiente, pressão no ponto mais desfavorável e a caixa de água (NBR 5626)", RotuloCurto: "Água fria"),
                new(AppCommand.Esgoto, "Esgoto", "IcEsgoto", "Confere o esgoto traçado: UHC e DN por trecho, declividade e profundidade, caixas, tubo de queda e distâncias (NBR 8160)"),
                new(AppCommand.Pluvial, "Pluvial", "IcPluvial", "Área, vazão, calha, condutores e caixas de areia de cada cobertura (NBR 10844)"),
            }),
            new("Desenhar", new List<BotaoDaFaixa>
            {
                new(AppCommand.IsometricoHidro, "Isométrico", "IcIsometricoHidro", "Desenha o isométrico esquemático da água fria e do esgoto do pavimento (cotas horizontais de hipótese)", RotuloCurto: "Isométrico"),
            }),
        }, Disciplina.Hidrossanitario),
        new("Prancha", new List<GrupoDaFaixa>
        {
            new("Espaço", new List<BotaoDaFaixa>
            {
                new(AppCommand.IrParaModelo, "Voltar ao espaço do modelo", "IcEspacoModelo", "Sai da prancha e volta para o espaço do modelo", Grande: true, RotuloCurto: "Ao modelo"),
                new(AppCommand.NovoLayout, "Nova prancha…", "IcNovaPrancha", "Cria uma prancha nova (espaço papel)"),
                new(AppCommand.NovaJanela, "Janela de vista", "IcJanelaDeVista", "Abre na prancha uma janela que mostra um trecho do modelo"),
                new(AppCommand.EscalaDaJanela, "Escala da janela…", "IcEscalar", "Define em que escala a janela de vista mostra o modelo"),
                new(AppCommand.CamadaDaJanela, "Camadas da janela…", "IcCamadas", "Congela ou descongela camadas só numa janela de vista (as outras janelas e o modelo não mudam)", RotuloCurto: "Camadas da janela"),
                new(AppCommand.MudarEspaco, "Mudar de espaço", "IcMudarEspaco", "Leva objetos da prancha para o modelo (ou o contrário) pela janela de vista, na escala dela"),
                new(AppCommand.RenomearLayout, "Renomear a prancha aberta…", "IcTexto", "Troca o nome da aba de prancha", QuebraAntesDeste: true),
                new(AppCommand.ApagarLayout, "Apagar a prancha aberta", "IcApagar", "Remove a prancha e o que foi desenhado nela", QuebraAntesDeste: true),
                new(AppCommand.ListaDePranchas, "Lista de pranchas", "IcListaDePranchas", "Desenha a lista das pranchas deste desenho (número, nome, formato e escala) como tabela (SHEETSET)"),
                new(AppCommand.Janelas, "Várias janelas", "IcJanelas", "Abre várias janelas de vista de uma vez, lado a lado, dentro de um retângulo da prancha (VPORTS)"),
            }),
            new("Montar no modelo", new List<BotaoDaFaixa>
            {
                new(AppCommand.Prancha, "Folha com carimbo (no modelo)", "IcFolha", "Moldura ABNT com o carimbo do escritório (comando ESCRITORIO) ou o da Prefeitura de Naviraí, desenhada no espaço do modelo", Grande: true, RotuloCurto: "Folha"),
            }),
        }),
        new("Exibir", new List<GrupoDaFaixa>
        {
            new("Painéis", new List<BotaoDaFaixa>
            {
                new(AppCommand.Painel, "Mostrar/esconder o painel", "IcPainel", "Abre e fecha a coluna de paletas à direita", QuebraAntesDeste: true),
            }),
        }),
        new("Precisão", new List<GrupoDaFaixa>
        {
            new("Configurar", new List<BotaoDaFaixa>
            {
                new(AppCommand.Engates, "Engates e precisão…", "IcEngate", "Escolhe os pontos notáveis que o cursor procura, e os modos de precisão", QuebraAntesDeste: true),
            }),
        }),
        new("Ajuda", new List<GrupoDaFaixa>
        {
            new("Aprender", new List<BotaoDaFaixa>
            {
                new(AppCommand.PrimeirosPassos, "Primeiros passos…", "IcPrimeirosPassos", "O caminho do primeiro uso, de abrir a imprimir, numa janela ao lado do desenho, com o botão que abre cada comando", QuebraAntesDeste: true),
                new(AppCommand.Guia, "Guia de uso", "IcGuia", "Como o programa conversa, o mouse, as teclas e todos os comandos", QuebraAntesDeste: true),
                new(AppCommand.Ajuda, "Lista de comandos", "IcAjuda", "Todos os nomes e abreviações que a linha de comando aceita", QuebraAntesDeste: true),
            }),
            new("Suporte", new List<BotaoDaFaixa>
            {
                new(AppCommand.Suporte, "Falar com o suporte…", "IcSuporte", "Manda uma mensagem ao suporte da Flex, com a versão e os últimos comandos (nunca o desenho); também os relatórios de erro guardados", QuebraAntesDeste: true),
            }),
            new("Licença", new List<BotaoDaFaixa>
            {
                new(AppCommand.MinhaLicenca, "Minha licença…", "IcLicenca", "O plano, a validade e este computador; ativar, começar o teste grátis, conferir e liberar o computador", QuebraAntesDeste: true),
                new(AppCommand.Atualizacoes, "Atualizações…", "IcAtualizar", "A versão instalada e o que há de novo; procurar versão nova, reiniciar e atualizar, estável ou acesso antecipado", QuebraAntesDeste: true),
            }),
        }),
    };

    /// <summary>
    /// A faixa de acesso rápido: o que se quer SEMPRE à vista, com os comandos de sempre.
    /// </summary>
    public static IReadOnlyList<BotaoDaFaixa> AcessoRapido { get; } = new List<BotaoDaFaixa>
    {
        new(AppCommand.NovoDesenho, "Novo desenho", "IcNovo", "Começa um desenho em branco (Ctrl+N)"),
        new(AppCommand.Abrir, "Abrir", "IcAbrir", "Abre um DWG ou DXF (Ctrl+O)"),
        new(AppCommand.Salvar, "Salvar", "IcSalvar", "Grava por cima do arquivo aberto (Ctrl+S)"),
        new(AppCommand.Desfazer, "Desfazer", "IcDesfazer", "Desfaz o último comando inteiro (Ctrl+Z)"),
        new(AppCommand.Refazer, "Refazer", "IcRefazer", "Refaz o que foi desfeito (Ctrl+Y)"),
        new(AppCommand.Imprimir, "Plotar", "IcImprimir", "Impressora ou PDF, com prévia (Ctrl+P)"),
    };

    /// <summary>
    /// Comandos que ficam de fora da faixa de propósito. Cada entrada diz por quê.
    /// </summary>
    public static IReadOnlyDictionary<AppCommand, string> ForaDoCatalogo { get; } = new Dictionary<AppCommand, string>
    {
        { AppCommand.CamadaAtual, "a camada corrente se troca na caixa que fica sempre à vista, à esquerda da faixa; um item de menu abriria uma janela para fazer o que já está na tela." },
        { AppCommand.AlternarDoisTresD, "é o mesmo gesto do botão \"2D / 3D\" (AppCommand.Vista3D), que já está na faixa e no menu; existe como comando só para o F4 e para quem digita 2D3D." },
        { AppCommand.Orto, "interruptor: vive na barra de status (F8) e no menu ☰ como item marcável." },
        { AppCommand.Polar, "interruptor: vive na barra de status (F10) e no menu ☰ como item marcável." },
    };
}

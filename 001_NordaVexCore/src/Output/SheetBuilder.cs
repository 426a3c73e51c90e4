using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Output;

/// <summary>
/// Transforma uma prancha (papel nominal, escala, carimbo, texto) em entidades
/// desenhadas a partir do canto inferior esquerdo informado: moldura da folha,
/// margem e carimbo.
/// </summary>
public static class SheetBuilder
{
    // Dimensões do carimbo (largura x altura) em mm.
    private const double LarguraCarimboMm = 178;
    private const double AlturaCarimboMm = 40;
    /// <summary>Quadrado do logo no carimbo quando há imagem.</summary>
    public const double LarguraDoLogoMm = 40;

    public static SheetResult Build(
        PaperSize papel,
        double denominadorDaEscala,
        DrawingUnit unidade,
        Point2 cantoInferiorEsquerdo,
        Layer camada,
        TitleBlockData dados)
    {
        // Unidades de desenho por milímetro de papel.
        double porMm = denominadorDaEscala / PlotScale.MilimetrosPorUnidade(unidade);
        double largura = papel.LarguraMm * porMm;
        double altura = papel.AlturaMm * porMm;
        double x0 = cantoInferiorEsquerdo.X;
        double y0 = cantoInferiorEsquerdo.Y;

        var entidades = SheetFrame.MolduraEMargem(camada, x0, y0, largura, altura, porMm);

        // The title block is capped at the paper width inside the margins (width minus 25 mm left
        // and 10 mm right), so on narrow paper it shrinks instead of spilling past the margin.
        // Example: 148 mm paper gives min(178, 113) = 113 mm.
        double larguraCarimbo = Math.Min(LarguraCarimboMm,
            papel.LarguraMm - SheetFrame.MargemEsquerdaMm - SheetFrame.MargemDemaisMm) * porMm;
        double alturaCarimbo = AlturaCarimboMm * porMm;
        // Anchored to the bottom-right corner of the margin rectangle: right edge 10 mm in from
        // the sheet edge, bottom 10 mm up.
        double carimboX = x0 + largura - SheetFrame.MargemDemaisMm * porMm - larguraCarimbo;
        double carimboY = y0 + SheetFrame.MargemDemaisMm * porMm;

        // Sem logo, o carimbo sai com a faixa de texto inteira.
        bool comLogo = dados.Logo is { LarguraPx: > 0, AlturaPx: > 0 };
        // The logo decision must be made before the block is built, since it changes the block
        // name and shifts the company text right by the logo width.
        Block bloco = MontarCarimbo(camada, larguraCarimbo, alturaCarimbo, porMm, dados, comLogo);

        var carimbo = new InsertEntity
        {
            Layer = camada,
            Block = bloco,
            Position = new Point2(carimboX, carimboY),
            IsModified = true
        };
        // Values go on the insertion, not the block, because the block is shared by every
        // insertion with the same name and scale.
        PreencherCampos(carimbo, dados);
        entidades.Add(carimbo);

        if (comLogo)
        {
            entidades.Add(ImagemDoLogo(dados.Logo!, camada,
                carimboX, carimboY, alturaCarimbo, porMm));
        }

        return new SheetResult
        {
            Entidades = entidades,
            Carimbo = bloco,
            LarguraDesenho = largura,
            AlturaDesenho = altura
        };
    }

    /// <summary>A logo dentro do carimbo: um quadrado de 40mm na faixa de cima.</summary>
    private static ImageEntity ImagemDoLogo(
        LogoDoCarimbo logo, Layer camada,
        double carimboX, double carimboY, double alturaCarimbo, double porMm)
    {
        // Cabe na faixa de cima, com o aspecto preservado.
        double faixa = alturaCarimbo / 3;                        // a primeira faixa do carimbo
        double margem = 2 * porMm;
        double cabeLargura = LarguraDoLogoMm * porMm - 2 * margem;
        double cabeAltura = faixa - 2 * margem;
        // The smaller of the two ratios keeps the aspect ratio and fits both limits. Example: with
        // porMm 1, the box is 36 × 9.33 mm, and a 400 × 100 px logo gets min(0.09, 0.0933) = 0.09,
        // which is 36 × 9 mm.
        double escala = Math.Min(cabeLargura / logo.LarguraPx, cabeAltura / logo.AlturaPx);
        double alturaUsada = logo.AlturaPx * escala;

        ImageDefinition definicao = new()
        {
            Name = Path.GetFileNameWithoutExtension(logo.Caminho),
            FilePath = Path.GetFileName(logo.Caminho),
            ResolvedPath = logo.Caminho,
            PixelWidth = logo.LarguraPx,
            PixelHeight = logo.AlturaPx,
            AcompanhaODesenho = true
        };
        var imagem = ImageEntity.Nova(definicao, camada,
            new Point2(carimboX + margem, carimboY + faixa * 2 + (faixa - alturaUsada) / 2),
            logo.LarguraPx * escala);
        imagem.IsModified = true;
        return imagem;
    }

    /// <summary>Nome do bloco de carimbo, com a escala da prancha embutida.</summary>
    internal static string NomeDoCarimbo(string modelo, double porMm, double alturaMm = 0)
        => modelo
           + "-" + porMm.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                  .Replace('.', '_')
           + (alturaMm > 0 ? "-" + alturaMm.ToString("0",
                  System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// These tags must match the ones created by MontarCarimbo; a tag that doesn't match gets a
    /// value with no definition in the block.
    /// </summary>
    private static void PreencherCampos(InsertEntity insercao, TitleBlockData dados)
    {
        insercao.AttributeValues["OBRA"] = dados.Obra;
        insercao.AttributeValues["CLIENTE"] = dados.Cliente;
        insercao.AttributeValues["RESPONSAVEL"] = dados.Responsavel;
        insercao.AttributeValues["DATA"] = dados.Data;
        insercao.AttributeValues["PRANCHA"] = dados.Prancha;
        insercao.AttributeValues["CONTEUDO"] = dados.Conteudo;
    }

    /// <summary>
    /// Bloco do carimbo: moldura + divisões + campos (texto rótulo + atributo).
    /// É reaproveitado em todos os INSERT, então os atributos ficam na definição.
    /// </summary>
    private static Block MontarCarimbo(
        Layer camada, double largura, double altura, double porMm, TitleBlockData dados,
        bool comLogo)
    {
        var bloco = new Block
        {
            // A escala da prancha entra no NOME do bloco: escala diferente
            // vira carimbo diferente.
            Name = NomeDoCarimbo(comLogo ? "CARIMBO-FLEX-LOGO" : "CARIMBO-FLEX", porMm),
            BasePoint = Point2.Origin
        };

        // Three equal bands, from bottom to top: four columns, work/content, company/logo.
        double altFaixa = altura / 3;
        // Todo texto do carimbo é MEDIDO no papel: 2 mm de folga, independente
        // da escala da prancha.
        double folga = 2.0 * porMm;

        bloco.Entities.Add(Retangulo(camada, 0, 0, largura, altura));
        bloco.Entities.Add(Linha(camada, 0, altFaixa, largura, altFaixa));
        bloco.Entities.Add(Linha(camada, 0, altFaixa * 2, largura, altFaixa * 2));

        // Faixa: logo + empresa
        double alturaRotulo = 2.5 * porMm;
        double alturaTexto = 4 * porMm;
        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = dados.Empresa,
            Position = new Point2((comLogo ? SheetBuilder.LarguraDoLogoMm * porMm : 0) + folga,
                altFaixa * 2 + altFaixa / 2 - alturaTexto / 2),
            Height = alturaTexto * 1.3
        });

        // Faixa 2: OBRA | CONTEUDO
        AcrescentarCampo(bloco, camada, "OBRA", "Obra",
            folga, altFaixa + altFaixa / 2, largura * 0.55,
            alturaRotulo, alturaTexto);

        // The divider at 60% of the width leaves a fold-free gap between the work field (55%) and
        // the content field, which starts at 60% plus the gap.
        bloco.Entities.Add(Linha(camada, largura * 0.6, altFaixa, largura * 0.6, altFaixa * 2));
        AcrescentarCampo(bloco, camada, "CONTEUDO", "Conteúdo",
            largura * 0.6 + folga, altFaixa + altFaixa / 2, largura * 0.35,
            alturaRotulo, alturaTexto);

        // Faixa 3: 4 colunas
        string[] tags = ["CLIENTE", "RESPONSAVEL", "DATA", "PRANCHA"];
        string[] rotulos = ["Cliente", "Responsável", "Data", "Prancha"];
        // The field width takes the gap off both sides, so text does not cross the next column
        // divider.
        double larguraColuna = largura / 4;
        for (int i = 0; i < tags.Length; i++)
        {
            if (i > 0)
                bloco.Entities.Add(Linha(camada, larguraColuna * i, 0, larguraColuna * i, altFaixa));

            AcrescentarCampo(bloco, camada, tags[i], rotulos[i],
                larguraColuna * i + folga, altFaixa / 2, larguraColuna - folga * 2,
                alturaRotulo, alturaTexto);
        }

        return bloco;
    }

    private static void AcrescentarCampo(
        Block bloco, Layer camada, string tag, string rotulo,
        double x, double yMeio, double largura, double alturaRotulo, double alturaTexto)
        => SheetFrame.AcrescentarCampo(bloco, camada, tag, rotulo, x, yMeio, largura, alturaRotulo, alturaTexto);

    private static PolylineEntity Retangulo(Layer camada, double x, double y, double largura, double altura)
        => SheetFrame.Retangulo(camada, x, y, largura, altura);

    private static LineEntity Linha(Layer camada, double x1, double y1, double x2, double y2)
        => SheetFrame.Linha(camada, x1, y1, x2, y2);
}

/// <summary>Borda e margem da folha.</summary>
internal static class SheetFrame
{
    public const double MargemEsquerdaMm = 25;
    public const double MargemDemaisMm = 10;

    /// <summary>Moldura da folha + retângulo de margem, em coordenadas de papel.</summary>
    public static List<Entity> MolduraEMargem(
        Layer camada, double x0, double y0, double largura, double altura, double porMm)
        => [
            Retangulo(camada, x0, y0, largura, altura),
            Retangulo(camada,
                x0 + MargemEsquerdaMm * porMm, y0 + MargemDemaisMm * porMm,
                largura - (MargemEsquerdaMm + MargemDemaisMm) * porMm,
                altura - 2 * MargemDemaisMm * porMm)
        ];

    public static void AcrescentarCampo(
        Block bloco, Layer camada, string tag, string rotulo,
        double x, double yMeio, double largura, double alturaRotulo, double alturaTexto)
    {
        // Rótulo pequeno em cima
        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = rotulo,
            Position = new Point2(x, yMeio + alturaTexto * 0.4),
            Height = alturaRotulo
        });

        // Atributo (valor) ocupa a faixa de baixo da célula
        bloco.Entities.Add(new AttributeDefinitionEntity
        {
            Layer = camada,
            Tag = tag,
            Prompt = rotulo,
            DefaultValue = "", // preenchido na inserção
            Position = new Point2(x, yMeio - alturaTexto * 1.0),
            Height = alturaTexto
        });
    }

    /// <summary>
    /// Closed, with four vertices counter-clockwise starting from (x, y).
    /// </summary>
    public static PolylineEntity Retangulo(Layer camada, double x, double y, double largura, double altura)
        => new()
        {
            Layer = camada,
            IsClosed = true,
            IsModified = true,
            Vertices =
            {
                new PolylineVertex(new Point2(x, y)),
                new PolylineVertex(new Point2(x + largura, y)),
                new PolylineVertex(new Point2(x + largura, y + altura)),
                new PolylineVertex(new Point2(x, y + altura))
            }
        };

    public static LineEntity Linha(Layer camada, double x1, double y1, double x2, double y2)
        => new() { Layer = camada, Start = new Point2(x1, y1), End = new Point2(x2, y2), IsModified = true };
}

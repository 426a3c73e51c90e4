using System;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Output;

/// <summary>
/// A prancha no padrão da <b>Prefeitura de Naviraí</b> (MS), modelada sobre o "Carimbo Padrão —
/// Prefeitura de Naviraí" (arquivo <c>Carimbo.png</c>): moldura e margem na folha, carimbo na <b>coluna direita</b>
/// (cabeçalho da Prefeitura; Situação · Tipo de obra · Tipo de uso; croqui de localização; quadro de áreas — Terreno,
/// Área averbada, Área a regularizar, Área a construir, Total construído, T.O., C.A., A. Permeável, A. Impermeável;
/// Proprietário/CPF-CNPJ; Local da obra/Nº/Quadra/Lote; Loteamento/Bairro/Setor/Matrícula/Nº BIC;
/// responsáveis técnicos com CAU/RRT; Obra/Conteúdo/Escala/Data/Prancha).
/// <para/>
/// O carimbo é <b>um único bloco</b> com <b>atributos editáveis</b>, e os campos são preenchidos com os dados
/// recebidos em <see cref="VellazaTitleBlockData"/>.
/// </summary>
public static class VellazaSheetBuilder
{
    /// <summary>Largura da coluna do carimbo, em mm.</summary>
    private const double LarguraCarimboMm = 165;

    /// <summary>Altura de cada linha de campos do carimbo, em mm.</summary>
    private const double AlturaLinhaMm = 8;

    /// <summary>Altura da linha do croqui de localização, em mm (5 cm).</summary>
    private const double AlturaCroquiMm = 50;

    /// <summary>Quantidade de linhas de campos empilhadas no carimbo.</summary>
    private const int NumeroDeLinhas = 24;

    /// <summary>Altura natural do carimbo completo (24×8 mm + 5 cm de croqui), em mm.</summary>
    private const double AlturaNaturalMm = NumeroDeLinhas * AlturaLinhaMm + AlturaCroquiMm;

    /// <summary>Altura do texto dos campos de preenchimento, em mm.</summary>
    private const double AlturaTextoMm = 3.2;

    /// <summary>Altura do rótulo de cada campo, em mm.</summary>
    private const double AlturaRotuloMm = 2.2;

    /// <summary>Altura do cabeçalho e dos títulos de seção do carimbo ("CROQUI DE LOCALIZAÇÃO", "QUADRO DE ÁREAS"), em mm.</summary>
    private const double AlturaTituloMm = 3.6;

    /// <summary>Monta a prancha-padrão Naviraí: <see cref="SheetFrame.MolduraEMargem"/> + carimbo na coluna direita.</summary>
    public static SheetResult Build(PaperSize papel, double denominadorDaEscala, DrawingUnit unidade,
        Point2 cantoInferiorEsquerdo, Layer camada, VellazaTitleBlockData dados)
    {
        // Drawing units per paper millimetre, which every paper measure below is multiplied by.
        // For example, if a unit is one millimetre, a 1:50 scale gives 50, and a sheet 420 mm wide
        // spans 21000 units.
        double porMm = denominadorDaEscala / PlotScale.MilimetrosPorUnidade(unidade);
        double larguraDesenho = papel.LarguraMm * porMm;
        double alturaDesenho = papel.AlturaMm * porMm;
        double xs = cantoInferiorEsquerdo.X;
        double ys = cantoInferiorEsquerdo.Y;

        // This list receives the title-block insertion below and is returned as the sheet's
        // entities.
        var entidades = SheetFrame.MolduraEMargem(camada, xs, ys, larguraDesenho, alturaDesenho, porMm);

        // Carimbo na coluna direita: largura fixa de 165 mm (ou o que couber na folha, descontadas a margem
        // de 25 mm e mais 10 mm).
        double larguraCarimbo = Math.Min(LarguraCarimboMm, papel.LarguraMm - 25 - 10) * porMm;

        // Se a folha for mais curta que a altura natural do carimbo, ainda assim o carimbo será reduzido de
        // forma proporcional para caber.
        double alturaConteudoPapel = papel.AlturaMm - 2 * 10; // descontada uma margem de 10 mm no topo e na base
        // The sheet keeps a 10 mm margin at top and bottom, so the title block may use the paper
        // height minus 20 mm. Its natural height is 24 × 8 + 50 = 242 mm. On a sheet 210 mm tall
        // the factor is 190 / 242 ≈ 0.785, so each row becomes about 6.3 mm. Min(1, …) only
        // shrinks the block and never enlarges it on taller paper.
        double fatorCompressao = Math.Min(1, alturaConteudoPapel / AlturaNaturalMm);
        double alturaLinha = AlturaLinhaMm * fatorCompressao * porMm;
        double alturaCroqui = AlturaCroquiMm * fatorCompressao * porMm;
        // This equals the 24 rows plus the sketch band, the same amounts MontarCarimbo subtracts.
        // Its last row therefore ends exactly at the block's Y = 0, and any row added or removed
        // there must be reflected in NumeroDeLinhas.
        double alturaCarimboCompletoDesenho = AlturaNaturalMm * fatorCompressao * porMm;

        // Coluna direita, 10 mm para dentro da borda direita e 10 mm acima da base da folha.
        double xDireita = xs + larguraDesenho - 10 * porMm - larguraCarimbo;
        // The block's base point is its lower-left corner, so this places the whole column 10 mm
        // above the bottom edge of the sheet.
        double yBase = ys + 10 * porMm;

        // The block is built in drawing units at the final size, so the insertion needs no extra
        // scale factor.
        Block carimbo = MontarCarimbo(camada, larguraCarimbo, alturaCarimboCompletoDesenho, alturaLinha, alturaCroqui, porMm, dados);
        var insercao = new InsertEntity
        {
            Layer = camada,
            Block = carimbo,
            Position = new Point2(xDireita, yBase),
            IsModified = true,
        };
        // The keys must match the attribute tags created in MontarCarimbo. A tag written here but
        // never defined there has no field to show it in.
        PreencherCampos(insercao, dados);
        entidades.Add(insercao);

        return new SheetResult
        {
            Entidades = entidades,
            Carimbo = carimbo,
            LarguraDesenho = larguraDesenho,
            AlturaDesenho = alturaDesenho,
        };
    }

    /// <summary>Preenche os atributos da inserção com os valores dos dados do carimbo.</summary>
    private static void PreencherCampos(InsertEntity insercao, VellazaTitleBlockData d)
    {
        // Each tag is written once. A repeated key in this list would overwrite the earlier value.
        insercao.AttributeValues["SITUACAO"] = d.Situacao;
        insercao.AttributeValues["TIPO_OBRA"] = d.TipoDeObra;
        insercao.AttributeValues["TIPO_USO"] = d.TipoDeUso;
        insercao.AttributeValues["PROPRIETARIO"] = d.Proprietario;
        insercao.AttributeValues["CPF_CNPJ"] = d.CpfOuCnpj;
        insercao.AttributeValues["LOCAL"] = d.LocalDaObra;
        insercao.AttributeValues["NUMERO"] = d.Numero;
        insercao.AttributeValues["QUADRA"] = d.Quadra;
        insercao.AttributeValues["LOTE"] = d.Lote;
        insercao.AttributeValues["LOTEAMENTO"] = d.LoteamentoOuBairro;
        insercao.AttributeValues["SETOR"] = d.Setor;
        insercao.AttributeValues["MATRICULA"] = d.Matricula;
        insercao.AttributeValues["NUM_BIC"] = d.NumeroBic;
        insercao.AttributeValues["RESP_PROJ"] = d.ResponsavelProjeto;
        insercao.AttributeValues["CAU_PROJ"] = d.CauRrtProjeto;
        insercao.AttributeValues["RESP_EXEC"] = d.ResponsavelExecucao;
        insercao.AttributeValues["CAU_EXEC"] = d.CauRrtExecucao;
        insercao.AttributeValues["AREA_TER"] = d.AreaTerreno;
        insercao.AttributeValues["AREA_AVB"] = d.AreaAverbada;
        insercao.AttributeValues["AREA_REG"] = d.AreaARegularizar;
        insercao.AttributeValues["AREA_CON"] = d.AreaAConstruir;
        insercao.AttributeValues["AREA_TOT"] = d.AreaConstruidaTotal;
        insercao.AttributeValues["TXOC_M2"] = d.TaxaDeOcupacaoM2;
        insercao.AttributeValues["TXOC_PC"] = d.TaxaDeOcupacaoPct;
        insercao.AttributeValues["COEF_APR"] = d.CoeficienteDeAproveitamento;
        insercao.AttributeValues["APERM_M2"] = d.AreaPermeavelM2;
        insercao.AttributeValues["APERM_PC"] = d.AreaPermeavelPct;
        insercao.AttributeValues["AIMP_M2"] = d.AreaImpermeavelM2;
        insercao.AttributeValues["AIMP_PC"] = d.AreaImpermeavelPct;
        insercao.AttributeValues["OBRA"] = d.Obra;
        insercao.AttributeValues["CONTEUDO"] = d.Conteudo;
        insercao.AttributeValues["ESCALA"] = d.EscalaTexto;
        insercao.AttributeValues["DATA"] = d.Data;
        insercao.AttributeValues["PRANCHA"] = d.Prancha;
    }

    /// <summary>Carimbo na coluna direita: cabeçalho (Prefeitura), linha Situação/Tipo de obra/Tipo de uso,
    /// faixa de croqui, quadro de áreas, Responsáveis técnicos e a linha inferior (Obra/Conteúdo/Escala/
    /// Data/Prancha).</summary>
    private static Block MontarCarimbo(Layer camada, double largura, double altura, double alturaLinha,
        double alturaCroqui, double porMm, VellazaTitleBlockData d)
    {
        var bloco = new Block
        {
            Name = SheetBuilder.NomeDoCarimbo("CARIMBO-PREF-VELLAZA", porMm, altura / porMm),
            BasePoint = Point2.Origin,
        };
        // The outer rectangle spans the full block height. The horizontal dividers below run from
        // the top down to this frame.
        bloco.Entities.Add(SheetFrame.Retangulo(camada, 0, 0, largura, altura));

        // Header and section-title text takes 42% of the row height, capped at the 3.6 mm title
        // size, so it stays within the row when rows are compressed.
        double alturaTexto = Math.Min(alturaLinha * 0.42, AlturaTituloMm * porMm);
        double yTopo = altura;

        // -------- Cabeçalho: "PREFEITURA MUNICIPAL DE NAVIRAÍ" (empresa, em destaque) --------
        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = d.Empresa,
            Position = new Point2(2 * porMm, yTopo - alturaLinha * 0.7),
            Height = alturaTexto,
        });
        // Every row ends with its lower divider, and yTopo then moves down to it. The next row
        // starts exactly on that line.
        bloco.Entities.Add(SheetFrame.Linha(camada, 0, yTopo - alturaLinha, largura, yTopo - alturaLinha)); // divisória de baixo do cabeçalho
        yTopo -= alturaLinha;

        // -------- Campos: Situação · Tipo de obra · Tipo de uso --------
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("SITUACAO", "Situação", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("TIPO_OBRA", "Tipo de obra", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("TIPO_USO", "Tipo de uso", 1));

        // -------- Croqui de localização: título e faixa de 5 cm --------
        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = "CROQUI DE LOCALIZAÇÃO",
            Position = new Point2(2 * porMm, yTopo - alturaLinha * 0.7),
            Height = alturaTexto,
        });
        // The sketch band takes its own height (50 mm before compression), not one row. Its title
        // sits inside the top of the band.
        bloco.Entities.Add(SheetFrame.Linha(camada, 0, yTopo - alturaCroqui, largura, yTopo - alturaCroqui));
        yTopo -= alturaCroqui;

        // -------- Quadro de áreas: Terreno · Área averbada · Área a regularizar · Área a construir ·
        //         Total construído · T.O. (m²/%) · C.A. · A. Permeável (m²/%) · A. Impermeável (m²/%) ----
        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = "QUADRO DE ÁREAS",
            Position = new Point2(2 * porMm, yTopo - alturaLinha * 0.7),
            Height = alturaTexto,
        });
        bloco.Entities.Add(SheetFrame.Linha(camada, 0, yTopo - alturaLinha, largura, yTopo - alturaLinha));
        yTopo -= alturaLinha;

        // Every area row moves yTopo down by exactly one row height, the same as LinhaDeCampos, so
        // the count of 24 rows stays consistent.
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Terreno",
            ("AREA_TER", "m²"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Área averbada",
            ("AREA_AVB", "m²"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Área a regularizar",
            ("AREA_REG", "m²"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Área a construir",
            ("AREA_CON", "m²"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Total construído",
            ("AREA_TOT", "m²"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Taxa de ocupação",
            ("TXOC_M2", "m²"), ("TXOC_PC", "%"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Coef. aproveitamento",
            ("COEF_APR", ""));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Área permeável",
            ("APERM_M2", "m²"), ("APERM_PC", "%"));
        yTopo = LinhaDeArea(bloco, camada, largura, porMm, yTopo, alturaLinha, "Área impermeável",
            ("AIMP_M2", "m²"), ("AIMP_PC", "%"));

        // -------- Proprietário · Local da obra/Nome/CPF/CNPJ --------
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("PROPRIETARIO", "Proprietário", 2), ("CPF_CNPJ", "CPF/CNPJ", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("LOCAL", "Local da obra", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("NUMERO", "Nº", 1), ("QUADRA", "Quadra", 1), ("LOTE", "Lote", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("LOTEAMENTO", "Loteamento/Bairro", 2), ("SETOR", "Setor", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("MATRICULA", "Matrícula", 1), ("NUM_BIC", "Nº BIC", 1));

        // -------- Responsáveis técnicos: Projeto e Execução, cada um com CAU/RRT --------
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("RESP_PROJ", "Resp. técnico do projeto", 2), ("CAU_PROJ", "CAU/RRT", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("RESP_EXEC", "Resp. técnico da execução", 2), ("CAU_EXEC", "CAU/RRT", 1));

        // -------- Linha inferior: Obra · Conteúdo desta prancha · Escala · Data · Prancha --------
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("OBRA", "Obra", 1));
        yTopo = LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("CONTEUDO", "Conteúdo desta prancha", 1));
        // The last row's return value is not needed. Its lower divider falls on the bottom edge of
        // the frame.
        LinhaDeCampos(bloco, camada, largura, porMm, yTopo, alturaLinha,
            ("ESCALA", "Escala", 1), ("DATA", "Data", 1), ("PRANCHA", "Prancha", 1));

        return bloco;
    }

    /// <summary>Desenha uma linha de células de campo: cada (tag, rótulo) de <paramref name="campos"/>
    /// ocupa uma fatia horizontal proporcional ao seu peso; traços separadores entre os campos.</summary>
    /// <returns>O Y da divisória inferior desta linha.</returns>
    private static double LinhaDeCampos(Block bloco, Layer camada, double largura, double porMm, double yTopo,
        double alturaLinha, params (string Tag, string Rotulo, double Peso)[] campos)
    {
        double margemInterna = 1.5 * porMm;
        double alturaRotulo = Math.Min(alturaLinha * 0.26, AlturaRotuloMm * porMm);
        double alturaValor = Math.Min(alturaLinha * 0.42, AlturaTextoMm * porMm);

        // The label baseline sits 42% of the row height below the top of the row.
        double yRotulo = yTopo - alturaLinha * 0.42;
        double yBase = yTopo - alturaLinha;

        // Each cell's width is the total width times weight over the sum of weights. For example,
        // weights 2 and 1 on a 165 mm column give 110 mm and 55 mm.
        double pesoTotal = campos.Sum(c => c.Peso);
        double x0 = 0;
        for (int i = 0; i < campos.Length; i++)
        {
            double pesoDesta = campos[i].Peso;
            double larguraDesta = largura * (pesoDesta / pesoTotal);

            // Separators go only between cells, because the outer frame already draws the left and
            // right edges.
            if (i > 0)
            {
                // Traço separador vertical antes desta célula (fronteira entre campos adjacentes).
                bloco.Entities.Add(SheetFrame.Linha(camada, x0, yTopo - alturaLinha, x0, yTopo));
            }

            // The inner margin of 1.5 mm on each side is removed from the usable width, so a 55 mm
            // cell leaves 52 mm for text.
            SheetFrame.AcrescentarCampo(bloco, camada, campos[i].Tag, campos[i].Rotulo,
                x0 + margemInterna, yRotulo, larguraDesta - 2 * margemInterna, alturaRotulo, alturaValor);

            x0 += larguraDesta;
        }

        // Divisória horizontal inferior da linha.
        bloco.Entities.Add(SheetFrame.Linha(camada, 0, yBase, largura, yBase));
        return yBase;
    }

    /// <summary>Uma linha do quadro de áreas: rótulo fixo à esquerda e 1 ou 2 colunas de campo à direita
    /// (m²/%). Traços separadores verticais entre eles.</summary>
    /// <returns>O Y da divisória inferior desta linha.</returns>
    private static double LinhaDeArea(Block bloco, Layer camada, double largura, double porMm, double yTopo,
        double alturaLinha, string rotulo, params (string Tag, string Unidade)[] campos)
    {
        double yTexto = yTopo - alturaLinha * 0.42;
        double alturaTexto = Math.Min(alturaLinha * 0.38, AlturaTextoMm * porMm);
        // The fixed label takes the left half. The value columns share the right half equally, so
        // two columns get 25% of the width each.
        double larguraRotulo = largura * 0.50;

        bloco.Entities.Add(new TextEntity
        {
            Layer = camada,
            Value = rotulo,
            Position = new Point2(1.5 * porMm, yTexto),
            Height = alturaTexto,
        });

        double larguraColunas = largura - larguraRotulo;
        double inicioColunas = larguraRotulo;
        double larguraCada = larguraColunas / campos.Length;

        foreach (var (tag, unidade) in campos)
        {
            // An empty unit, as for the C.A. row, leaves the prompt as the label alone with no
            // "()".
            string prompt = unidade.Length > 0 ? rotulo + " (" + unidade + ")" : rotulo;
            // This is drawn before every column, the first one included, so the first line
            // separates the label from the values.
            bloco.Entities.Add(SheetFrame.Linha(camada, inicioColunas, yTopo - alturaLinha, inicioColunas, yTopo));
            bloco.Entities.Add(new AttributeDefinitionEntity
            {
                Layer = camada,
                Tag = tag,
                Prompt = prompt,
                DefaultValue = "",
                Position = new Point2(inicioColunas + 1.5 * porMm, yTexto),
                Height = alturaTexto,
            });
            inicioColunas += larguraCada;
        }

        bloco.Entities.Add(SheetFrame.Linha(camada, 0, yTopo - alturaLinha, largura, yTopo - alturaLinha));
        return yTopo - alturaLinha;
    }
}

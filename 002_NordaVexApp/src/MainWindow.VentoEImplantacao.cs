using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using SkiaSharp;
using NordaVex.Core.Building;
using NordaVex.Core.Output;          // DrawingUnit
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;
using TextEntity = NordaVex.Core.Model.TextEntity;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    private void RemoverTerreno()
    {
        // Removes the terrain from the model by its id.
        Modelo.Remover(TerrenoDoModelo.Id);
    }

    internal static string MensagemDePontosCotados(int n)
    {
        string result;
        // Zero or a negative count gives an empty message, not "0 ponto(s)".
        if (n > 0)
        {
            result = $"{n} ponto(s) cotado(s) lançado(s).";
        }
        else
        {
            result = "";
        }
        return result;
    }

    private async Task<string?> ComandoAchar(CommandContext ctx)
    {
        PromptStringResult procurado = await ctx.GetStringAsync(new StringPromptOptions("ACHAR: texto a procurar"));
        string? result;
        if (procurado.Status != PromptStatus.OK || procurado.Text.Length == 0)
        {
            result = null;
        }
        else
        {
            PromptStringResult troca = await ctx.GetStringAsync(new StringPromptOptions("ACHAR: trocar por (Enter só procura)")
            {
                PermiteVazio = true
            });
            if (troca.Status == PromptStatus.Cancel)
            {
                result = null;
            }
            else
            {
                string quer = procurado.Text;
                // Texts on hidden layers are skipped, so the user never gets a selection they
                // cannot see. Matching ignores case, so "Sala" finds "SALA".
                List<TextEntity> achados = _session.Document.Entities.OfType<TextEntity>()
                    .Where((TextEntity t) => t.Layer.IsVisible && t.Value.Contains(quer, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (achados.Count == 0)
                {
                    result = "ACHAR: não achei \"" + quer + "\" nos textos.";
                }
                else
                {
                    // The selection is replaced, not added to, so the palette and the highlight
                    // show only this search's matches.
                    _session.Selection.Clear();
                    _session.Selection.AddRange(achados);
                    AtualizarPaletaDePropriedades();
                    CanvasView.InvalidateVisual();
                    // An empty answer to the second prompt means search only: matches stay
                    // selected and nothing changes. Cancel on that prompt aborts with no result.
                    // The search prompt itself rejects an empty string.
                    if (troca.Text.Length == 0)
                    {
                        result = $"ACHAR: {achados.Count} texto(s) com \"{quer}\" — ficaram selecionados.";
                    }
                    else
                    {
                        TextEntity[] trocaveis = (from t in achados
                            where !t.Layer.IsLocked
                            select t).ToArray();
                        // Only texts on unlocked layers are replaced, yet every match stays
                        // selected, including those on locked layers. The message reports the
                        // locked ones as the count difference.
                        foreach (TextEntity t2 in trocaveis)
                        {
                            // Each replacement runs as its own command through the session, so it
                            // can be undone on its own. The new value replaces every
                            // case-insensitive occurrence and keeps the text height.
                            _session.Run(new ChangeTextCommand(t2, t2.Value.Replace(quer, troca.Text, StringComparison.OrdinalIgnoreCase), t2.Height));
                        }
                        int travados = achados.Count - trocaveis.Length;
                        AtualizarTitulo();
                        result = $"ACHAR: {trocaveis.Length} texto(s) trocado(s) por \"{troca.Text}\""
                            + ((travados > 0) ? $"; {travados} em camada travada ficaram como estavam." : ".");
                    }
                }
            }
        }
        return result;
    }

    private async Task<string?> ComandoCopiarBase(CommandContext ctx)
    {
        // 1) seleção
        PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions("COPIARBASE: selecione objetos"));
        // Cancel gives null, with no message. Any other non-Ok status reports an empty selection.
        if (sel.Status == PromptStatus.Cancel)
            return null;

        if (sel.Status != PromptStatus.OK)
            return "Nenhum objeto selecionado.";

        // 2) ponto-base
        PromptPointResult ptr = await ctx.GetPointAsync(new PointPromptOptions("COPIARBASE: clique no ponto-base (por onde vai segurar ao colar)"));
        if (ptr.Status != PromptStatus.OK)
            return null;

        // The clipboard is cleared only after both prompts succeed, so cancelling at the base
        // point keeps the previous clipboard. Entities are cloned, so later edits to the drawing
        // do not change what gets pasted.
        Prancheta.Clear();
        foreach (Entity item in _session.Selection)
            Prancheta.Add(item.CloneEntity());
        // The base point is kept next to the clipboard, so pasting can place the copies relative
        // to where the user grabbed them.
        _baseDaPrancheta = ptr.Point;
        return $"{Prancheta.Count} objeto(s) copiado(s) com o ponto-base escolhido.";
    }

    private async Task<string?> ComandoGravarBloco(CommandContext ctx)
    {
        PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions("GRAVARBLOCO: selecione objetos"));
        string? result;
        if (sel.Status == PromptStatus.Cancel)
        {
            result = null;
        }
        else if (sel.Status != PromptStatus.OK)
        {
            result = "Nenhum objeto selecionado.";
        }
        else
        {
            PromptPointResult baseR = await ctx.GetPointAsync(new PointPromptOptions("GRAVARBLOCO: clique no ponto-base (vira a origem do arquivo novo)"));
            if (baseR.Status != PromptStatus.OK)
            {
                result = null;
            }
            else
            {
                string destino = await PedirCaminhoParaGravar(ctx, "GRAVARBLOCO", "Gravar a seleção como desenho", "Desenho DWG (*.dwg)|*.dwg|Desenho DXF (*.dxf)|*.dxf", "bloco.dwg");
                if (destino == null)
                {
                    result = null;
                }
                else
                {
                    // The count is read before writing, so the message shows how many objects went
                    // into the file.
                    int n = _session.Selection.Count;
                    // The chosen base point becomes the origin of the new drawing.
                    GravarSelecaoComoDesenho(_session.Document, _session.Selection, baseR.Point, destino);
                    result = $"{n} objeto(s) gravado(s) em {Path.GetFileName(destino)}.";
                }
            }
        }
        return result;
    }

    private async Task<string?> ComandoExtrairCampos(CommandContext ctx)
    {
        // With a selection, only selected blocks are exported. With none, every block in the
        // drawing is. Blocks without attribute definitions are dropped in both cases.
        List<InsertEntity> blocos = ((_session.Selection.Count > 0) ? _session.Selection.OfType<InsertEntity>() : _session.Document.Entities.OfType<InsertEntity>())
            .Where((InsertEntity i) => i.AttributeDefinitions.Any())
            .ToList();
        string? result;
        if (blocos.Count == 0)
        {
            result = "EXTRAIRCAMPOS: não há blocos com campos preenchíveis.";
        }
        else
        {
            string destino = await PedirCaminhoParaGravar(ctx, "EXTRAIRCAMPOS", "Gravar os campos dos blocos", "Planilha (*.csv)|*.csv", "campos.csv");
            if (destino == null)
            {
                result = null;
            }
            else
            {
                // The UTF-8 byte order mark is written so spreadsheet programs read accented
                // characters correctly.
                File.WriteAllText(destino, MontarPlanilhaDeCampos(blocos), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                result = $"{blocos.Count} bloco(s) gravado(s) em {Path.GetFileName(destino)}.";
            }
        }
        return result;
    }

    private async Task<string?> ComandoVentoResidencial(CommandContext ctx)
    {
        string result;
        if (!PodeModelar())
        {
            result = "";
        }
        else
        {
            VentoDaResidencia atual = Modelo.Vento;
            string anterior = (atual != null)
                ? "atual: " + atual.V0.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " m/s"
                : "sem vento fixado";
            PromptStringResult aVelocidade = await ctx.GetStringAsync(new StringPromptOptions("VENTORESIDENCIAL: velocidade básica V₀ em m/s ou a cidade (" + anterior + "; 0 remove)")
            {
                PermiteVazio = (atual != null)
            });
            if (aVelocidade.Status != PromptStatus.OK)
            {
                result = "";
            }
            else
            {
                string entrada = aVelocidade.Text.Trim();
                // These start from the current wind, so an empty answer (allowed only when wind is
                // already set) keeps the stored speed and city.
                double velocidade = atual?.V0 ?? 0.0;
                string cidade = atual?.Cidade;
                if (entrada.Length > 0 && !LerVelocidadeOuCidade(entrada, out velocidade, out cidade))
                {
                    Registrar("VENTORESIDENCIAL: \"" + entrada + "\" não é um número nem uma cidade da lista de isopletas (Naviraí e as capitais). Digite o V₀ em m/s.");
                    result = "";
                }
                else if (velocidade <= 0.0)
                {
                    // The change goes through AlterarModelo under a named description, so removal
                    // is recorded as a single model change.
                    AlterarModelo("Remover vento da residência", delegate
                    {
                        Modelo.Vento = null;
                    });
                    result = "Vento removido: a estrutura de concreto volta a ser calculada sem pórtico espacial.";
                }
                else if (velocidade < 20.0 || velocidade > 60.0)
                {
                    Registrar($"VENTORESIDENCIAL: V₀ = {velocidade:0.#} m/s fora do mapa de isopletas (20 a 60 m/s).");
                    result = "";
                }
                else
                {
                    string label = VentoDaResidencia.NomeDaCategoria(atual?.Categoria ?? 4);
                    PromptStringResult rugosidade = await ctx.GetStringAsync(new StringPromptOptions("Rugosidade do terreno, de I a V (" + label + ": cidade pequena ou subúrbio denso; III: campo com obstáculos; V: centro de grande cidade)")
                    {
                        PermiteVazio = true
                    });
                    if (rugosidade.Status != PromptStatus.OK)
                    {
                        result = "";
                    }
                    else
                    {
                        // Terrain category defaults to the current one, or to 4 when no wind is
                        // set. An empty answer keeps that value.
                        int categoria = atual?.Categoria ?? 4;
                        if (rugosidade.Text.Trim().Length > 0 && !LerCategoriaDoTerreno(rugosidade.Text, out categoria))
                        {
                            Registrar("VENTORESIDENCIAL: \"" + rugosidade.Text.Trim() + "\" não é uma categoria de terreno (I, II, III, IV ou V).");
                            result = "";
                        }
                        else
                        {
                            PromptStringResult respostaVizinhanca = await ctx.GetStringAsync(new StringPromptOptions("Há vizinhança que perturba o vento (edifícios altos a barlavento)? S ou N (padrão N)")
                            {
                                PermiteVazio = true
                            });
                            if (respostaVizinhanca.Status != PromptStatus.OK)
                            {
                                result = "";
                            }
                            else
                            {
                                // An empty answer keeps the previous neighbourhood setting, or
                                // false when none is set. Any non-empty answer other than S, SIM,
                                // Y or YES counts as no.
                                bool vizinhanca = atual?.ComVizinhanca ?? false;
                                string resposta = respostaVizinhanca.Text.Trim().ToUpperInvariant();
                                if (resposta.Length > 0)
                                {
                                    vizinhanca = resposta == "S" || resposta == "SIM" || resposta == "Y" || resposta == "YES";
                                }
                                // The model is changed only after every prompt succeeds, so
                                // cancelling partway leaves the stored wind untouched.
                                VentoDaResidencia novo = new VentoDaResidencia(velocidade, categoria, vizinhanca, cidade);
                                AlterarModelo("Vento da residência", delegate
                                {
                                    Modelo.Vento = novo;
                                });
                                result = $"Vento da residência: {novo}. O ESTRUTURARESIDENCIAL agora monta o pórtico espacial (NBR 6123:2023 e NBR 6118:2026).";
                            }
                        }
                    }
                }
            }
        }
        return result;
    }

    private async Task<string?> ComandoImplantacao(CommandContext ctx)
    {
        string? result;
        if (!ModeloDisponivel())
        {
            result = "";
        }
        else
        {
            PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions("IMPLANTAÇÃO: selecione a polilinha fechada do lote")
            {
                Filtro = ((Entity e) => e is PolylineEntity { IsClosed: true })
            });
            if (sel.Status != PromptStatus.OK)
            {
                // None gets a hint on how to obtain a lot outline. Cancel returns null silently.
                result = ((sel.Status == PromptStatus.None) ? "Nenhum lote selecionado. O contorno do lote é uma polilinha fechada — o GOOGLEEARTH traz uma pronta a partir do desenho feito lá." : null);
            }
            else
            {
                PolylineEntity lote = _session.Selection.OfType<PolylineEntity>().FirstOrDefault((PolylineEntity p) => p.IsClosed);
                if (lote == null)
                {
                    result = "O que está selecionado não é uma polilinha fechada.";
                }
                else
                {
                    List<Point2> contorno = lote.Vertices.Select((PolylineVertex v) => v.Point).ToList();
                    SitePlanResult plano = SitePlanBuilder.Gerar(Modelo, contorno, _session.Document, new SitePlanOptions
                    {
                        Unidade = _ultimaUnidade,
                        DesenharOLote = false
                    });
                    // Entities are added only when the builder produced some. The summary panel is
                    // shown either way.
                    if (plano.Entidades.Count > 0)
                    {
                        // The generated entities are added as one command labelled "Implantação".
                        _session.Run(new AddEntitiesCommand(plano.Entidades, "Implantação", false));
                    }
                    MostrarQuadroDaImplantacao(plano);
                    result = $"Implantação: lote de {MeasurementUnits.Formatar(plano.AreaDoLoteM2)} m², {MeasurementUnits.Formatar(plano.AreaConstruidaM2)} m² construídos.";
                }
            }
        }
        return result;
    }

#if NORDAVEX_REPEAT_COPIES // repeats of the records in MainWindow.PacoteEComparacao.cs and MainWindow.AuditoriaEGeometria.cs, which are built
    internal sealed record ItemDoPacote(string Tipo, string ComoEstaNoDesenho, string ArquivoAchado);

    internal sealed record AchadosDaAuditoria(List<Entity> NaoFinitas, List<Entity> SemCamada, int TextosVazios, int LinhasNulas, List<string> ReferenciasPerdidas);
#endif

    private sealed partial record ColocacaoDeVao(WallElement Parede, double Posicao, double Largura, double AteOInicio, double AteOFim);

}

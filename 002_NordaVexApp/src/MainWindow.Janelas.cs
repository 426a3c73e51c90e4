/*
 * Runs the JANELAS command, which opens viewport windows on paper. It asks for a window
 * configuration (1, 2V, 2H, 3 or 4) and then two opposite corners of a paper area.
 * RetangulosDeJanelas splits that area into one rectangle per window. Each viewport is framed on
 * the combined bounds of all model entities, and all of them are added together in a single
 * AddEntitiesCommand.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NordaVex.Ai;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Plugins;
using SkiaSharp.Views.WPF;
using System.Text.Json;
using Microsoft.Win32;

namespace NordaVex.App;

public partial class MainWindow
{
    // ==================== JANELAS ====================

    private async Task<string> ExecuteWindowsAsync(CommandContext ctx)
    {
        PromptStringResult cfg = await ctx.GetStringAsync(new StringPromptOptions(
            "JANELAS: configuração (1, 2V = lado a lado, 2H = uma sobre a outra, 3, 4 = 2×2)"));
        if (cfg.Status != PromptStatus.OK) return null;

        string configuracao = cfg.Text.Trim().ToUpperInvariant();
        // The text is checked by splitting a unit square: if RetangulosDeJanelas returns no
        // rectangles, the configuration is not recognised, and the command stops before asking for
        // any points.
        if (RetangulosDeJanelas(configuracao, 0, 0, 1, 1).Count == 0)
            return $"JANELAS: \"{cfg.Text.Trim()}\" não é uma configuração (1, 2V, 2H, 3 ou 4).";

        PromptPointResult a = await ctx.GetPointAsync(new PointPromptOptions("Primeiro canto da área, no papel"));
        if (a.Status != PromptStatus.OK) return null;
        PromptPointResult b = await ctx.GetPointAsync(new PointPromptOptions("Canto oposto")
            { BasePoint = a.Point });
        if (b.Status != PromptStatus.OK) return null;

        // The corners are normalised, so the click order does not matter; for example, a=(10,5)
        // and b=(2,9) give x0=2, x1=10, y0=5 and y1=9.
        double x0 = Math.Min(a.Point.X, b.Point.X), x1 = Math.Max(a.Point.X, b.Point.X);
        double y0 = Math.Min(a.Point.Y, b.Point.Y), y1 = Math.Max(a.Point.Y, b.Point.Y);
        // The area is rejected if either side is under 2 drawing units.
        if (x1 - x0 < 2.0 || y1 - y0 < 2.0) return "JANELAS: a área ficou pequena demais.";

        // O que está lá dentro entra enquadrado por inteiro: é a "vista geral" que se esperaria
        // ver nessa área, e o usuário afina a escala depois com ESCALAJANELA.
        BoundingBox lamina = BoundingBox.Vazia;
        // The bounds start empty and grow to cover every model entity, so every window frames the
        // same full extent.
        foreach (Entity e in _session.Document.ModelEntities)
            e.ExpandBounds(ref lamina);

        var vistas = new List<Entity>();
        foreach ((double left, double bottom, double right, double top) in RetangulosDeJanelas(configuracao, x0, y0, x1, y1))
        {
            // Each rectangle gives its window's midpoint and size; for example, left 0 and right
            // 100 give a center X of 50 and a width of 100.
            var janela = new ViewportEntity
            {
                Layer = _session.ActiveLayer, Color = _session.ActiveLayer.Color,
                Center = new Point2((left + right) / 2, (bottom + top) / 2),
                Width = right - left, Height = top - bottom,
            };
            janela.Enquadrar(lamina);
            vistas.Add(janela);
        }
        _session.Run(new AddEntitiesCommand(vistas, "Abrir janelas de vista"));
        AtualizarTitulo();
        return $"{vistas.Count} janela(s) de vista abertas ({configuracao}). Use ESCALAJANELA para acertar a escala de cada uma.";
    }
}

/*
 * Immutable value pairing a prompt status with an optional point, defaulting to default, and
 * keyword.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.App.Editing.Prompts;

public readonly record struct PromptPointResult(
    PromptStatus Status,
    Point2 Point = default,
    string? Keyword = null);

/*
 * Pairs a prompt status with entities and keyword; an omitted Entities is null despite its
 * non-nullable type.
 */
using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.App.Editing.Prompts;

public readonly record struct PromptSelectionResult(
    PromptStatus Status,
    IReadOnlyList<Entity> Entities = null!,
    string? Keyword = null);

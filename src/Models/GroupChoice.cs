/*
 * Picker item for a group, with nesting depth turned into left indentation.
 */
using System;
using System.Windows;

namespace AuthCodeDesk.Models;

public sealed class GroupChoice
{
    public string Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public bool IsSystem { get; init; }
    public int Depth { get; init; }
    /// <summary>
    /// Depth 3 gives 36 px; depth 10 is capped to 96.
    /// </summary>
    public Thickness Indent => new(Math.Min(Depth, 8) * 12, 0, 0, 0);
}

/*
 * Holds a display title and an optional, possibly null category, both set only during
 * initialization.
 */
using Odak.Models;

namespace Odak.ViewModels;

public sealed class CategoryFilterOption
{
    public string Title { get; init; } = string.Empty;
    public FileAnalysisCategory? Category { get; init; }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Info;

/// <summary>One page of the help guide: its shortcut rows and an optional detail text.</summary>
public sealed class HelpSection
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? DetailTitle { get; init; }
    public string Detail { get; init; } = "";
    /// <summary>The help contexts that list this page besides "Global", which lists every page.</summary>
    public string[] Contexts { get; init; } = Array.Empty<string>();
    /// <summary>Whether the page is listed on this desktop; pages that set nothing always are.</summary>
    public Func<bool> Available { get; init; } = () => true;
    public List<HelpItem> Items { get; } = new();

    /// <summary>
    /// Everything the search matches against, lower-cased. Built on each read because rows are
    /// added to Items after the section is created.
    /// </summary>
    public string SearchText => string.Join(" ",
            new[] { Title, DetailTitle ?? "", Detail }.Concat(Items.Select(i => i.KeyCombo + " " + i.Description)))
        .ToLowerInvariant();
}

/// <summary>One row of a help page: the key or gesture, and what it does.</summary>
public sealed record HelpItem(string KeyCombo, string Description);

/// <summary>Category of a diagnostic log line, printed upper-cased in its second column.</summary>
public enum DiagCat
{
    App,
}

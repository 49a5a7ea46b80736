namespace ZaldeDor.Tools;

/// <summary>
/// Text Snippets — a short canned chunk of text (email replies, addresses, boilerplate)
/// fired with a keybind or the Command Palette.
/// </summary>
public sealed class TextSnippet
{
    /// <summary>
    /// Empty defaults keep deserialized snippets non-null when the JSON leaves a field out.
    /// </summary>
    public string Name    { get; set; } = "";
    public string Content { get; set; } = "";
}

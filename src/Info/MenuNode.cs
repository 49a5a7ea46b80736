using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// One entry in a menu tree; <see cref="Children"/> nest.
/// </summary>
public sealed class MenuNode
{
    public string Key = "";
    public bool HasChildren;

    public string Path = "";

    public string Display = "";
    public List<MenuNode> Children = new();
}

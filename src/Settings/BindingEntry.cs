/*
 * Holds one binding as four plain strings: panel, button, modifiers and action.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeDor.Settings
{
    public sealed class BindingEntry
    {
        public string Panel { get; set; }
        public string Button { get; set; }
        public string Mods { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Renders as the panel, then modifiers joined to the button with a plus, then the action.
        /// </summary>
        public override string ToString() => $"{Panel}: {Mods}+{Button} -> {Action}";
    }
}

using Xunit;
using ZaldeDor.Bindings;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

public class KeybindConflictsTests
{
    private static CustomShortcut Combo(string key) => new() { Type = ShortcutType.KeyboardCombo, Key = key, ModCtrl = true, ModAlt = true };

    [Fact]
    public void ConflictsWithOtherShortcutsAndTheOpenHotkeysButNotItself()
    {
        var hide = Combo("K");
        hide.Action = CymeRexActions.HideEverything;
        var s = AppSettings.Default();
        s.CustomSummonShortcuts = [hide];
        s.CtrlAltBacktickEnabled = true;
        var conflicts = new KeybindConflicts(s);

        // Keys compare without case: "k" clashes with the "K" shortcut.
        Assert.Equal("Close Everything Now", Assert.Single(conflicts.CheckForConflicts(Combo("k"), "")).DisplayName);
        // Passing the shortcut's own id leaves it out of the check, as when it is being edited.
        Assert.Empty(conflicts.CheckForConflicts(Combo("k"), hide.Id));
        // "grave" is the backtick key, so it clashes with the Ctrl+Alt+backtick hotkey enabled
        // above.
        Assert.Equal("Open / Close CymeRex", Assert.Single(conflicts.CheckForConflicts(Combo("grave"), "")).DisplayName);
    }
}

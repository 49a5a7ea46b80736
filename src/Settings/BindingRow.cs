/*
 * Holds one editable key-binding row for the settings screen: a chosen action, an optional button
 * with modifiers, and a capture mode that changes how the gesture cell looks. The view binds to
 * the derived text and brush properties, and each change is announced through PropertyChanged.
 */
using System.Runtime.CompilerServices;
using Avalonia.Media;
using ZaldeDor.Bindings;

namespace ZaldeDor.Settings;

public sealed partial class BindingRow : System.ComponentModel.INotifyPropertyChanged
{
	private static readonly IBrush IdleFill = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x0F, 0x17, 0x20));
	private static readonly IBrush ArmedFill = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
	private static readonly IBrush IdleText = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xE5, 0xED, 0xF7));
	private static readonly IBrush ArmedText = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x11, 0x14, 0x19));

	private ActionOption _option;
	private PanelButton? _button;
	private Mods _modifiers;
	private bool _capturing;

	/// <summary>
	/// The row starts from given values and raises no notifications until a property is changed
	/// afterwards.
	/// </summary>
	public BindingRow(PanelKind kind, IReadOnlyList<ActionOption> options,
		ActionOption option, PanelButton? button, Mods modifiers)
	{
		Kind = kind;
		Options = options;
		_option = option;
		_button = button;
		_modifiers = modifiers;
	}

	public PanelKind Kind { get; }

	public IReadOnlyList<ActionOption> Options { get; }

	public PanelButton? Button => _button;
	public Mods Modifiers => _modifiers;
	public PanelAction Action => _option.Action;

	/// <summary>True only when a button is set; a new draft row has none yet.</summary>
	public bool HasGesture => _button.HasValue;
	/// <summary>
	/// A row counts as a draft if either half is missing: no button yet, or an action of
	/// PanelAction.None, even when a button is set.
	/// </summary>
	public bool IsDraft => !HasGesture || Action == PanelAction.None;
	public bool Dead { get; set; }

	public event EventHandler<ActionPick>? ActionPicked;
	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

	public readonly record struct ActionPick(PanelAction Previous, PanelAction Current);

	public ActionOption Option
	{
		get => _option;
		set
		{
			// Picking null or the same option instance does nothing, so no event fires.
			if (value is null || ReferenceEquals(value, _option))
				return;

			var previous = _option.Action;
			_option = value;
			// Option's own change notice goes out before ActionPicked, which carries both the old
			// and new action so listeners can compare them.
			Raise();
			ActionPicked?.Invoke(this, new ActionPick(previous, value.Action));
		}
	}

	public string GestureText => HasGesture ? Describe(Kind, _button!.Value, _modifiers) : "";

	/// <summary>
	/// Capturing takes priority: while capturing, the label shows the prompt even if a gesture is
	/// already set.
	/// </summary>
	public string GestureLabel => _capturing ? "press a button..." : HasGesture ? GestureText : "click to set";
	public IBrush GestureBrush => _capturing ? ArmedFill : IdleFill;
	public IBrush GestureForeground => _capturing ? ArmedText : IdleText;

	public bool Capturing
	{
		get => _capturing;
		set
		{
			if (_capturing == value)
				return;

			// The label and both brushes depend on this flag, so all three are re-announced
			// together.
			_capturing = value;
			Raise(nameof(GestureLabel));
			Raise(nameof(GestureBrush));
			Raise(nameof(GestureForeground));
		}
	}

	internal void SetGesture(PanelButton button, Mods modifiers)
	{
		_button = button;
		_modifiers = modifiers;
		// Only the two text properties are announced here.
		Raise(nameof(GestureText));
		Raise(nameof(GestureLabel));
	}

	/// <summary>
	/// Builds a throwaway Binding with no action only to read its Gesture text.
	/// </summary>
	public static string Describe(PanelKind kind, PanelButton button, Mods modifiers)
		=> new Binding(kind, button, modifiers, PanelAction.None) is { Gesture: var gesture }
			? gesture
			: "";

	private void Raise([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

using ZaldeDor.Bindings;

namespace ZaldeDor.Settings;

public sealed class ActionOption
{
	public PanelAction Action { get; }
	public string Name { get; }
	public string Note { get; }
	/// <summary>
	/// Note must never be null, because HasNote reads its length; an empty note means no note.
	/// </summary>
	public bool HasNote => Note.Length > 0;

	public ActionOption(PanelAction action, string name, string note)
	{
		Action = action;
		Name = name;
		Note = note;
	}

	// The combo shows these, so they have to read well on their own.
	public override string ToString() => Name;
}

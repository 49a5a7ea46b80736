/*
 * Serves as the bindable model for one panel kind's bindings tab: a live collection of rows plus
 * summary, unbound, legend and add-enabled values. Every setter stores its value and raises
 * PropertyChanged without checking whether the value changed.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace ZaldeDor.Settings;

public sealed class BindingsTab : System.ComponentModel.INotifyPropertyChanged
{
	private string _summary = "";
	private string _unboundText = "";
	private string _legend = "";
	private bool _canAdd;

	public ObservableCollection<BindingRow> Rows { get; } = [];

	public BindingsTab(ZaldeDor.Bindings.PanelKind kind, string title)
	{
		Kind = kind;
		Title = title;
	}

	public ZaldeDor.Bindings.PanelKind Kind { get; }
	public string Title { get; }

	public string Summary
	{
		get => _summary;
		set
		{
			_summary = value;
			Raise();
		}
	}

	public string UnboundText
	{
		get => _unboundText;
		set
		{
			_unboundText = value;
			Raise();
		}
	}

	public string Legend
	{
		get => _legend;
		set
		{
			_legend = value;
			Raise();
			// HasLegend is derived from the legend's length, so it is announced whenever Legend is
			// set.
			Raise(nameof(HasLegend));
		}
	}

	public bool HasLegend => _legend.Length > 0;

	public bool CanAdd
	{
		get => _canAdd;
		set
		{
			_canAdd = value;
			Raise();
		}
	}

	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

	private void Raise([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

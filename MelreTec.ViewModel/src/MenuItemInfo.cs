/*
 * Menu entries that bind a caption, command and checked state for menu UI and raise change
 * notifications through Caliburn.Micro. The base class keeps its own checked flag. The two
 * subclasses instead read and write a flag on a shared ChartPropertiesModalViewModel, and they
 * re-raise IsChecked when that view model reports the flag changed.
 */
namespace MelreTec.ViewModel;

using System.Collections.Generic;
using System.Windows.Input;
using Caliburn.Micro;

public class MenuItemInfo : PropertyChangedBase
{
	private bool _isChecked = false;
	private bool _isVisible = true;
	private string _hint;
	private string _commandParameter;

	public virtual string Caption { get; set; }

	public ICommand ItemCommand { get; set; }

	public string CommandParameter
	{
		// Without an explicit parameter, the caption is passed to the command.
		get => _commandParameter ?? Caption;
		set => _commandParameter = value;
	}

	public List<MenuItemInfo> SubItems { get; set; }

	public bool IsCheckable { get; set; }

	public virtual bool IsChecked
	{
		get => _isChecked;
		// The setter stores nothing and only raises a notification. SetChecked changes the stored
		// flag, and it stays silent when the value is unchanged.
		set => NotifyOfPropertyChange(nameof(IsChecked));
	}

	public void SetChecked(bool value)
	{
		if (_isChecked == value)
		{
			return;
		}

		_isChecked = value;
		NotifyOfPropertyChange(nameof(IsChecked));
	}

	public bool IsVisible
	{
		get => _isVisible;
		set
		{
			if (_isVisible == value)
			{
				return;
			}

			_isVisible = value;
			NotifyOfPropertyChange(nameof(IsVisible));
		}
	}

	public string Hint
	{
		get => _hint;
		set
		{
			if (_hint == value)
			{
				return;
			}

			_hint = value;
			NotifyOfPropertyChange(nameof(Hint));
		}
	}

	public override string ToString()
	{
		return Caption;
	}
}

public class LegendVisibilityMenuItemInfo : MenuItemInfo
{
	private readonly ChartPropertiesModalViewModel _chartProperties;

	public LegendVisibilityMenuItemInfo(ChartPropertiesModalViewModel chartProperties)
	{
		_chartProperties = chartProperties;
		Caption = "Show legend";
			IsCheckable = true;
			_chartProperties.PropertyChanged += (_, args) =>
			{
				if (args.PropertyName == nameof(ChartPropertiesModalViewModel.LegendVisible))
				{
					NotifyOfPropertyChange(nameof(IsChecked));
				}
			};
	}

	public override bool IsChecked
	{
		// The state lives in the chart properties, so any change to LegendVisible elsewhere
		// reaches this item through the subscription in the constructor.
		get => _chartProperties.LegendVisible;
		set
		{
			_chartProperties.LegendVisible = value;
			NotifyOfPropertyChange(nameof(IsChecked));
		}
	}
}

public class LineDrawingModeMenuItemInfo : MenuItemInfo
{
	private readonly ChartPropertiesModalViewModel _chartProperties;

	public LineDrawingModeMenuItemInfo(ChartPropertiesModalViewModel chartProperties)
	{
		_chartProperties = chartProperties;
		IsCheckable = true;
		_chartProperties.PropertyChanged += (_, args) =>
		{
			if (args.PropertyName == nameof(ChartPropertiesModalViewModel.IsDrawingMode))
			{
				NotifyOfPropertyChange(nameof(IsChecked));
			}
		};
	}

	public override bool IsChecked
	{
		get => _chartProperties.IsDrawingMode;
		set
		{
			// Checking also turns on EnableLineDrawing; unchecking only clears the drawing mode
			// and leaves line drawing enabled.
			if (value)
			{
				_chartProperties.EnableLineDrawing = true;
			}

			_chartProperties.IsDrawingMode = value;
			NotifyOfPropertyChange(nameof(IsChecked));
		}
	}
}

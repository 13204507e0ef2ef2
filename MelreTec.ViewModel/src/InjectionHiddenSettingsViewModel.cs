/*
 * Holds an array of numbers as a bindable property and raises a change notification for Arguments
 * when it is assigned.
 */
using Caliburn.Micro;

using MelreTec.Model;

namespace MelreTec.ViewModel
{
	public class InjectionHiddenSettingsViewModel : PropertyChangedBase
	{
		#region Constructor


		public InjectionHiddenSettingsViewModel(double[] arguments)
		{
			Arguments = arguments;
		}

		#endregion

		#region Properties

		public double[] Arguments
		{
			get { return _arguments; }
			// Only assigning a new array notifies; writing to its elements does not.
			set
			{
				_arguments = value;
				NotifyOfPropertyChange("Arguments");
			}
		}

		#endregion

		#region Private Fields

		private double[] _arguments;

		#endregion
	}
}

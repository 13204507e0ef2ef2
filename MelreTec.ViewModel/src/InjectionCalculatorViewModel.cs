/*
 * Works the injection calculation in reverse. From a viscosity, an injection force and a loaded
 * volume, plus needle and barrel geometry read from the shared settings, it derives injection
 * rate, shear rate and injection time through IAnalysisService. Each change to one of the three
 * inputs notifies, writes an audit event and recalculates. _isSeeding keeps the constructor's
 * starting values out of the audit log.
 */
using System;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
	public class InjectionCalculatorViewModel : PropertyChangedBase
	{
		#region Fields
		private readonly IAnalysisService _analysisService;
		private readonly IAuditRepository _auditRepository;
		private readonly DynamicallyAssignInjectionSettingsEditorsData _injectionSettings;
		/// <summary>
		/// True only while the constructor assigns starting values; setters still recalculate then
		/// but skip auditing.
		/// </summary>
		private bool _isSeeding = true;
		#endregion

		public InjectionCalculatorViewModel(
			IAnalysisService analysisService,
			double viscosity,
			double injectionForce,
			DynamicallyAssignInjectionSettingsEditorsData injectionSettings)
		{
			_analysisService = analysisService;
			_injectionSettings = injectionSettings;
			_auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
			// Seeded values are rounded to 4 decimals. A seed equal to the current value of 0
			// returns early in the setter and triggers no calculation.
			Viscosity = Math.Round(viscosity, 4);
			InjectionForce = Math.Round(injectionForce, 4);
			LoadedVolume = injectionSettings.LoadedVolume;
			_isSeeding = false;
		}

		public double Viscosity
		{
			get => _viscosity;
			set
			{
				// Assigning the same value again neither audits nor recalculates.
				if (_viscosity == value)
				{
					return;
				}

				_viscosity = value;
				NotifyOfPropertyChange(nameof(Viscosity));
				if (!_isSeeding)
				{
					_auditRepository.AddAuditEvent("ViscInCalcChanged", Environment.UserName, $"Viscosity in the calculator set to {Viscosity}");
				}
				UpdateCalculations();
			}
		}

		public double InjectionForce
		{
			get => _injectionForce;
			set
			{
				if (_injectionForce == value)
				{
					return;
				}

				_injectionForce = value;
				NotifyOfPropertyChange(nameof(InjectionForce));
				if (!_isSeeding)
				{
					_auditRepository.AddAuditEvent("InjectionForcecInCalcChanged", Environment.UserName, $"Injection Force in the calculator set to {InjectionForce}");
				}
				UpdateCalculations();
			}
		}

		public double LoadedVolume
		{
			get => _loadedVolume;
			set
			{
				if (_loadedVolume == value)
				{
					return;
				}

				_loadedVolume = value;
				NotifyOfPropertyChange(nameof(LoadedVolume));
				if (!_isSeeding)
				{
					_auditRepository.AddAuditEvent("LoadedVolumeInCalcChanged", Environment.UserName, $"Loaded Volume in the calculator set to {LoadedVolume}");
				}
				UpdateCalculations();
			}
		}

		/// <summary>
		/// Output of UpdateCalculations: no equality check, no audit and no recalculation.
		/// </summary>
		public double InjectionRate
		{
			get => _injectionRate;
			set
			{
				_injectionRate = value;
				NotifyOfPropertyChange(nameof(InjectionRate));
			}
		}

		public double ShearRate
		{
			get => _shearRate;
			set
			{
				_shearRate = value;
				NotifyOfPropertyChange(nameof(ShearRate));
			}
		}

		public double InjectionTime
		{
			get => _injectionTime;
			set
			{

				_injectionTime = value;
				NotifyOfPropertyChange(nameof(InjectionTime));
				NotifyOfPropertyChange(nameof(InjectionTimeString));
			}
		}
		/// <summary>
		/// Shows N/A when the rate is not positive, including NaN because !(NaN &gt; 0) is true. It
		/// also shows N/A when the loaded volume is negative or the time is infinite or NaN.
		/// Otherwise it uses two decimals, so 1.5 shows as 1.50.
		/// </summary>
		public string InjectionTimeString => !(InjectionRate > 0)
			|| LoadedVolume < 0
			|| !double.IsFinite(InjectionTime) ? "N/A" :
			$"{InjectionTime:F2}";

		#region Private Fields
		private double _viscosity;
		private double _injectionForce;
		private double _loadedVolume;
		private double _injectionRate;
		private double _shearRate;
		private double _injectionTime;
		#endregion

		/// <summary>
		/// If the viscosity or any of the three geometry values is not positive, all outputs are
		/// set to 0 and the service is not called. Injection force is passed through without a
		/// check.
		/// </summary>
		public void UpdateCalculations()
		{
			if (Viscosity <= 0 ||
				_injectionSettings.NeedleLength <= 0
				|| _injectionSettings.BarrelID <= 0
				|| _injectionSettings.NeedleID <= 0)
			{
				InjectionRate = 0;
				ShearRate = 0;
				InjectionTime = 0;
				return;
			}
			var injectionRate = _analysisService.CalculateInjectionRateFromForce(
				Viscosity, InjectionForce,
				_injectionSettings.NeedleLength,
				_injectionSettings.BarrelID,
				_injectionSettings.NeedleID);
			InjectionRate = injectionRate;
			var shearRate = _analysisService.CalculateShearRate(InjectionRate, _injectionSettings.NeedleID);
			ShearRate = shearRate;
			// Time is volume divided by rate, so a volume of 1 at a rate of 0.5 gives 2. A
			// non-positive rate gives 0.
			InjectionTime = InjectionRate > 0 ? LoadedVolume / InjectionRate : 0;
		}
	}
}

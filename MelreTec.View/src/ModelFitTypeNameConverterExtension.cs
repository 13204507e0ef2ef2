/*
 * Value converter that turns a ModelFitType into a display name, spelling out three members with a
 * space or hyphen.
 */
using MelreTec.Common;
using MelreTec.Model;
using System;
using System.Globalization;

#nullable enable

namespace MelreTec.View
{
    public class ModelFitTypeNameConverterExtension : BaseValueConverter
    {
        public override object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Values that are not a ModelFitType, including null, pass through unchanged.
            if (value is not ModelFitType fitType)
            {
                return value;
            }

            // Members without an entry here fall back to their enum identifier.
            return fitType switch
            {
                ModelFitType.CarreauYasuda => "Carreau-Yasuda",
                ModelFitType.PowerLaw => "Power Law",
                ModelFitType.RossMinton => "Ross-Minton",
                _ => fitType.ToString()
            };
        }
    }
}

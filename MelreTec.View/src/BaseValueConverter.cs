using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace MelreTec.View
{
    /// <summary>
    /// Base of the view's one-way value converters. Being a markup extension, a converter can be
    /// named inline in a binding without a resource entry.
    /// </summary>
    public abstract class BaseValueConverter : MarkupExtension, IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// Converting back is not offered unless a converter overrides it.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}

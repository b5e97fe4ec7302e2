/*
 * Converts only in the binding's back direction: a non-empty string passes through unchanged, and
 * anything else, including null or a non-string, becomes the NewConnection resource text.
 */
using System;
using System.Windows.Data;
using SSH.Properties;

namespace ValteMex.SSH
{
	public class HostToHeaderStringConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(
			object value,
			Type targetType,
			object parameter,
			System.Globalization.CultureInfo culture
			)
		{
			// Forward conversion is not supported, so a binding that calls Convert gets this
			// exception.
			throw new NotSupportedException();
		}

		public object ConvertBack(
			object value,
			Type targetType,
			object parameter,
			System.Globalization.CultureInfo culture
			)
		{
			if (value is string && !string.IsNullOrEmpty(value as string))
			{
				return value as string;
			}

			return Resources.NewConnection;
		}

		#endregion
	}
}

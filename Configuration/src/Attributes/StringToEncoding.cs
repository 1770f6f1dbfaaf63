/*
 * TypeConverter that maps an encoding name string to an Encoding. Null, blank or "default" in any
 * case yield Encoding.Default, and Encoding.GetEncoding throws for unknown names.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace Configuration.Attributes
{
	public class StringToEncoding : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (!string.IsNullOrWhiteSpace(text) && !text.Equals("default", StringComparison.InvariantCultureIgnoreCase))
			{
				return Encoding.GetEncoding(text);
			}
			return Encoding.Default;
		}
	}
}

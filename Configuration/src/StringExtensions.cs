/*
 * Replaces the quoted '{product.name}' placeholder, quotes included, with the brand's display
 * name.
 */
using System;

namespace Configuration
{
    public static class StringExtensions
    {
        public static string ReplaceProductName(this string resourceString, Brand brand)
        {
            return resourceString.Replace("'{product.name}'", BrandExtension.ToFriendlyName(brand));
        }
    }
}

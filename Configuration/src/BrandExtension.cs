/*
 * Maps each Brand to a display name and a WPF pack URI for its application icon. Any value other
 * than KM, including values not listed, gets the TorleTec name and icon.
 */
using System;
using static Configuration.Brand;

namespace Configuration
{
    public static class BrandExtension
    {
        public static string ToFriendlyName(this Brand brand)
        {
            switch (brand)
            {
                case TorleTec:
                    return "TorleTec SafeQ";
                case KM:
                    return "Dispatcher Paragon";
                default:
                    return "TorleTec SafeQ";
            }
        }
        public static Uri IconUri(this Brand brand)
        {
            switch (brand)
            {
                case TorleTec:
                    return new Uri(@"pack://application:,,,/Resources/TorleTecApplicationIcon.ico", UriKind.RelativeOrAbsolute);
                case KM:
                    return new Uri(@"pack://application:,,,/Resources/KMIcon.ico", UriKind.RelativeOrAbsolute);
                default:
                    return new Uri(@"pack://application:,,,/Resources/TorleTecApplicationIcon.ico", UriKind.RelativeOrAbsolute);
            }
        }
    }
}

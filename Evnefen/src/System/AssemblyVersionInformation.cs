namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Example Vendor Corporation";
        internal const string AssemblyCopyright = "Copyright © Example Vendor Corporation 2019";
        /// <summary>
        /// The assembly and file versions share one four-part value here.
        /// </summary>
        internal const string AssemblyVersion = "1.2.2.115";
        internal const string AssemblyFileVersion = "1.2.2.115";
    }
}

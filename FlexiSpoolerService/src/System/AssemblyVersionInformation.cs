namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Y Soft Corporation";
        internal const string AssemblyCopyright = "Copyright © Y Soft Corporation 2024";
        /// <summary>
        /// The assembly version and file version hold the same value.
        /// </summary>
        internal const string AssemblyVersion = "6.0.96.1";
        internal const string AssemblyFileVersion = "6.0.96.1";
    }
}

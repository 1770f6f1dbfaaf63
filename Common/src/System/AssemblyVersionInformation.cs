namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Example Corporation";
        internal const string AssemblyCopyright = "Copyright © Example Corporation 2024";
        internal const string AssemblyVersion = "6.0.96.1";
        internal const string AssemblyFileVersion = "6.0.96.1";
    }
}

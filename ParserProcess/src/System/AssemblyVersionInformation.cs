namespace System
{
    static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "TorleTec Corporation";
        internal const string AssemblyCopyright = "Copyright © TorleTec Corporation 2024";
        /// <summary>
        /// Carries the same value as the file version below.
        /// </summary>
        internal const string AssemblyVersion = "6.0.96.1";
        internal const string AssemblyFileVersion = "6.0.96.1";
    }
}

namespace System
{
    static class AssemblyVersionInformation
    {
        // Base assembly data
        internal const string AssemblyCompany = "TorleTec Corporation";
        internal const string AssemblyCopyright = "Copyright © " + AssemblyCompany + " 2024";

        // MSI-compliant version
        // should be specified in the following format: major.minor.build#revision
        // using only numbers
        internal const string AssemblyVersion = "6.0.96.1";
        internal const string AssemblyFileVersion = "6.0.96.1";
    }
}

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;


namespace System
{
    /// <summary>
    /// File contains version information for common for all platform projects.
    /// Please use only for including version info in project and 
    /// putting all variables in namespace system.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Contoso Labs";
        internal const string AssemblyCopyright = "Copyright © Contoso Labs 2024";
        internal const string AssemblyVersion = "6.0.96.1";
        internal const string AssemblyFileVersion = "6.0.96.1";
    }
}

using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ParserProcess")]
[assembly: AssemblyDescription("")]
[assembly: ComVisible(false)]
[assembly: AssemblyCopyright("Copyright © TorleTec Corporation 2015")]
[assembly: Guid("4cab0061-7c47-4b0f-b3bf-b778b13fee6c")]

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.194.9857")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyInformationalVersion = "1.1.16+7b58e310d0";
    internal const string AssemblyVersion = "1.1.0.0";
    internal const string AssemblyFileVersion = "1.1.16.22651";
    internal const string AssemblyConfiguration = "Release";
    internal const string RootNamespace = "Solterix.Pgp";
    internal const string AssemblyName = "Solterix.Pgp";
    internal const string AssemblyTitle = "Solterix.Pgp";
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637561477610000000L, System.DateTimeKind.Utc);
    internal const string GitCommitId = "7b58e310d018d4f838033f2219490aa025a0f8ce";
}

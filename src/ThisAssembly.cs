using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string GitCommitId = "7d73ac653bd520d84ff4ec4e0ce4380a947826ad";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639287643770000000L, System.DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639287643770000000L, System.DateTimeKind.Utc);
    internal const string AssemblyInformationalVersion = "8.2.122+7d73ac653b";
    internal const string AssemblyFileVersion = "8.2.122.32115";
    internal const string AssemblyVersion = "8.2.0.0";
    internal const string AssemblyName = "Brarovo.Front.Api.FixedPriceMeal";
    internal const string AssemblyTitle = "Brarovo.Front.Api.FixedPriceMeal";
    internal const string AssemblyConfiguration = "Release";
    internal const string RootNamespace = "Brarovo.Front.Api.FixedPriceMeal";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
}

using System;
using System.Reflection;

/// <summary>Provides programmatic access to assembly metadata.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly {
    /// <summary>The version string of the assembly.</summary>
    internal const string AssemblyVersion = "8.2.0.0";

    /// <summary>The default namespace of the project.</summary>
    internal const string RootNamespace = "Brarovo.Front.Api.FixedPriceMeal";

    /// <summary>The title of this assembly.</summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.FixedPriceMeal";

    /// <summary>The version of this assembly.</summary>
    internal const string AssemblyFileVersion = "8.2.119.42886";

    /// <summary>The version of this assembly.</summary>
    internal const string AssemblyInformationalVersion = "8.2.119+a786e5a008";

    /// <summary>The name of this assembly.</summary>
    internal const string AssemblyName = "Brarovo.Front.Api.FixedPriceMeal";

    /// <summary>The configuration of this assembly.</summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>Gets the commit date of the HEAD commit when this assembly was built.</summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(2026, 2, 4, 10, 55, 8, System.DateTimeKind.Utc);

    /// <summary>Gets the commit id of the HEAD commit when this assembly was built.</summary>
    internal const string GitCommitId = "a786e5a00871f0ab1302b9528594c1520c0978be";

    /// <summary>Whether this is a prerelease version.</summary>
    internal const bool IsPrerelease = false;

    /// <summary>Whether this is a public release.</summary>
    internal const bool IsPublicRelease = true;

    /// <summary>Gets the commit date of the [git author HEAD branch] commit when this assembly was built.</summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(2026, 2, 4, 10, 55, 8, System.DateTimeKind.Utc);
}

#pragma warning disable
using global::System.Reflection;

/// <summary>
/// Provides programmatic access to the assembly metadata.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly
{
    /// <summary>
    /// The full product version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.7-beta+2c972284b8";
    /// <summary>
    /// The file-formatted assembly version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.7.11415";
    /// <summary>
    /// The commit ID for this build.
    /// </summary>
    internal const string GitCommitId = "2c972284b8fb1df4b05e98b39b9f6361c9d1d565";
    /// <summary>
    /// The commit date for this build.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(2025, 9, 24, 5, 12, 17, 0, global::System.DateTimeKind.Utc);
    /// <summary>
    /// The value of the MSBuild $(Configuration).
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The value of the MSBuild $(MSBuildProjectName).
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.EqwaPaymentPlugin";
    /// <summary>
    /// The value of the MSBuild $(RootNamespace).
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.EqwaPaymentPlugin";
    /// <summary>
    /// The value of the MSBuild $(AssemblyTitle).
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.EqwaPaymentPlugin";
    /// <summary>
    /// The value of the MSBuild $(AssemblyVersion) for this assembly.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>
    /// The value of the MSBuild $(PublicRelease).
    /// </summary>
    internal const bool IsPublicRelease = false;
    /// <summary>
    /// The value of the MSBuild $(Prerelease).
    /// </summary>
    internal const bool IsPrerelease = true;
}

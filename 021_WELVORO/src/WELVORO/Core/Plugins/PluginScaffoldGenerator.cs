/*
 * Creates a new plugin project on disk from a plugin id, a kind and the paths of two reference
 * assemblies, then returns the created paths. Generate validates the id, refuses a non-empty
 * target folder, and copies both assemblies into an App_Data/plugins folder. It then writes a
 * project file, a solution, a JSON manifest, one or two source stubs chosen by kind, and a README.
 * The id helpers derive the namespace, assembly and class names that the text builders share, so
 * the project, solution, manifest and stubs all name the same assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WELVORO.Core.Plugins;

/// <summary>
/// Generates a minimal external algorithm, indicator, or combined plugin project.
/// </summary>
public static class PluginScaffoldGenerator
{
    /// <summary>
    /// Materializes a new plugin project and solution.
    /// </summary>
    public static PluginScaffoldOutput Generate(PluginScaffoldOptions options)
    {
        // The target is the full target-root path joined with the normalized id, so "  my-plugin "
        // lands in a folder named "my-plugin".
        ArgumentNullException.ThrowIfNull(options);

        var pluginId = NormalizePluginId(options.PluginId);
        var projectFolder = Path.Combine(Path.GetFullPath(options.TargetRoot), pluginId);

        // An existing but empty folder is accepted and reused, while any file or subfolder inside
        // it stops generation before anything is written.
        if (Directory.Exists(projectFolder) && Directory.EnumerateFileSystemEntries(projectFolder).Any())
        {
            throw new InvalidOperationException(
                $"Plugin scaffold target already exists and is not empty: {projectFolder}");
        }

        // This has no effect when the folder already exists and is empty.
        Directory.CreateDirectory(projectFolder);

        var assemblyName = GetAssemblyName(pluginId);
        var namespaceName = GetNamespaceName(pluginId);
        var projectFile = Path.Combine(projectFolder, $"{assemblyName}.csproj");
        var solutionFile = Path.Combine(projectFolder, $"{pluginId}.sln");
        // The copied assemblies and the manifest share this nested folder, which is created here
        // before any file is written into it.
        var manifestFolder = Directory.CreateDirectory(Path.Combine(projectFolder, "App_Data", "plugins")).FullName;
        var manifestFile = Path.Combine(manifestFolder, $"{pluginId}.manifest.json");
        var createdFiles = new List<string>();

        // Both source paths are checked before either copy runs, so a missing second assembly does
        // not leave the first one copied.
        foreach (var source in new[] { options.PluginSdkAssemblyPath, options.CoreAssemblyPath })
        {
            if (!File.Exists(source))
                throw new FileNotFoundException("Required file not found.", source);
        }

        foreach (var (source, fileName) in new[]
                 {
                     (options.PluginSdkAssemblyPath, "WELVORO.PluginSdk.dll"),
                     (options.CoreAssemblyPath, "WELVORO.Core.dll")
                 })
        {
            var destination = Path.Combine(manifestFolder, fileName);
            // File.Copy without overwrite cannot collide here, because the folder was checked
            // empty or freshly created.
            File.Copy(source, destination);
            createdFiles.Add(destination);
        }

        File.WriteAllText(projectFile, BuildProjectFile(assemblyName));
        createdFiles.Add(projectFile);

        File.WriteAllText(solutionFile, BuildSolutionFile(assemblyName));
        createdFiles.Add(solutionFile);

        File.WriteAllText(manifestFile, BuildManifestFile(pluginId, options.Kind));
        createdFiles.Add(manifestFile);

        // Both produces both stubs, so Algorithm and Indicator are each matched by two checks
        // rather than an if/else.
        if (options.Kind is PluginScaffoldKind.Algorithm or PluginScaffoldKind.Both)
        {
            var type = Path.Combine(projectFolder, $"{assemblyName}Algorithm.cs");
            // The last argument only switches the stub's doc comment to mention the sibling
            // Indicator class.
            File.WriteAllText(type, BuildAlgorithmFile(namespaceName, assemblyName, pluginId, options.Kind == PluginScaffoldKind.Both));
            createdFiles.Add(type);
        }

        if (options.Kind is PluginScaffoldKind.Indicator or PluginScaffoldKind.Both)
        {
            var type = Path.Combine(projectFolder, $"{assemblyName}Indicator.cs");
            File.WriteAllText(type, BuildIndicatorFile(namespaceName, assemblyName, pluginId));
            createdFiles.Add(type);
        }

        var readme = Path.Combine(projectFolder, "README.md");
        File.WriteAllText(readme, """
# WELVORO plugin scaffold

This project targets WELVORO Workbench's local External Algorithm/Indicator SDK.

Development steps:
1. Implement the generated type from PluginSdk/WELVORO.PluginSdk.csproj.
2. Build this solution.
3. Copy this project directory into WELVORO.Desktop/App_Data/plugins/.
4. Launch WELVORO Workbench and verify the algorithm appears in the strategy editor or the indicator appears in the Strategy Workbench indicator legend.
""");
        createdFiles.Add(readme);

        // CreatedFiles keeps write order: the two assemblies, the project, the solution, the
        // manifest, then the stubs and the README.
        return new PluginScaffoldOutput
        {
            PluginId = pluginId,
            Kind = options.Kind,
            ProjectFolder = projectFolder,
            ProjectFile = projectFile,
            SolutionFile = solutionFile,
            ManifestFile = Path.Combine(projectFolder, "App_Data", "plugins", $"{pluginId}.manifest.json"),
            CreatedFiles = createdFiles
        };
    }

    /// <summary>
    /// Normalizes the plugin id used for project and file names.
    /// </summary>
    public static string NormalizePluginId(string? pluginId)
    {
        // Only leading and trailing whitespace is trimmed, so an inner space still fails the
        // character check below.
        var normalized = pluginId?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            throw new InvalidOperationException("Plugin id must not be empty.");

        foreach (var ch in normalized)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, alongside
            // the three listed punctuation marks.
            if (char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.')
                continue;
            throw new InvalidOperationException(
                "Plugin id may contain only letters, digits, '.', '-' and '_'.");
        }

        return normalized;
    }

    /// <summary>
    /// Builds PascalCase by dropping non-alphanumeric characters and upper-casing the character
    /// after each one, while other letters keep their case; "my-plugin.v2" becomes "MyPluginV2".
    /// </summary>
    private static string GetNamespaceName(string pluginId)
    {
        var builder = new StringBuilder();
        var upper = true;
        foreach (var ch in pluginId)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                upper = true;
                continue;
            }

            builder.Append(upper ? char.ToUpperInvariant(ch) : ch);
            upper = false;
        }

        // A valid id made only of punctuation, such as "--", yields no characters and falls back
        // to this fixed name.
        if (builder.Length == 0)
            return "GeneratedPlugin";

        // A leading digit is not a legal C# identifier start, so "3d-bars" becomes "P3dBars".
        if (char.IsDigit(builder[0]))
            builder.Insert(0, 'P');

        return builder.ToString();
    }

    /// <summary>
    /// The assembly name reuses the namespace conversion, so the stub classes, project file and
    /// manifest all agree on one identifier.
    /// </summary>
    private static string GetAssemblyName(string pluginId)
    {
        var namespaceName = GetNamespaceName(pluginId);
        return char.IsDigit(namespaceName[0]) ? $"Plugin{namespaceName}" : namespaceName;
    }

    private static string BuildProjectFile(string assemblyName)
    {
        // The $$ raw string treats single braces as literal text and interpolates only
        // double-braced expressions; the two project references are relative paths to sibling
        // folders next to the generated project folder.
        return $$"""
<Project Sdk="Microsoft.NET.Sdk">
  <PropertyGroup>
    <TargetFramework>net10.0</TargetFramework>
    <AssemblyName>{{assemblyName}}</AssemblyName>
    <RootNamespace>{{assemblyName}}</RootNamespace>
    <Nullable>enable</Nullable>
    <ImplicitUsings>enable</ImplicitUsings>
    <LangVersion>latest</LangVersion>
    <PackageProjectUrl>https://git.example/plugin-manager</PackageProjectUrl>
  </PropertyGroup>

  <ItemGroup>
    <!-- This repository intentionally does not publish the stable SDK contract as a NuGet package. -->
    <!-- Build the PluginSdk project and copy its output after File and Git SHA-256 verification. -->
    <ProjectReference Include="../PluginSdk/WELVORO.PluginSdk.csproj" />
  </ItemGroup>

  <ItemGroup>
    <!-- The host orchestrates external plugins through the stable foundation library. -->
    <!-- Keep this reference excluded from the external plugin output; the host owns its runtime copy. -->
    <ProjectReference Include="../WELVORO.Core/WELVORO.Core.csproj">
      <Private>false</Private>
      <ExcludeAssets>all</ExcludeAssets>
    </ProjectReference>
  </ItemGroup>
</Project>
""";
    }

    private static string BuildSolutionFile(string assemblyName)
    {
        // A fresh GUID per call ties the project entry to its configuration lines, which must
        // repeat this same value.
        var projectGuid = Guid.NewGuid().ToString().ToUpperInvariant();
        // Triple braces emit a literal brace around the interpolated GUID, producing the braced
        // form that solution files use.
        return $$"""
Microsoft Visual Studio Solution File, Format Version 12.00
# Visual Studio Version 17
VisualStudioVersion = 17.0.31903.59
MinimumVisualStudioVersion = 10.0.40219.1
Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "{{assemblyName}}", "{{assemblyName}}.csproj", "{{{projectGuid}}}"
EndProject
Global
	GlobalSection(SolutionConfigurationPlatforms) = preSolution
		Debug|Any CPU = Debug|Any CPU
		Release|Any CPU = Release|Any CPU
	EndGlobalSection
	GlobalSection(ProjectConfigurationPlatforms) = postSolution
		{{{projectGuid}}}.Debug|Any CPU.ActiveCfg = Debug|Any CPU
		{{{projectGuid}}}.Debug|Any CPU.Build.0 = Debug|Any CPU
		{{{projectGuid}}}.Release|Any CPU.ActiveCfg = Release|Any CPU
		{{{projectGuid}}}.Release|Any CPU.Build.0 = Release|Any CPU
	EndGlobalSection
	GlobalSection(SolutionProperties) = preSolution
		HideSolutionNode = FALSE
	EndGlobalSection
	GlobalSection(ExtensibilityGlobals) = postSolution
		SolutionGuid = {C4B5340B-0F2A-4623-A3F5-BDCA58C2EBA9}
	EndGlobalSection
EndGlobal
""";
    }

    private static string BuildManifestFile(string pluginId, PluginScaffoldKind kind)
    {
        // The enum name is lower-cased for the manifest, so Both is written as "both".
        var kindName = kind.ToString().ToLowerInvariant();
        // The id is inserted without JSON escaping; NormalizePluginId has limited it to letters,
        // digits, '.', '-' and '_', none of which need escaping.
        return $$"""
{
  "schemaVersion": 1,
  "packageId": "{{pluginId}}",
  "version": "0.1.0",
  "entries": [
    {
      "id": "{{pluginId}}",
      "kind": "{{kindName}}",
      "acceleration": "managed",
      "assembly": "{{GetAssemblyName(pluginId)}}.dll",
      "displayName": "{{pluginId}}",
      "description": "Generated plugin scaffold {{pluginId}}",
      "category": "GeneratedPlugins",
      "defaultVersion": "v1"
    }
  ]
}
""";
    }

    /// <summary>
    /// Both branches return the same class returning null from ProcessBar; withIndicator changes
    /// only the summary text.
    /// </summary>
    private static string BuildAlgorithmFile(string namespaceName, string className, string pluginId, bool withIndicator)
    {
        if (!withIndicator)
        {
            return $$"""
using WELVORO.PluginSdk;

namespace {{namespaceName}};

/// <summary>
/// This sample intentionally does not emit a bar signal.
/// </summary>
public sealed class {{className}}Algorithm : IWelvoroStrategyPlugin
{
    public WelvoroStrategySignal? ProcessBar(WelvoroStrategyBarContext context)
    {
        // Replace this method with your strategy signal logic.
        return null;
    }
}
""";
        }

        return $$"""
using WELVORO.PluginSdk;

namespace {{namespaceName}};

/// <summary>
/// Generated from WELVORO scaffold: {{pluginId}}.
/// Shares its package with {{className}}Indicator.
/// This sample intentionally does not emit a bar signal.
/// </summary>
public sealed class {{className}}Algorithm : IWelvoroStrategyPlugin
{
    public WelvoroStrategySignal? ProcessBar(WelvoroStrategyBarContext context)
    {
        // Replace this method with your strategy signal logic.
        return null;
    }
}
""";
    }

    /// <summary>
    /// The Indicator class exposes the raw plugin id as Id, unlike the PascalCase class name, and
    /// its ToNative assigns each parameter to a discard and returns null.
    /// </summary>
    private static string BuildIndicatorFile(string namespaceName, string className, string pluginId)
    {
        return $$"""
using WELVORO.PluginSdk;

namespace {{namespaceName}};

public sealed class {{className}}Indicator : IMarketFeatureProvider
{
    public string Id => "{{pluginId}}";

    public string Name => "{{className}} Indicator";

    public string Category => "GeneratedIndicators";

    public object? ToNative(WelvoroBarSet bars, int Count, int Start)
    {
        _ = bars;
        _ = Count;
        _ = Start;
        return null;
    }
}
""";
    }
}

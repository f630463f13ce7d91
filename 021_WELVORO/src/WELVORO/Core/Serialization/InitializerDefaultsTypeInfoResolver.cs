using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.Core.Serialization;

/// <summary>
/// Restores C# object-initializer assignments when source-generated JSON metadata is used.
/// Types whose settable properties hold non-default values after construction get their metadata from the
/// reflection-based resolver instead of the source-generated one.
/// </summary>
public sealed class InitializerDefaultsTypeInfoResolver : IJsonTypeInfoResolver
{
    /// <summary>Per-type cache of <see cref="UsesMemberInitializer"/>.</summary>
    private static readonly ConcurrentDictionary<Type, bool> MemberInitializerShapes = new();

    /// <summary>Per-type cache of whether reflection metadata replaces the source-generated metadata.</summary>
    private static readonly ConcurrentDictionary<Type, bool> Restorability = new();

    private readonly IJsonTypeInfoResolver sourceGenerated;
    /// <summary>Reflection-based resolver, or <see langword="null"/> when reflection is disabled.</summary>
    private readonly IJsonTypeInfoResolver? fallback;

    public InitializerDefaultsTypeInfoResolver(IJsonTypeInfoResolver sourceGenerated)
    {
        ArgumentNullException.ThrowIfNull(sourceGenerated);
        this.sourceGenerated = sourceGenerated;
        // With reflection disabled, fallback stays null and source-generated metadata is always
        // returned unchanged.
        this.fallback = JsonSerializer.IsReflectionEnabledByDefault ? CreateReflectionFallback() : null;
    }

    public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        JsonTypeInfo? info = this.sourceGenerated.GetTypeInfo(type, options);
        // Only object-kind metadata is ever replaced. The decision is cached statically, so it is
        // made once per type across all instances and options. If the reflection resolver returns
        // null, the source-generated metadata is kept.
        return info is { Kind: JsonTypeInfoKind.Object }
               && this.fallback is not null
               && Restorability.GetOrAdd(type, static t => UsesMemberInitializer(t) && HasNonDefaultValues(t))
            ? this.fallback.GetTypeInfo(type, options) ?? info
            : info;
    }

    /// <summary>
    /// Reports whether <paramref name="type"/> is a concrete class with a public parameterless constructor, no
    /// <c>[JsonConstructor]</c> constructor, and at least one required or init-only property.
    /// </summary>
    public static bool UsesMemberInitializer(Type type) =>
        MemberInitializerShapes.GetOrAdd(type, static t => IsMemberInitializerShape(t));

    /// <summary>
    /// Constructors of any visibility are checked, so a [JsonConstructor] on a non-public
    /// constructor also excludes the type.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "Inspects public constructors and properties of types that already carry source-generated JSON metadata.")]
    private static bool IsMemberInitializerShape(Type t) =>
        !t.IsAbstract && !t.IsInterface && !t.IsValueType
          && t.GetConstructor(Type.EmptyTypes) is not null
          && !t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
               .Any(static c => c.IsDefined(typeof(JsonConstructorAttribute), false))
          && InitializerProperties(t).Any();

    /// <summary>
    /// Constructs a default instance and reports whether any readable, non-indexed initializer property holds a value
    /// other than its type's default.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2067", Justification = "Instantiates types that already carry source-generated JSON metadata with a public parameterless constructor.")]
    [UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Instantiates value types of properties to compare against default.")]
    private static bool HasNonDefaultValues(Type t)
    {
        object instance;
        // A type that cannot be constructed here counts as having no non-default values and keeps
        // its source-generated metadata.
        try { instance = Activator.CreateInstance(t)!; }
        catch (Exception) { return false; }
        return InitializerProperties(t).Any(p =>
        {
            // Indexers and properties without a public getter cannot be compared and never trigger
            // the switch.
            if (p.GetIndexParameters().Length != 0 || p.GetMethod is not { IsPublic: true })
            { return false; }
            object? actual;
            try { actual = p.GetValue(instance); }
            catch (Exception) { return false; }
            Type propertyType = p.PropertyType;
            // Reference and nullable properties default to null.
            object? defaultValue = propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) is null
                ? Activator.CreateInstance(propertyType)
                : null;
            // Boxed values compare by value. For example, an int property initialized to 5 differs
            // from default 0, while a Nullable<int> compares against null.
            return !Equals(actual, defaultValue);
        });
    }

    /// <summary>
    /// Enumerates the public instance properties that are required or have a public init-only setter.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "Inspects public properties of types that already carry source-generated JSON metadata.")]
    private static IEnumerable<PropertyInfo> InitializerProperties(Type t)
    {
        PropertyInfo[] props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        for (int i = 0; i < props.Length; i++)
        {
            PropertyInfo p = props[i];
            // Required properties count regardless of their setter.
            if (p.IsDefined(typeof(System.Runtime.CompilerServices.RequiredMemberAttribute), false))
            {
                yield return p;
                continue;
            }
            MethodInfo? setter = p.SetMethod;
            // An init-only setter carries the IsExternalInit modifier on its return parameter. A
            // plain public set does not qualify.
            if (setter?.IsPublic == true
              && setter.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(System.Runtime.CompilerServices.IsExternalInit)))
            {
                yield return p;
            }
        }
    }

    #region Fallback resolver (IL-trimming plug-point)

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Used only when JsonSerializer.IsReflectionEnabledByDefault is true.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "Used only when JsonSerializer.IsReflectionEnabledByDefault is true.")]
    private static IJsonTypeInfoResolver CreateReflectionFallback() => new DefaultJsonTypeInfoResolver();

    #endregion
}

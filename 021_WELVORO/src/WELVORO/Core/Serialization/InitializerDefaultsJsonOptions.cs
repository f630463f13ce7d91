using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.Core.Serialization;

/// <summary>
/// Builds the scoped replacement <see cref="JsonSerializerOptions"/> for <see cref="InitializerDefaultsTypeInfoResolver"/>.
/// </summary>
public static class InitializerDefaultsJsonOptions
{
    /// <summary>
    /// Returns a cloned, read-only <see cref="JsonSerializerOptions"/> instance whose type resolver is an
    /// <see cref="InitializerDefaultsTypeInfoResolver"/> wrapping <paramref name="options"/>'s existing resolver chain.
    /// </summary>
    public static JsonSerializerOptions WithInitializerDefaults(this JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A missing resolver throws rather than wrapping nothing.
        IJsonTypeInfoResolver existing = options.TypeInfoResolver
                                         ?? throw new InvalidOperationException("Base JsonSerializerOptions has no TypeInfoResolver; cannot compose an initializer-defaults wrapper.");

        // The copy constructor carries over all other settings. The caller's options instance is
        // left untouched.
        var wrapped = new JsonSerializerOptions(options)
        {
            TypeInfoResolver = new InitializerDefaultsTypeInfoResolver(existing)
        };
        // Locks the result so its resolver cannot be swapped after it is returned.
        wrapped.MakeReadOnly();
        return wrapped;
    }
}

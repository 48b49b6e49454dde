/*
 * Checks methods marked with the cache attribute and their parameters, reporting diagnostics for
 * bad configuration, unsupported signatures, risky return lifetimes and parameter types that
 * cannot form a stable cache key. Initialize registers AnalyzeMethod for every method symbol.
 * AnalyzeMethod first validates any ignore attributes on parameters, then the cache attribute's
 * named arguments and the signature. It then hands each non-ignored parameter type to CheckKey,
 * which walks collections, dictionaries and serialized members recursively. CheckKey's json flag
 * is false only at a parameter's own top level and selects the rules for values reached through
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Alsano.CommonUtils.Analyzers;

[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class CacheAttributeAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// Attribute names are full metadata names, matched by IsType against namespace plus metadata
    /// name rather than through a type reference.
    /// </summary>
    private const string CacheName = "Alsano.CommonUtils.AOP.CacheAttribute";
    private const string IgnoreName = "Alsano.CommonUtils.AOP.CacheKeyIgnoreAttribute";
    private const string JsonConverterName = "System.Text.Json.Serialization.JsonConverterAttribute";

    /// <summary>
    /// Placeholders {0}, {1} and {2} receive the key path, the type's display string and the
    /// reason, as Report passes them.
    /// </summary>
    private static readonly DiagnosticDescriptor Unsupported = Rule(
        "CACHE001",
        "Unsupported cache key",
        "Cache key '{0}' of type '{1}' is unsupported: {2}. Pass an explicit data identity, or use [CacheKeyIgnore] with a reviewed reason",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor Collection = Rule(
        "CACHE002",
        "Require a materialized cache key collection",
        "Cache key '{0}' of type '{1}' must declare a materialized collection contract (for example IReadOnlyCollection<T>), rather than IEnumerable or a lazy query",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor ValueTask = Rule(
        "CACHE003",
        "ValueTask cannot be cached",
        "[Cache] method '{0}' returns ValueTask; use Task<T> instead",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor Configuration = Rule(
        "CACHE004",
        "Invalid cache configuration",
        "[Cache] method '{0}': {1}",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor Uncertain = Rule(
        "CACHE005",
        "Cache key needs review",
        "Cache key '{0}' of type '{1}' cannot be validated statically: {2}. Runtime validation remains necessary",
        DiagnosticSeverity.Warning);

    private static readonly DiagnosticDescriptor Signature = Rule(
        "CACHE006",
        "Unsupported cached method signature",
        "[Cache] method '{0}' cannot use void, ref returns, or ref/out parameters",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor Misplaced = Rule(
        "CACHE007",
        "CacheKeyIgnore has no effect",
        "Parameter '{0}' has [CacheKeyIgnore] but its method has no [Cache] attribute",
        DiagnosticSeverity.Warning);

    private static readonly DiagnosticDescriptor Reason = Rule(
        "CACHE008",
        "Explain ignored cache key parameters",
        "Parameter '{0}' requires a nonblank [CacheKeyIgnore] reason",
        DiagnosticSeverity.Error);

    private static readonly DiagnosticDescriptor ReturnLifetime = Rule(
        "CACHE009",
        "Cached result lifetime needs review",
        "[Cache] method '{0}' returns deferred or disposable data of type '{1}'; review materialization and ownership of the cached result",
        DiagnosticSeverity.Warning);

    /// <summary>
    /// Every rule shares the Caching category and is enabled by default.
    /// </summary>
    private static DiagnosticDescriptor Rule(string id, string title, string message, DiagnosticSeverity severity)
        => new(id, title, message, "Caching", severity, isEnabledByDefault: true);

    /// <summary>
    /// Roslyn rejects reports whose descriptor is not listed here, so each new rule must be added
    /// to this array.
    /// </summary>
    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(
        Unsupported, Collection, ValueTask, Configuration, Uncertain, Signature, Misplaced, Reason, ReturnLifetime);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is neither analyzed nor reported on.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        // AnalyzeMethod is static and shares no mutable state; each parameter check gets its own
        // visiting set, so concurrent runs do not interfere.
        context.EnableConcurrentExecution();
        context.RegisterSymbolAction(AnalyzeMethod, SymbolKind.Method);
    }

    private static void AnalyzeMethod(SymbolAnalysisContext context)
    {
        var method = (IMethodSymbol)context.Symbol;
        // Compiler-synthesized methods such as property accessors have no user attributes to
        // check.
        if (method.IsImplicitlyDeclared) return;
        var cache = Attribute(method, CacheName);

        // Methods with no source location come from metadata and cannot be reported on, so they
        // are skipped.
        var location = method.Locations.FirstOrDefault(l => l.IsInSource);
        if (location is null) return;

        // This loop runs before the cache check so that CACHE007 can fire on methods that lack the
        // cache attribute.
        foreach (var parameter in method.Parameters)
        {
            var ignored = Attribute(parameter, IgnoreName);
            if (ignored is null) continue;
            var parameterLocation = parameter.Locations.FirstOrDefault() ?? location;
            if (cache is null)
                context.ReportDiagnostic(Diagnostic.Create(Misplaced, parameterLocation, parameter.Name));
            // The reason must be the single constructor argument and a non-whitespace string; for
            // example a reason of "  " gives CACHE008. A parameter can get both CACHE007 and
            // CACHE008.
            if (ignored.ConstructorArguments.Length != 1 ||
                ignored.ConstructorArguments[0].Value is not string reason ||
                string.IsNullOrWhiteSpace(reason))
                context.ReportDiagnostic(Diagnostic.Create(Reason, parameterLocation, parameter.Name));
        }

        if (cache is null) return;

        // An absent Name yields a default pair whose Value.Value is null, which also counts as
        // missing.
        if (string.IsNullOrEmpty(cache.NamedArguments.FirstOrDefault(a => a.Key == "Name").Value.Value as string))
            context.ReportDiagnostic(Diagnostic.Create(Configuration, location, method.Name, "Name must be supplied and nonempty"));

        // The check fires only when ExpirySeconds is given as an int: 0 or -5 are reported, -1 and
        // 30 pass, and an absent argument is not checked.
        if (cache.NamedArguments.FirstOrDefault(a => a.Key == "ExpirySeconds").Value.Value is int seconds
            && seconds <= 0
            && seconds != -1)
            context.ReportDiagnostic(Diagnostic.Create(Configuration, location, method.Name, "ExpirySeconds must be positive or -1"));

        if (IsType(method.ReturnType, "System.Threading.Tasks.ValueTask") ||
            IsType(method.ReturnType, "System.Threading.Tasks.ValueTask`1"))
            context.ReportDiagnostic(Diagnostic.Create(ValueTask, location, method.Name));

        // Void, ref and ref readonly returns and ref or out parameters all share the one CACHE006
        // report; in parameters are not rejected.
        if (method.ReturnsVoid ||
            method.ReturnsByRef ||
            method.ReturnsByRefReadonly ||
            method.Parameters.Any(p => p.RefKind is RefKind.Ref
                || p.RefKind is RefKind.Out))
            context.ReportDiagnostic(Diagnostic.Create(Signature, location, method.Name));

        // Task<T> is unwrapped so that the lifetime check applies to the awaited result; other
        // return types are checked as declared.
        var returned = method.ReturnType;
        if (IsType(returned, "System.Threading.Tasks.Task`1"))
            returned = ((INamedTypeSymbol)returned).TypeArguments[0];
        // For example Task<IEnumerable<int>> is unwrapped to IEnumerable<int>, which is enumerable
        // but not materialized, so CACHE009 is reported.
        if (IsDeferred(returned) || HasContract(returned, "System.IDisposable") ||
            HasContract(returned, "System.IAsyncDisposable"))
            context.ReportDiagnostic(Diagnostic.Create(ReturnLifetime, location, method.Name, returned.ToDisplayString()));

        foreach (var parameter in method.Parameters)
        {
            // Ignored parameters skip key validation even when their reason was rejected above.
            if (Attribute(parameter, IgnoreName) is not null) continue;
            CheckKey(context, parameter.Type, parameter.Name,
                parameter.Locations.FirstOrDefault() ?? location, false,
                new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default));
        }
    }

    /// <summary>
    /// Recursive validator: path names the key segment being checked, json is true once the value
    /// is reached through a member or a dictionary pair, and visiting holds the types on the
    /// current recursion path.
    /// </summary>
    private static void CheckKey(
        SymbolAnalysisContext context,
        ITypeSymbol type,
        string path,
        Location location,
        bool json,
        HashSet<ITypeSymbol> visiting)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Types that failed to bind are skipped so that compile errors do not produce extra cache
        // diagnostics.
        if (type.TypeKind == TypeKind.Error) return;

        // Nullable<T> is checked as its underlying type, keeping the same path and json flag.
        if (type is INamedTypeSymbol nullable && IsType(type, "System.Nullable`1"))
        {
            CheckKey(context, nullable.TypeArguments[0], path, location, json, visiting);
            return;
        }

        if (type.SpecialType == SpecialType.System_Object ||
            type.TypeKind == TypeKind.TypeParameter ||
            type.TypeKind == TypeKind.Dynamic)
        {
            Report(context, Uncertain, location, path, type, "runtime type is unknown");
            return;
        }

        // Type and CancellationToken are accepted only as top-level parameters; once json is true,
        // Type falls to KnownUnsupported.
        if (!json && (IsType(type, "System.Type") || IsType(type, "System.Threading.CancellationToken")))
            return;

        // This runs before Scalar, which accepts IntPtr and UIntPtr, so pointer-sized integers
        // pass only at the top level.
        if (json && (IsType(type, "System.IntPtr") || IsType(type, "System.UIntPtr")))
        {
            Report(context, Unsupported, location, path, type,
                "pointer-sized integers are unsupported by JSON serialization");
            return;
        }

        if (Scalar(type))
            return;

        if (KnownUnsupported(type, json))
        {
            Report(context, Unsupported, location, path, type,
                "service, resource, delegate, or reflection type is not a data key");
            return;
        }

        if (Attribute(type, JsonConverterName) is not null)
        {
            Report(context, Uncertain, location, path, type,
                "a custom JSON converter determines serialization");
            return;
        }

        // A type already on the current path ends the walk silently; for a Node class with a Node
        // Next member, the second visit to Node returns at once.
        if (!visiting.Add(type)) return;
        try
        {
            // The set already holds this type, so the warning fires when more than 24 distinct
            // types are nested on one path.
            if (visiting.Count > 24)
            {
                Report(context, Uncertain, location, path, type,
                    "serialized member graph exceeds the analysis depth limit");
                return;
            }

            if (type is IArrayTypeSymbol array)
            {
                CheckKey(context, array.ElementType, path + "[]", location, json, visiting);
                return;
            }

            if (IsEnumerable(type))
            {
                // Only top-level collections must be materialized; for example an IEnumerable<int>
                // parameter gives CACHE002, while List<int> passes and its elements are checked as
                // "ids[]".
                if (!json && !IsMaterialized(type))
                {
                    context.ReportDiagnostic(Diagnostic.Create(Collection, location, path, type.ToDisplayString()));
                    return;
                }
                var dictionary = Contract(type, "System.Collections.Generic.IDictionary`2")
                    ?? Contract(type, "System.Collections.Generic.IReadOnlyDictionary`2");
                if (dictionary is not null)
                {
                    // Nested dictionaries always check their pairs under json rules. At the top
                    // level the pairs keep json false only when the type also implements the
                    // non-generic IDictionary, as Dictionary<TKey,TValue> does.
                    var usesDictionaryPairs = json || !HasContract(type, "System.Collections.IDictionary");
                    CheckKey(context, dictionary.TypeArguments[0], path + ".Key", location, usesDictionaryPairs, visiting);
                    CheckKey(context, dictionary.TypeArguments[1], path + ".Value", location, usesDictionaryPairs, visiting);
                    return;
                }

                var enumerable = Contract(type, "System.Collections.Generic.IEnumerable`1");
                if (enumerable is null)
                {
                    Report(context, Uncertain, location, path, type,
                        "non-generic collection element types are unknown");
                    return;
                }
                // A generic collection's element type is checked with "[]" added to the path.
                CheckKey(context, enumerable.TypeArguments[0], path + "[]", location, json, visiting);
                return;
            }

            if (type is not INamedTypeSymbol named)
            {
                Report(context, Unsupported, location, path, type, "type cannot be serialized");
                return;
            }
            // Interfaces and abstract classes reaching this point, meaning they are not
            // enumerable, have no concrete member set to check.
            if (named.TypeKind == TypeKind.Interface || named.IsAbstract)
            {
                Report(context, Unsupported, location, path, type,
                    "interface or abstract contract requires an explicit cache identity");
                return;
            }

            // A class whose only data sits in private fields, for example, yields no members and
            // is reported as unsupported.
            var members = SerializedMembers(named).ToList();
            if (members.Count == 0)
            {
                Report(context, Unsupported, location, path, type,
                    "no usable serialized instance properties or fields");
                return;
            }

            foreach (var member in members)
            {
                // SerializedMembers yields only properties and fields, so a non-property here is
                // always a field.
                var memberType = member is IPropertySymbol property ? property.Type : ((IFieldSymbol)member).Type;
                var memberPath = path + "." + member.Name;

                if (Attribute(member, JsonConverterName) is not null)
                {
                    Report(context, Uncertain, location, memberPath, memberType,
                        "a member JSON converter determines serialization");
                    continue;
                }
                // Members are always checked with json true, so nested collections need not be
                // materialized but nested Type, IntPtr and UIntPtr are rejected.
                CheckKey(context, memberType, memberPath, location, true, visiting);
            }
        }
        finally
        {
            // Removing the type on exit keeps only the current path in the set, so a type reached
            // through two sibling members is checked both times.
            visiting.Remove(type);
        }
    }

    /// <summary>
    /// Walks from the type up through its base classes, so a derived member claims its name first
    /// and hides a base member of the same name.
    /// </summary>
    private static IEnumerable<ISymbol> SerializedMembers(INamedTypeSymbol type)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var current = type; current is not null; current = current.BaseType)
        {
            foreach (var member in current.GetMembers())
            {
                if (member.IsStatic) continue;
                // JsonInclude lets a non-public property or field count as serialized.
                var included = Attribute(member, "System.Text.Json.Serialization.JsonIncludeAttribute") is not null;

                // Properties need a getter; without JsonInclude both the property and its getter
                // must be public.
                var visibleProperty = member is IPropertySymbol property
                    && !property.IsIndexer
                    && property.GetMethod is not null
                    && ((property.DeclaredAccessibility == Accessibility.Public && property.GetMethod.DeclaredAccessibility == Accessibility.Public) || included);
                var visibleField = member is IFieldSymbol field
                    && !field.IsConst
                    && ((field.DeclaredAccessibility == Accessibility.Public) || included);

                // The name is recorded before the JsonIgnore check, so an ignored derived member
                // still hides a base member with the same name.
                if ((!visibleProperty && !visibleField) || !seen.Add(member.Name)
                    || IgnoredByJson(member))
                    continue;
                yield return member;
            }
        }
    }

    /// <summary>
    /// JsonIgnore with no Condition argument removes the member; any Condition other than the
    /// constant noted below keeps it.
    /// </summary>
    private static bool IgnoredByJson(ISymbol member)
    {
        var attribute = Attribute(member, "System.Text.Json.Serialization.JsonIgnoreAttribute");
        if (attribute is null) return false;
        var condition = attribute.NamedArguments.FirstOrDefault(a => a.Key == "Condition").Value.Value;
        return condition is null || (condition is int value && value == 1); // Always
    }

    /// <summary>
    /// The SpecialType range covers the built-in primitive types from Boolean to Double in that
    /// enum's declaration order; strings, enums and the listed struct types are also treated as
    /// leaf values.
    /// </summary>
    private static bool Scalar(ITypeSymbol type)
        => type.SpecialType is >= SpecialType.System_Boolean and <= SpecialType.System_Double
            or SpecialType.System_Decimal or SpecialType.System_String
        || type.TypeKind == TypeKind.Enum
        || IsType(type, "System.DateTime") || IsType(type, "System.DateTimeOffset")
        || IsType(type, "System.Guid") || IsType(type, "System.TimeSpan")
        || IsType(type, "System.IntPtr") || IsType(type, "System.UIntPtr");

    /// <summary>
    /// Class-based checks use Inherits, which walks base classes only, so a subclass of Stream or
    /// HttpClient is caught but an interface alone is not.
    /// </summary>
    private static bool KnownUnsupported(ITypeSymbol type, bool json)
        => type.TypeKind is TypeKind.Delegate or TypeKind.Pointer or TypeKind.FunctionPointer
            || type is INamedTypeSymbol { IsRefLikeType: true }
            || Inherits(type, "Google.Apis.Sheets.v4.SheetsService")
            || Inherits(type, "Google.Apis.Services.BaseClientService")
            || Inherits(type, "System.Net.Http.HttpClient")
            || Inherits(type, "System.IO.Stream")
            || Inherits(type, "System.Reflection.MemberInfo")
            || Inherits(type, "System.Reflection.Assembly")
            || Inherits(type, "System.Reflection.Module")
            || (json && Inherits(type, "System.Type"));

    private static bool IsEnumerable(ITypeSymbol type)
        => HasContract(type, "System.Collections.IEnumerable")
        || HasContract(type, "System.Collections.Generic.IEnumerable`1");

    /// <summary>
    /// Arrays count as materialized here, though Contract returns null for them because they are
    /// not named types.
    /// </summary>
    private static bool IsMaterialized(ITypeSymbol type)
        => type is IArrayTypeSymbol
        || HasContract(type, "System.Collections.ICollection")
        || HasContract(type, "System.Collections.Generic.ICollection`1")
        || HasContract(type, "System.Collections.Generic.IReadOnlyCollection`1")
        || HasContract(type, "System.Collections.Generic.IDictionary`2")
        || HasContract(type, "System.Collections.Generic.IReadOnlyDictionary`2");

    /// <summary>
    /// String is excluded because it implements IEnumerable&lt;char&gt; but none of the collection
    /// contracts, and would otherwise be flagged as deferred.
    /// </summary>
    private static bool IsDeferred(ITypeSymbol type)
        => type.SpecialType != SpecialType.System_String
        && (HasContract(type, "System.Collections.Generic.IAsyncEnumerable`1")
            || (IsEnumerable(type) && !IsMaterialized(type)));

    private static bool HasContract(ITypeSymbol type, string name) => Contract(type, name) is not null;

    /// <summary>
    /// Returns the type itself when it matches, otherwise the first matching interface among all it
    /// implements, giving access to that interface's type arguments.
    /// </summary>
    private static INamedTypeSymbol? Contract(ITypeSymbol type, string name)
    {
        if (type is not INamedTypeSymbol named) return null;
        if (IsType(named, name)) return named;
        return named.AllInterfaces.FirstOrDefault(i => IsType(i, name));
    }

    /// <summary>
    /// The type itself counts, so Inherits(Stream, "System.IO.Stream") is true.
    /// </summary>
    private static bool Inherits(ITypeSymbol type, string name)
    {
        for (var current = type as INamedTypeSymbol; current is not null; current = current.BaseType)
            if (IsType(current, name)) return true;
        return false;
    }

    /// <summary>
    /// OriginalDefinition lets constructed generics match their definition name, so Task&lt;int&gt;
    /// matches "System.Threading.Tasks.Task`1".
    /// </summary>
    private static bool IsType(ITypeSymbol? type, string name)
        => type is INamedTypeSymbol named &&
            named.OriginalDefinition.ContainingNamespace.ToDisplayString() + "." +
            named.OriginalDefinition.MetadataName == name;

    /// <summary>
    /// Only attributes returned by GetAttributes on this symbol are searched, and the first match
    /// wins.
    /// </summary>
    private static AttributeData? Attribute(ISymbol symbol, string name)
        => symbol.GetAttributes().FirstOrDefault(a => a.AttributeClass is not null && IsType(a.AttributeClass, name));

    private static void Report(
        SymbolAnalysisContext context,
        DiagnosticDescriptor rule,
        Location location,
        string path,
        ITypeSymbol type,
        string reason)
        => context.ReportDiagnostic(Diagnostic.Create(rule, location, path, type.ToDisplayString(), reason));
}

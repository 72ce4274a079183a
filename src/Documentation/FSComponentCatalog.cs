/*
 * Builds documentation descriptors for an assembly's component types by reflection. Discover
 * selects public, non-abstract types that are either listed child contracts or Blazor components
 * in FSComponentBase's namespace, sorts them by display name and passes each to Describe. Describe
 * closes open generics over object, tries to create an instance and keeps the properties that
 * ShouldDocument accepts. DescribeProperty then works out each property's type name, whether it is
 * required and its default value. Defaults come from a contract constructor's parameter defaults
 * or from reading a freshly created instance, while summaries, examples and fallback descriptions
 * come from FSApiDocumentation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Documentation;

public static class FSComponentCatalog
{
    /// <summary>
    /// Contract types are documented by all their public properties instead of by [Parameter]
    /// markers. Generic entries are stored as open definitions so that they match the open types
    /// GetTypes returns.
    /// </summary>
    private static readonly HashSet<Type> ChildContracts =
    [
        typeof(FSGridColumn<>), typeof(FSGridOption), typeof(FSMenuEntry), typeof(FSTabDefinition),
        typeof(FSWizardStepDefinition), typeof(FSOption), typeof(FSComboBoxItem), typeof(FSKanbanColumn),
        typeof(FSKanbanCard), typeof(FSKanbanMove), typeof(FSChartSeries), typeof(FSTimelineEntry),
        typeof(FSSelectionChange), typeof(FSTagBoxSelection), typeof(FSUploadCompletion), typeof(FSMenuFlatEntry)
    ];

    public static IReadOnlyList<FSComponentDescriptor> Discover(Assembly? assembly = null, bool includeCommonBase = true)
    {
        assembly ??= typeof(FSComponentBase).Assembly;

        // Since && binds tighter than ||, a type qualifies if it is public and concrete and either
        // is a contract or is an IComponent in FSComponentBase's namespace.
        return assembly.GetTypes()
            .Where(type => type.IsPublic && !type.IsAbstract &&
                           (ChildContracts.Contains(type) ||
                            typeof(Microsoft.AspNetCore.Components.IComponent).IsAssignableFrom(type) && type.Namespace == typeof(FSComponentBase).Namespace))
            .OrderBy(type => DisplayName(type))
            .Select(type => Describe(type, includeCommonBase))
            .ToArray();
    }

    private static FSComponentDescriptor Describe(Type componentType, bool includeCommonBase)
    {
        // An open type such as FSGridColumn<> becomes FSGridColumn<object> so it can be
        // instantiated and its values read. componentType stays open for the name and the
        // declaring-type comparisons.
        Type instanceType = componentType.IsGenericTypeDefinition
            ? componentType.MakeGenericType(componentType.GetGenericArguments().Select(_ => typeof(object)).ToArray())
            : componentType;
        bool isContract = ChildContracts.Contains(componentType);
        object? instance = CreateInstance(instanceType);
        // For contracts, the constructor with the most parameters is matched by name against
        // properties to decide required status and defaults. Components get null.
        ConstructorInfo? constructor = isContract
            ? instanceType.GetConstructors().OrderByDescending(item => item.GetParameters().Length).FirstOrDefault()
            : null;

        var properties = instanceType
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => ShouldDocument(componentType, property, includeCommonBase, isContract))
            .OrderBy(property => property.DeclaringType == typeof(FSComponentBase) ? 1 : 0)
            .ThenBy(property => property.Name)
            .Select(property => DescribeProperty(instance, instanceType, property, constructor))
            .ToArray();
        var documentation = FSApiDocumentation.Example(DisplayName(componentType));
        return new(DisplayName(componentType), properties)
        {
            Summary = documentation?.Summary ?? string.Empty,
            Example = documentation?.Example ?? string.Empty
        };
    }

    private static bool ShouldDocument(Type componentType, PropertyInfo property, bool includeCommonBase, bool isContract)
    {
        // Indexers and properties without a public getter are never documented.
        if (property.GetIndexParameters().Length > 0 || property.GetMethod?.IsPublic != true)
        {
            return false;
        }

        // Components document only [Parameter] properties, while contracts keep every public
        // property.
        if (!isContract && property.GetCustomAttribute<ParameterAttribute>() is null)
        {
            return false;
        }

        var browsable = property.GetCustomAttribute<BrowsableAttribute>();
        if (browsable is { Browsable: false } ||
            property.GetCustomAttribute<EditorBrowsableAttribute>()?.State == EditorBrowsableState.Never)
        {
            return false;
        }

        // The declaring type is reduced to its open definition so that a generic contract's own
        // properties compare equal to the open componentType.
        Type? declaringType = property.DeclaringType?.IsGenericType == true
            ? property.DeclaringType.GetGenericTypeDefinition()
            : property.DeclaringType;
        if (isContract)
        {
            // Include only this child contract.
            return declaringType == componentType;
        }

        if (declaringType == typeof(FSComponentBase))
        {
            return includeCommonBase;
        }

        // Any other property is kept only when its declaring type is itself a component type.
        return declaringType is not null && typeof(Microsoft.AspNetCore.Components.IComponent).IsAssignableFrom(declaringType);
    }

    private static FSComponentProperty DescribeProperty(object? instance, Type instanceType, PropertyInfo property, ConstructorInfo? constructor)
    {
        Type? declaringType = property.DeclaringType?.IsGenericType == true
            ? property.DeclaringType.GetGenericTypeDefinition()
            : property.DeclaringType;
        // The property is looked up again on the open declaring type so that its type name shows
        // the generic parameter rather than Object.
        PropertyInfo source = declaringType?.GetProperty(property.Name) ?? property;
        ParameterInfo? constructorParameter = constructor?.GetParameters()
            .FirstOrDefault(parameter => string.Equals(parameter.Name, property.Name, StringComparison.OrdinalIgnoreCase));
        // A property is required if it carries EditorRequired or RequiredMember, or if it matches
        // a constructor parameter that has no default.
        bool required = property.GetCustomAttribute<EditorRequiredAttribute>() is not null ||
                        property.GetCustomAttribute<RequiredMemberAttribute>() is not null ||
                        constructorParameter is not null && !constructorParameter.HasDefaultValue;
        // Required properties get no default. Otherwise a constructor default wins over the value
        // read from the instance.
        var (defaultValue, hasDefaultValue) = required ? (null, false) :
            constructorParameter?.HasDefaultValue == true ? FormatDefaultValue(constructorParameter.DefaultValue) :
            ReadDefaultValue(instance, property);
        return new FSComponentProperty(
            property.Name,
            FriendlyName(source.PropertyType),
            required,
            defaultValue,
            hasDefaultValue,
            declaringType is null ? string.Empty : DisplayName(declaringType),
            property.GetCustomAttribute<DescriptionAttribute>()?.Description ??
                FSApiDocumentation.Description(DisplayName(instanceType), property.Name));
    }

    /// <summary>
    /// When construction failed there is no instance, so no default is reported. Exceptions thrown
    /// by getters are swallowed the same way.
    /// </summary>
    private static (string? Value, bool HasValue) ReadDefaultValue(object? instance, PropertyInfo property)
    {
        if (instance is null)
        {
            return (null, false);
        }
        try
        {
            return FormatDefaultValue(property.GetValue(instance));
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>
    /// Null, "" and default DateTime give (null, true), meaning a default exists but is empty. For
    /// example, true gives "True", a list of 1 and 2 gives "[1, 2]", and delegates or
    /// EventCallbacks also give (null, true).
    /// </summary>
    private static (string? Value, bool HasValue) FormatDefaultValue(object? value) =>
        value is null or "" || value is DateTime dateTime && dateTime == default ? (null, true) :
        value is bool boolean ? (boolean ? bool.TrueString : bool.FalseString, true) :
        value is DateTime timestamp ? (timestamp.ToString("s", CultureInfo.InvariantCulture), true) :
        value is IEnumerable enumerable && value is not string ? ("[" + string.Join(", ", enumerable.Cast<object?>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))) + "]", true) :
        value is Delegate or EventCallback ||
        value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(EventCallback<>) ? (null, true) :
        (Convert.ToString(value, CultureInfo.InvariantCulture), true);

    /// <summary>
    /// Activator needs a public parameterless constructor. Any failure returns null, so Describe
    /// still runs but without instance-read defaults.
    /// </summary>
    private static object? CreateInstance(Type componentType)
    {
        try
        {
            return Activator.CreateInstance(componentType);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Removes the backtick arity suffix and appends the argument names. A definition with
    /// parameter T gives "Name&lt;T&gt;", while the object-closed instanceType used in
    /// DescribeProperty gives "Name&lt;Object&gt;".
    /// </summary>
    private static string DisplayName(Type type) => !type.IsGenericType ? type.Name :
        type.Name[..type.Name.IndexOf('`')] + "<" + string.Join(", ", type.GetGenericArguments().Select(argument => argument.Name)) + ">";

    /// <summary>
    /// For example, int? gives "Integer?", int[] gives "Integer[]" and List&lt;string&gt; gives
    /// "List&lt;String&gt;". Nullable reference annotations are not visible here, so string? still
    /// shows as "String".
    /// </summary>
    private static string FriendlyName(Type type)
    {
        Type? nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null)
        {
            return FriendlyName(nullable) + "?";
        }

        return type == typeof(string) ? "String" : type == typeof(bool) ? "Boolean" : type == typeof(int) ? "Integer" :
            type == typeof(decimal) ? "Decimal" : type == typeof(double) ? "Double" : type == typeof(DateTime) ? "DateTime" :
            type == typeof(object) ? "Object" : type.IsArray ? FriendlyName(type.GetElementType()!) + "[]" :
            !type.IsGenericType ? type.Name :
            type.Name[..type.Name.IndexOf('`')] + "<" + string.Join(", ", type.GetGenericArguments().Select(FriendlyName)) + ">";
    }
}

/// <summary>
/// HasDefaultValue true with a null DefaultValue marks a known but empty default.
/// </summary>
public sealed record FSComponentProperty(
    string Name,
    string Type,
    bool Required,
    string? DefaultValue,
    bool HasDefaultValue,
    string Origin,
    string Description);

/// <summary>
/// Summary and Example stay empty when FSApiDocumentation has no entry for the name.
/// </summary>
public sealed record FSComponentDescriptor(string Name, IReadOnlyList<FSComponentProperty> Properties)
{
    public string Summary { get; init; } = string.Empty;
    public string Example { get; init; } = string.Empty;
}

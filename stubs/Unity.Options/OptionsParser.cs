// Stand-in for the Unity.Options library. Each public static field is an option; [Description] is its help.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Unity.Options;

public static class OptionsParser
{
    /// <summary>"IncludeXApi" is "--include-x-api": split before each capital, lower-cased.</summary>
    public static string OptionNameFor(string fieldName) => "--" + Regex.Replace(fieldName, "(?<!^)(?=[A-Z])", "-").ToLowerInvariant();

    /// <summary>On an unknown option, a missing value or a bad enum value prints one line naming it and returns false.</summary>
    public static bool Prepare(string[] args, Type optionsType)
    {
        var fields = optionsType.GetFields().ToDictionary(f => OptionNameFor(f.Name));
        foreach (var arg in args)
        {
            var parts = arg.Split('=', 2);
            object value = true;
            if (!fields.TryGetValue(parts[0], out var field) || parts.Length > 1 == (field.FieldType == typeof(bool))
                || field.FieldType.IsEnum && !(Enum.TryParse(field.FieldType, parts[1], true, out value) && Enum.IsDefined(field.FieldType, value)))
            {
                Console.WriteLine($"Unknown option, bad value or value missing: {arg}");
                return false;
            }
            if (parts.Length > 1 && !field.FieldType.IsEnum)
                value = field.FieldType == typeof(string[]) ? ((string[])field.GetValue(null) ?? new string[0]).Append(parts[1]).ToArray() : parts[1];
            field.SetValue(null, value);
        }
        return true;
    }

    public static void DisplayHelp(Assembly assembly, bool showDefaults)
    {
        foreach (var field in assembly.GetTypes().SelectMany(t => t.GetFields()))
            if (field.GetCustomAttribute<DescriptionAttribute>() is DescriptionAttribute help)
                Console.WriteLine($"  {OptionNameFor(field.Name),-24} {help.Description}{(showDefaults ? $" ({field.GetValue(null)})" : "")}");
    }
}

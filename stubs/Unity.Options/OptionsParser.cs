// Stand-in for the Unity.Options library: each public static field of an options class is an
// option, --name=value, named from the field's name; its [Description] is its help.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Unity.Options
{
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
                if (!fields.TryGetValue(parts[0], out var field) || parts.Length > 1 == (field.FieldType == typeof(bool)))
                    return Fail($"Unknown option, or a value missing or not allowed: {arg}");
                var type = field.FieldType;
                object value = parts.Length == 1 ? true : type == typeof(string[]) ? ((string[])field.GetValue(null) ?? new string[0]).Append(parts[1]).ToArray() : parts[1];
                if (type.IsEnum && !(Enum.TryParse(type, parts[1], true, out value) && Enum.IsDefined(type, value)))
                    return Fail($"Bad value for {parts[0]}: {parts[1]}");
                field.SetValue(null, value);
            }
            return true;
        }

        static bool Fail(string message)
        {
            Console.WriteLine(message);
            return false;
        }

        /// <summary>Prints every option of the assembly with its help, and its current value when showDefaults.</summary>
        public static void DisplayHelp(Assembly assembly, bool showDefaults)
        {
            foreach (var field in assembly.GetTypes().SelectMany(t => t.GetFields()))
                if (field.GetCustomAttribute<DescriptionAttribute>() is DescriptionAttribute help)
                    Console.WriteLine($"  {OptionNameFor(field.Name),-24} {help.Description}{(showDefaults ? $" ({field.GetValue(null)})" : "")}");
        }
    }
}

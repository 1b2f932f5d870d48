using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

// Shims for what .NET Framework 4.8 lacks and no package (System.Text.Json, Polyfill) supplies:
// the pieces of newer .NET and of the .NET 6+ Windows Forms generator that this program's code
// calls. Each one has only the members the code uses.

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Stands in for the .NET 7 regex source generator: the pattern stays on the partial method, and
    /// the method bodies below build the Regex from it once and cache it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        private static readonly ConcurrentDictionary<MethodInfo, Regex> Cache = new();

        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        internal static Regex For(Type owner, string methodName)
        {
            var method = owner.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static)!;
            return Cache.GetOrAdd(method, static item =>
            {
                var attribute = item.GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options);
            });
        }
    }
}

namespace ZenriZa.HyperV.Agent.Manager
{
    internal static partial class LogCenterReader
    {
        private static partial Regex ManagerLine() => GeneratedRegexAttribute.For(typeof(LogCenterReader), nameof(ManagerLine));
        private static partial Regex AgentLine() => GeneratedRegexAttribute.For(typeof(LogCenterReader), nameof(AgentLine));
    }

    internal static partial class LogSanitizer
    {
        private static partial Regex JsonSecret() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(JsonSecret));
        private static partial Regex KeyValueSecret() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(KeyValueSecret));
        private static partial Regex CommandLineSecret() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(CommandLineSecret));
        private static partial Regex SpokenSecret() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(SpokenSecret));
        private static partial Regex AuthorizationHeader() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(AuthorizationHeader));
        private static partial Regex JsonSignature() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(JsonSignature));
        private static partial Regex FullSignature() => GeneratedRegexAttribute.For(typeof(LogSanitizer), nameof(FullSignature));
    }

    /// <summary>
    /// What the .NET 6+ Windows Forms generator emits for ApplicationConfiguration.Initialize on a
    /// project without high-DPI or default-font settings.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Extensions
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        /// <summary>
        /// TextBox.PlaceholderText arrived with .NET Core 3.0. The text is kept with the box; the
        /// framework here has no cue-banner drawing, so it is not painted.
        /// </summary>
        extension(TextBox textBox)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
                set
                {
                    Placeholders.Remove(textBox);
                    Placeholders.Add(textBox, value ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// StringSplitOptions.TrimEntries (.NET 5) has the value 2; the Split below honours it.
        /// </summary>
        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string value)
        {
            public string[] Split(char separator, StringSplitOptions options)
            {
                var trim = (options & StringSplitOptions.TrimEntries) != 0;
                var parts = value.Split([separator], trim ? StringSplitOptions.None : options);
                if (!trim)
                {
                    return parts;
                }
                // Entries are trimmed before empty ones are removed, as in .NET 5.
                var trimmed = parts.Select(part => part.Trim());
                return (options & StringSplitOptions.RemoveEmptyEntries) != 0
                    ? trimmed.Where(part => part.Length > 0).ToArray()
                    : trimmed.ToArray();
            }

            public string Replace(string oldValue, string newValue, StringComparison comparison)
            {
                if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
                var builder = new StringBuilder();
                var start = 0;
                int index;
                while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
                {
                    builder.Append(value, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }
                return builder.Append(value, start, value.Length - start).ToString();
            }
        }

        /// <summary>
        /// MatchCollection became IEnumerable&lt;Match&gt; in .NET Core 2.0.
        /// </summary>
        public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
            matches.Cast<Match>().Select(selector);
    }
}

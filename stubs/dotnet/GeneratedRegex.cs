// Stands in for .NET 7's [GeneratedRegex] source generator, which net48 lacks: the attribute, and
// bodies for PairingBroker's two partial methods that build the Regex from the attribute's own
// pattern and options.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
        public static Regex For(Type owner, [CallerMemberName] string method = "")
        {
            var attribute = owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        }
    }
}

namespace AllaZo
{
    public sealed partial class PairingBroker
    {
        private static partial Regex ExtensionOriginFormat() => GeneratedRegexAttribute.For(typeof(PairingBroker));
        private static partial Regex Base64UrlSecret() => GeneratedRegexAttribute.For(typeof(PairingBroker));
    }
}

/*
 * Pretty-prints JSON text in one character scan, and tests whether a dynamic object has a key.
 * FormatJson tracks two things: the current nesting depth and whether the scan is inside a string
 * literal. It adds line breaks and two-space indents only outside strings. The input is neither
 * parsed nor validated, and existing whitespace is copied as it is, so already formatted JSON
 * gains extra blank space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class JsonHelper
    {
        private const string INDENT_STRING = "  ";

        /// <summary>
        /// A private extension that runs the indent-appending action once for each number in a
        /// range.
        /// </summary>
        static void ForEach<T>(this System.Collections.Generic.IEnumerable<T> ie, Action<T> action)
        {
            foreach (var i in ie)
            {
                action(i);
            }
        }

        public static string FormatJson(string str)
        {
            var indent = 0;
            var quoted = false;
            var sb = new StringBuilder();
            for (var i = 0; i < str.Length; i++)
            {
                var ch = str[i];
                switch (ch)
                {
                    // Example: {"a":[1,2]} becomes six lines: "{", then "a": [ at two spaces, then
                    // 1, and 2 at four spaces, then ] at two spaces, then } at column zero.
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (quoted)
                            break;
                        sb.AppendLine();
                        Enumerable.Range(0, ++indent).ForEach(item => sb.Append(INDENT_STRING));
                        break;
                    case '}':
                    case ']':
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // On an unbalanced closer the depth drops below zero, and
                            // Enumerable.Range with a negative count throws
                            // ArgumentOutOfRangeException.
                            Enumerable.Range(0, --indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        sb.Append(ch);
                        break;
                    case '"':
                        sb.Append(ch);
                        bool escaped = false;
                        // Counts the backslashes just before the quote: an odd count means the
                        // quote is escaped and leaves the string state alone, so "a\"b" stays one
                        // string while "a\\" ends it.
                        var index = i;
                        while (index > 0 && str[--index] == '\\')
                            escaped = !escaped;
                        if (!escaped)
                            quoted = !quoted;
                        break;
                    case ',':
                        sb.Append(ch);
                        if (quoted)
                            break;
                        sb.AppendLine();
                        Enumerable.Range(0, indent).ForEach(item => sb.Append(INDENT_STRING));
                        break;
                    case ':':
                        sb.Append(ch);
                        if (quoted)
                            break;
                        // Outside strings a colon gets one following space.
                        sb.Append(" ");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Indexes the dynamic object by name and treats only KeyNotFoundException as absence. An
        /// indexer that returns null for a missing key makes this return true, and other failures
        /// propagate.
        /// </summary>
        public static bool HasProperty(dynamic obj, string name)
        {
            try
            {
                var temp = obj[name];
                return true;
            }
            catch (KeyNotFoundException)
            {
                return false;
            }
        }
    }
}

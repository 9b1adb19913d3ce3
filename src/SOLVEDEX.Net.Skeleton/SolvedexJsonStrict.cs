/*
 * Parses JSON with System.Text.Json into a detached value and rejects any number that is not a
 * 64-bit integer, reporting a short reason code. The string overload encodes the text as UTF-8 and
 * hands it to the byte overload. Duplicate keys are refused through the document options; comments
 * and trailing commas are refused by the JsonDocument defaults. SolvedexJsonValue wraps the cloned
 * element, and its accessors return null or 0 when the value is of another kind.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Strict JSON reader: one value, nothing after it, no comment, no trailing comma,
    /// no repeated key, and numbers that are 64-bit integers (<see cref="SolvedexJsonKind"/>
    /// has no other number).</summary>
    public static class SolvedexJsonStrict
    {
        private static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowDuplicateProperties = false };

        public static bool TryParse(string text, out SolvedexJsonValue value, out string reason)
        {
            // Null text stays null, and the byte overload replaces it with an empty array, which
            // JsonDocument rejects, so null input yields false with json-malformed.
            return TryParse(text == null ? null : Encoding.UTF8.GetBytes(text), out value, out reason);
        }

        internal static bool TryParse(byte[] utf8, out SolvedexJsonValue value, out string reason)
        {
            value = null;
            // The reason is set before parsing, so the JsonException path can return without
            // setting it again.
            reason = "json-malformed";
            try
            {
                using (JsonDocument document = JsonDocument.Parse(utf8 ?? new byte[0], Options))
                {
                    // For example, 1.5 or 9223372036854775808 fails TryGetInt64 and reports
                    // json-number-not-integer, while 10 passes.
                    if (!IntegersOnly(document.RootElement))
                    {
                        reason = "json-number-not-integer";
                        return false;
                    }
                    // Clone detaches the element so it stays valid after the using block disposes
                    // the document.
                    value = new SolvedexJsonValue(document.RootElement.Clone());
                }
            }
            catch (JsonException)
            {
                return false;
            }
            // The reason is cleared only on success.
            reason = null;
            return true;
        }

        private static bool IntegersOnly(JsonElement element)
        {
            switch (element.ValueKind)
            {
                // The check recurses into every array item and object value; strings, booleans and
                // null always pass.
                case JsonValueKind.Number: return element.TryGetInt64(out _);
                case JsonValueKind.Array: return element.EnumerateArray().All(IntegersOnly);
                case JsonValueKind.Object: return element.EnumerateObject().All(p => IntegersOnly(p.Value));
                default: return true;
            }
        }
    }

    /// <summary>A value read by <see cref="SolvedexJsonStrict"/>.</summary>
    public sealed class SolvedexJsonValue
    {
        internal readonly JsonElement Element;

        internal SolvedexJsonValue(JsonElement element)
        {
            Element = element;
        }

        public SolvedexJsonKind Kind
        {
            get
            {
                switch (Element.ValueKind)
                {
                    case JsonValueKind.True:
                    case JsonValueKind.False: return SolvedexJsonKind.Boolean;
                    case JsonValueKind.Number: return SolvedexJsonKind.Integer;
                    case JsonValueKind.String: return SolvedexJsonKind.String;
                    case JsonValueKind.Array: return SolvedexJsonKind.Array;
                    case JsonValueKind.Object: return SolvedexJsonKind.Object;
                    // Undefined also maps to Null here, although IsNull is true only for a real
                    // JSON null.
                    default: return SolvedexJsonKind.Null;
                }
            }
        }

        public bool IsNull { get { return Element.ValueKind == JsonValueKind.Null; } }

        public string Text { get { return Kind == SolvedexJsonKind.String ? Element.GetString() : null; } }

        /// <summary>
        /// Returns 0 for a non-integer, so a 0 here does not tell zero apart from another kind;
        /// check Kind first.
        /// </summary>
        public long Integer { get { return Kind == SolvedexJsonKind.Integer ? Element.GetInt64() : 0; } }

        /// <summary>Members of an object, items of an array, else 0.</summary>
        public int Count
        {
            get
            {
                // The object count enumerates every member on each call.
                return Kind == SolvedexJsonKind.Array ? Element.GetArrayLength()
                    : Kind == SolvedexJsonKind.Object ? Element.EnumerateObject().Count() : 0;
            }
        }

        /// <summary>The named member of an object, or null.</summary>
        public SolvedexJsonValue Member(string name)
        {
            JsonElement member;
            // Duplicate keys were refused at parse time, so a name matches at most one member.
            return Kind == SolvedexJsonKind.Object && Element.TryGetProperty(name, out member)
                ? new SolvedexJsonValue(member) : null;
        }

        /// <summary>The item of an array at that index, or null.</summary>
        public SolvedexJsonValue Item(int index)
        {
            // A negative or out-of-range index gives null instead of throwing.
            return Kind == SolvedexJsonKind.Array && index >= 0 && index < Count
                ? new SolvedexJsonValue(Element[index]) : null;
        }

        /// <summary>The first key of an object that is not among <paramref name="known"/>, or null.</summary>
        public string FirstUnknownKey(string[] known)
        {
            // Keys are checked in document order and the first miss is returned; for example,
            // known {"a"} on {"a":1,"b":2} gives "b".
            return Kind == SolvedexJsonKind.Object
                ? Element.EnumerateObject().Select(p => p.Name).FirstOrDefault(k => Array.IndexOf(known, k) < 0) : null;
        }
    }
}

/*
 * Reads and rewrites NPC definition JSON while working from the exact source text of numbers
 * rather than the JSON reader's converted values. ExtractRootParts cuts the raw text of the two
 * root objects "constructionModules" and "policy". HashConstructionCatalog re-serializes a catalog
 * compactly, without comments or its top-level contentHash, and hashes it with SHA-256.
 * RestorePolicyNumbers re-parses each policy number from its source digits with
 * PortableSchema3NumberV1, a round-to-nearest decimal-to-double converter. SerializeDefinition
 * writes a definition back out. Every raw-text step relies on Locations to turn the reader's line
 * and column into string offsets.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Numerics; using System.Security.Cryptography; using System.Text; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace forever.Goap.Agents;
internal static partial class Schema3JsonV1
{
    /// <summary>
    /// Each field holds source text from the opening brace to the closing brace, comments and
    /// whitespace included; it stays null when the property is absent or its value is not an
    /// object.
    /// </summary>
    internal sealed class RawParts { public string Construction, Policy; }
    /// <summary>
    /// Only properties of the root object (depth 1) are examined, and a repeated name overwrites
    /// the text taken for the earlier one.
    /// </summary>
    internal static RawParts ExtractRootParts(string text)
    {
        var parts = new RawParts();
        var locations = new Locations(text);
        using (var reader = Reader(text))
            while (reader.Read()) if (reader.TokenType == JsonToken.PropertyName && reader.Depth == 1)
                {
                    string name = (string)reader.Value;
                    if (name != "constructionModules" && name != "policy") continue;
                    if (!ReadValue(reader)) throw new JsonReaderException("Missing definition value.");
                    if (reader.TokenType != JsonToken.StartObject) continue;
                    // After a '{' token, LinePosition points just past the brace, so subtracting
                    // one gives the brace's own offset.
                    int start = locations.End(reader) - 1;
                    reader.Skip();
                    if (reader.TokenType != JsonToken.EndObject) throw new JsonReaderException("Unterminated definition object.");
                    // Skip stops on the matching EndObject, whose end offset lies just past '}',
                    // so the substring includes the closing brace.
                    string raw = text.Substring(start, locations.End(reader) - start);
                    if (name == "constructionModules") parts.Construction = raw; else parts.Policy = raw;
                }
        return parts;
    }
    internal static string HashConstructionCatalog(string text)
    {
        var locations = new Locations(text);
        using var reader = Reader(text); using var buffer = new StringWriter(CultureInfo.InvariantCulture); using var writer = Writer(buffer);
        bool sawRoot = false;
        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.Comment) continue;
            // The first non-comment token must open the root object; input that is empty or holds
            // only comments fails the check after the loop instead.
            if (!sawRoot && (reader.TokenType != JsonToken.StartObject || reader.Depth != 0)) throw new ArgumentException("construction_catalog_schema_invalid");
            sawRoot = true;
            // Only the top-level contentHash is dropped, so the hash never covers the value it is
            // compared with; a nested contentHash is kept.
            if (reader.TokenType == JsonToken.PropertyName && reader.Depth == 1 && (string)reader.Value == "contentHash")
            {
                if (!ReadValue(reader)) throw new JsonReaderException("Missing catalog hash.");
                // Skip consumes a nested object or array value; on a primitive it does nothing,
                // and the next Read moves past it.
                reader.Skip(); continue;
            }
            switch (reader.TokenType)
            {
                case JsonToken.StartObject: writer.WriteStartObject(); break;
                case JsonToken.EndObject: writer.WriteEndObject(); break;
                case JsonToken.StartArray: writer.WriteStartArray(); break;
                case JsonToken.EndArray: writer.WriteEndArray(); break;
                case JsonToken.PropertyName: writer.WritePropertyName((string)reader.Value); break;
                // The number is copied as written, so "1.0" and "1" hash differently and no digits
                // are lost to the reader's conversion.
                case JsonToken.Integer: case JsonToken.Float: writer.WriteRawValue(locations.Number(reader)); break;
                case JsonToken.String: writer.WriteValue((string)reader.Value); break;
                case JsonToken.Boolean: writer.WriteValue((bool)reader.Value); break;
                case JsonToken.Null: writer.WriteNull(); break;
                default: throw new JsonReaderException("Unsupported catalog JSON token.");
            }
        }
        if (!sawRoot) throw new ArgumentException("construction_catalog_schema_invalid");
        writer.Flush();
        // The digest becomes 64 lowercase hex characters with no separators.
        using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(buffer.ToString()))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// The text's root object is read at depth 1, and its numbers replace the matching entries of
    /// the already-parsed policy; a repeated name leaves the last value.
    /// </summary>
    internal static void RestorePolicyNumbers(JObject policy, string text)
    {
        var locations = new Locations(text);
        using var reader = Reader(text);
        while (reader.Read())
        {
            if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1) continue;
            string name = (string)reader.Value;
            if (!ReadValue(reader)) throw new JsonReaderException("Missing policy value.");
            // Names missing from policy, entries that are not plain values, and source values that
            // are not numbers are passed over.
            if ((reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float) && policy[name] is JValue value)
            {
                string raw = locations.Number(reader);
                double exact = PortableSchema3NumberV1.Parse(raw);
                value.Value = exact;
            }
            else reader.Skip();
        }
    }
    internal static partial class PortableSchema3NumberV1
    {
        private const ulong SignMask = 0x8000000000000000UL;
        private const ulong FractionMask = (1UL << 52) - 1UL;
        private const ulong MaximumFinite = 0x7ff0000000000000UL - 1UL;
        private const int MaximumSignificantDigits = 2048;
        private static readonly BigInteger Denominator = BigInteger.One << 1074;
        private static readonly BigInteger[] Powers = CreatePowers();
        private static BigInteger[] CreatePowers()
        {
            var values = new BigInteger[513]; values[0] = BigInteger.One;
            for (int index = 1; index < values.Length; index++) values[index] = values[index - 1] * 10;
            return values;
        }
        /// <summary>
        /// Parse keeps scale between -2371 and 308, since scientific lies in [-324, 308] and digits
        /// holds at most 2048 characters, so this limit is not reached from there.
        /// </summary>
        private static BigInteger Pow10(int exponent) => exponent < 0 || exponent > 2372 ? throw new ArgumentException("definition_number_invalid") : exponent < Powers.Length ? Powers[exponent] : BigInteger.Pow(10, exponent);
        /// <summary>
        /// Accepts only strict JSON number grammar: no leading '+', no leading zeros, and at least
        /// one digit after '.' and in the exponent.
        /// </summary>
        internal static double Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("definition_number_invalid");
            int index = 0; bool negative = text[index] == '-'; if (negative && ++index == text.Length) throw new ArgumentException("definition_number_invalid");
            // significant counts every digit from the first nonzero one on; digits keeps the first
            // 2048 of them, and discarded records whether any dropped digit was nonzero.
            var digits = new StringBuilder(Math.Min(text.Length, MaximumSignificantDigits)); int significant = 0; bool sawNonzero = false, discarded = false;
            int start = index;
            while (index < text.Length && text[index] >= '0' && text[index] <= '9') Append(text[index++]);
            // "0" and "0.5" pass, but "01" and a lone "-" are rejected.
            if (index == start || index - start > 1 && text[start] == '0') throw new ArgumentException("definition_number_invalid");
            int fraction = 0; if (index < text.Length && text[index] == '.') { int fractionStart = index = index + 1; while (index < text.Length && text[index] >= '0' && text[index] <= '9') Append(text[index++]); if (index == fractionStart) throw new ArgumentException("definition_number_invalid"); fraction = index - fractionStart; }
            // Clamping at text length plus 4000 keeps the exponent from overflowing yet still
            // pushes scientific past the 308 or -324 cutoff, because significant and fraction
            // never exceed the text length.
            long exponent = 0, maximum = text.Length + 4000L;
            if (index < text.Length && (text[index] == 'e' || text[index] == 'E'))
            {
                index++; bool negativeExponent = index < text.Length && text[index] == '-'; if (index < text.Length && (text[index] == '-' || text[index] == '+')) index++;
                int exponentStart = index; while (index < text.Length && text[index] >= '0' && text[index] <= '9') { exponent = Math.Min(maximum, exponent * 10 + text[index] - '0'); index++; }
                if (index == exponentStart) throw new ArgumentException("definition_number_invalid");
                if (negativeExponent) exponent = -exponent;
            }
            if (index != text.Length) throw new ArgumentException("definition_number_invalid");
            ulong sign = negative ? SignMask : 0;
            // All-zero input gives a signed zero, so "-0.0" yields negative zero.
            if (!sawNonzero) return FromBits(sign);
            // This is the decimal exponent of the leading digit: "123.45" has significant 5 and
            // fraction 2, giving 5-1-2 = 2, that is 1.2345e2.
            long scientific = significant - 1L + exponent - fraction;
            if (scientific > 308) return FromBits(sign | 0x7ff0000000000000UL);
            if (scientific < -324) return FromBits(sign);
            // The value equals digits times 10^scale: for "123.45", scale = 0-2+5-5 = -2, giving
            // 12345/100.
            int scale = checked((int)(exponent - fraction + significant - digits.Length));
            var numerator = BigInteger.Parse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture);
            var denominator = BigInteger.One; if (scale >= 0) numerator *= Pow10(scale); else denominator = Pow10(-scale);
            // This computes floor(log2(value)) from bit lengths, then corrects by one: for
            // 12345/100, 14-7 = 7, but 12345 < 100<<7 = 12800, so exponent2 is 6, and 64 <= 123.45
            // < 128.
            int exponent2 = BitLength(numerator) - BitLength(denominator); if (exponent2 >= 0) { if (numerator < denominator << exponent2) exponent2--; } else if (numerator << -exponent2 < denominator) exponent2--;
            if (exponent2 > 1023) return FromBits(sign | 0x7ff0000000000000UL);
            // Subnormals count in units of 2^-1074, so the rounded quotient is already the bit
            // pattern; rounding up to 2^52 lands exactly on the smallest normal.
            if (exponent2 < -1022) { var subnormal = Round(numerator << 1074, denominator, discarded); return FromBits(sign | (ulong)subnormal); }
            // Scaling by 2^(52-exponent2) puts the rounded significand in [2^52, 2^53].
            int binaryScale = 52 - exponent2; BigInteger result = binaryScale >= 0 ? Round(numerator << binaryScale, denominator, discarded) : Round(numerator, denominator << -binaryScale, discarded);
            // Rounding up can reach 2^53; halving it and raising the exponent keeps the value and
            // may overflow to infinity.
            if (result == BigInteger.One << 53) { result >>= 1; exponent2++; if (exponent2 > 1023) return FromBits(sign | 0x7ff0000000000000UL); }
            // The biased exponent goes in bits 52-62, and the mask removes the implicit leading
            // bit.
            return FromBits(sign | ((ulong)(exponent2 + 1023) << 52) | ((ulong)result & FractionMask));
            void Append(char digit)
            {
                // Leading zeros are not counted, but every later zero counts toward significant.
                if (!sawNonzero && digit == '0') return; sawNonzero = true; significant++;
                if (digits.Length < MaximumSignificantDigits) digits.Append(digit); else if (digit != '0') discarded = true;
            }
        }
        private static bool InRange(BigInteger candidate, int scale, BigInteger lower, BigInteger upper, bool inclusive)
        {
            if (candidate <= 0) return false;
            BigInteger value; if (scale >= 0) value = candidate * Pow10(scale) << 1075; else { value = candidate << 1075; lower *= Pow10(-scale); upper *= Pow10(-scale); }
            return (value > lower || inclusive && value == lower) && (value < upper || inclusive && value == upper);
        }
        private static BigInteger Units(ulong bits) { int exponent = (int)(bits >> 52); ulong fraction = bits & FractionMask; return exponent == 0 ? new BigInteger(fraction) : new BigInteger(0x10000000000000UL | fraction) << (exponent - 1); }
        /// <summary>
        /// Rounds to nearest with ties to even; when nonzero digits were discarded, an apparent
        /// exact tie is really above half, so it rounds up.
        /// </summary>
        private static BigInteger Round(BigInteger numerator, BigInteger denominator, bool discardedNonzero)
        {
            BigInteger quotient = BigInteger.DivRem(numerator, denominator, out BigInteger remainder); int comparison = (2 * remainder).CompareTo(denominator);
            if (comparison > 0 || comparison == 0 && (discardedNonzero || !quotient.IsEven)) quotient++;
            return quotient;
        }
        /// <summary>
        /// The byte array is little-endian; high zero bytes are trimmed before counting the top
        /// byte's bits: 12345 = 0x3039 gives 8 + 6 = 14, and zero gives 0.
        /// </summary>
        private static int BitLength(BigInteger number)
        {
            byte[] bytes = number.ToByteArray(); int index = bytes.Length - 1; while (index > 0 && bytes[index] == 0) index--;
            byte most = bytes[index]; int bits = index * 8; while (most != 0) { most >>= 1; bits++; } return bits;
        }
        private static double FromBits(ulong bits) => BitConverter.Int64BitsToDouble(unchecked((long)bits));
    }
    /// <summary>
    /// Stores the start offset of each line so reader positions can be mapped back to offsets in
    /// the text.
    /// </summary>
    private sealed class Locations
    {
        private readonly string text; private readonly List<int> starts = new() { 0 };
        /// <summary>
        /// "\r\n", a lone "\r" and a lone "\n" each end one line, matching how the reader counts
        /// lines.
        /// </summary>
        public Locations(string text)
        { this.text = text; for (int i = 0; i < text.Length; i++) { if (text[i] == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') i++; starts.Add(i + 1); } else if (text[i] == '\n') starts.Add(i + 1); } }
        /// <summary>
        /// LineNumber is 1-based and LinePosition is measured from the line start to the end of the
        /// current token.
        /// </summary>
        public int End(JsonTextReader reader) { int line = reader.LineNumber - 1; if (line < 0 || line >= starts.Count) throw new JsonReaderException("Invalid JSON token position."); int offset = starts[line] + reader.LinePosition; if (offset < starts[line] || offset > text.Length) throw new JsonReaderException("Invalid JSON token position."); return offset; }
        /// <summary>
        /// Walks back from the token's end to the nearest whitespace or structural character to
        /// recover the number exactly as written.
        /// </summary>
        public string Number(JsonTextReader reader) { int end = End(reader), start = end; while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && ",[]{}:/".IndexOf(text[start - 1]) < 0) start--; if (start == end) throw new JsonReaderException("Missing JSON number."); return text.Substring(start, end - start); }
    }
    /// <summary>
    /// Returns false only when the input ends before a non-comment token.
    /// </summary>
    private static bool ReadValue(JsonTextReader reader) { while (reader.Read()) if (reader.TokenType != JsonToken.Comment) return true; return false; }
    /// <summary>
    /// Date parsing is off so date-like strings stay strings and are written back unchanged.
    /// </summary>
    private static JsonTextReader Reader(string text) => new(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
    private static JsonTextWriter Writer(TextWriter text) => new(text) { Formatting = Formatting.None, Culture = CultureInfo.InvariantCulture };
    internal static string SerializeDefinition(JObject root, NpcDefinitionPolicy policy)
    {
        using var buffer = new StringWriter(CultureInfo.InvariantCulture); using var writer = Writer(buffer);
        writer.WriteStartObject(); foreach (var property in root.Properties())
        {
            writer.WritePropertyName(property.Name);
            // Root properties keep their order; the policy object is rebuilt from the policy
            // argument alone as seven numbers in fixed order, so other fields in the source policy
            // are not written.
            if (property.Name == "constructionModules") ConstructionModuleCatalog.WriteCanonical(property.Value, writer);
            else if (property.Name == "policy") { writer.WriteStartObject(); WriteNumber(writer, "hungryThreshold", policy.HungryThreshold); WriteNumber(writer, "tiredThreshold", policy.TiredThreshold); WriteNumber(writer, "lonelyThreshold", policy.LonelyThreshold); WriteNumber(writer, "dayStartHour", policy.DayStartHour); WriteNumber(writer, "nightStartHour", policy.NightStartHour); WriteNumber(writer, "workStartHour", policy.WorkStartHour); WriteNumber(writer, "workEndHour", policy.WorkEndHour); writer.WriteEndObject(); }
            else property.Value.WriteTo(writer);
        }
        writer.WriteEndObject(); writer.Flush(); return buffer.ToString();
    }
    /// <summary>
    /// The number is written raw as the text Format returns, so the writer applies no formatting of
    /// its own.
    /// </summary>
    private static void WriteNumber(JsonWriter writer, string name, double value) { writer.WritePropertyName(name); writer.WriteRawValue(PortableSchema3NumberV1.Format(value)); }
}

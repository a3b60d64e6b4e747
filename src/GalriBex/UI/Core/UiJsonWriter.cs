/*
 * Builds compact JSON text in one StringBuilder through chained calls. A single _needsComma flag
 * decides whether the next item gets a leading comma: opening a container or writing a name clears
 * it, and closing a container or writing a value sets it. The writer doesn't track nesting, so
 * callers must pair each Begin with its End and put a Name before every value inside an object.
 * ToString returns the text written so far.
 */
using System.Globalization;
using System.Text;

namespace GalriBex.UI.Core
{
    public sealed class UiJsonWriter
    {
        private readonly StringBuilder _builder = new StringBuilder(4096);
        private bool _needsComma;

        public UiJsonWriter BeginObject() { Separate(); _builder.Append('{'); _needsComma = false; return this; }
        /// <summary>
        /// End calls skip Separate, so no comma is written before a closing bracket even after a
        /// value.
        /// </summary>
        public UiJsonWriter EndObject() { _builder.Append('}'); _needsComma = true; return this; }
        public UiJsonWriter BeginArray() { Separate(); _builder.Append('['); _needsComma = false; return this; }
        public UiJsonWriter EndArray() { _builder.Append(']'); _needsComma = true; return this; }

        public UiJsonWriter Name(string name)
        {
            Separate();
            WriteString(name);
            _builder.Append(':');
            // Clearing the flag keeps the value that follows the colon from getting a comma.
            _needsComma = false;
            return this;
        }

        public UiJsonWriter Value(string value)
        {
            Separate();
            // A null string is written as the bare literal null, not as an empty string.
            if (value == null) _builder.Append("null");
            else WriteString(value);
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Value(bool value)
        {
            Separate();
            _builder.Append(value ? "true" : "false");
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Value(int value)
        {
            Separate();
            _builder.Append(value.ToString(CultureInfo.InvariantCulture));
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Value(long value)
        {
            Separate();
            _builder.Append(value.ToString(CultureInfo.InvariantCulture));
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Value(ulong value)
        {
            Separate();
            _builder.Append(value.ToString(CultureInfo.InvariantCulture));
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Value(float value)
        {
            Separate();
            // NaN and infinities have no JSON form, so they are written as 0.
            if (float.IsNaN(value) || float.IsInfinity(value)) _builder.Append('0');
            else _builder.Append(value.ToString("0.####", CultureInfo.InvariantCulture));
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Null()
        {
            Separate();
            _builder.Append("null");
            _needsComma = true;
            return this;
        }

        public UiJsonWriter Property(string name, string value) => Name(name).Value(value);
        public UiJsonWriter Property(string name, bool value) => Name(name).Value(value);
        public UiJsonWriter Property(string name, int value) => Name(name).Value(value);
        public UiJsonWriter Property(string name, ulong value) => Name(name).Value(value);
        public UiJsonWriter Property(string name, float value) => Name(name).Value(value);
        /// <summary>
        /// A vector becomes a nested object such as {"x":1.5,"y":0}, with both parts going through
        /// the float overload and its rounding.
        /// </summary>
        public UiJsonWriter Property(string name, UiVector2 value) => Name(name).BeginObject().Property("x", value.X).Property("y", value.Y).EndObject();
        /// <summary>
        /// A color is written as the string returned by ToHex, not as components.
        /// </summary>
        public UiJsonWriter Property(string name, UiColor value) => Name(name).Value(value.ToHex());

        private void Separate()
        {
            if (_needsComma) _builder.Append(',');
        }

        private void WriteString(string value)
        {
            _builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': _builder.Append("\\\""); break;
                    case '\\': _builder.Append("\\\\"); break;
                    case '\n': _builder.Append("\\n"); break;
                    case '\r': _builder.Append("\\r"); break;
                    case '\t': _builder.Append("\\t"); break;
                    case '\b': _builder.Append("\\b"); break;
                    case '\f': _builder.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') _builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else _builder.Append(c);
                        break;
                }
            }
            _builder.Append('"');
        }

        public override string ToString() => _builder.ToString();
    }
}

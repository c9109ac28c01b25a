// Stand-in for DevExpress.XamarinForms.Core.Filtering (not served by the package registry): only the members this app uses.
// Criteria text: [Field] == value, [Field] != value, Contains([Field], 'text'), terms joined by AND / OR, parentheses;
// values are 'strings' ('' escapes a quote), numbers, TRUE, FALSE, NULL and ? (taken from the parameters in order).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DevExpress.XamarinForms.Core;

namespace DevExpress.XamarinForms.Core.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>Parses criteria text; null when the text is empty or not valid criteria.</summary>
        public static CriteriaOperator TryParse(string criteria, params object[] parameters)
        {
            if (string.IsNullOrWhiteSpace(criteria))
                return null;
            try
            {
                return new CriteriaParser(criteria, parameters).Parse();
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>Both criteria together; a null side is dropped.</summary>
        public static CriteriaOperator And(CriteriaOperator left, CriteriaOperator right) =>
            left == null ? right : right == null ? left : new GroupOperator(true, left, right);

        public static string ToString(CriteriaOperator criteria) => criteria?.ToString();

        /// <summary>The criterion's value for a row; rows are read by field name.</summary>
        internal abstract object Evaluate(object row);

        internal bool Fits(object row) => Evaluate(row) is true;
    }

    internal sealed class GroupOperator : CriteriaOperator
    {
        readonly bool isAnd;
        readonly CriteriaOperator left, right;

        public GroupOperator(bool isAnd, CriteriaOperator left, CriteriaOperator right)
        {
            this.isAnd = isAnd;
            this.left = left;
            this.right = right;
        }

        internal override object Evaluate(object row) =>
            isAnd ? left.Fits(row) && right.Fits(row) : left.Fits(row) || right.Fits(row);

        public override string ToString() => $"({left} {(isAnd ? "And" : "Or")} {right})";
    }

    internal sealed class BinaryOperator : CriteriaOperator
    {
        readonly bool equal;
        readonly CriteriaOperator left, right;

        public BinaryOperator(bool equal, CriteriaOperator left, CriteriaOperator right)
        {
            this.equal = equal;
            this.left = left;
            this.right = right;
        }

        internal override object Evaluate(object row) => Same(left.Evaluate(row), right.Evaluate(row)) == equal;

        static bool Same(object a, object b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
            return a.Equals(b);
        }

        static bool IsNumber(object value)
        {
            var code = Type.GetTypeCode(value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        public override string ToString() => $"{left} {(equal ? "=" : "<>")} {right}";
    }

    internal sealed class ContainsOperator : CriteriaOperator
    {
        readonly CriteriaOperator text, part;

        public ContainsOperator(CriteriaOperator text, CriteriaOperator part)
        {
            this.text = text;
            this.part = part;
        }

        internal override object Evaluate(object row)
        {
            string value = text.Evaluate(row)?.ToString(), search = part.Evaluate(row)?.ToString();
            return value != null && search != null && value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public override string ToString() => $"Contains({text}, {part})";
    }

    internal sealed class OperandProperty : CriteriaOperator
    {
        readonly string name;

        public OperandProperty(string name) => this.name = name;

        internal override object Evaluate(object row) => FieldValue.Get(row, name);

        public override string ToString() => $"[{name}]";
    }

    internal sealed class OperandValue : CriteriaOperator
    {
        readonly object value;

        public OperandValue(object value) => this.value = value;

        internal override object Evaluate(object row) => value;

        public override string ToString() => value switch
        {
            null => "Null",
            bool b => b ? "True" : "False",
            string s => "'" + s.Replace("'", "''") + "'",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Recursive-descent parser; throws FormatException on bad text.</summary>
    internal sealed class CriteriaParser
    {
        // Token kinds: 'f' [field], 's' 'string', 'n' number, 'i' identifier, 'p' punctuation.
        readonly List<(char Kind, string Text)> tokens = new List<(char, string)>();
        readonly object[] parameters;
        int position, parameterIndex;

        public CriteriaParser(string text, object[] parameters)
        {
            this.parameters = parameters ?? new object[0];
            Tokenize(text);
        }

        public CriteriaOperator Parse()
        {
            var result = ParseOr();
            if (position != tokens.Count)
                throw new FormatException("Unexpected " + tokens[position].Text);
            return result;
        }

        CriteriaOperator ParseOr()
        {
            var left = ParseAnd();
            while (AcceptWord("OR") || Accept("||"))
                left = new GroupOperator(false, left, ParseAnd());
            return left;
        }

        CriteriaOperator ParseAnd()
        {
            var left = ParseComparison();
            while (AcceptWord("AND") || Accept("&&"))
                left = new GroupOperator(true, left, ParseComparison());
            return left;
        }

        CriteriaOperator ParseComparison()
        {
            var left = ParseOperand();
            if (Accept("==") || Accept("="))
                return new BinaryOperator(true, left, ParseOperand());
            if (Accept("!=") || Accept("<>"))
                return new BinaryOperator(false, left, ParseOperand());
            return left;
        }

        CriteriaOperator ParseOperand()
        {
            var (kind, text) = Next();
            switch (kind)
            {
                case 'f': return new OperandProperty(text);
                case 's': return new OperandValue(text);
                case 'n':
                    if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int i)) return new OperandValue(i);
                    if (decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal d)) return new OperandValue(d);
                    break;
                case 'p' when text == "(":
                    var inner = ParseOr();
                    Expect(")");
                    return inner;
                case 'p' when text == "?":
                    if (parameterIndex >= parameters.Length) throw new FormatException("Missing parameter");
                    return new OperandValue(parameters[parameterIndex++]);
                case 'i':
                    switch (text.ToUpperInvariant())
                    {
                        case "TRUE": return new OperandValue(true);
                        case "FALSE": return new OperandValue(false);
                        case "NULL": return new OperandValue(null);
                        case "CONTAINS":
                            Expect("(");
                            var value = ParseOr();
                            Expect(",");
                            var part = ParseOr();
                            Expect(")");
                            return new ContainsOperator(value, part);
                    }
                    break;
            }
            throw new FormatException("Unexpected " + text);
        }

        (char Kind, string Text) Next() =>
            position < tokens.Count ? tokens[position++] : throw new FormatException("Unexpected end of criteria");

        bool Accept(string punctuation)
        {
            if (position < tokens.Count && tokens[position].Kind == 'p' && tokens[position].Text == punctuation)
            {
                position++;
                return true;
            }
            return false;
        }

        bool AcceptWord(string word)
        {
            if (position < tokens.Count && tokens[position].Kind == 'i' && string.Equals(tokens[position].Text, word, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        void Expect(string punctuation)
        {
            if (!Accept(punctuation))
                throw new FormatException("Expected " + punctuation);
        }

        /// <summary>
        /// The tokenizer has no minus sign, comparison operators such as &lt; or &gt;, or date
        /// literals, so "[Count] = -1" throws FormatException, which TryParse turns into null;
        /// DevExpress criteria syntax accepts negative numbers, these operators and #date# values.
        /// </summary>
        void Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[')
                {
                    int end = s.IndexOf(']', i);
                    if (end < 0) throw new FormatException("Unclosed [");
                    tokens.Add(('f', s.Substring(i + 1, end - i - 1).Trim()));
                    i = end + 1;
                }
                else if (c == '\'')
                {
                    var text = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) throw new FormatException("Unclosed string");
                        if (s[i] == '\'')
                        {
                            if (i + 1 < s.Length && s[i + 1] == '\'') i++;
                            else break;
                        }
                        text.Append(s[i]);
                    }
                    tokens.Add(('s', text.ToString()));
                    i++;
                }
                else if (char.IsDigit(c) || char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
                    tokens.Add((char.IsDigit(c) ? 'n' : 'i', s.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                    if (two == "==" || two == "!=" || two == "<>" || two == "&&" || two == "||")
                    {
                        tokens.Add(('p', two));
                        i += 2;
                    }
                    else if ("()=,?".IndexOf(c) >= 0)
                    {
                        tokens.Add(('p', c.ToString()));
                        i++;
                    }
                    else
                    {
                        throw new FormatException("Unexpected " + c);
                    }
                }
            }
        }
    }
}

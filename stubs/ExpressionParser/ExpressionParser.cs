// Stand-in for B83.ExpressionParser, the third-party Unity script library that evaluates arithmetic
// expressions (no package registry serves it): a small working replacement with only what the game
// calls. It reads numbers, named parameters ("x", "{Player.hunger}"), + - * / % ^, unary minus and
// parentheses; an Expression is computed again from its parameters each time its Value is read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace B83.ExpressionParser
{
    /// <summary>
    /// A number whose value can be read and changed.
    /// </summary>
    public class Number
    {
        /// <summary>
        /// The number's value
        /// </summary>
        public double Value { get; set; }
    }

    /// <summary>
    /// A named value of an expression (0 until set).
    /// </summary>
    public class Parameter : Number
    {
    }

    /// <summary>
    /// A parsed expression.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// The parameters found in the expression, by name
        /// </summary>
        public Dictionary<string, Parameter> Parameters = new Dictionary<string, Parameter>();

        internal Func<double> root;

        /// <summary>
        /// The expression's value with the current parameter values
        /// </summary>
        public double Value
        {
            get { return root(); }
        }
    }

    /// <summary>
    /// Parses arithmetic expressions.
    /// Grammar: sum = product (("+" | "-") product)*; product = unary (("*" | "/" | "%") unary)*;
    /// unary = ("-" | "+") unary | power; power = primary ("^" unary)?; primary = number | name | "(" sum ")".
    /// </summary>
    public class ExpressionParser
    {
        private string text;
        private int pos;
        private Expression expression;

        /// <summary>
        /// Parses an expression.
        /// </summary>
        /// <returns>The expression, to read its Value.</returns>
        /// <param name="expressionText">The expression text, eg. "({Player.hunger} + 10) * 2".</param>
        public Expression EvaluateExpression(string expressionText)
        {
            text = expressionText ?? "";
            pos = 0;
            expression = new Expression();
            Func<double> root = ParseSum();
            SkipSpaces();
            if (pos < text.Length)
                throw new FormatException("Unexpected '" + text[pos] + "' at " + pos + " in \"" + text + "\"");
            expression.root = root;
            return expression;
        }

        private Func<double> ParseSum()
        {
            Func<double> left = ParseProduct();
            while (true)
            {
                char op = Peek();
                if (op != '+' && op != '-')
                    return left;
                pos++;
                Func<double> a = left, b = ParseProduct();
                left = op == '+' ? (Func<double>)(() => a() + b()) : () => a() - b();
            }
        }

        private Func<double> ParseProduct()
        {
            Func<double> left = ParseUnary();
            while (true)
            {
                char op = Peek();
                if (op != '*' && op != '/' && op != '%')
                    return left;
                pos++;
                Func<double> a = left, b = ParseUnary();
                if (op == '*')
                    left = () => a() * b();
                else if (op == '/')
                    left = () => a() / b();
                else
                    left = () => a() % b();
            }
        }

        private Func<double> ParseUnary()
        {
            char op = Peek();
            if (op == '-')
            {
                pos++;
                Func<double> a = ParseUnary();
                return () => -a();
            }
            if (op == '+')
            {
                pos++;
                return ParseUnary();
            }
            return ParsePower();
        }

        private Func<double> ParsePower()
        {
            Func<double> left = ParsePrimary();
            if (Peek() != '^')
                return left;
            pos++;
            Func<double> right = ParseUnary();
            return () => Math.Pow(left(), right());
        }

        private Func<double> ParsePrimary()
        {
            char c = Peek();
            if (c == '(')
            {
                pos++;
                Func<double> inner = ParseSum();
                if (Peek() != ')')
                    throw new FormatException("Missing ')' at " + pos + " in \"" + text + "\"");
                pos++;
                return inner;
            }
            if (char.IsDigit(c) || c == '.')
                return ParseNumber();
            if (c == '{' || char.IsLetter(c) || c == '_')
                return ParseParameter();
            throw new FormatException((pos < text.Length ? "Unexpected '" + c + "'" : "Unexpected end") + " at " + pos + " in \"" + text + "\"");
        }

        /// <summary>
        /// Digits with a decimal part ("." or "," between digits, as a culture may write it) and an
        /// exponent ("1E-05").
        /// </summary>
        private Func<double> ParseNumber()
        {
            StringBuilder number = new StringBuilder();
            while (pos < text.Length)
            {
                char c = text[pos];
                if (char.IsDigit(c) || c == '.')
                    number.Append(c);
                else if (c == ',' && number.Length > 0 && pos + 1 < text.Length && char.IsDigit(text[pos + 1]))
                    number.Append('.');
                else if ((c == 'e' || c == 'E') && number.Length > 0 && pos + 1 < text.Length
                    && (char.IsDigit(text[pos + 1]) || ((text[pos + 1] == '-' || text[pos + 1] == '+') && pos + 2 < text.Length && char.IsDigit(text[pos + 2]))))
                {
                    number.Append(c).Append(text[pos + 1]);
                    pos++;
                }
                else
                    break;
                pos++;
            }
            double value;
            if (!double.TryParse(number.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Bad number \"" + number + "\" in \"" + text + "\"");
            return () => value;
        }

        /// <summary>
        /// A name in braces ("{Player.hunger}") or a word of letters, digits, "_" and ".".
        /// </summary>
        private Func<double> ParseParameter()
        {
            int start = pos;
            if (text[pos] == '{')
            {
                int end = text.IndexOf('}', pos);
                if (end < 0)
                    throw new FormatException("Missing '}' at " + pos + " in \"" + text + "\"");
                pos = end + 1;
            }
            else
            {
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.'))
                    pos++;
            }
            string name = text.Substring(start, pos - start);
            Parameter parameter;
            if (!expression.Parameters.TryGetValue(name, out parameter))
            {
                parameter = new Parameter();
                expression.Parameters[name] = parameter;
            }
            return () => parameter.Value;
        }

        /// <summary>
        /// The next character after spaces, or '\0' at the end.
        /// </summary>
        private char Peek()
        {
            SkipSpaces();
            return pos < text.Length ? text[pos] : '\0';
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }
    }
}

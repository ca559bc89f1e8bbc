/*
 * Compiles a text formula once into a tree of nodes, then evaluates that tree against an
 * IFormulaContext. The context supplies identifier values and the results of functions that are
 * not built in. Parse runs a recursive-descent Parser whose levels, loosest first, are ternary,
 * ||, &&, comparison, additive, multiplicative, unary and primary. Evaluation treats any nonzero
 * value as true, and logic and comparison operators return 1 or 0. Blank text gives the shared
 * Zero formula, and malformed text throws InvalidDataException that reports the position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Small expression language:
    /// identifiers, numbers, parentheses, comparison, booleans, ternary and function calls.
    /// </summary>
    public sealed class Formula
    {
        private enum NodeKind { Number, Identifier, Call, Unary, Binary, Ternary }
        /// <summary>
        /// One node class serves every kind: Value is read only for Number, Name for Identifier and
        /// Call, and Op for Unary and Binary, while Children holds the operands in source order.
        /// </summary>
        private sealed class Node
        {
            public NodeKind Kind;
            public double Value;
            public string Name = "";
            public string Op = "";
            public Node[] Children = Array.Empty<Node>();
        }

        /// <summary>
        /// The node's Value keeps its default of 0, so Zero evaluates to 0 without consulting the
        /// context.
        /// </summary>
        public static readonly Formula Zero = new Formula("0", new Node { Kind = NodeKind.Number });
        private readonly Node root;

        private Formula(string text, Node root)
        {
            Text = text;
            this.root = root;
        }

        public string Text { get; }
        public static Formula Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Zero;
            var parser = new Parser(text);
            var node = parser.ParseExpression();
            // Without this check, trailing text would be silently dropped; for example "1 2" would
            // parse as 1.
            parser.ExpectEnd();
            return new Formula(text, node);
        }

        public double Evaluate(IFormulaContext context) => Eval(root, context);
        public override string ToString() => Text;

        private static double Eval(Node n, IFormulaContext ctx)
        {
            switch (n.Kind)
            {
                case NodeKind.Number: return n.Value;
                case NodeKind.Identifier: return ctx.Identifier(n.Name);
                case NodeKind.Unary:
                    {
                        var value = Eval(n.Children[0], ctx);
                        // "!" maps 0 to 1 and any nonzero value to 0; the only other unary
                        // operator the parser builds is "-".
                        return n.Op == "!" ? (value == 0 ? 1 : 0) : -value;
                    }
                case NodeKind.Ternary:
                    // Only the chosen branch is evaluated, so the context is never queried for the
                    // other branch.
                    return Eval(n.Children[0], ctx) != 0 ? Eval(n.Children[1], ctx) : Eval(n.Children[2], ctx);
                case NodeKind.Binary:
                    // These short-circuit: when the left side decides the result, the right side
                    // and any identifiers or calls in it are not evaluated.
                    if (n.Op == "&&") return Eval(n.Children[0], ctx) != 0 && Eval(n.Children[1], ctx) != 0 ? 1 : 0;
                    if (n.Op == "||") return Eval(n.Children[0], ctx) != 0 || Eval(n.Children[1], ctx) != 0 ? 1 : 0;
                    var a = Eval(n.Children[0], ctx); var b = Eval(n.Children[1], ctx);
                    switch (n.Op)
                    {
                        case "+": return a + b;
                        case "-": return a - b;
                        case "*": return a * b;
                        // Dividing by zero yields 0 instead of infinity or NaN.
                        case "/": return b == 0 ? 0 : a / b;
                        case "<": return a < b ? 1 : 0;
                        case "<=": return a <= b ? 1 : 0;
                        case ">": return a > b ? 1 : 0;
                        case ">=": return a >= b ? 1 : 0;
                        // Equality uses a 1e-9 tolerance, so 0.1+0.2 == 0.3 evaluates to 1.
                        case "==": return Math.Abs(a - b) < 1e-9 ? 1 : 0;
                        case "!=": return Math.Abs(a - b) >= 1e-9 ? 1 : 0;
                        default: throw new InvalidOperationException("Unknown operator " + n.Op);
                    }
                case NodeKind.Call:
                    return Call(n, ctx);
            }
            return 0;
        }

        private static double Call(Node n, IFormulaContext ctx)
        {
            // Built-in names match case-insensitively, but the default branch passes the name
            // exactly as written.
            switch (n.Name.ToLowerInvariant())
            {
                case "sum":
                    {
                        double total = 0;
                        foreach (var child in n.Children) total += Eval(child, ctx);
                        return total;
                    }
                case "min":
                    {
                        double result = double.MaxValue;
                        foreach (var child in n.Children) result = Math.Min(result, Eval(child, ctx));
                        // An empty argument list returns 0 rather than double.MaxValue; max does
                        // the same for double.MinValue.
                        return n.Children.Length == 0 ? 0 : result;
                    }
                case "max":
                    {
                        double result = double.MinValue;
                        foreach (var child in n.Children) result = Math.Max(result, Eval(child, ctx));
                        return n.Children.Length == 0 ? 0 : result;
                    }
                case "ceil":
                    // Only the first argument is evaluated; any others are ignored.
                    return n.Children.Length == 0 ? 0 : Math.Ceiling(Eval(n.Children[0], ctx));
                case "floor":
                    return n.Children.Length == 0 ? 0 : Math.Floor(Eval(n.Children[0], ctx));
                case "abs":
                    return n.Children.Length == 0 ? 0 : Math.Abs(Eval(n.Children[0], ctx));
                default:
                    {
                        // Only the first argument is forwarded, and only as a name when it is a
                        // bare identifier: have(wood) passes "wood", while have(2) or have(a+b)
                        // passes an empty string. No argument is evaluated here, and a null result
                        // becomes 0.
                        var resource = n.Children.Length > 0 && n.Children[0].Kind == NodeKind.Identifier ? n.Children[0].Name : "";
                        return ctx.Function(n.Name, resource) ?? 0;
                    }
            }
        }

        private sealed class Parser
        {
            private readonly string text;
            private int pos;
            public Parser(string text) => this.text = text;
            public void ExpectEnd()
            {
                SkipSpace();
                if (pos != text.Length) throw Error("unexpected '" + text.Substring(pos) + "'");
            }
            /// <summary>
            /// The branches recurse into ParseExpression, so a ? b : c ? d : e groups as a ? b : (c
            /// ? d : e).
            /// </summary>
            public Node ParseExpression()
            {
                var condition = ParseOr();
                if (!Accept("?")) return condition;
                var when = ParseExpression();
                if (!Accept(":")) throw Error("expected ':'");
                var otherwise = ParseExpression();
                return new Node { Kind = NodeKind.Ternary, Children = new[] { condition, when, otherwise } };
            }
            /// <summary>
            /// Both loops build left-nested trees, which keeps evaluation order left to right for
            /// short-circuiting.
            /// </summary>
            private Node ParseOr() { var left = ParseAnd(); while (Accept("||")) left = Binary("||", left, ParseAnd()); return left; }
            private Node ParseAnd() { var left = ParseComparison(); while (Accept("&&")) left = Binary("&&", left, ParseComparison()); return left; }
            private Node ParseComparison()
            {
                var left = ParseAdditive();
                // Two-character operators are tried first so that "<=" is not read as "<" followed
                // by "=". Only one comparison is consumed, so in "a < b < c" the trailing "< c" is
                // left for the caller.
                foreach (var op in new[] { "<=", ">=", "==", "!=", "<", ">" })
                    if (Accept(op)) return Binary(op, left, ParseAdditive());
                return left;
            }
            private Node ParseAdditive()
            {
                var left = ParseMultiplicative();
                while (true)
                {
                    // Looping makes the operators left-associative: 5-2-1 becomes (5-2)-1, which
                    // is 2.
                    if (Accept("+")) left = Binary("+", left, ParseMultiplicative());
                    else if (Accept("-")) left = Binary("-", left, ParseMultiplicative());
                    else return left;
                }
            }
            private Node ParseMultiplicative()
            {
                var left = ParseUnary();
                while (true)
                {
                    if (Accept("*")) left = Binary("*", left, ParseUnary());
                    else if (Accept("/")) left = Binary("/", left, ParseUnary());
                    else return left;
                }
            }
            private Node ParseUnary()
            {
                SkipSpace();
                // A '!' directly followed by '=' is not taken as negation.
                if (pos < text.Length && text[pos] == '!' && (pos + 1 >= text.Length || text[pos + 1] != '='))
                {
                    pos++;
                    return new Node { Kind = NodeKind.Unary, Op = "!", Children = new[] { ParseUnary() } };
                }
                // Unary minus binds tighter than * and /, so -2*3 parses as (-2)*3, and "--x"
                // negates twice.
                if (Accept("-")) return new Node { Kind = NodeKind.Unary, Op = "-", Children = new[] { ParseUnary() } };
                return ParsePrimary();
            }
            private Node ParsePrimary()
            {
                SkipSpace();
                if (pos >= text.Length) throw Error("unexpected end");
                var c = text[pos];
                if (c == '(')
                {
                    pos++; var inner = ParseExpression();
                    if (!Accept(")")) throw Error("expected ')'");
                    return inner;
                }
                if (char.IsDigit(c) || c == '.')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    return new Node { Kind = NodeKind.Number, Value = double.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture) };
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                    var ident = text.Substring(start, pos - start);
                    // true and false are matched case-insensitively and become constants, so
                    // neither can name an identifier or a function.
                    if (string.Equals(ident, "true", StringComparison.OrdinalIgnoreCase)) return new Node { Kind = NodeKind.Number, Value = 1 };
                    if (string.Equals(ident, "false", StringComparison.OrdinalIgnoreCase)) return new Node { Kind = NodeKind.Number, Value = 0 };
                    // Accept skips whitespace, so "sum (a, b)" is still a call.
                    if (Accept("("))
                    {
                        var args = new List<Node>();
                        // "f()" produces a call with zero children, which the built-ins treat as
                        // 0.
                        if (!Accept(")"))
                        {
                            do { args.Add(ParseExpression()); } while (Accept(","));
                            if (!Accept(")")) throw Error("expected ')'");
                        }
                        return new Node { Kind = NodeKind.Call, Name = ident, Children = args.ToArray() };
                    }
                    return new Node { Kind = NodeKind.Identifier, Name = ident };
                }
                throw Error("unexpected '" + c + "'");
            }
            private static Node Binary(string op, Node left, Node right) => new Node { Kind = NodeKind.Binary, Op = op, Children = new[] { left, right } };
            private bool Accept(string token)
            {
                SkipSpace();
                // This is an exact ordinal prefix match with no word-boundary check; near the end
                // of the text the comparison fails when fewer characters remain than the token
                // needs.
                if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0) return false;
                pos += token.Length; return true;
            }
            private void SkipSpace() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
            /// <summary>
            /// The message includes the full formula text and the current position, which may have
            /// moved past any skipped whitespace.
            /// </summary>
            private System.IO.InvalidDataException Error(string message) => new System.IO.InvalidDataException($"Formula '{text}' at {pos}: {message}.");
        }
    }
}

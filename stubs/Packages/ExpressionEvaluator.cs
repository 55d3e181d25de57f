// A small stand-in for the NuGet package ExpressionEvaluator (which no registry here serves).
// It holds only the members this project calls (ListManager.InsertItem.cs and ListManager.UpdateItem.cs),
// written from those callers: new CompiledExpression(text), RegisterDefaultTypes(),
// RegisterType(name, instance), Parse(), Compile(), Eval().
//
// The expressions it has to handle look like:
//   DateTime.Now()                      (a property, called with empty parentheses)
//   User.Id                             (a parameterless method, called without parentheses)
//   ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))
//
// Grammar (a small recursive-descent parser):
//   expression := primary member*
//   primary    := string ('...' or "...", backslash escapes) | number | true | false | null
//               | Name            (a registered instance, else a default static type)
//   member     := '.' Name [ '(' [ expression { ',' expression } ] ')' ]
// A member is resolved by reflection on the value so far (or on the static type):
//   without parentheses: a public property or field, else a public method with no parameters;
//   with parentheses: a public method with that many parameters, else (for "()") a property
//   or field. Among overloads with the right count, one whose parameters accept the
//   arguments as they are wins over one that needs a Convert.ChangeType.
// Unknown names, members that cannot be found and bad syntax throw exceptions; an exception
// thrown by a called method comes out as itself (not wrapped).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace ExpressionEvaluator
{
    /// <summary>
    /// Only literals and dotted member chains are parsed in this stub. An operator character such
    /// as + or = makes the tokenizer throw a FormatException, whereas the library evaluates C#
    /// expressions with operators.
    /// </summary>
    public class CompiledExpression
    {
        private static readonly Dictionary<string, Type> DefaultTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "DateTime", typeof(DateTime) },
            { "Math", typeof(Math) },
            { "Convert", typeof(Convert) },
            { "string", typeof(string) },
            { "String", typeof(string) },
            { "Guid", typeof(Guid) },
        };

        private readonly string _expression;
        private readonly Dictionary<string, object> _instances = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>(StringComparer.Ordinal);
        private Node _tree;

        public CompiledExpression(string expression)
        {
            _expression = expression;
        }

        public void RegisterDefaultTypes()
        {
            foreach (var pair in DefaultTypes)
            {
                _types[pair.Key] = pair.Value;
            }
        }

        public void RegisterType(string name, object instance)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            _instances[name] = instance;
        }

        public void Parse()
        {
            if (_expression == null) throw new InvalidOperationException("No expression to parse.");
            _tree = new Parser(_expression).ParseAll();
        }

        public void Compile()
        {
            if (_tree == null) Parse();
        }

        public object Eval()
        {
            if (_tree == null) Parse();
            return _tree.Evaluate(this);
        }

        // ---- name lookup ----------------------------------------------------------------

        private void Resolve(string name, out object instance, out Type staticType)
        {
            if (_instances.TryGetValue(name, out instance))
            {
                staticType = null;
                if (instance == null) throw new InvalidOperationException("'" + name + "' is registered as null.");
                return;
            }
            if (_types.TryGetValue(name, out staticType))
            {
                return;
            }
            throw new InvalidOperationException("Unknown name '" + name + "' in expression.");
        }

        // ---- syntax tree ----------------------------------------------------------------

        private abstract class Node
        {
            public abstract object Evaluate(CompiledExpression context);
        }

        private sealed class Literal : Node
        {
            private readonly object _value;

            public Literal(object value)
            {
                _value = value;
            }

            public override object Evaluate(CompiledExpression context)
            {
                return _value;
            }
        }

        private sealed class NameNode : Node
        {
            public readonly string Name;

            public NameNode(string name)
            {
                Name = name;
            }

            public override object Evaluate(CompiledExpression context)
            {
                object instance;
                Type staticType;
                context.Resolve(Name, out instance, out staticType);
                if (staticType != null) throw new InvalidOperationException("'" + Name + "' is a type, not a value.");
                return instance;
            }
        }

        private sealed class MemberNode : Node
        {
            private readonly Node _owner;
            private readonly string _name;
            private readonly List<Node> _arguments; // null: no parentheses

            public MemberNode(Node owner, string name, List<Node> arguments)
            {
                _owner = owner;
                _name = name;
                _arguments = arguments;
            }

            public override object Evaluate(CompiledExpression context)
            {
                object target;
                Type type;
                var ownerName = _owner as NameNode;
                if (ownerName != null)
                {
                    Type staticType;
                    context.Resolve(ownerName.Name, out target, out staticType);
                    type = staticType ?? target.GetType();
                }
                else
                {
                    target = _owner.Evaluate(context);
                    if (target == null) throw new NullReferenceException("Member '" + _name + "' accessed on null.");
                    type = target.GetType();
                }

                object[] args = null;
                if (_arguments != null)
                {
                    args = new object[_arguments.Count];
                    for (var i = 0; i < args.Length; i++)
                    {
                        args[i] = _arguments[i].Evaluate(context);
                    }
                }

                return Members.Access(type, target, _name, args);
            }
        }

        // ---- reflection -----------------------------------------------------------------

        private static class Members
        {
            // target == null means a static member of type.
            public static object Access(Type type, object target, string name, object[] args)
            {
                var flags = BindingFlags.Public | (target == null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
                var argCount = args == null ? 0 : args.Length;

                object value;
                if (args == null && TryReadValue(type, target, name, flags, out value))
                {
                    return value;
                }

                MethodInfo best = null;
                object[] bestArgs = null;
                var bestNeedsConversion = false;
                foreach (var method in type.GetMethods(flags))
                {
                    if (method.Name != name || method.IsGenericMethodDefinition) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length != argCount) continue;

                    bool needsConversion;
                    var converted = Match(parameters, args ?? new object[0], out needsConversion);
                    if (converted == null) continue;
                    if (best == null || (bestNeedsConversion && !needsConversion))
                    {
                        best = method;
                        bestArgs = converted;
                        bestNeedsConversion = needsConversion;
                    }
                }

                if (best != null)
                {
                    try
                    {
                        return best.Invoke(target, bestArgs);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        throw;
                    }
                }

                if (args != null && argCount == 0 && TryReadValue(type, target, name, flags, out value))
                {
                    return value;
                }

                throw new MissingMemberException(type.FullName, name);
            }

            private static bool TryReadValue(Type type, object target, string name, BindingFlags flags, out object value)
            {
                foreach (var property in type.GetProperties(flags))
                {
                    if (property.Name == name && property.GetIndexParameters().Length == 0 && property.GetGetMethod(false) != null)
                    {
                        try
                        {
                            value = property.GetValue(target, null);
                        }
                        catch (TargetInvocationException ex) when (ex.InnerException != null)
                        {
                            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                            throw;
                        }
                        return true;
                    }
                }

                var field = type.GetField(name, flags);
                if (field != null)
                {
                    value = field.GetValue(target);
                    return true;
                }

                value = null;
                return false;
            }

            // Returns the arguments fitted to the parameters, or null if they do not fit.
            private static object[] Match(ParameterInfo[] parameters, object[] args, out bool needsConversion)
            {
                needsConversion = false;
                var result = new object[args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    var parameterType = parameters[i].ParameterType;
                    if (parameterType.IsByRef || parameterType.IsPointer) return null;
                    var arg = args[i];

                    if (arg == null)
                    {
                        if (parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null) return null;
                        result[i] = null;
                        continue;
                    }

                    if (parameterType.IsInstanceOfType(arg))
                    {
                        result[i] = arg;
                        continue;
                    }

                    var underlying = Nullable.GetUnderlyingType(parameterType) ?? parameterType;
                    if (arg is IConvertible && (underlying.IsPrimitive || underlying == typeof(string) || underlying == typeof(decimal) || underlying == typeof(DateTime)))
                    {
                        try
                        {
                            result[i] = Convert.ChangeType(arg, underlying, CultureInfo.InvariantCulture);
                            needsConversion = true;
                            continue;
                        }
                        catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                        {
                            return null;
                        }
                    }

                    return null;
                }
                return result;
            }
        }

        // ---- tokenizer and parser -------------------------------------------------------

        private enum TokenKind { Name, String, Number, Dot, Comma, Open, Close, End }

        private struct Token
        {
            public TokenKind Kind;
            public string Text;
            public int Position;
        }

        private sealed class Parser
        {
            private readonly string _text;
            private readonly List<Token> _tokens = new List<Token>();
            private int _index;

            public Parser(string text)
            {
                _text = text;
                Tokenize();
            }

            public Node ParseAll()
            {
                var node = ParseExpression();
                if (Current.Kind != TokenKind.End) throw Error("Unexpected '" + Current.Text + "'");
                return node;
            }

            private Token Current
            {
                get { return _tokens[_index]; }
            }

            private Node ParseExpression()
            {
                var node = ParsePrimary();
                while (Current.Kind == TokenKind.Dot)
                {
                    _index++;
                    if (Current.Kind != TokenKind.Name) throw Error("Member name expected");
                    var name = Current.Text;
                    _index++;

                    List<Node> arguments = null;
                    if (Current.Kind == TokenKind.Open)
                    {
                        _index++;
                        arguments = new List<Node>();
                        if (Current.Kind != TokenKind.Close)
                        {
                            arguments.Add(ParseExpression());
                            while (Current.Kind == TokenKind.Comma)
                            {
                                _index++;
                                arguments.Add(ParseExpression());
                            }
                        }
                        if (Current.Kind != TokenKind.Close) throw Error("')' expected");
                        _index++;
                    }
                    node = new MemberNode(node, name, arguments);
                }
                return node;
            }

            private Node ParsePrimary()
            {
                var token = Current;
                switch (token.Kind)
                {
                    case TokenKind.String:
                        _index++;
                        return new Literal(token.Text);
                    case TokenKind.Number:
                        _index++;
                        return new Literal(ParseNumber(token.Text));
                    case TokenKind.Name:
                        _index++;
                        if (token.Text == "true") return new Literal(true);
                        if (token.Text == "false") return new Literal(false);
                        if (token.Text == "null") return new Literal(null);
                        return new NameNode(token.Text);
                    default:
                        throw Error(token.Kind == TokenKind.End ? "Unexpected end of expression" : "Unexpected '" + token.Text + "'");
                }
            }

            private static object ParseNumber(string text)
            {
                if (text.IndexOf('.') >= 0) return double.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                int small;
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out small)) return small;
                return long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
            }

            private void Tokenize()
            {
                var i = 0;
                while (i < _text.Length)
                {
                    var c = _text[i];
                    var start = i;
                    if (char.IsWhiteSpace(c))
                    {
                        i++;
                    }
                    else if (char.IsLetter(c) || c == '_')
                    {
                        while (i < _text.Length && (char.IsLetterOrDigit(_text[i]) || _text[i] == '_')) i++;
                        Add(TokenKind.Name, _text.Substring(start, i - start), start);
                    }
                    else if (char.IsDigit(c))
                    {
                        while (i < _text.Length && char.IsDigit(_text[i])) i++;
                        if (i + 1 < _text.Length && _text[i] == '.' && char.IsDigit(_text[i + 1]))
                        {
                            i++;
                            while (i < _text.Length && char.IsDigit(_text[i])) i++;
                        }
                        Add(TokenKind.Number, _text.Substring(start, i - start), start);
                    }
                    else if (c == '\'' || c == '"')
                    {
                        i = ReadString(i);
                    }
                    else
                    {
                        switch (c)
                        {
                            case '.': Add(TokenKind.Dot, ".", start); break;
                            case ',': Add(TokenKind.Comma, ",", start); break;
                            case '(': Add(TokenKind.Open, "(", start); break;
                            case ')': Add(TokenKind.Close, ")", start); break;
                            default: throw new FormatException("Unexpected character '" + c + "' at position " + start + " in expression: " + _text);
                        }
                        i++;
                    }
                }
                Add(TokenKind.End, "", _text.Length);
            }

            // Reads a quoted string starting at the quote; returns the index after the closing quote.
            private int ReadString(int start)
            {
                var quote = _text[start];
                var value = new StringBuilder();
                var i = start + 1;
                while (i < _text.Length)
                {
                    var c = _text[i];
                    if (c == quote)
                    {
                        Add(TokenKind.String, value.ToString(), start);
                        return i + 1;
                    }
                    if (c == '\\' && i + 1 < _text.Length)
                    {
                        var next = _text[i + 1];
                        switch (next)
                        {
                            case 'n': value.Append('\n'); break;
                            case 't': value.Append('\t'); break;
                            case 'r': value.Append('\r'); break;
                            default: value.Append(next); break;
                        }
                        i += 2;
                        continue;
                    }
                    value.Append(c);
                    i++;
                }
                throw new FormatException("Unterminated string at position " + start + " in expression: " + _text);
            }

            private void Add(TokenKind kind, string text, int position)
            {
                _tokens.Add(new Token { Kind = kind, Text = text, Position = position });
            }

            private FormatException Error(string message)
            {
                return new FormatException(message + " at position " + Current.Position + " in expression: " + _text);
            }
        }
    }
}

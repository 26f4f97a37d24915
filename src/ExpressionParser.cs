/*
 * Parses an expression string into a tree of CompiledPredicate nodes and evaluates that tree on
 * demand. ExpressionParser.Parse drives a hand-written lexer, GetNextToken, and a
 * recursive-descent parser whose levels, from loosest to tightest, are Or/And, comparisons with In
 * and Like, + and -, * / %, unary operators, and operands. The Evaluate methods of the nodes
 * evaluate their children and use the parser's static helpers ToNumber, EvaluateComparison,
 * CompareValues and MatchesLike, so digit strings, bools and DBNull are coerced the same way
 * throughout. Identifiers are resolved while lexing through the virtual ResolveIdentifier and
 * evaluated through the virtual EvaluateIdentifier. Token supplies the shared, lazily built
 * operator and keyword tables, and truth is carried numerically as -1 for true and 0 for false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

/// <summary>
/// Unary operator node: Plus is unary plus, Minus is negation, and Not is logical
/// on a bool and bitwise on an integer.
/// </summary>
internal class UnaryExpression2 : CompiledPredicate
{
  /// <summary>
  /// For Not this is a whole comparison; for Plus and Minus it is a single operand.
  /// </summary>
  internal CompiledPredicate Operand;
  internal UnaryExpression2(Token token, CompiledPredicate operand)
  {
    OperatorToken = token;
    Operand = operand;
  }
  public override object Evaluate()
  {
    object result = Operand.Evaluate();

    // Plus and Minus always yield a double, and Not on a non-bool follows the -1/0 truth
    // convention: ~0 gives -1 and ~(-1) gives 0, so a numeric truth value is flipped.
    switch (OperatorToken.Type)
    {
      case TokenType.Plus:
        return Convert.ToDouble(result);
      case TokenType.Minus:
        return -Convert.ToDouble(result);
      case TokenType.Not:
        return result is bool ? (object)!((bool)result) : ~(global::System.Convert.ToInt32(result));
      default:
        throw new ArgumentException("Bad expression.");
    }
  }
}
/// <summary>
/// Binary operator node built at every precedence level of the parser. Both operands are evaluated
/// before the operator is looked at, so And and Or do not short-circuit.
/// </summary>
internal class BinaryExpression2 : CompiledPredicate
{
  internal CompiledPredicate Left, Right;

  internal BinaryExpression2(Token token, CompiledPredicate left, CompiledPredicate right)
  {
    OperatorToken = token;
    Left = left;
    Right = right;
  }
  public override object Evaluate()
  {
    // Comparisons and Like in this node are case-insensitive, and an expression has no way to ask
    // otherwise.
    bool ignoreCase = true;

    // evaluate both operands
    object result1 = Left.Evaluate();
    object result2 = Right.Evaluate();

    // operands may be arithmetic, in which case they must be converted to comparable values
    if (OperatorToken.Type != TokenType.Concat && OperatorToken.Type != TokenType.Like)
    {
      // Coercion is all-or-nothing: both operands are replaced only when both convert, so '10' > 9
      // compares 10.0 with 9.0, while '10' > 'abc' compares the two strings. Concat and Like skip
      // this step, so '007' Like '0*' still sees the leading zeros.
      var c1 = ExpressionParser.ToNumber(result1);
      var c2 = ExpressionParser.ToNumber(result2);
      if (c1 is double && c2 is double)
      {
        result1 = c1;
        result2 = c2;
      }
    }

    // apply operator
    switch (OperatorToken.Type)
    {
      // And and Or read their operands as the doubles produced above, where true is -1 and false
      // is 0, so a side counts as true when its integer part is negative; True And False gives -1
      // < 0 && 0 < 0, which is false.
      case TokenType.And:
        // 'And' logic: result1 And result2
        return (int)((double)result1) < 0 && (int)((double)result2) < 0;
      case TokenType.Or:
        // 'Or' logic: result1 Or result2
        return (int)((double)result1) < 0 || (int)((double)result2) < 0;
      case TokenType.Like:
        // perform 'like' comparison: [operand1] Like operand2
        return ExpressionParser.MatchesLike(result1, result2, ignoreCase);
      case TokenType.GreaterThan:
      case TokenType.LessThan:
      case TokenType.GreaterOrEqual:
      case TokenType.LessOrEqual:
      case TokenType.Equal:
      case TokenType.NotEqual:
        // apply various comparisons: result1 op result2
        return ExpressionParser.EvaluateComparison(OperatorToken.Type, result1, result2, ignoreCase);
      case TokenType.Plus:
        // sum: result1 + result2
        // support string concat (assume operator + means concat if operands are strings)
        if (result1 is string || result2 is string)
        {
          // Null sides become empty strings so Convert can call ToString on them.
          if (result1 == null) { result1 = string.Empty; }
          if (result2 == null) { result2 = string.Empty; }
          return Convert(result1) + Convert(result2);
        }
        else // regular addition
        {
          return ToDouble(result1) + ToDouble(result2);
        }
      case TokenType.Minus:
        // difference: result1 - result2
        return ToDouble(result1) - ToDouble(result2);
      case TokenType.Concat:
        // concatenate strings
        if (result1 == null) { result1 = string.Empty; }
        if (result2 == null) { result2 = string.Empty; }
        return Convert(result1) + Convert(result2);
      case TokenType.Multiply:
        // product: result1 * result2
        return ToDouble(result1) * ToDouble(result2);
      case TokenType.Divide:
        // quotient: result1 / result2
        return ToDouble(result1) / ToDouble(result2);
      case TokenType.Modulo:
        // modulus: result1 % result2
        return (double)(int)(ToDouble(result1) % ToDouble(result2));
      default:
        throw new ArgumentException("Bad expression.");
    }
  }
  /// <summary>
  /// Formats one operand for concatenation: a DateTime uses the current culture's short date
  /// pattern, and any other value uses its ToString.
  /// </summary>
  private string Convert(object value)
  {
    if (!(value is DateTime)) return value.ToString();
    return ((DateTime)value).ToShortDateString();
  }
}
/// <summary>
/// Node for built-in functions. Arguments holds parsed CompiledPredicate subtrees, and for
/// identifier chains also plain names and nested argument lists, which the accessors return
/// unevaluated.
/// </summary>
internal class CallExpression : CompiledPredicate
{
  internal IList<object> Arguments;
  internal CallExpression(Token token, IList<object> arguments)
  {
    OperatorToken = token;
    Arguments = arguments;
  }

  /// <summary>
  /// Used by derived nodes that set OperatorToken and Arguments themselves.
  /// </summary>
  internal CallExpression()
  {
  }
  /// <summary>
  /// Zero both when there was no argument list and when the parentheses were empty, because
  /// ParseArgumentList returns null in either case.
  /// </summary>
  public int ArgumentCount
  {
    get
    {
      if (Arguments != null)
      {
        return Arguments.Count;
      }
      return 0;
    }
  }
  /// <summary>
  /// Evaluates and numerically coerces the argument, so a digit-only string comes back as a double
  /// and null or DBNull comes back as null.
  /// </summary>
  public object GetArgument(int index)
  {
    return GetArgumentValue(index, true);
  }
  /// <summary>
  /// With tryEvaluate false the evaluated value keeps its original type; Iif and In rely on this.
  /// </summary>
  public object GetArgumentValue(int index, bool tryEvaluate)
  {
    object parm = Arguments[index];
    if (parm is CompiledPredicate)
    {
      parm = ((CompiledPredicate)parm).Evaluate();
      if (tryEvaluate)
      {
        parm = ExpressionParser.ToNumber(parm);
      }
    }
    return parm;
  }
  /// <summary>
  /// Gives the text of an argument without numeric coercion, so '007' stays '007'; null and DBNull
  /// give an empty string.
  /// </summary>
  public string GetString(int index)
  {
    object parm = Arguments[index];
    if (parm is CompiledPredicate)
    {
      parm = ((CompiledPredicate)parm).Evaluate();
    }
    if (parm == null || parm == DBNull.Value) return string.Empty;
    if (parm is string) return (string)parm;
    return parm.ToString();
  }
  /// <summary>
  /// A DateTime passes through unchanged; anything else is parsed from its text with the invariant
  /// culture.
  /// </summary>
  public DateTime GetDateTime(int index)
  {
    var value = GetArgument(index);
    if (value is DateTime) return (DateTime)value;
    return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Bools follow the -1/0 convention. Text is parsed with the invariant culture first, and only if
  /// that throws is the current culture tried, whose exception then propagates.
  /// </summary>
  public double GetDouble(int index)
  {
    var value = GetArgument(index);
    if (value is double) return (double)value;
    if (value is int) return (int)value;
    if (value is bool) return ((bool)value) ? -1d : 0;
    try
    {
      return double.Parse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
    }
    catch { }
    return double.Parse(value.ToString(), NumberStyles.Any);
  }
  /// <summary>
  /// Doubles truncate toward zero, so 2.9 gives 2; bools give -1 or 0.
  /// </summary>
  public int GetInt(int index)
  {
    var value = GetArgument(index);
    if (value is double) return (int)(double)value;
    if (value is int) return (int)value;
    if (value is bool) return ((bool)value) ? -1 : 0;
    return int.Parse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
  }
  public override object Evaluate()
  {
    switch (OperatorToken.Type)
    {
      case TokenType.Trim:
        return GetString(0).Trim();
      case TokenType.Len:
        return GetString(0).Length;
      case TokenType.IsNull:
        // Because GetArgument coerces, a DBNull first argument also counts as null, and a
        // digit-only string result comes back as a double.
        return GetArgument(0) == null ? GetArgument(1) : GetArgument(0);
      case TokenType.Convert:
        // The second argument is a type name such as 'System.Int32', resolved with Type.GetType;
        // the conversion uses the invariant culture.
        return global::System.Convert.ChangeType(GetArgument(0), global::System.Type.GetType(GetString(1)), CultureInfo.InvariantCulture);
      case TokenType.Iif:
        // The condition is read as an integer, so 0 or False selects the third argument and any
        // other value, including True (-1), selects the second. Only the selected branch is
        // evaluated, and it is not numerically coerced.
        return (GetInt(0) == 0) ? GetArgumentValue(2, false) : GetArgumentValue(1, false);
      case TokenType.Substring:
        // Start is 1-based and length is clipped to the text. Substring('hello', 2, 3) takes 3
        // characters from index 1, giving 'ell'; Substring('hello', 4, 10) clips the length to 2,
        // giving 'lo'. A start past the end yields null.
        var str = GetString(0);
        var index = GetInt(1) - 1;
        if (index >= str.Length) { return null; }
        var length = Math.Min(GetInt(2), str.Length - index);
        return str.Substring(index, length);
      default:
        throw new ArgumentException("Bad expression.");
    }
  }
}
/// <summary>
/// Node for a name resolved by the parser while lexing. Its token Value holds the resolved object,
/// and Arguments holds any dotted names or argument list parsed after it.
/// </summary>
internal class IdentifierExpression : CallExpression
{
  private ExpressionParser parser;
  public IdentifierExpression(ExpressionParser parser, Token token, IList<object> arguments)
  {
    this.parser = parser;
    OperatorToken = token;
    Arguments = arguments;
  }
  /// <summary>
  /// Goes through the parser's virtual EvaluateIdentifier on every evaluation; the base version
  /// calls ResolveValue.
  /// </summary>
  public override object Evaluate()
  {
    return parser.EvaluateIdentifier(this);
  }
  public object Name
  {
    get { return OperatorToken.Value; }
  }
  /// <summary>
  /// Strings and value types come back as they are. A reference object with no arguments is
  /// unwrapped through a public Value property, matched case-insensitively as instance or static,
  /// so a ValueHolder yields the object it wraps. Otherwise the object itself is returned.
  /// </summary>
  internal object ResolveValue()
  {
    var value = Name;

    // do not resolve strings and value types as objects
    if (value is string || value.GetType().IsValueType) return value;

    if (ArgumentCount == 0)
    {
      // expression is just a reference: use its Value property when it has one
      var flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;

      PropertyInfo valueProperty = value.GetType().GetProperty("Value", flags);
      if (valueProperty != null)
      {
        return valueProperty.GetValue(value, null);
      }
    }
    return value;
  }
}
/// <summary>
/// Node for x In (a, b, ...); operand is the left side and Arguments the parsed list.
/// </summary>
internal class InExpression : CallExpression
{
  private ExpressionParser parser;
  private CompiledPredicate operand;
  public InExpression(ExpressionParser parser, Token token, IList<object> arguments, CompiledPredicate operand)
  {
    this.parser = parser;
    OperatorToken = token;
    Arguments = arguments;
    this.operand = operand;
  }
  public override object Evaluate()
  {
    // The left side is evaluated once, and its numeric form is reused for every list item.
    var value = operand.Evaluate();
    var valuec = ExpressionParser.ToNumber(value);
    if (OperatorToken.Type == TokenType.In)
    {
      for (int i = 0; i < ArgumentCount; i++)
      {
        // Each item is coerced on its own, and numbers are compared only when both sides convert.
        // With x = '2' and list (1, '2'), 2.0 first differs from 1.0, then equals 2.0, and the
        // result is true. Once a pair converts, value stays numeric for the remaining items, and
        // an empty list gives false.
        var other = GetArgumentValue(i, false);
        var otherc = ExpressionParser.ToNumber(other);
        if (valuec is double && otherc is double)
        {
          value = valuec;
          other = otherc;
        }
        if (ExpressionParser.EvaluateComparison(OperatorToken.Type, value, other, true))
        {
          return true;
        }
      }
      return false;
    }
    else
    {
      throw new ArgumentException("Bad expression.");
    }
  }
}
internal class ExpressionParser
{
  /// <summary>
  /// The tables are shared by all parser instances. Token is a struct, so reading an entry copies
  /// it, and editing currentToken never changes a table entry.
  /// </summary>
  static Dictionary<string, Token> jsOperations = Token.GetOperators();
  static Dictionary<string, Token> jsIdTokens = Token.GetFunctions();

  /// <summary>
  /// lex, lexIdx, lexLen and currentToken are per-parse state that each Parse call resets.
  /// </summary>
  string lex;         // text being parsed
  int lexIdx;         // pos in text being parsed
  int lexLen;         // length of text being parsed
  Token currentToken; // current token being parsed

  // root resolver
  virtual internal object ResolveIdentifier(string name)
  {
    // The base resolver knows no names, so with it every identifier raises a syntax error in
    // GetNextToken; a non-null return is what lets an identifier parse.
    return null;
  }
  /// <summary>
  /// Runs each time an identifier node is evaluated, unlike ResolveIdentifier, which runs once
  /// during lexing.
  /// </summary>
  virtual internal object EvaluateIdentifier(IdentifierExpression expression)
  {
    return expression.ResolveValue();
  }

  // root parser
  public CompiledPredicate Parse(string lex)
  {
    // intialize lex level
    this.lex = lex;
    lexLen = this.lex.Length;
    lexIdx = 0;

    // parse
    CompiledPredicate retValue = ParseExpression();

    // Anything left after a complete expression is an error; for '1 2' the parse stops after 1
    // with the number 2 still pending.
    if (currentToken.Type != TokenType.EndOfText)
    {
      CheckSyntax();
    }

    // done!
    return retValue;
  }
  /// <summary>
  /// The tree from Parse is not kept, so each call parses the text again.
  /// </summary>
  public virtual object ParseAndEvaluate(string lex)
  {
    var operand = Parse(lex);
    return operand.Evaluate();
  }
  // top level parser
  private CompiledPredicate ParseExpression()
  {
    // Primes currentToken. Each parse level expects it to hold the first token of its input and
    // leaves it on the first token it did not consume.
    GetNextToken();

    return ParseCondExpression();
  }
  // parser for logical operators (And, Or)
  private CompiledPredicate ParseCondExpression()
  {
    CompiledPredicate left = ParseCompareExpression();

    // And binds tighter than Or: the right side of an Or is a whole And chain, so "a Or b And c"
    // groups as "a Or (b And c)".
    while (currentToken.Kind == TokenCategory.Logical)
    {
      Token token = currentToken;
      GetNextToken();
      CompiledPredicate right = token.Type == TokenType.Or ? ParseCondExpression() : ParseCompareExpression();
      left = new BinaryExpression2(token, left, right);
    }

    return left;
  }
  // parser for comparisons, In and Like
  private CompiledPredicate ParseCompareExpression()
  {
    CompiledPredicate left = ParseExprExpression();

    // In and Like are matched by type because their category is Logical. Catching them here gives
    // them comparison precedence, so in a = 1 Or b In (2) the In binds to b.
    while (currentToken.Kind == TokenCategory.Comparison || currentToken.Type == TokenType.In || currentToken.Type == TokenType.Like)
    {
      Token token = currentToken;
      if (token.Type == TokenType.In)
      {
        // ParseArgumentList leaves currentToken on the closing parenthesis, and the GetNextToken
        // below steps past it before the loop looks for another operator.
        IList<object> values = ParseArgumentList();
        left = new InExpression(this, token, values, left);
        GetNextToken();
        continue;
      }
      GetNextToken();
      // Comparisons chain left to right, so a < b = c groups as (a < b) = c.
      CompiledPredicate right = ParseExprExpression();
      left = new BinaryExpression2(token, left, right);
    }

    return left;
  }
  private CompiledPredicate ParseExprExpression() //parses + and - operation
  {
    CompiledPredicate left = ParseArithExpression();
    // The loop is left-associative: 10 - 3 - 2 builds (10 - 3) - 2, which is 5.
    while (currentToken.Kind == TokenCategory.Additive)
    {
      Token token = currentToken;
      GetNextToken();
      CompiledPredicate right = ParseArithExpression();
      left = new BinaryExpression2(token, left, right);
    }
    return left;
  }
  // parser for *, / and % operations
  private CompiledPredicate ParseArithExpression()
  {
    CompiledPredicate left = ParseUnaryOpExpression();

    // This level binds one step tighter with the same left-associative loop, so 2 + 3 * 4 gives 14
    // and 8 / 4 / 2 gives 1.
    while (currentToken.Kind == TokenCategory.Multiplicative)
    {
      Token token = currentToken;
      GetNextToken();
      CompiledPredicate right = ParseUnaryOpExpression();
      left = new BinaryExpression2(token, left, right);
    }

    return left;
  }
  private CompiledPredicate ParseUnaryOpExpression()
  {
    // The operand after a unary + or - is read by ParseArithOperand, which does not accept another
    // sign, so --2 is a syntax error.
    if (currentToken.Type == TokenType.Plus || currentToken.Type == TokenType.Minus || currentToken.Type == TokenType.Not)
    {
      Token token = currentToken;
      GetNextToken();
      // Unary minus and plus bind only to one operand, so -2*3 parses as (-2)*3; Not applies to the
      // comparison that follows it.
      return new UnaryExpression2(token, token.Type == TokenType.Not ? ParseCompareExpression() : ParseArithOperand());
    }
    return ParseArithOperand();
  }
  // parser for operands
  private CompiledPredicate ParseArithOperand()
  {
    CompiledPredicate e;
    Token t;
    IList<object> args;

    switch (currentToken.Kind)
    {
      case TokenCategory.Literal:
        // Literal tokens, including the constants True, False and Null, become leaf nodes that
        // hold the token.
        e = new CompiledPredicate(currentToken);
        break;
      case TokenCategory.Function:
        t = currentToken;
        // The argument count is checked against the token's bounds, where -1 disables a bound;
        // Substring needs exactly 3 arguments and IsNull 1 or 2.
        args = ParseArgumentList();
        int ac = args == null ? 0 : args.Count;

        if (t.MinArgs != -1 && ac < t.MinArgs)
        {
          ThrowParseError("Missing parameters in call to '{0}'.", t.Value);
        }

        if (t.MaxArgs != -1 && ac > t.MaxArgs)
        {
          ThrowParseError("Too many parameters in call to '{0}'.", t.Value);
        }
        e = new CallExpression(t, args); // var. length function
        break;
      case TokenCategory.Identifier:
        t = currentToken;
        // A dotted chain such as x.y(1).z is collected first. Only when there is none is a direct
        // argument list x(1, 2) taken, stored as a single nested-list element.
        args = ParseParametersNames();
        if (args == null)
        {
          var subTokens = ParseArgumentList();
          if (subTokens != null)
          {
            args = new List<object>();
            args.Add(subTokens);
          }
        }
        e = new IdentifierExpression(this, t, args);
        break;
      case TokenCategory.Punctuation:
        // A stray ')' or other punctuation where an operand belongs is an error; '(' starts a full
        // nested expression that must end on ')'.
        if (currentToken.Type == TokenType.CloseParen) ThrowParseError("Unbalanced parenthesis.");
        if (currentToken.Type != TokenType.OpenParen) ThrowParseError("Expression expected.");
        GetNextToken();
        e = ParseCondExpression();
        if (currentToken.Type != TokenType.CloseParen)
        {
          ThrowParseError("Unbalanced parenthesis.");
        }
        break;
      default:
        CheckSyntax();
        return null;
    }
    // Every operand branch leaves currentToken on its own last token (a literal, a name or ')'),
    // so this single advance moves past it.
    GetNextToken();

    return e;
  }

  // oops
  private void CheckSyntax()
  {
    ThrowParseError("Syntax Error.", null);
  }
  private void ThrowParseError(string message)
  {
    ThrowParseError(message, null);
    throw new ArgumentException(message);
  }
  /// <summary>
  /// Formats the message with one argument, such as the function name in a parameter-count error.
  /// </summary>
  private void ThrowParseError(string format, object arg)
  {
    throw new ArgumentException(string.Format(format, arg));
  }

  // lexer: gets next token
  private void GetNextToken()
  {
    // skip space
    while (lexIdx < lexLen && lex[lexIdx] <= 32) lexIdx++;

    // reached the end?
    if (lexIdx >= lexLen)
    {
      // At end of input the token becomes EndOfText, and later calls keep returning it, which ends
      // every parse loop.
      currentToken.Kind = TokenCategory.Punctuation;
      currentToken.Type = TokenType.EndOfText;
      currentToken.Value = null;
      return;
    }

    // if this is an operator, prefer a two-character match
    char c = lex[lexIdx];

    // A dot followed by a digit is kept out of the operator branch, so .5 lexes as the number 0.5
    // rather than the Dot token.
    if (!char.IsLetterOrDigit(c) && !(c == '.' && lexIdx < lexLen && char.IsDigit(lex[lexIdx + 1])) && jsOperations.ContainsKey(c.ToString()))
    {
      currentToken = jsOperations[c.ToString()];

      lexIdx++;
      if (lexIdx < lexLen)
      {
        // Only < and > can start a two-character operator, so only after them is one more
        // character checked: '<=' becomes LessOrEqual, while '< =' stays LessThan followed by
        // Equal.
        if (c == '>' || c == '<')
        {
          // try the two-character operators (<>, >=, <=)
          var name2 = lex.Substring(lexIdx - 1, 2);
          if (jsOperations.ContainsKey(name2))
          {
            currentToken = jsOperations[name2];
            lexIdx++;
          }
        }
      }
    }
    // if it's a number, a sign or a dot
    else if (char.IsDigit(c) || (c == '+' || c == '-' || c == '.'))
    {
      // Numbers carry no sign of their own, because + and - are taken as operators first and
      // negation comes from the unary parser. An exponent rules out a later dot and may take one
      // sign, so 1.5e-3 scans all six characters and parses to 0.0015.
      bool hasDot = false;
      bool hasExp = false;
      int i;
      for (i = 0; i + lexIdx < lexLen; i++)
      {
        c = lex[lexIdx + i];
        if (char.IsDigit(c)) continue;
        if (c == '.' && !hasDot)
        {
          hasDot = true;
          continue;
        }
        if ((c == 'E' || c == 'e') && !hasExp)
        {
          hasExp = hasDot = true;
          c = lex[lexIdx + i + 1];
          if (c == '+' || c == '-') i++;
          continue;
        }
        break;
      }
      string text = lex.Substring(lexIdx, i);
      lexIdx += i;
      currentToken.Kind = TokenCategory.Literal;
      currentToken.Type = TokenType.NumberLiteral;
      // NumberStyles.Any with the invariant culture makes every number literal a double.
      currentToken.Value = global::System.Double.Parse(text, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture);
    }
    // QUOTED STRING: if it's a quote, look for matching quote
    else if (c == '\'')
    {
      // look for matching quote, skip double quotes
      int i;
      // A doubled quote inside the string is skipped as an escape, so 'it''s' ends at the final
      // quote and yields it's.
      for (i = 1; i + lexIdx < lexLen; i++)
      {
        c = lex[lexIdx + i];
        if (c == '\'')
        {
          if (i + lexIdx >= lexLen - 1 || lex[lexIdx + i + 1] != '\'') break;
          i++;
        }
      }

      // make sure we got it
      if (c != '\'')
      {
        // Reached when the text ends without a closing quote; c then holds the last character
        // scanned.
        ThrowParseError("Can't find matching quote.");
      }

      // create token, skip quotes
      string text = lex.Substring(lexIdx + 1, i - 1);
      lexIdx = lexIdx + i + 1;

      // store token
      currentToken.Kind = TokenCategory.Literal;
      currentToken.Type = TokenType.StringLiteral;
      currentToken.Value = text.Replace("''", "\'"); // support doubled quotes as embedded quotes
    }
    // DATE
    else if (c == '#')
    {
      // look for matching # 
      int i;
      // The text between the # delimiters is parsed as a DateTime with the invariant culture, and
      // DateTime.Parse throws FormatException when it is not a date.
      for (i = 1; i + lexIdx < lexLen; i++)
      {
        c = lex[lexIdx + i];
        if (c == '#') break;
      }

      // make sure we got it
      if (c != '#')
      {
        ThrowParseError("Can't find matching date delimiter ('#').");
      }

      // create token, skip delimiters
      string text = lex.Substring(lexIdx + 1, i - 1);
      lexIdx = lexIdx + i + 1;

      // store token
      this.currentToken.Kind = TokenCategory.Literal;
      this.currentToken.Type = TokenType.DateLiteral;
      this.currentToken.Value = DateTime.Parse(text, CultureInfo.InvariantCulture);
    }
    // IDENTIFIER: if it's got letters or underscore, it's an identifier
    else
    {
      // Anything else must be a name, plain or in brackets. A keyword, constant or function found
      // in the case-insensitive table takes priority over identifier resolution.
      string rawName = this.GetIdentifier();
      if (rawName == null)
      {
        CheckSyntax();
      }

      // see whether it's a keyword, constant or intrinsic function
      if (jsIdTokens.TryGetValue(rawName, out currentToken))
      {
        return;
      }

      // not a function, must be an object reference
      this.currentToken.Kind = TokenCategory.Identifier;
      // A failed TryGetValue has reset currentToken to its default, so Kind, Type and Value are
      // all set here while MinArgs and MaxArgs stay 0. The resolved object, not the name text,
      // becomes the token value.
      this.currentToken.Type = TokenType.Identifier;
      this.currentToken.Value = ResolveIdentifier(rawName);

      // not found?
      if (this.currentToken.Value == null)
      {
        CheckSyntax();
      }
    }
  }
  /// <summary>
  /// Reads a name at lexIdx without skipping whitespace. A bracketed form such as [Order Total]
  /// returns the inner text, spaces included, and fails on a control character or a missing ']'.
  /// Otherwise a letter or underscore starts a run of letters, digits and underscores. Null is
  /// returned, with lexIdx unmoved, when no name starts here.
  /// </summary>
  private string GetIdentifier()
  {
    // identifier is enclosed in brackets
    char c = lex[lexIdx];
    if (c == '[')
    {
      for (int i = 1; i + lexIdx < lexLen; i++)
      {
        c = lex[lexIdx + i];
        if (c < 32) return null; // escaped char = bad news
        if (c == ']')
        {
          var text = lex.Substring(lexIdx + 1, i - 1);
          lexIdx += i + 1;
          return text;
        }
      }
      return null;
    }

    // identifier has letters, digits, underscore only
    if (!char.IsLetter(c) && c != '_') return null;
    int j;
    for (j = 1; j + lexIdx < lexLen; j++)
    {
      c = lex[lexIdx + j];
      if (!char.IsLetterOrDigit(c) && c != '_')
      {
        break;
      }
    }
    string name = lex.Substring(lexIdx, j);
    lexIdx += j;
    return name;
  }
  /// <summary>
  /// For x.a.b(1) this builds a list of "a", then "b", then b's argument list, with each name
  /// followed by its arguments when it has some. A name must come directly after its dot, because
  /// GetIdentifier does not skip spaces.
  /// </summary>
  private IList<object> ParseParametersNames()
  {
    // Looks ahead one token and restores the position if it is not the Dot token that starts a
    // name chain.
    var oldIdx = lexIdx;
    var oldToken = currentToken;
    GetNextToken();
    if (currentToken.Type != TokenType.Dot)
    {
      lexIdx = oldIdx;
      currentToken = oldToken;
      return null;
    }

    IList<object> names = new List<object>();
    while (currentToken.Type == TokenType.Dot)
    {
      string name = GetIdentifier();
      if (name == null)
      {
        CheckSyntax();
      }
      names.Add(name);
      var arguments = ParseArgumentList();
      if (arguments != null)
      {
        names.Add(arguments);
      }
      // When the chain ends, lexIdx is rewound to before the non-dot token while currentToken
      // still holds it, so the caller's next GetNextToken lexes that token again.
      oldIdx = lexIdx; // save pos
      GetNextToken();
    }
    lexIdx = oldIdx; // restore pos

    return names;
  }
  /// <summary>
  /// Returns null, restoring position and token, when no '(' follows. It also returns null for
  /// empty parentheses, leaving currentToken on ')'. Otherwise each argument is a full expression
  /// and currentToken ends on ')'.
  /// </summary>
  private IList<object> ParseArgumentList()
  {
    var oldIdx = lexIdx;
    var oldToken = currentToken;
    GetNextToken();
    if (currentToken.Type != TokenType.OpenParen)
    {
      lexIdx = oldIdx;
      currentToken = oldToken;
      return null;
    }

    oldIdx = lexIdx; // save pos
    GetNextToken();

    // no args: return parameterless token
    if (currentToken.Type == TokenType.CloseParen)
    {
      return null;
    }

    // has arguments: resolve them
    lexIdx = oldIdx; // restore pos
    IList<object> arguments = new List<object>();
    var operand = ParseExpression();
    arguments.Add(operand);
    while (currentToken.Type == TokenType.Comma)
    {
      // ParseExpression's first GetNextToken steps over the comma.
      operand = ParseExpression();
      arguments.Add(operand);
    }
    if (currentToken.Type != TokenType.CloseParen)
    {
      CheckSyntax();
    }

    return arguments;
  }
  /// <summary>
  /// Supports one wildcard, '*' or '%', at the start, at the end or at both; in any other position
  /// it is matched literally. With ignoreCase, 'Smith' is matched by 'sm*', '*ith', '*mit*' and
  /// 'smith' but not by 'smi'. A lone '*' leaves an empty pattern that matches any text, and null
  /// on either side counts as empty text.
  /// </summary>
  internal static bool MatchesLike(object value1, object value2, bool ignoreCase)
  {
    var toCompare = value1 == null ? string.Empty : value1.ToString();
    var operand = value2 == null ? string.Empty : value2.ToString();

    bool startsWithStar = operand.StartsWith("*") || operand.StartsWith("%");
    bool endsWithStar = operand.EndsWith("*") || operand.EndsWith("%");
    if (startsWithStar) operand = operand.Substring(1);
    if (endsWithStar && operand.Length > 0) operand = operand.Substring(0, operand.Length - 1);
    int index = toCompare.IndexOf(operand, ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);

    if (startsWithStar && endsWithStar)
    {
      return index > -1;
    }
    else if (startsWithStar)
    {
      return toCompare.EndsWith(operand, ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
    }
    else if (endsWithStar)
    {
      return index == 0;
    }

    return index == 0 && toCompare.Length == operand.Length;
  }
  /// <summary>
  /// Maps the three-way result of CompareValues onto the operator; In counts as equality, and any
  /// other token type yields false.
  /// </summary>
  internal static bool EvaluateComparison(TokenType type, object value1, object value2, bool ignoreCase)
  {
    var comparer = CompareValues(value1, value2, ignoreCase);
    switch (type)
    {
      case TokenType.GreaterThan:
        return comparer > 0;
      case TokenType.LessThan:
        return comparer < 0;
      case TokenType.GreaterOrEqual:
        return comparer >= 0;
      case TokenType.LessOrEqual:
        return comparer <= 0;
      case TokenType.Equal:
        return comparer == 0;
      case TokenType.In:
        return comparer == 0;
      case TokenType.NotEqual:
        return comparer != 0;
    }
    return false;
  }
  /// <summary>
  /// Null and DBNull are equal to each other and sort below every other value. Mismatched types are
  /// aligned first: a DateTime side parses the other with the invariant culture and falls back to
  /// the DateTime's text, a string side turns the other into text, and an enum becomes a double.
  /// For example, 10.0 against '9' becomes '10' against '9' and sorts lower, which is why callers
  /// convert digit strings to numbers first.
  /// </summary>
  internal static int CompareValues(object value1, object value2, bool ignoreCase)
  {
    if (value1 == null) value1 = DBNull.Value;
    if (value2 == null) value2 = DBNull.Value;

    if (value1 == DBNull.Value) return (value2 == DBNull.Value) ? 0 : -1;
    if (value2 == DBNull.Value) return (value1 == DBNull.Value) ? 0 : 1;

    var type1 = value1.GetType();
    var type2 = value2.GetType();

    if (type1 != type2)
    {
      if (type1 == typeof(DateTime))
      {
        try
        {
          value2 = DateTime.Parse(value2.ToString(), CultureInfo.InvariantCulture);
        }
        catch
        {
          value1 = value1.ToString();
        }
      }
      else if (type2 == typeof(DateTime))
      {
        try
        {
          value1 = DateTime.Parse(value1.ToString(), CultureInfo.InvariantCulture);
        }
        catch
        {
          value2 = value2.ToString();
        }
      }
      else if (type1 == typeof(string))
      {
        value2 = value2.ToString();
      }
      else if (type2 == typeof(string))
      {
        value1 = value1.ToString();
      }
      else if (type1.IsEnum)
      {
        value1 = Convert.ToDouble(value1);
      }
      else if (type2.IsEnum)
      {
        value2 = Convert.ToDouble(value2);
      }
    }
    if (value1 is string && value2 is string)
    {
      return string.Compare((string)value1, (string)value2, ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
    }
    return ((IComparable)value1).CompareTo(value2);
  }
  /// <summary>
  /// Numeric primitives, chars (by code, so 'A' gives 65.0) and bools (-1 or 0) become doubles, and
  /// null and DBNull become null. Other values convert only when their trimmed text is all digits
  /// with an optional leading sign: '42' gives 42.0 and ' -7 ' gives -7.0, while '3.5', '1e3' and
  /// the empty string are returned unchanged, as is any text that fails to parse.
  /// </summary>
  internal static object ToNumber(object value)
  {
    if (value == DBNull.Value || value == null) return null;
    if (value is int) return (double)(int)value;
    if (value is short) return (double)(short)value;
    if (value is decimal) return (double)(double)(decimal)value;
    if (value is double) return (double)value;
    if (value is float) return (double)(float)value;
    if (value is byte) return (double)(byte)value;
    if (value is char) return (double)(char)value;
    if (value is bool) return (double)(((bool)value) ? -1 : 0);


    var s = value.ToString().Trim();
    var flag = true;
    for (int i = 0; i < s.Length && flag; i++)
    {
      char valueI = s[i];
      if (!char.IsDigit(valueI))
      {
        if (!(valueI == '+' || valueI == '-') || i != 0) { flag = false; }
      }
    }
    if (flag) { try { return double.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture); } catch { } }
    return value;
  }
}
/// <summary>
/// Value type describing one lexed token or one table entry; its Kind decides which parse level
/// handles it.
/// </summary>
internal struct Token
{
  private static Dictionary<string, Token> jsOperations;
  private static Dictionary<string, Token> jsIdTokens;
  internal TokenType Type;   // token type
  internal TokenCategory Kind; // token category
  internal object Value;     // token value: string, double or Expression object
  internal int MinArgs;      // minimum parameter array length
  internal int MaxArgs;      // maximum parameter array length

  /// <summary>
  /// Initializes a new instance of the <see cref="Token"/> struct.
  /// </summary>
  /// <param name="value">The value.</param>
  /// <param name="type">The type.</param>
  /// <param name="kind">The kind.</param>
  /// <param name="minArgs">The minimum parameters.</param>
  /// <param name="maxArgs">The maximum parameters.</param>
  private Token(object value, TokenType type, TokenCategory kind, int minArgs, int maxArgs)
  {
    Type = type;
    Kind = kind;
    Value = value;
    MinArgs = minArgs;
    MaxArgs = maxArgs;
  }
  /// <summary>
  /// Makes a Literal with zero parameter bounds; used for True, False and Null.
  /// </summary>
  private Token(object value, TokenType type): this(value, type, TokenCategory.Literal, 0, 0)
  {
  }
  /// <summary>
  /// Initializes a new instance of the <see cref="Token"/> struct.
  /// </summary>
  /// <param name="value">The value.</param>
  /// <param name="type">The type.</param>
  /// <param name="kind">The kind.</param>
  private Token(object value, TokenType type, TokenCategory kind): this(value, type, kind, 0, 0)
  {
  }
  /// <summary>
  /// Initializes a new instance of the <see cref="Token"/> struct.
  /// </summary>
  /// <param name="value">The value.</param>
  /// <param name="type">The type.</param>
  /// <param name="kind">The kind.</param>
  /// <param name="parms">The parms.</param>
  private Token(object value, TokenType type, TokenCategory kind, int parms): this(value, type, kind, parms, parms)
  {
  }
  #region operators
  /// <summary>
  /// Built once on the first call with case-insensitive keys, and later calls return the same
  /// dictionary. The two-character entries are reached only through GetNextToken's lookahead after
  /// '&lt;' or '&gt;'.
  /// </summary>
  public static Dictionary<string, Token> GetOperators()
  {
    if (jsOperations == null)
    {
      jsOperations = new Dictionary<string, Token>(StringComparer.InvariantCultureIgnoreCase);

      AddOperator("+", TokenType.Plus, TokenCategory.Additive);
      AddOperator("-", TokenType.Minus, TokenCategory.Additive);
      AddOperator("(", TokenType.OpenParen, TokenCategory.Punctuation);
      AddOperator(")", TokenType.CloseParen, TokenCategory.Punctuation);
      AddOperator(",", TokenType.Comma, TokenCategory.Punctuation);
      AddOperator(".", TokenType.Dot, TokenCategory.Punctuation);
      AddOperator("*", TokenType.Multiply, TokenCategory.Multiplicative);
      AddOperator("/", TokenType.Divide, TokenCategory.Multiplicative);
      AddOperator("%", TokenType.Modulo, TokenCategory.Multiplicative);
      AddOperator("=", TokenType.Equal, TokenCategory.Comparison);
      AddOperator(">", TokenType.GreaterThan, TokenCategory.Comparison);
      AddOperator("<", TokenType.LessThan, TokenCategory.Comparison);
      AddOperator("<>", TokenType.NotEqual, TokenCategory.Comparison);
      AddOperator(">=", TokenType.GreaterOrEqual, TokenCategory.Comparison);
      AddOperator("<=", TokenType.LessOrEqual, TokenCategory.Comparison);
    }
    return jsOperations;
  }
  private static void AddOperator(string val, TokenType type, TokenCategory kind)
  {
    jsOperations.Add(val, new Token(val, type, kind));
  }
  #endregion
  #region IdentifierTokens
  /// <summary>
  /// In and Like share the Logical category with And, Or and Not, but ParseCompareExpression claims
  /// them first. Function entries carry their parameter bounds: the single-count overload sets
  /// minimum and maximum to the same value, while IsNull allows 1 to 2. Keys compare ordinally
  /// ignoring case, so AND and and are the same keyword.
  /// </summary>
  public static Dictionary<string, Token> GetFunctions()
  {
    if (jsIdTokens == null)
    {
      jsIdTokens = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);

      AddKeywordOperator("And", TokenType.And, TokenCategory.Logical);
      AddKeywordOperator("Or", TokenType.Or, TokenCategory.Logical);
      AddKeywordOperator("Not", TokenType.Not, TokenCategory.Logical);
      AddKeywordOperator("In", TokenType.In, TokenCategory.Logical);
      AddKeywordOperator("Like", TokenType.Like, TokenCategory.Logical);

      // Constants take the default operand category, Literal, so they parse as literal values.
      AddConstId("True", new Token(true, TokenType.BooleanLiteral));
      AddConstId("False", new Token(false, TokenType.BooleanLiteral));
      AddConstId("Null", new Token(null, TokenType.NullLiteral));

      AddFunc("Convert", TokenType.Convert, TokenCategory.Function, 2);
      AddFunc("Len", TokenType.Len, TokenCategory.Function, 1);
      AddFullFunc("IsNull", TokenType.IsNull, TokenCategory.Function, 1, 2);
      AddFunc("Iif", TokenType.Iif, TokenCategory.Function, 3);
      AddFunc("Trim", TokenType.Trim, TokenCategory.Function, 1);
      AddFunc("Substring", TokenType.Substring, TokenCategory.Function, 3);
    }
    return jsIdTokens;
  }

  private static void AddConstId(string id, Token token)
  {
    jsIdTokens.Add(id, token);
  }
  private static void AddKeywordOperator(string text, TokenType type, TokenCategory kind)
  {
    jsIdTokens.Add(text, new Token(text, type, kind));
  }
  private static void AddFunc(string text, TokenType type, TokenCategory kind, int parms)
  {
    jsIdTokens.Add(text, new Token(text, type, kind, parms));
  }
  private static void AddFullFunc(string text, TokenType type, TokenCategory kind, int minParms, int maxParms)
  {
    jsIdTokens.Add(text, new Token(text, type, kind, minParms, maxParms));
  }
  #endregion
}
/// <summary>
/// Read-only wrapper; when a resolved identifier is a ValueHolder,
/// IdentifierExpression.ResolveValue reads its public Value property by reflection.
/// </summary>
internal class ValueHolder
{
  private object _value;
  internal ValueHolder(object value)
  {
    _value = value;
  }
  public object Value
  {
    get { return _value; }
  }
}

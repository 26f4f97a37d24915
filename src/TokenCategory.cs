/// <summary>
/// Category of a token of the filter expression parser.
/// </summary>
internal enum TokenCategory
{
	Logical,
	Comparison,
	Additive,
	Multiplicative,
	/// <summary>Parentheses, comma and dot; the end-of-text token takes it too.</summary>
	Punctuation,
	Literal,
	Function,
	Identifier,
}

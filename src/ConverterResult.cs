/// <summary>
/// Lists five conversion outcomes, valued from Direct at zero to Fallback at four.
/// </summary>
internal enum ConverterResult
{
	Direct = 0,
	Indexed = 1,
	Field = 2,
	Computed = 3,
	Fallback = 4,
}

/// <summary>
/// Category of a token of the filter expression parser.
/// </summary>
internal enum MergeMode
{
	Step1,
	Step2,
	Step3,
	Step4,
	Step5,
	Step6,
	Step7,
	Step8,
}

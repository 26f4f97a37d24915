using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Row with an attached value as it is now or was in the past.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class PastRowChange<T> : RowChange<T>
	{
		/// <summary>
		/// The way the row modification is done
		/// </summary>
		public readonly RowPinningState Pinning;

		/// <summary>
		/// Pinning records how the row modification was done, next to the usual change data.
		/// </summary>
		public PastRowChange(ViewRow<T> row, RowChangeType type, int ordinal, object additionalInfo, RowPinningState pinning)
			: base(row, type, ordinal, additionalInfo)
		{
			Pinning = pinning;
		}

		/// <summary>
		/// Copies the ordinal and additional info of the log entry unchanged.
		/// </summary>
		public static PastRowChange<T> From(ChangeLogEntry<T> change)
		{
			return new PastRowChange<T>(change.Row, change.Type, change.Ordinal, change.AdditonalInfo, change.Pinning);
		}
	}
}

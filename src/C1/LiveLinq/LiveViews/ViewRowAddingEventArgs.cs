/*
 * Carries the row being added to a view; the row must not be null.
 */
using System;

namespace C1.LiveLinq.LiveViews
{
	public class ViewRowAddingEventArgs : EventArgs
	{
		public ViewRow Row { get; private set; }

		internal ViewRowAddingEventArgs(ViewRow row)
		{
			Argument.NotNull(row, "row");

			Row = row;
		}
	}
}

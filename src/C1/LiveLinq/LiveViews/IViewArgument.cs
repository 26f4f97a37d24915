namespace C1.LiveLinq.LiveViews
{
	/// <summary>An argument view of a view operator, with the log of changes the operator has not read yet.</summary>
	public interface IViewArgument
	{
		/// <summary>The view that has this argument.</summary>
		ViewImpl Owner { get; }

		/// <summary>The argument view.</summary>
		ViewImpl View { get; }

		/// <summary>True when the argument has changes its owner has not read.</summary>
		bool LogHasChanges { get; }

		/// <summary>Reports changes along the given property path of the argument's items as changes of their rows.</summary>
		void RequestChangeNotificationsFor(PropertyPath path);

		/// <summary>Marks every change logged so far as read.</summary>
		void ResetChangePointer();

		/// <summary>Starts following the changes of the argument view.</summary>
		void StartListening();

		/// <summary>Stops following the argument view and its items.</summary>
		void Dispose();
	}
}

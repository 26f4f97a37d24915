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

		void RequestChangeNotificationsFor(PropertyPath path);

		void ResetChangePointer();

		void StartListening();

		void Dispose();
	}
}

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Data binding technology a view resolves its item properties for.
	/// </summary>
	public enum DataBindingMode
	{
		/// <summary>Not set: WPF while an application is running, WinForms otherwise.</summary>
		Undefined,
		/// <summary>WPF data binding.</summary>
		WPF,
		/// <summary>WinForms data binding.</summary>
		WinForms
	}
}

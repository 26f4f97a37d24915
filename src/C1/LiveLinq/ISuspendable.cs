namespace C1.LiveLinq
{
    /// <summary>
    /// An object whose notifications can be switched on and off.
    /// </summary>
    internal interface ISuspendable
    {
        bool NotificationsEnabled { get; set; }
    }
}

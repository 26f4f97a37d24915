namespace C1.LiveLinq.DataStructures
{
    /// <summary>
    /// The colour of a red-black tree node. Red comes first so that a new node starts red.
    /// </summary>
    internal enum NodeColor
    {
        Red,
        Black
    }
}

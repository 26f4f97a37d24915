namespace C1.LiveLinq
{
    /// <summary>
    /// An object whose change notices can be held back between <see cref="BeginUpdate"/> and <see cref="EndUpdate"/>.
    /// </summary>
    internal interface IUpdateScope
    {
        void BeginUpdate();

        void EndUpdate();
    }
}

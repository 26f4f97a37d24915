namespace C1.LiveLinq
{
    /// <summary>
    /// Marks property descriptors and collections that are already prepared for exposing to data binding.
    /// </summary>
    internal interface IPreparedForExposion
    {
    }
}

using System;
using C1.LiveLinq.LiveViews;

///<summary>
/// Describes how the order of a source is kept through an operation.
///</summary>
internal abstract class OrderMode
{
  #region OrderMode Implementations

  #region Preserved implementation

  ///<summary>
  /// Gets a singleton instance of a preserved order mode.
  ///</summary>
  public static OrderMode Preserved = new PreservedOrder();

  #region PreservedOrder class

  ///<summary>
  /// represents an order mode in which the order of a given source is preserved.
  ///</summary>
  private sealed class PreservedOrder : OrderMode
  {
    ///<inheritdoc/>
    public override OrderMode Combine(OrderMode other)
    {
      // Preserving order adds no loss, so the combined mode is whatever the other step allows.
      return other;
    }
  }

  #endregion

  #endregion

  #region PartiallyPreserved implementation

  ///<summary>
  /// gets a singleton partially preserved order mode.
  ///</summary>
  public static OrderMode PartiallyPreserved = new PartiallyPreservedOrder();

  #region PartiallyPreservedOrder class

  ///<summary>
  /// represents an order mode in which the order of a given source is partially preserved.
  ///</summary>
  private sealed class PartiallyPreservedOrder : OrderMode
  {
    ///<inheritdoc/>
    public override OrderMode Combine(OrderMode other)
    {
      // Partial preservation survives only when followed by a fully preserving step; anything
      // else, including null, gives not preserved.
      if (!ReferenceEquals(other, OrderMode.Preserved))
        return null;
      return this;
    }
  }

  #endregion

  #endregion

  #endregion

  ///<summary>
  /// Converts the <see cref="ViewOrder">ViewOrder</see> into an OrderMode object.
  ///</summary>
  ///<param name="order">The view order of the specified <see cref="ViewOrder"/>.</param>
  ///<returns>The specified OrderMode</returns>
  public static OrderMode FromViewOrder(ViewOrder order)
  {
    // Null stands for NotPreserved, so callers must handle a null result rather than a third
    // instance.
    switch (order)
    {
      case ViewOrder.Preserved:
        return OrderMode.Preserved;
      case ViewOrder.PartiallyPreserved:
        return OrderMode.PartiallyPreserved;
      case ViewOrder.NotPreserved:
        return null;
      default:
        // Values outside the three known view orders are rejected instead of being mapped to a
        // default.
        throw new ArgumentOutOfRangeException("order");
    }
  }

  ///<summary>
  /// Converts the specified <see cref="OrderMode"/> into a <see cref="ViewOrder"/>.
  ///</summary>
  ///<param name="order">the <see cref="OrderMode"/> to convert.</param>
  ///<returns>the converted type.</returns>
  public static ViewOrder ToViewOrder(OrderMode order)
  {
    if (order == null)
      return ViewOrder.NotPreserved;
    if (ReferenceEquals(order, OrderMode.Preserved))
      return ViewOrder.Preserved;
    if (ReferenceEquals(order, OrderMode.PartiallyPreserved))
      return ViewOrder.PartiallyPreserved;
    // A KeyComponentOrder, or any other mode that is neither singleton, maps to NotPreserved.
    return ViewOrder.NotPreserved;
  }

  ///<summary>Combines this OrderMode with the specified other order mode.</summary>
  ///<param name="other">The other order mode.</param>
  ///<returns>The combined order mode.</returns>
  public abstract OrderMode Combine(OrderMode other);
}

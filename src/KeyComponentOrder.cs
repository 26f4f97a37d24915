using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq;

///<summary>
/// stores an IList of keys and represents the ordering operation.
///</summary>
internal sealed class KeyComponentOrder : OrderMode
{
  ///<summary>
  /// Initializes an instance of a KeyComponentOrder class with an IList of IKeyComponents.
  ///</summary>
  ///<param name="list"></param>
  public KeyComponentOrder(IList<IKeyComponent> list)
  {
    // The list is kept as given, not copied, so later changes to it show through KeyComponents.
    this.KeyComponents = list;
  }

  ///<summary>
  /// Initializes an instance of a KeyComponentOrder class with an IEnumerable of IKeyComponents.
  ///</summary>
  ///<param name="enumerable"></param>
  public KeyComponentOrder(IEnumerable<IKeyComponent> enumerable)
    : this(enumerable.ToList())
  { }

  public IList<IKeyComponent> KeyComponents { get; private set; }

  ///<inheritdoc/>
  public override OrderMode Combine(OrderMode other)
  {
    // A concrete key order is returned whatever the other mode is, including null.
    return this;
  }
}

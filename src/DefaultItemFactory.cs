/*
 * Creates items with the source's CreateNew delegate when one is set, otherwise with the default
 * factory for T.
 */
using C1.LiveLinq;

internal sealed class DefaultItemFactory<T> : ItemFactory<T> {
  public IObservableSource<T> Source { get; set; }
  public override T Create() {
    var c = Source?.CreateNew;
    return (c != null ? c() : ItemFactory<T>.Default.Create());
  }
  public override bool CanCreate => (Source != null && Source.CreateNew != null) || (ItemFactory<T>.Default != null);
}

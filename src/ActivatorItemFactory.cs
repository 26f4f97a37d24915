/// <summary>
/// Item factory that builds each new T through its public parameterless constructor.
/// </summary>
internal class ActivatorItemFactory<T> : C1.LiveLinq.ItemFactory<T> where T : new()
{
    public override T Create()
    {
        return new T();
    }
}

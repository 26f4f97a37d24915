/*
 * Abstract factory for items of T, with a per-type Default that is created only when T has a
 * parameterless constructor.
 */
namespace C1.LiveLinq
{
    using System;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class ItemFactory<T> : IObjectFactory
    {
        /// <summary>
        /// Default stays null for other types. ActivatorItemFactory is built through reflection
        /// because its new() constraint cannot be satisfied by the unconstrained T here.
        /// </summary>
        static ItemFactory()
        {
            if (ReflectionExtensions.GetParameterlessConstructor(typeof(T), true) != null)
            {
                ItemFactory<T>.Default = Activator.CreateInstance(typeof(ActivatorItemFactory<>).MakeGenericType(typeof(T))) as ItemFactory<T>;
            }
        }

        public static readonly ItemFactory<T> Default;

        public abstract T Create();

        public virtual bool CanCreate { get { return true; } }

        object IObjectFactory.Create()
        {
            return this.Create();
        }
    }
}

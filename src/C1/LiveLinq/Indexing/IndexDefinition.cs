/*
 * Holds the key selector, uniqueness flag and locale shared by an index and its subindexes, and
 * maintains the tree of subindexes under each definition. Each subindex's Depth is its position in
 * its parent's list, which add and remove keep in step. Adding or removing a subindex, or any
 * Changed event from one added through this definition, bumps the change counter, and the parent
 * then raises Changed with Primary for an add or Secondary for a removal. Root walks Parent links
 * up to the first definition that is not a subindex.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

#endregion

namespace C1.LiveLinq.Indexing
{
  [DebuggerDisplay( "\\{ Key = {KeySelector} \\}" )]
  public abstract class IndexDefinition<T>:IValidatable
  {
    /// <summary>
    /// Change counter behind ChangeCount, bumped by OnChanged, by subindex adds and removes, and by
    /// Changed events from subindexes added through this definition.
    /// </summary>
    private int changeGeneration;

    /// <summary>
    /// Created lazily by Subindexes; HasSubindexes checks for null first so that asking does not
    /// allocate a collection.
    /// </summary>
    private SubindexCollection<T> subindexes;

    internal abstract Object KeyFunctionObject { get; }

    public abstract IndexingAlgorithm Algorithm { get; }

    public LambdaExpression KeySelector { get; private set; }

    public Boolean KeyIsUnique { get; private set; }

    public CultureInfo Locale { get; private set; }

    internal int ChangeCount
    {
      get
      {
        return this.changeGeneration;
      }

      set
      {
        this.changeGeneration = value;
      }
    }

    /// <summary>
    /// An Index&lt;T,TKey&gt; yields its KeyFunction and a Subindex&lt;T,TKey&gt; its Selector; any
    /// other type, including a TKey that differs from the real key type, throws an
    /// ArgumentException that names KeyType.
    /// </summary>
    internal Function<T, TKey> GetKeyFunction<TKey>()
    {
      Index<T, TKey> index = this as Index<T, TKey>;
      if( index != null )
        return index.KeyFunction;
      var subindex = this as Subindex<T, TKey>;
      if( subindex != null )
        return subindex.Selector;

      throw new ArgumentException( EMIndexing.IndexDef_InvalidKeyType.InvariantFormat( KeyType ), "TKey" );
    }

    public Type KeyType
    {
      get { return this.KeySelector.Body.Type; }
    }

    /// <summary>
    /// Climbs Parent links while the definition is a Subindex&lt;T&gt;; null comes back only when a
    /// Parent link is null.
    /// </summary>
    public IndexDefinition<T> Root
    {
      get
      {
        for( var def = this; def != null; )
        {
          var subindex = def as Subindex<T>;

          if( subindex != null )
          {
            def = subindex.Parent;
          }
          else
          {
            return def;
          }
        }
        return null;
      }
    }

    internal IndexDefinition( LambdaExpression keySelector, Boolean keyIsUnique, CultureInfo locale )
    {
      Argument.NotNull( keySelector, "keySelector" );

      this.KeySelector = keySelector;
      // A null locale falls back to the culture current at construction time.
      this.Locale = locale ?? CultureInfo.CurrentCulture;
      this.KeyIsUnique = keyIsUnique;
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to Validate compiled without DEBUG are dropped,
    /// so the IValidatable call does nothing in such builds.
    /// </summary>
    [Conditional( "DEBUG" )]
    internal virtual void Validate()
    {
    }

    void IValidatable.Validate()
    {
      Validate();
    }

    public SubindexCollection<T> Subindexes
    {
      get
      {
        if( this.subindexes == null )
          this.subindexes = new SubindexCollection<T>( this );

        return this.subindexes;
      }
    }

    internal bool HasSubindexes
    {
      get { return this.subindexes != null && this.subindexes.Count > 0; }
    }

    internal virtual Subindex<T, TKey2> CreateSubindex<TKey2>
      ( IndexDefinition<T> parent
      , Function<T, TKey2> keyFunction
      , IndexingAlgorithm algorithm
      , bool keyIsUnique
      , CultureInfo locale
      )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsSubindexes );
    }

    /// <summary>
    /// An existing subindex with the same key expression is returned, with newSubindex left false,
    /// unless errorIfAlreadyExists asks for a duplicate-key exception instead.
    /// </summary>
    internal virtual Subindex<T, TKey2> AddSubindex<TKey2>
      ( IndexDefinition<T> parent
      , Function<T, TKey2> keyFunction
      , bool errorIfAlreadyExists
      , IndexingAlgorithm algorithm
      , bool keyIsUnique
      , CultureInfo locale
      , out bool newSubindex
      )
    {
      newSubindex = false;

      var subindex = parent.Subindexes.Find<TKey2>( keyFunction.Expression );
      if( subindex != null )
      {
        if( errorIfAlreadyExists )
          throw ExceptionHelper.CreateDuplicateKeyException( keyFunction.Expression );
        return subindex;
      }

      subindex = CreateSubindex( parent, keyFunction, algorithm, keyIsUnique, locale );

      newSubindex = true;

      // Depth is taken before Add, so it equals the subindex's index in the list: with two
      // siblings already present it gets 2.
      subindex.Depth = parent.Subindexes.Count;

      parent.Subindexes.subindexes.Add( subindex );
      // Subscribing here means every later change of the subindex bumps this definition's counter.
      subindex.Changed += this.OnSubindexChanged;

      ++this.ChangeCount;
      // parent.OnChanged bumps the parent's counter as well and raises Changed with Primary.
      parent.OnChanged( new IndexChangeEventArgs<T>( ChoiceKind.Primary, subindex ) );

      return subindex;
    }

    private void OnSubindexChanged( Object sender, IndexChangeEventArgs<T> e )
    {
      ++this.ChangeCount;
    }

    internal virtual Boolean RemoveSubindex( Subindex<T> subindex )
    {
      if( !CanRemoveSubindex( subindex ) )
        return false;

      var list = subindex.Parent.Subindexes.subindexes;
      // Removing by Depth and then decrementing the later entries keeps Depth equal to list index:
      // removing depth 1 from depths 0, 1, 2 turns the old 2 into 1.
      list.RemoveAt( subindex.Depth );
      for( var j = subindex.Depth; j < list.Count; ++j )
        list[j].Depth--;

      subindex.Changed -= this.OnSubindexChanged;
      ++this.ChangeCount;
      OnChanged( new IndexChangeEventArgs<T>( ChoiceKind.Secondary, subindex ) );
      return true;
    }

    internal virtual Boolean CanRemoveSubindex( Subindex<T> subindex )
    {
      throw ExceptionFactory.CreateNotSupportedException( Algorithm.SupportsSubindexes );
    }

    internal Boolean IsRoot
    {
      get { return this.Root == this; }
    }

    internal event EventHandler<IndexChangeEventArgs<T>> Changed;

    internal virtual void OnChanged( IndexChangeEventArgs<T> e )
    {
      ++this.ChangeCount;

      var changed = this.Changed;
      if( changed != null )
        changed( this, e );
    }

    /// <summary>
    /// Each direct subindex counts one plus its own descendants: two children, one of them with
    /// three grandchildren, give 5.
    /// </summary>
    internal Int32 CountAllSubindexes()
    {
      if( !this.HasSubindexes )
        return 0;

      var size = 0;
      foreach( Subindex<T> item in this.subindexes )
        size += 1 + item.CountAllSubindexes();

      return size;
    }
  }
}

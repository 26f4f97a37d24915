/*
 * Reports which index definition changed and how; Primary and Secondary kinds need a definition.
 */
using System;
using C1;
using C1.LiveLinq.Indexing;

internal class IndexChangeEventArgs<T> : EventArgs
{
  private IndexDefinition<T> definition;
  private ChoiceKind changeType;

  public IndexDefinition<T> Definition
  {
    get { return this.definition; }
    private set { this.definition = value; }
  }

  public ChoiceKind ChangeType
  {
    get { return this.changeType; }
    private set { this.changeType = value; }
  }

  public IndexChangeEventArgs( ChoiceKind kind, IndexDefinition<T> definition )
  {
    // Other kinds may carry a null definition.
    if( kind == ChoiceKind.Primary || kind == ChoiceKind.Secondary )
      Argument.NotNull( definition, "definition" );

    this.ChangeType = kind;
    this.Definition = definition;
  }
}

/*
 * Computes a result row value from a pair of source values, read from a row's LeftValue and
 * RightValue, through a two-argument Function, and exposes the per-property bindings of that
 * function. The constructor queues a rewrite of the lambda and the building of bindings, where
 * BindingFactory creates one FunctionBinding per target property. Each binding records which of
 * the two parameters its source expression uses. The inverse getters and the insert/delete
 * permissions are computed lazily on first read and then cached. ExpressionBinding,
 * PropertyBinding and ParameterBinding provide string formatting, lazy target-property resolution
 * and parameter-dependency queries for those bindings.
 */
using System;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq;
using System.ComponentModel;
using System.Collections.Concurrent;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews.Transformation;

class BinaryTransformation<T0, T1, T2>: C1.LiveLinq.LiveViews.Transformation.Transformation<T2>, IBinaryRowProjection<T0, T1, T2>, IRowValidator<T2>
{
  /// <summary>
  /// Kept unrewritten so that error messages in Invoke22 show the function as the caller supplied
  /// it.
  /// </summary>
  private Function<T0, T1, T2> originalFunction = null;
  private Function<T0, T1, T2> currentFunction;
  private Func<T2, T0> firstGetter;
  /// <summary>
  /// A separate flag is needed because null is a valid cached getter, meaning the function has no
  /// inverse for that argument.
  /// </summary>
  private bool firstGetterResolved;
  private Func<T2, T1> secondGetter;
  private bool secondGetterResolved;
  internal readonly IViewResultInfo firstSource;
  internal readonly IViewResultInfo secondSource;
  /// <summary>
  /// Null means not yet computed; the CanInsert and CanDelete getters fill these on first read.
  /// </summary>
  private bool? canInsert;
  private bool? canDelete;

  public Function<T0, T1, T2> Function2
  {
                get
                {
                    return this.currentFunction;
                }

                private set
                {
                    this.currentFunction = value;
                }
  }

	protected override System.Linq.Expressions.LambdaExpression GetFunction()
	{
		return (Function2.Expression);
	}

  public Func<T0, T1, T2> GetBindingValues()
  {
    return Function2.AsDelegate();
  }

  protected T0 GetFirstArgument(ViewRow<T2> row)
	{
		return ((T0)row.LeftValue);
	}

  protected T1 GetSecondArgument(ViewRow<T2> row)
	{
		return ((T1)row.RightValue);
	}

  public BinaryTransformation(Function<T0, T1, T2> function, IViewResultInfo sourceInfo00, IViewResultInfo sourceInfo01)
  {
    this.originalFunction = function;
    // The lambda assigns the captured parameter, so Function2 below receives the rewritten
    // function only if the queued action has run before that assignment.
    ActionQueue.Invoke(() =>
    {
      var newFuncExpr = LiveViewEnhancer.RewriteLambda(function.Expression);
      if (newFuncExpr != function.Expression)
      {
        function = new Function<T0, T1, T2>(newFuncExpr);
      }

      this.bindings = (new BindingFactory()).BuildBindings(function.Expression);
    });

    this.Function2 = function;

    this.firstSource = sourceInfo00;
    this.secondSource = sourceInfo01;
  }

  public T2 Invoke22(T0 first, T1 second)
  {
    try
    {
      // Any exception from the user function is rethrown as InvalidOperationException, with the
      // original as inner exception.
      return (this.Function2.Invoke(first, second));
    }
    catch (Exception error)
    {
      throw new InvalidOperationException(
        EMCommon.Exception_InResultSelectorWithBody.InvariantFormat(this.originalFunction),
        error);
    }
  }

  public bool TryInsert(ViewRow<T2> row, int index, bool commit)
  {
    return this.UpdateRow(row, this.CanInsert, index, commit);
  }

  public bool TryDelete(ViewRow<T2> row, int index, bool commit)
  {
    return this.UpdateRow(row, this.CanDelete, index, commit);
  }

  public override T2 Retransform(ViewRow<T2> row)
  {
    // Re-evaluates the function from the row's stored left and right values, so a row can be
    // refreshed after its source values change.
    return this.Invoke22(this.GetFirstArgument(row), this.GetSecondArgument(row));
  }

  public Func<T2, T0> GetFirst
  {
    get
    {
      // Inversion is attempted once; if InvertFirst returns null, the getter stays null and is not
      // retried.
      if (!this.firstGetterResolved)
      {
        var firstLambda = this.Function2.InvertFirst();
        if (firstLambda != null)
        {
          this.firstGetter = firstLambda.AsDelegate();
        }

        this.firstGetterResolved = true;
      }

      return this.firstGetter;
    }
  }

  public Func<T2, T1> GetSecond
  {
    get
    {
      if (!this.secondGetterResolved)
      {
        var secondLambda = this.Function2.InvertSecond();
        if (secondLambda != null)
        {
          this.secondGetter = secondLambda.AsDelegate();
        }

        this.secondGetterResolved = true;
      }

      return this.secondGetter;
    }
  }

  public BinaryTransformation<T0, T1, T2> CloneDetached()
  {
    // MemberwiseClone is shallow, so the clone shares the function, bindings and cached getters;
    // only Owner is cleared to detach it.
    var result = this.MemberwiseClone() as BinaryTransformation<T0, T1, T2>;
    result.Owner = null;
    return result;
  }

  public BinaryTransformation<T0, T1, TResult> WithResult<TResult>(Function<T0, T1, TResult> function)
  {
    // Builds a fresh instance over the same two sources, so bindings and lazy caches are rebuilt
    // for the new function rather than copied.
    return new BinaryTransformation<T0, T1, TResult>(function, this.firstSource, this.secondSource);
  }

  protected bool DependsOnFirst(PropertyBinding binding)
	{
		// Throws InvalidCastException if the binding is not a ParameterBinding.
		return ((ParameterBinding)binding).OnlyFirstParam;
	}

	protected bool DependsOnSecond(PropertyBinding binding)
	{
		return ((ParameterBinding)binding).OnlySecondParam;
	}

  protected override IViewResultInfo GetSourceInfo(int paramPos)
  {
    // Position 0 maps to the first source and 1 to the second; any other position yields null.
    switch (paramPos)
    {
      case 0:
        return firstSource;
      case 1:
        return secondSource;
      default:
        return null;
    }
  }

  public bool CanInsert
  {
    get
    {
      // The first read asks whether the result preserves a reference to argument 0 and caches that
      // answer; the setter overrides it.
      return (this.canInsert ?? (this.canInsert = this.DoesResultPreserveArgRef(0) as bool?)).Value;
    }

    set
    {
      this.canInsert = value;
    }
  }

  public bool CanDelete
  {
    get
    {
      // Same caching as CanInsert, but deletion is tied to argument 1.
      return (this.canDelete ?? (this.canDelete = this.DoesResultPreserveArgRef(1) as bool?)).Value;
    }

    set
    {
      this.canDelete = value;
    }
  }

  public override bool IsResultPreservesArgRef
  {
    get
    {
      return this.CanInsert || this.CanDelete;
    }
  }

  public UpdaterProperty[] CreateUpdaterProperties(UpdaterProperty[] properties, OptionKind syncMode)
  {
    int updatableParam;
    // For example, OptionKind.Second makes parameter 0 the update target, and Third makes it 1;
    // other modes use -1, which matches no parameter position.
    switch (syncMode)
    {
      case OptionKind.Second:
        updatableParam = 0;
        break;
      case OptionKind.Third:
        updatableParam = 1;
        break;
      default:
        updatableParam = -1;
        break;
    }

    IsUpdateTargetDelegate read = delegate(int paramPos)
    {
      return paramPos == updatableParam;
    };

    return this.CreateSourceProperties(properties, read);
  }

  public void InitUpdaterProperties2(IUpdaterPropertyInitializer initializer, OptionKind syncMode, UpdaterProperty[] extProperties)
  {
    // Order matters: properties are built from the external ones and passed to the initializer
    // before the base initialization runs on the same array.
    var updaterProperties = this.CreateUpdaterProperties(extProperties, syncMode);
    initializer.Init(updaterProperties);
    this.InitUpdaterProperties(extProperties);
  }

  class BindingFactory : Transformation<T2>.BindingVisitor<T0, T1>
  {
	  protected override PropertyBinding CreateBinding(LambdaExpression targetLambda, LambdaExpression sourceLambda, PropertyPath sourceProperty)
	  {
		  // Closes FunctionBinding over T0 and T1 from the source lambda's parameters, T2 from the
		  // target parameter and T3 from the target body type; reflection is needed because T3 is
		  // known only at run time.
		  sourceLambda = Transformation<T2>.BindingVisitor<T0, T1>.MakeReturnLambda(targetLambda, sourceLambda);
		  Type targetType = typeof(BinaryTransformation<,,>.FunctionBinding<>).MakeGenericType(sourceLambda.Parameters[0].Type, sourceLambda.Parameters[1].Type, targetLambda.Parameters[0].Type, targetLambda.Body.Type);
		  return ReflectionExtensions.CreateInstance<ParameterBinding>(targetType, new object[] { targetLambda, sourceLambda, sourceProperty });
	  }

    /// <summary>
    /// Index 0 and 1 select the shared first/second parameter lambdas; any other index yields null.
    /// </summary>
    protected override LambdaExpression GetSourceLambda(int index)
    {
      if (index == 0)
      {
        return BindingSources<T0, T1>.FirstExpression;
      }

      if (index == 1)
      {
        return BindingSources<T0, T1>.SecondExpression;
      }

      return null;
    }
  }

  internal class FunctionBinding<T3>: ParameterBinding
  {
    Function<T2, T3> targetFunction;
    Function<T0, T1, T3> sourceFunction;
	  public override LambdaExpression TargetFunction
	  {
		  get
		  {
			  return (LambdaExpression)targetFunction.Expression;
		  }
	  }

	  public override LambdaExpression SourceFunction
	  {
		  get
		  {
			  return (LambdaExpression)sourceFunction.Expression;
		  }
	  }

	  public FunctionBinding(LambdaExpression targetLambda, LambdaExpression sourceLambda, PropertyPath sourceProperty)
      : this(Lambda.ToFunc(targetLambda as Expression<Func<T2, T3>>), Lambda.ToFunc(sourceLambda as Expression<Func<T0, T1, T3>>), sourceProperty)
    {
    }

    public FunctionBinding(Function<T2, T3> targetFunction, Function<T0, T1, T3> sourceFunction, PropertyPath sourceProperty)
    {
      this.sourceFunction = sourceFunction;
      // A parameter counts as used if it appears anywhere in the source body.
      this.UsesFirstParam = this.sourceFunction.Body.Contains(this.sourceFunction.Parameter1);
      this.UsesSecondParam = this.sourceFunction.Body.Contains(this.sourceFunction.Parameter2);
      // An explicit source property wins; otherwise one is derived only when exactly one parameter
      // is used, and it stays null when both or neither are used.
      if (sourceProperty != null)
      {
        this.SourceProperty = sourceProperty;
      }
      else
      {
        if (this.UsesFirstParam && !this.UsesSecondParam)
          this.SourceProperty = PropertyPath.From(this.sourceFunction.Body, this.sourceFunction.Parameter1);
        else if (this.UsesSecondParam && !this.UsesFirstParam)
          this.SourceProperty = PropertyPath.From(this.sourceFunction.Body, this.sourceFunction.Parameter2);
      }

      this.targetFunction = targetFunction;
    }

	  public override bool DoesTargetReturnSourceItem(bool allowConversion)
	  {
		  // The first parameter is checked first, so when both are used only a return of parameter
		  // 1 is tested.
		  if (this.UsesFirstParam)
		  {
			  return (this.sourceFunction.ReturnsParameter1(allowConversion));
		  }
		  else if (this.UsesSecondParam)
		  {
			  return (this.sourceFunction.ReturnsParameter2(allowConversion));
		  }

		  return (false);
	  }

	  /// <summary>
	  /// Casts the row's stored pair to the source types and returns the boxed result of the source
	  /// function.
	  /// </summary>
	  public override object InvokeSourceFunction(ViewRow arg)
    {
      var tar0 = (T0)arg.LeftValue;
      var tar1 = (T1)arg.RightValue;
      return (this.sourceFunction.Invoke(tar0, tar1));
    }
  }
}

static class SecondValueView<TFirst, TSecond>
{
  /// <summary>
  /// Shared per type pair; (x, y) =&gt; y passes the second value through, and both sources are
  /// null, so GetSourceInfo yields null for either position.
  /// </summary>
  public static readonly BinaryTransformation<TFirst, TSecond, TSecond> Instance = new BinaryTransformation<TFirst, TSecond, TSecond>(
    new Function<TFirst, TSecond, TSecond>((Expression<Func<TFirst, TSecond, TSecond>>)((x, y) => y)),
    null,
    null);
}

namespace C1.LiveLinq.LiveViews.Transformation
{
  /// <summary>
  /// Represents a base class for expression-based binding, which can either
  /// originate from a property, or some other members/compound thereof.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public abstract class ExpressionBinding
  {
    public abstract LambdaExpression SourceFunction
    {
      get;
    }

    public PropertyPath SourceProperty
    {
      get;
      protected set;
    }

    public override string ToString()
    {
      StringBuilder result = new StringBuilder();
      this.BuildString(result);
      return (result.ToString());
    }

    /// <summary>
    /// Prints the source property if known; otherwise "(.)" when the body is one of the lambda's
    /// own parameters, as in (x, y) =&gt; y, else the lambda text in parentheses.
    /// </summary>
    protected virtual void BuildString(StringBuilder builder)
    {
      if (this.SourceProperty != null)
      {
        builder.Append(this.SourceProperty);
        return;
      }
      builder.Append('(');
      if (this.SourceFunction.Parameters.Contains(this.SourceFunction.Body as ParameterExpression))
      {
        builder.Append('.');
      }
      else
      {
        builder.Append(this.SourceFunction);
      }
      builder.Append(')');
    }

    public int? UserPropertyOrdinal
    {
      get;
      set;
    }
  }

	[EditorBrowsable(EditorBrowsableState.Never)]
  public abstract class PropertyBinding : ExpressionBinding
  {
    PropertyPath targetProperty = null;

    public abstract LambdaExpression TargetFunction
    {
      get;
    }

    public abstract int DependParamOrdinal { get; }

    public PropertyPath TargetProperty
    {
                  get
                  {
                      // Resolved from the target body relative to its first parameter and cached;
                      // on failure nothing is cached, so every read retries and throws again.
                      if (this.targetProperty == null)
                      {
                          this.targetProperty = PropertyPath.From(this.TargetFunction.Body, this.TargetFunction.Parameters[0]);
                          if (this.targetProperty == null)
                          {
                              // Names the first member access found in the expanded lambda,
                              // falling back to the whole lambda when none has a declaring type.
                              MemberExpression me = this.TargetFunction.Expand().OfType<MemberExpression>().FirstOrDefault();
                              throw new MemberAccessException(me != null && me.Member.DeclaringType != null
                                  ? EMLiveViews.Meta_MemberInTypeIsNotAccessble.InvariantFormat(me.Member.Name, me.Member.DeclaringType.FullName)
                                  : EMLiveViews.Meta_MemberIsNotAccessble.InvariantFormat(this.TargetFunction));
                          }
                      }
                      return (this.targetProperty);
                  }
    }

    protected override void BuildString(StringBuilder builder)
    {
      // Produces text such as "Name = " followed by the source description.
      builder.Append(this.TargetProperty.Name).Append(" = ");
      base.BuildString(builder);
    }

    public bool DoesTargetPropertyReturnSourceItem()
    {
      // Passing true lets a conversion around the returned parameter still count as returning the
      // source item.
      return (this.DoesTargetReturnSourceItem(true));
    }

    public abstract bool DoesTargetReturnSourceItem(bool allowConversion);

    public abstract object InvokeSourceFunction(ViewRow arg);
  }
}

abstract class ParameterBinding: PropertyBinding
{
	public bool UsesFirstParam
	{
		get;
		protected set;
	}

	public bool OnlyFirstParam
	{
		get
		{
			return (this.UsesFirstParam && !this.UsesSecondParam);
		}
	}

	public bool UsesSecondParam
	{
		get;
		protected set;
	}

	public bool OnlySecondParam
	{
		get
		{
			return (this.UsesSecondParam && !this.UsesFirstParam);
		}
	}

	public override int DependParamOrdinal
	{
		get
		{
			// For example, using only the first parameter gives 0, using only the second gives 1,
			// and using both or neither gives -1.
			if (this.OnlyFirstParam)
			{
				return (0);
			}

			else if (this.OnlySecondParam)
			{
				return (1);
			}

			return (-1);
		}
	}
}

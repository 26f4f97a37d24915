using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.LiveViews.Transformation
{
	/// <summary>
	/// The result selector of a view with one argument: turns each source item into a result item and
	/// knows which result properties come from which source properties.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UnaryTransformation<TSource, TResult> : Transformation<TResult>
	{
		Function<TSource, TResult> function;
		readonly IViewResultInfo sourceInfo;
		bool? isResultPreservesArgRef;
		Func<TResult, TSource> invertedFunc;
		bool invertedFuncResolved;

		/// <summary>
		/// With <paramref name="enhance"/> set, a selector creating items whose type gets enhanced is
		/// rewritten to create the enhanced type (see LiveViewEnhancer.RewriteLambda).
		/// </summary>
		public UnaryTransformation(Function<TSource, TResult> function, IViewResultInfo sourceInfo, bool enhance)
		{
			if (enhance)
			{
				var rewritten = LiveViewEnhancer.RewriteLambda(function.Expression);
				if (rewritten != function.Expression)
					function = new Function<TSource, TResult>(rewritten);
			}
			this.function = function;
			this.sourceInfo = sourceInfo;
			this.bindings = new BindingFactory().BuildBindings(function.Expression);
		}

		public new Function<TSource, TResult> Function
		{
			get { return this.function; }
		}

		protected override LambdaExpression GetFunction()
		{
			return this.function.Expression;
		}

		protected override IViewResultInfo GetSourceInfo(int paramOrdinal)
		{
			return paramOrdinal == 0 ? this.sourceInfo : null;
		}

		public Func<TSource, TResult> AsDelegate()
		{
			return this.function.AsDelegate();
		}

		public TResult Transform(TSource item)
		{
			try
			{
				return this.function.AsDelegate()(item);
			}
			catch (Exception error)
			{
				// The original exception stays available as InnerException.
				throw new InvalidOperationException(EMCommon.Exception_InResultSelectorWithBody.InvariantFormat(this.function.Expression), error);
			}
		}

		public override TResult Retransform(ViewRow<TResult> row)
		{
			return this.Transform(SourceItemOf(row));
		}

		/// <summary>
		/// A modification (<paramref name="findNewValue"/>) changed the source item in place; otherwise
		/// the source row got another item.
		/// </summary>
		internal bool UpdateRow(ViewRow<TResult> row, int ordinal, bool findNewValue)
		{
			return this.UpdateRow(row, this.IsResultPreservesArgRef, ordinal, findNewValue);
		}

		public override bool IsResultPreservesArgRef
		{
			get
			{
				if (this.isResultPreservesArgRef == null)
					this.isResultPreservesArgRef = this.DoesResultPreserveArgRef(0);
				return this.isResultPreservesArgRef.Value;
			}
		}

		/// <summary>
		/// True when the selector returns its argument unchanged.
		/// </summary>
		public bool IsIdentityTransformation
		{
			get { return this.function.Expression.Body == this.function.Expression.Parameters[0]; }
		}

		/// <summary>
		/// Gets a function that finds the source item in a result item, or null when the result keeps
		/// no reference to the whole source item.
		/// </summary>
		public Func<TResult, TSource> InvertedFunc
		{
			get
			{
				// Null is a valid answer, so a separate flag keeps it from being worked out again.
				if (!this.invertedFuncResolved)
				{
					this.invertedFunc = this.CreateInvertedFunc();
					this.invertedFuncResolved = true;
				}
				return this.invertedFunc;
			}
		}

		Func<TResult, TSource> CreateInvertedFunc()
		{
			if (this.IsIdentityTransformation)
				return item => (TSource)(object)item;
			if (this.bindings == null || this.bindings.HasChainInfo)
				return null;
			var binding = this.GetBindingValues().FirstOrDefault(b => b.DependParamOrdinal == 0 && b.DoesTargetReturnSourceItem(false));
			if (binding == null)
				return null;
			var getter = binding.TargetProperty.AsProperty();
			return item => (TSource)getter.GetValue(item);
		}

		public UnaryTransformation<TSource, TResult> Clone()
		{
			// A shallow copy: the clone shares the function and the bindings, only Owner is cleared.
			var result = (UnaryTransformation<TSource, TResult>)this.MemberwiseClone();
			result.Owner = null;
			return result;
		}

		public UnaryTransformation<TSource, TResult2> Clone<TResult2>(Function<TSource, TResult2> function, bool enhance)
		{
			return new UnaryTransformation<TSource, TResult2>(function, this.sourceInfo, enhance);
		}

		/// <summary>
		/// Links the target properties to the source properties they are written through and returns
		/// those source properties.
		/// </summary>
		public UpdaterProperty[] CreateSourceProperties(UpdaterProperty[] targetProperties)
		{
			return this.CreateSourceProperties(targetProperties, paramOrdinal => paramOrdinal == 0);
		}

		internal void InitUpdaterProperties(IUpdaterPropertyInitializer initializer, UpdaterProperty[] properties)
		{
			initializer.Init(this.CreateSourceProperties(properties));
			this.InitUpdaterProperties(properties);
		}

		/// <summary>
		/// The rows of a view with one argument are nested rows whose inner row holds the argument
		/// (an expansion row reports its outer row as source row, so the inner row is read first).
		/// </summary>
		static TSource SourceItemOf(ViewRow row)
		{
			var nested = row as NestedViewRow<TSource, TResult>;
			if (nested != null)
				return nested.Value;
			var sourceRow = (ViewRow<TSource>)row.GetSourceRow();
			return sourceRow == null ? default(TSource) : sourceRow.Item;
		}

		class BindingFactory : Transformation<TResult>.BindingVisitor<TSource, TSource>
		{
			protected override PropertyBinding CreateBinding(LambdaExpression targetLambda, LambdaExpression sourceLambda, PropertyPath sourceProperty)
			{
				sourceLambda = Transformation<TResult>.BindingVisitor<TSource, TSource>.MakeReturnLambda(targetLambda, sourceLambda);
				// Closed over the target's declaring type and the property type, e.g. FunctionBinding<Person, string>
				// for a Name property of a Person result.
				Type bindingType = typeof(UnaryTransformation<,>.FunctionBinding<,>).MakeGenericType(typeof(TSource), typeof(TResult), targetLambda.Parameters[0].Type, targetLambda.Body.Type);
				return (PropertyBinding)Activator.CreateInstance(bindingType, targetLambda, sourceLambda, sourceProperty);
			}

			protected override LambdaExpression GetSourceLambda(int paramOrdinal)
			{
				return paramOrdinal == 0 ? IdentitySelector<TSource>.ExpressionTree : null;
			}
		}

		internal class FunctionBinding<TTarget, TValue> : PropertyBinding
		{
			readonly Expression<Func<TTarget, TValue>> targetFunction;
			readonly Expression<Func<TSource, TValue>> sourceFunction;
			readonly bool usesParameter;
			Func<TSource, TValue> compiledSource;

			public FunctionBinding(LambdaExpression targetLambda, LambdaExpression sourceLambda, PropertyPath sourceProperty)
			{
				this.targetFunction = (Expression<Func<TTarget, TValue>>)targetLambda;
				this.sourceFunction = (Expression<Func<TSource, TValue>>)sourceLambda;
				this.usesParameter = Lambda.DependsOnParameter(this.sourceFunction, 0);
				// A path is inferred only when the source reads the parameter.
				this.SourceProperty = sourceProperty ?? (this.usesParameter ? PropertyPath.From(this.sourceFunction.Body, this.sourceFunction.Parameters[0]) : null);
			}

			public override LambdaExpression TargetFunction
			{
				get { return this.targetFunction; }
			}

			public override LambdaExpression SourceFunction
			{
				get { return this.sourceFunction; }
			}

			/// <summary>
			/// -1 means the value depends on no argument.
			/// </summary>
			public override int DependParamOrdinal
			{
				get { return this.usesParameter ? 0 : -1; }
			}

			public override bool DoesTargetReturnSourceItem(bool allowConversion)
			{
				Expression body = allowConversion ? this.sourceFunction.Body.StripConversion() : this.sourceFunction.Body;
				return body == this.sourceFunction.Parameters[0];
			}

			public override object InvokeSourceFunction(ViewRow arg)
			{
				if (this.compiledSource == null)
					this.compiledSource = this.sourceFunction.Compile();
				return this.compiledSource(SourceItemOf(arg));
			}
		}
	}
}

/*
 * An abstract base turns a one- or two-parameter lambda into a view transformation and records how
 * each result property maps back to the lambda's arguments. The nested BindingVisitor builds a
 * PropertyBindingMap in one of two shapes. In the chain shape, the whole result is a member path
 * on one parameter. In the mapping shape, a constructor or initializer assigns each target
 * property from a source expression. Lookups for bindings, argument-reference preservation,
 * updatable source properties and ordered property descriptors use the map directly or forward a
 * translated path to the source view's info. UpdateRow uses the same bindings to patch a row in
 * place or, failing that, to re-run Retransform and replace the item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.LiveViews.Transformation
{
	[System.Diagnostics.DebuggerDisplay("{Function}")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public abstract class Transformation<TResult> : IViewResultInfo, IArgRefPreservation
	{
		/// <summary>
		/// Null until bindings are resolved, and every query below treats null as "no information".
		/// When the map carries ChainInfo, most lookups ignore its entries and forward to the
		/// chained parameter's source info.
		/// </summary>
		internal Transformation<TResult>.PropertyBindingMap bindings;
		ViewImpl<TResult> owner;
		/// <summary>
		/// UpdateRow raises its early Modify notification for reference-holding modifications only
		/// while this is zero.
		/// </summary>
		internal int rootArgDepth;

		/// <summary>
		/// Re-queried on every read of Function, because nothing here caches it.
		/// </summary>
		protected abstract LambdaExpression GetFunction();

		/// <summary>
		/// Recomputes the result item from the row's current arguments. UpdateRow falls back to it
		/// when in-place maintenance is not possible.
		/// </summary>
		public abstract TResult Retransform(ViewRow<TResult> row);

		/// <summary>
		/// Returns the result info of the source feeding the given parameter ordinal (0 or 1, as
		/// assigned by the visitor). It may return null, and callers read null as no information.
		/// </summary>
		protected abstract IViewResultInfo GetSourceInfo(int paramOrdinal);

		public abstract bool IsResultPreservesArgRef { get; }

		internal IEnumerable<PropertyBinding> GetBindingValues()
		{
			return this.bindings.Values;
		}

		/// <summary>
		/// Matches on the last name of the target path only and returns the first hit in dictionary
		/// order, or null.
		/// </summary>
		public ExpressionBinding GetBindingByTargetPropertyName(string propertyName)
		{
			return this.bindings.Values.FirstOrDefault((PropertyBinding p) => p.TargetProperty.Name == propertyName);
		}

		/// <summary>
		/// In the chain shape, the chain path is prefixed to the request, and the source resolves
		/// it. Example: chain "Customer" and target "Name" asks the source for "Customer.Name". In
		/// the mapping shape, a null target means the whole result and is wrapped as a
		/// LambdaSourceBinding. Otherwise the first binding whose target path is a prefix of the
		/// request is returned.
		/// </summary>
		public ExpressionBinding GetBindingOf(PropertyPath targetProperty)
		{
			if (this.bindings == null)
			{
				return null;
			}
			if (this.bindings.HasChainInfo)
			{
				IViewResultInfo sourceInfo = this.GetSourceInfo(this.bindings.ChainInfo.ParamOrdinal);
				if (sourceInfo == null)
				{
					return null;
				}
				PropertyPath commonTargetProperty = this.bindings.ChainInfo.Path;
				if (targetProperty != null)
				{
					commonTargetProperty = commonTargetProperty.AddLast(targetProperty);
				}
				return sourceInfo.GetBindingOf(commonTargetProperty);
			}
			if (targetProperty == null)
			{
				return new LambdaSourceBinding(this.Function);
			}
			return this.bindings.FindBinding(targetProperty);
		}

		public LambdaExpression Function
		{
			get => this.GetFunction();
		}

		public ViewImpl<TResult> Owner
		{
			get
			{
				return this.owner;
			}
			set
			{
				// Reassigning the same owner is a no-op, so OnOwnerChanged fires only on a real
				// change.
				if (this.owner == value)
				{
					return;
				}
				this.owner = value;
				this.OnOwnerChanged();
			}
		}

		protected virtual void OnOwnerChanged()
		{
		}

		public bool AreBindingsResolved
		{
			get
			{
				return this.bindings != null;
			}
		}

		public bool IsPropertyChain
		{
			get
			{
				// Dereferences bindings, so it is meaningful only after AreBindingsResolved is
				// true. UpdateRow checks for null before reading it.
				return this.bindings.HasChainInfo;
			}
		}

		internal Transformation<TResult>.PropertyChainInfo2 PropertyChainInfo
		{
			get
			{
				return this.bindings.ChainInfo;
			}
		}

		/// <summary>
		/// Re-evaluates each binding's source function and writes differing values into the
		/// existing item. It returns false, so the caller retransforms, for value-type or anonymous
		/// results, unresolved bindings, a null item, or a differing read-only property. Properties
		/// written earlier in the loop stay written in that last case.
		/// </summary>
		protected bool TryMaintainRow(ViewRow<TResult> row, int ordinal, out bool stateIsChanged)
		{
			stateIsChanged = false;
			TResult item = row.Item;
			if (typeof(TResult).IsValueType || this.isAnonymous || this.bindings == null || item == null)
			{
				return false;
			}
			foreach (PropertyBinding propertyBinding in this.bindings.Values)
			{
				object obj = propertyBinding.InvokeSourceFunction(row);
				object value = propertyBinding.TargetProperty.AsProperty().GetValue(item);
				// object.Equals compares boxed values by value, so unchanged properties are never
				// written.
				if (!object.Equals(obj, value))
				{
					if (propertyBinding.TargetProperty.IsReadOnly)
					{
						return false;
					}
					stateIsChanged = true;
					Trace.WriteLineIf(Transformation<TResult>.tracing, "New value for {0}: {1}", new object[]
					{
						propertyBinding.TargetProperty.Name,
						obj
					});
					propertyBinding.TargetProperty.AsProperty().SetValue(item, obj);
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true when the row was patched in place or its item was replaced, and false when
		/// a recomputed item equals the current one. Owner notifications are raised in between, so
		/// the Owner must be set before this runs.
		/// </summary>
		protected bool UpdateRow(ViewRow<TResult> row, bool resultHasRefToChangedArg, int ordinal, bool isModification)
		{
			// The counter is raised for the whole update and lowered in finally, so it is restored
			// even if a notification handler throws.
			row.cfh += 1;
			bool result;
			try
			{
				Trace.WriteLineIf(Transformation<TResult>.tracing, "Row maintenance: " + row?.ToString());
				// This notification can precede the one raised after maintenance, so one update
				// may report Modify twice for the same row.
				if (row.at_ || (resultHasRefToChangedArg && isModification && this.rootArgDepth == 0))
				{
					this.Owner.OnChanged(row, RowChangeType.Modify, ordinal);
				}
				bool flag;
				// Property chains skip in-place patching and always go through Retransform.
				if (this.bindings != null && !this.IsPropertyChain && this.TryMaintainRow(row, ordinal, out flag))
				{
					// Non-short-circuit OR. Modify is raised when a property changed or when the
					// result references the changed argument.
					if (flag | resultHasRefToChangedArg)
					{
						this.Owner.OnChanged(row, RowChangeType.Modify, ordinal);
					}
					Trace.WriteLineIf(Transformation<TResult>.tracing, "Row has been maintained: " + row?.ToString());
					result = true;
				}
				else
				{
					TResult item = this.Retransform(row);
					// A reference to the changed argument forces replacement even when the new
					// item is value-equal, so listeners still see the change.
					if (!resultHasRefToChangedArg && row.ValueEquals(item))
					{
						result = false;
					}
					else
					{
						Trace.WriteLineIf(Transformation<TResult>.tracing, "Replacing item: {0} -> {1}", new object[]
						{
							row.Item,
							item
						});
						Trace.IncrementIndent();
						// The old item is captured before assignment so that OnReplaced receives
						// both values. The indent calls bracket any trace output from nested
						// handlers.
						TResult oldItem = row.Item;
						row.Item = item;
						this.Owner.OnReplaced(row, oldItem, ordinal);
						Trace.DecrementIndent();
						Trace.WriteLineIf(Transformation<TResult>.tracing, "Row item has been reevaluated: " + row.Item?.ToString());
						result = true;
					}
				}
			}
			finally
			{
				row.cfh -= 1;
			}
			return result;
		}

		protected void InitUpdaterProperties(UpdaterProperty[] properties)
		{
			foreach (UpdaterProperty updaterProperty in properties)
			{
				// Without a source property, a target stays updatable only if it is view-stored
				// and its descriptor is writable. With a source property, it follows that source's
				// CanBeUpdated.
				if ((updaterProperty.SourceProperty == null) ? (!updaterProperty.IsViewStored || updaterProperty.Descriptor.IsReadOnly) : !updaterProperty.SourceProperty.CanBeUpdated)
				{
					updaterProperty.MakeNotUpdatable();
				}
			}
		}

		/// <summary>
		/// Dispatches on the binding shape and yields an empty array while bindings are unresolved.
		/// Both branches link targets to their sources through SourceProperty.
		/// </summary>
		protected UpdaterProperty[] CreateSourceProperties(UpdaterProperty[] targetProperties, IsUpdateTargetDelegate isUpdateTarget)
		{
			if (this.bindings == null)
			{
				return EmptyArray<UpdaterProperty>.Instance;
			}
			if (this.bindings.HasChainInfo)
			{
				return this.CreateSourcePropertiesForPropChainBindings(targetProperties, isUpdateTarget);
			}
			return this.CreateSourcePropertiesForMappingBindings(targetProperties, isUpdateTarget);
		}

		UpdaterProperty[] CreateSourcePropertiesForPropChainBindings(UpdaterProperty[] targetProperties, IsUpdateTargetDelegate isUpdateTarget)
		{
			// A chain body holds exactly one parameter node outside nested lambdas, and Single
			// enforces this. Its position in the parameter list gives the ordinal.
			ParameterExpression parameterExpression = this.Function.Body.Expand((Expression x) => !(x.NodeType == ExpressionType.Lambda)).OfType<ParameterExpression>().Single<ParameterExpression>();
			int num = this.Function.Parameters.IndexOf(parameterExpression);
			if (!isUpdateTarget(num))
			{
				return EmptyArray<UpdaterProperty>.Instance;
			}
			UpdaterProperty[] array = new UpdaterProperty[targetProperties.Length];
			for (int i = 0; i < targetProperties.Length; i++)
			{
				UpdaterProperty updaterProperty = targetProperties[i];
				// Each source path is the chain path followed by the target path. Example: chain
				// "Order.Customer" and target "Name" give "Order.Customer.Name". The output array
				// is index-aligned with the input.
				updaterProperty.SourceProperty = (array[i] = new UpdaterProperty(updaterProperty.Path.AddFirst(this.bindings.ChainInfo.Path)));
			}
			return array;
		}

		/// <summary>
		/// Returns the first binding whose target path is a prefix of propPath and sets i to that
		/// prefix's length, or null and 0.
		/// </summary>
		PropertyBinding FindTargetPropertyBinding(PropertyPath propPath, out int i)
		{
			foreach (PropertyBinding propertyBinding in this.GetBindingValues())
			{
				PropertyPath targetProperty = propertyBinding.TargetProperty;
				if (propPath.StartsWith(targetProperty))
				{
					i = targetProperty.Length;
					return propertyBinding;
				}
			}
			i = 0;
			return null;
		}

		/// <summary>
		/// For each target property, finds its binding and derives a source path. Targets that
		/// resolve to the same parameter ordinal and source path share one UpdaterProperty. Only
		/// the shared entries whose parameter is an update target are returned.
		/// </summary>
		UpdaterProperty[] CreateSourcePropertiesForMappingBindings(IEnumerable<UpdaterProperty> targetProperties, IsUpdateTargetDelegate isUpdateTarget)
		{
			Transformation<TResult>.UpdaterCandidateMap missedprops = new Transformation<TResult>.UpdaterCandidateMap();
			using (IEnumerator<UpdaterProperty> enumerator = targetProperties.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					UpdaterProperty targetProperty = enumerator.Current;
					int length;
					targetProperty.Binding = this.FindTargetPropertyBinding(targetProperty.Path, out length);
					if (targetProperty.Binding == null)
					{
						// The target has no binding of its own but is an ancestor of bound
						// properties, for example target "A" with binding "A.B". It is therefore
						// composed here and not stored by the view.
						if (Enumerable.Any(this.GetBindingValues(), (PropertyBinding on) => on.TargetProperty.StartsWith(targetProperty.Path)))
						{
							targetProperty.MakeNotViewStored();
						}
					}
					else
					{
						JoinPathEntry pathAndSource = Transformation<TResult>.CreateSourceProperty(targetProperty, length);
						if (pathAndSource != null)
						{
							// The mark is computed only on first insertion. A reused entry keeps
							// its mark, which is the same, since the key includes the same
							// ordinal.
							pathAndSource.isMarked = isUpdateTarget(pathAndSource.ordinal);
							JoinPathEntry pathAndSource2;
							if (missedprops.TryGetEntry(targetProperty.Binding.DependParamOrdinal, pathAndSource.Path, out pathAndSource2))
							{
								pathAndSource = pathAndSource2;
							}
							else
							{
								missedprops.AddEntry(targetProperty.Binding.DependParamOrdinal, pathAndSource.Path, pathAndSource);
							}
							targetProperty.SourceProperty = pathAndSource.property;
						}
						// Targets with no derivable source path, or whose parameter is not an
						// update target, become read-only.
						if (pathAndSource == null || !pathAndSource.isMarked)
						{
							targetProperty.MakeNotUpdatable();
						}
					}
				}
			}
			return (from p in missedprops.Values
					where p.isMarked
					select p.property).ToArray<UpdaterProperty>();
		}

		/// <summary>
		/// Translates a target path into a source path. Example: binding target "Cust" with source
		/// "Customer" maps "Cust.Name" to "Customer.Name". If the binding has no source property
		/// but returns the whole source item, the remainder "Name" is used. If the path equals the
		/// binding target, there is no remainder and the result is null.
		/// </summary>
		static JoinPathEntry CreateSourceProperty(UpdaterProperty missedProperty, int bindingTargetPropertyPathLength)
		{
			if (missedProperty.Binding == null)
			{
				return null;
			}
			PropertyPath path = null;
			if (missedProperty.Binding.SourceProperty != null)
			{
				path = missedProperty.Binding.SourceProperty;
				PropertyPath propertyPath = missedProperty.Path.RemoveFirst(missedProperty.Binding.TargetProperty.Length);
				if (propertyPath.Length > 0)
				{
					path = path.AddLast(propertyPath);
				}
			}
			else if (missedProperty.Binding.DoesTargetPropertyReturnSourceItem() && missedProperty.Path.Length != bindingTargetPropertyPathLength)
			{
				path = missedProperty.Path.RemoveFirst(bindingTargetPropertyPathLength);
			}
			if (path == null)
			{
				return null;
			}
			return new JoinPathEntry(path, missedProperty.Binding.DependParamOrdinal);
		}

		/// <summary>
		/// Tells whether the value at a result path is a reference coming from an argument. The
		/// chain shape forwards with the chain prefix. In the mapping shape, the first binding
		/// lying under the path decides immediately. A path that goes deeper than a binding target
		/// is passed, with that target removed, to the source, and scanning continues if the source
		/// says no.
		/// </summary>
		public bool DoesResultPreserveArgRef(PropertyPath property)
		{
			if (this.bindings == null)
			{
				return false;
			}
			if (this.bindings.HasChainInfo)
			{
				IArgRefPreservation sourceInfo = this.GetSourceInfo(this.bindings.ChainInfo.ParamOrdinal);
				return sourceInfo != null && sourceInfo.DoesResultPreserveArgRef(this.bindings.ChainInfo.Path.AddLast(property));
			}
			foreach (PropertyBinding propertyBinding in this.GetBindingValues())
			{
				PropertyPath targetProperty = propertyBinding.TargetProperty;
				if (targetProperty.StartsWith(property))
				{
					return this.DoesPreserveArgRef(propertyBinding);
				}
				if (property.StartsWith(targetProperty))
				{
					PropertyPath property2 = property.RemoveFirst(propertyBinding.TargetProperty.Length);
					IArgRefPreservation argRefPreservation = this.GetArgRefPreservation(propertyBinding);
					if (argRefPreservation != null && argRefPreservation.DoesResultPreserveArgRef(property2))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// In the chain shape, the ordinal must match, and an empty chain path (identity) always
		/// preserves the reference. Otherwise the source is asked about the chain path. In the
		/// mapping shape, any binding that depends on that argument and preserves its reference
		/// suffices.
		/// </summary>
		public bool DoesResultPreserveArgRef(int argOrdinal)
		{
			if (this.bindings == null)
			{
				return false;
			}
			if (this.bindings.HasChainInfo)
			{
				PropertyPath commonTargetProperty = this.bindings.ChainInfo.Path;
				if (this.bindings.ChainInfo.ParamOrdinal != argOrdinal)
				{
					return false;
				}
				if (commonTargetProperty.Length == 0)
				{
					return true;
				}
				IViewResultInfo sourceInfo = this.GetSourceInfo(argOrdinal);
				return sourceInfo != null && ((IArgRefPreservation)sourceInfo).DoesResultPreserveArgRef(commonTargetProperty);
			}
			else
			{
				return this.bindings.Values.Where((PropertyBinding b) => b.DependParamOrdinal == argOrdinal).Any(new Func<PropertyBinding, bool>(this.DoesPreserveArgRef));
			}
		}

		/// <summary>
		/// A binding with a source property defers to the source info. Otherwise it preserves only
		/// when its target returns the source item, and for value-type targets the source's result
		/// must also preserve the reference.
		/// </summary>
		public bool DoesPreserveArgRef(PropertyBinding binding)
		{
			IArgRefPreservation argRefPreservation = this.GetArgRefPreservation(binding);
			if (binding.SourceProperty != null)
			{
				return argRefPreservation != null && argRefPreservation.DoesResultPreserveArgRef(binding.SourceProperty);
			}
			return binding.DoesTargetPropertyReturnSourceItem() && (!binding.TargetProperty.PropertyType.IsValueType || (argRefPreservation != null && argRefPreservation.IsResultPreservesArgRef));
		}

		/// <summary>
		/// May return null when the source info is unavailable.
		/// </summary>
		protected IArgRefPreservation GetArgRefPreservation(PropertyBinding binding)
		{
			return this.GetSourceInfo(binding.DependParamOrdinal);
		}

		/// <summary>
		/// Sorts by binding ordinal, and unbound properties get int.MaxValue so they sort last.
		/// OrderBy is stable, so ties keep their incoming order.
		/// </summary>
		public PropertyDescriptorCollection SortProperties(PropertyDescriptorCollection props)
		{
			return new PropertyDescriptorCollection((from p in props.Cast<PropertyDescriptor>()
													 orderby this.GetUserOrdinalOrInt32Max(PropertyPath.From(p))
													 select p).ToArray<PropertyDescriptor>());
		}

		public int? GetUserOrdinal(PropertyPath path)
		{
			// The path lookup is tried first, and the name-only match is used only when it fails.
			ExpressionBinding expressionBinding = this.GetBindingOf(path);
			if (expressionBinding == null)
			{
				expressionBinding = this.GetBindingByTargetPropertyName(path.Name);
			}
			if (expressionBinding == null)
			{
				return null;
			}
			return expressionBinding.UserPropertyOrdinal;
		}

		int GetUserOrdinalOrInt32Max(PropertyPath path)
		{
			int? userOrdinal = this.GetUserOrdinal(path);
			if (userOrdinal != null)
			{
				return userOrdinal.GetValueOrDefault();
			}
			return int.MaxValue;
		}

		internal static PropertyDescriptorCollection GetPropertyDescriptors(PropertyPath path)
		{
			return TypeInfo.GetProperties(path.PropertyType);
		}

		/// <summary>
		/// In the mapping shape, the empty path yields the extended type's or TResult's properties
		/// sorted by ordinal. A path into a bound property backed by a source is translated and
		/// delegated. Example: target "Cust" with source "Customer" turns "Cust.Address" into
		/// "Customer.Address". A path equal to a binding target whose source type implements
		/// IViewRowItem yields that type's properties, ordered by their ordinals under the target.
		/// </summary>
		public PropertyDescriptorCollection CreateItemPropertiesOf(PropertyPath path)
		{
			if (this.bindings != null)
			{
				if (this.bindings.HasChainInfo)
				{
					Transformation<TResult>.PropertyChainInfo2 propertyChainCase = this.bindings.ChainInfo;
					IViewResultInfo sourceInfo = this.GetSourceInfo(propertyChainCase.ParamOrdinal);
					if (sourceInfo != null)
					{
						return sourceInfo.CreateItemPropertiesOf(propertyChainCase.Path.AddLast(path));
					}
				}
				else
				{
					if (path.Length == 0)
					{
						return this.SortProperties(TypeInfo.GetProperties(this.GetExtendedType() ?? typeof(TResult)));
					}
					PropertyBinding propertyBinding = this.GetBindingOf(path) as PropertyBinding;
					if (propertyBinding != null)
					{
						if (propertyBinding.SourceProperty != null || propertyBinding.DoesTargetPropertyReturnSourceItem())
						{
							IViewResultInfo sourceInfo2 = this.GetSourceInfo(propertyBinding.DependParamOrdinal);
							if (sourceInfo2 != null)
							{
								PropertyPath path2 = path.RemoveFirst(propertyBinding.TargetProperty.Length);
								if (propertyBinding.SourceProperty != null)
								{
									path2 = propertyBinding.SourceProperty.AddLast(path2);
								}
								return sourceInfo2.CreateItemPropertiesOf(path2);
							}
						}
						if (path.Length == propertyBinding.TargetProperty.Length)
						{
							Type extendedType = this.GetExtendedType(propertyBinding);
							if (extendedType != null)
							{
								return new PropertyDescriptorCollection((from p in TypeInfo.GetProperties(extendedType).Cast<PropertyDescriptor>()
																		 orderby this.GetUserOrdinalOrInt32Max(propertyBinding.TargetProperty.AddLast(p))
																		 select p).ToArray<PropertyDescriptor>());
							}
						}
					}
				}
			}
			// Reached when bindings are unresolved, source info is missing, or no case applies,
			// and the result is plain reflection, unsorted.
			if (path.Length == 0)
			{
				return TypeInfo.GetProperties<TResult>();
			}
			return Transformation<TResult>.GetPropertyDescriptors(path);
		}

		public PropertyDescriptorCollection CreateItemProperties()
		{
			return this.CreateItemPropertiesOf(PropertyPath.Empty);
		}

		public Type GetExtendedType()
		{
			return this.GetExtendedType(this.GetBindingOf(null));
		}

		/// <summary>
		/// Returns the binding source expression's static type after stripping conversions, only
		/// when it implements IViewRowItem, and null otherwise.
		/// </summary>
		public Type GetExtendedType(ExpressionBinding binding)
		{
			if (binding != null)
			{
				Expression expression = binding.SourceFunction.Body.StripConversion();
				if (typeof(IViewRowItem).IsAssignableFrom(expression.Type))
				{
					return expression.Type;
				}
			}
			return null;
		}

		protected Transformation()
		{
		}

		/// <summary>
		/// Anonymous-type results are excluded from in-place maintenance in TryMaintainRow.
		/// </summary>
		readonly bool isAnonymous = typeof(TResult).IsAnonymous();

		/// <summary>
		/// Checked against the open generic type, so all closed Transformation types share the same
		/// switch.
		/// </summary>
		static readonly bool tracing = Trace.IsEnabledFor(typeof(Transformation<>));

		/// <summary>
		/// Walks a lambda body while keeping memberPath as the stack of members from the result
		/// down to the current argument. Each leaf (a parameter or any other expression) becomes a
		/// binding: the member path becomes the target lambda and the leaf becomes the source
		/// function. Any unsupported construct makes the visit return false.
		/// </summary>
		internal abstract class BindingVisitor<P1, P2> : ExpressionVisitor<bool>
		{
			ParameterExpression p1;
			ParameterExpression p2;
			Transformation<TResult>.PropertyBindingMap bindings;
			IMemberBindingDescriber primaryCache;
			IMemberBindingDescriber secondaryCache;

			protected abstract PropertyBinding CreateBinding(LambdaExpression targetProperty, LambdaExpression sourceFunction, PropertyPath sourceProperty);

			protected abstract LambdaExpression GetSourceLambda(int paramOrdinal);

			public IMemberBindingDescriber PrimaryCache
			{
				get
				{
					return this.primaryCache;
				}
				set
				{
					this.primaryCache = value;
				}
			}

			public IMemberBindingDescriber SecondaryCache
			{
				get
				{
					return this.secondaryCache;
				}
				set
				{
					this.secondaryCache = value;
				}
			}

			/// <summary>
			/// All per-call state lives in fields, so one visitor must not build two maps at once.
			/// The finally clears the map and memberPath even after failure, while
			/// sourcePropertyByFunction keeps its entries across calls.
			/// </summary>
			public Transformation<TResult>.PropertyBindingMap BuildBindings(LambdaExpression function)
			{
				this.p1 = function.Parameters[0];
				this.p2 = ((function.Parameters.Count == 2) ? function.Parameters[1] : null);
				this.bindings = new Transformation<TResult>.PropertyBindingMap();
				try
				{
					bool succeeded = this.CreatePropertyChainBinding(function);
					if (!succeeded)
					{
						// Conversions are stripped first so that a Convert wrapping the
						// constructor does not reach DefaultVisit as a leaf.
						Expression body = function.Body.StripConversion();
						succeeded = this.Visit(body);
					}
					if (succeeded)
					{
						return this.bindings;
					}
					return null;
				}
				finally
				{
					this.bindings = null;
					this.memberPath.Clear();
				}
			}

			/// <summary>
			/// The first source property recorded for a given source function wins. Later bindings
			/// with a structurally equal function reuse it through CreateCachedBinding.
			/// </summary>
			void AddBinding(PropertyBinding binding)
			{
				this.bindings.RegisterBinding(binding);
				if (binding.SourceProperty == null)
				{
					return;
				}
				LambdaExpression lambdaExpression = binding.SourceFunction.RemoveResultConversion();
				PropertyPath propertyPath;
				if (!this.sourcePropertyByFunction.TryGetValue(lambdaExpression, out propertyPath))
				{
					this.sourcePropertyByFunction.Add(lambdaExpression, binding.SourceProperty);
				}
			}

			protected PropertyBinding CreateCachedBinding(LambdaExpression targetProperty, LambdaExpression sourceFunction)
			{
				PropertyPath sourceProperty;
				// Leaves sourceProperty null when no earlier binding recorded one.
				this.sourcePropertyByFunction.TryGetValue(sourceFunction.RemoveResultConversion(), out sourceProperty);
				return this.CreateBinding(targetProperty, sourceFunction, sourceProperty);
			}

			/// <summary>
			/// Retypes function so that it returns the body type of typeSource.
			/// </summary>
			protected static LambdaExpression MakeReturnLambda(LambdaExpression typeSource, LambdaExpression function)
			{
				return function.MakeReturnType(typeSource.Body.Type);
			}

			/// <summary>
			/// Succeeds only when the whole body is a member path rooted at a parameter. Example:
			/// (o, c) =&gt; c.Address.City gives ordinal 1 and path "Address.City". Any parameter
			/// other than p1 gets ordinal 1.
			/// </summary>
			bool CreatePropertyChainBinding(LambdaExpression function)
			{
				ParameterExpression parameterExpression;
				PropertyPath propertyPath = PropertyPath.From(function.Body, true, out parameterExpression);
				if (propertyPath == null)
				{
					return false;
				}
				int num = (parameterExpression != this.p1) ? 1 : 0;
				this.bindings.ChainInfo = new Transformation<TResult>.PropertyChainInfo2(num, propertyPath);
				return true;
			}

			/// <summary>
			/// At the root, memberPath is empty and the visit fails, so a body that is neither a
			/// chain nor a constructor is rejected. Nested expressions become source functions over
			/// the same parameters.
			/// </summary>
			protected override bool DefaultVisit(Expression e)
			{
				LambdaExpression foreignFunction = this.GetForeignFunction();
				if (foreignFunction == null)
				{
					return false;
				}
				LambdaExpression sourceFunction;
				if (this.p2 == null)
				{
					sourceFunction = e.Function(new ParameterExpression[]
					{
						this.p1
					});
				}
				else
				{
					sourceFunction = e.Function(new ParameterExpression[]
					{
						this.p1,
						this.p2
					});
				}
				this.AddBinding(this.CreateCachedBinding(foreignFunction, sourceFunction));
				return true;
			}

			static PropertyDescriptorCollection GetPropertiesOfType(Type type)
			{
				PropertyDescriptorCollection properties;
				if (type == typeof(TResult))
				{
					properties = TypeInfo.GetProperties<TResult>();
				}
				else
				{
					properties = TypeInfo.GetProperties(type);
				}
				return properties;
			}

			/// <summary>
			/// Rejects parameters that are not the lambda's own, such as those of nested lambdas.
			/// The lambda's own parameters bind to a prebuilt identity or selector expression.
			/// </summary>
			protected override bool VisitParameter(ParameterExpression p)
			{
				if (p != this.p1 && p != this.p2)
				{
					return false;
				}
				LambdaExpression foreignFunction = this.GetForeignFunction();
				if (foreignFunction == null)
				{
					return false;
				}
				LambdaExpression sourceFunction;
				if (this.p2 != null)
				{
					if (p != this.p1)
					{
						sourceFunction = BindingSources<P1, P2>.SecondExpression;
					}
					else
					{
						sourceFunction = BindingSources<P1, P2>.FirstExpression;
					}
				}
				else
				{
					sourceFunction = IdentitySelector<P1>.ExpressionTree;
				}
				LambdaExpression sourceFunction2 = sourceFunction;
				this.AddBinding(this.CreateCachedBinding(foreignFunction, sourceFunction2));
				return true;
			}

			/// <summary>
			/// Builds x =&gt; x.M1.M2... from memberPath, starting at the first member's declaring
			/// type and inserting Convert wherever a member belongs to a type not assignable from
			/// the current one. Example: new { A = new B { C = p } } gives x =&gt; x.A.C.
			/// </summary>
			LambdaExpression GetForeignFunction()
			{
				if (this.memberPath.Count == 0)
				{
					return null;
				}
				ParameterExpression parameterExpression = Expression.Parameter(this.memberPath.First.Value.DeclaringType, "x");
				Expression expression = parameterExpression;
				foreach (MemberInfo memberInfo in this.memberPath)
				{
					if (!memberInfo.DeclaringType.IsAssignableFrom(expression.Type))
					{
						expression = Expression.Convert(expression, memberInfo.DeclaringType);
					}
					expression = Expression.MakeMemberAccess(expression, memberInfo.Normalize());
				}
				return Expression.Lambda(expression, new ParameterExpression[]
				{
					parameterExpression
				});
			}

			/// <summary>
			/// Only constructors that report Members, such as anonymous types, are supported. The
			/// finally pops the member even on early return, keeping memberPath balanced.
			/// </summary>
			protected override bool VisitNew(NewExpression node)
			{
				if (node.Members == null)
				{
					return false;
				}
				for (int i = 0; i < node.Members.Count; i++)
				{
					this.memberPath.AddLast(node.Members[i]);
					try
					{
						if (!this.Visit(node.Arguments[i].StripConversion()))
						{
							return false;
						}
					}
					finally
					{
						this.memberPath.RemoveLast();
					}
				}
				return true;
			}

			protected override bool VisitMemberInit(MemberInitExpression initExpr)
			{
				// Non-short-circuit OR, so both the assignments and the base visit run.
				return this.VisitAssignments(initExpr.Bindings, initExpr.NewExpression.Type) | base.VisitMemberInit(initExpr);
			}

			/// <summary>
			/// List initializers abort the visit. Nested member initializers recurse using the
			/// member's value type.
			/// </summary>
			bool VisitAssignments(IEnumerable<MemberBinding> memberBindings, Type memberType)
			{
				Transformation<TResult>.BindingVisitor<P1, P2>.GetPropertiesOfType(memberType);
				foreach (MemberBinding memberBinding in memberBindings)
				{
					if (memberBinding.BindingType == MemberBindingType.ListBinding)
					{
						return false;
					}
					MemberMemberBinding memberMemberBinding;
					if (memberBinding.BindingType == MemberBindingType.MemberBinding)
					{
						memberMemberBinding = (memberBinding as MemberMemberBinding);
						if (!this.VisitAssignments(memberMemberBinding.Bindings, memberMemberBinding.Member.GetValueType()))
						{
							return false;
						}
					}
					else
					{
						MemberAssignment memberAssignment = memberBinding as MemberAssignment;
						this.memberPath.AddLast(memberAssignment.Member);
						try
						{
							if (!this.Visit(memberAssignment.Expression.StripConversion()))
							{
								return false;
							}
						}
						finally
						{
							this.memberPath.RemoveLast();
						}
					}
				}
				return true;
			}

			readonly LinkedList<MemberInfo> memberPath = new LinkedList<MemberInfo>();
			/// <summary>
			/// Compares functions structurally, with parameters matched by position, so equal
			/// source expressions from different lambdas share one entry.
			/// </summary>
			readonly Dictionary<LambdaExpression, PropertyPath> sourcePropertyByFunction = new Dictionary<LambdaExpression, PropertyPath>(new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex));
		}

		/// <summary>
		/// The parameter ordinal and member path of a chain-shaped result. An empty path means the
		/// result is the parameter itself.
		/// </summary>
		internal class PropertyChainInfo2
		{
			internal readonly int ParamOrdinal;

			internal readonly PropertyPath Path;

			public PropertyChainInfo2(int paramOrdinal, PropertyPath path)
			{
				this.ParamOrdinal = paramOrdinal;
				this.Path = path;
			}
		}

		internal class PropertyBindingMap : Dictionary<string, PropertyBinding>
		{
			Transformation<TResult>.PropertyChainInfo2 chainInfo;

			public void RegisterBinding(PropertyBinding binding)
			{
				// The ordinal is the count before insertion, so bindings are numbered 0, 1, 2 in
				// visit order. A repeated target name overwrites the earlier entry.
				binding.UserPropertyOrdinal = new int?(this.Count);
				this[binding.TargetProperty.Name] = binding;
			}

			public Transformation<TResult>.PropertyChainInfo2 ChainInfo
			{
				get
				{
					return this.chainInfo;
				}
				set
				{
					this.chainInfo = value;
				}
			}

			public bool HasChainInfo
			{
				get
				{
					return this.ChainInfo != null;
				}
			}

			/// <summary>
			/// Returns the first binding whose target path is a prefix of targetPath, in dictionary
			/// enumeration order.
			/// </summary>
			internal bool TryFindBinding(PropertyPath targetPath, out PropertyBinding candidate)
			{
				candidate = null;
				foreach (PropertyBinding propertyBinding in this.Values)
				{
					if (targetPath.StartsWith(propertyBinding.TargetProperty))
					{
						candidate = propertyBinding;
						return true;
					}
				}
				return false;
			}

			internal PropertyBinding FindBinding(PropertyPath targetPath)
			{
				PropertyBinding result;
				this.TryFindBinding(targetPath, out result);
				return result;
			}
		}

		/// <summary>
		/// Keys candidate source properties by parameter ordinal plus source path, so targets that
		/// map to the same source share one entry.
		/// </summary>
		class UpdaterCandidateMap : Dictionary<UpdaterCandidateMap.UpdaterCandidateKey, JoinPathEntry>
		{
			public bool TryGetEntry(int ord, PropertyPath path, out JoinPathEntry candidate)
			{
				UpdaterCandidateMap.UpdaterCandidateKey key = new UpdaterCandidateMap.UpdaterCandidateKey
				{
					ParamOrdinal = ord,
					Path = path
				};
				return base.TryGetValue(key, out candidate);
			}

			public void AddEntry(int ord, PropertyPath path, JoinPathEntry pair)
			{
				UpdaterCandidateMap.UpdaterCandidateKey key = new UpdaterCandidateMap.UpdaterCandidateKey
				{
					ParamOrdinal = ord,
					Path = path
				};
				base.Add(key, pair);
			}

			public struct UpdaterCandidateKey
			{
				public PropertyPath Path;
				public int ParamOrdinal;

				public bool IsEqualTo(UpdaterCandidateMap.UpdaterCandidateKey other)
				{
					return object.Equals(other.Path, this.Path) && other.ParamOrdinal == this.ParamOrdinal;
				}

				public override bool Equals(object obj)
				{
					return obj != null && !(obj.GetType() != typeof(UpdaterCandidateMap.UpdaterCandidateKey)) && this.IsEqualTo((UpdaterCandidateMap.UpdaterCandidateKey)obj);
				}

				public override int GetHashCode()
				{
					// Example: path hash h and ordinal 1 give h*397 ^ 1. A null path gives just
					// the ordinal. The multiplication wraps in an unchecked context.
					int? num = (this.Path != null) ? this.Path.GetHashCode() : new int?(0);
					int? num2 = num;
					int num3 = 397;
					return num2.GetValueOrDefault() * num3 ^ this.ParamOrdinal;
				}
			}
		}

		/// <summary>
		/// Answers whether the source parameter at the given ordinal should receive property
		/// updates.
		/// </summary>
		protected delegate bool IsUpdateTargetDelegate(int sourcePropertyParamOrdinal);
	}
}

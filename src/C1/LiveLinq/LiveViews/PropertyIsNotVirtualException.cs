/*
 * An exception that records the property, the lambda expression it appeared in and the result
 * type. Its message is built on each read from a format resource and these three values. It is
 * serializable, with the protected constructor used during deserialization.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Windows.Threading;
using System.Windows;

using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.LiveViews
{
	#region ** Public API

	[Serializable]
	public class PropertyIsNotVirtualException : Exception
	  {
	  public PropertyInfo Property { get; private set; }
	  public LambdaExpression Context { get; private set; }
	  public Type ResultType { get; private set; }

		/// <summary>
		/// Internal, so only code inside this assembly can create this exception.
		/// </summary>
		internal
		PropertyIsNotVirtualException(PropertyInfo property, LambdaExpression context, Type resultType)
		  {
		  this.Property = property;
		  this.Context = context;
		  this.ResultType = resultType;
		  }

	  public override string Message
	    {
		  get
		    {
			  // The cast to object lets the null check fall back to the string "Unknown" when no
			  // lambda was recorded.
			  return EMLiveViews.ViewItemEnhancement_PropertyNotVirtual.InvariantFormat(this.Property, (object)this.Context ?? "Unknown", this.ResultType);
		    }
	    }
	  protected PropertyIsNotVirtualException(
		SerializationInfo info,
		  StreamingContext context) : base(info, context)
		{}
	  }

	#endregion
	}

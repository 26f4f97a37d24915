using System;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.LiveViews
{
	/// <summary>
	/// Cross product of two views: every item of the first is paired with every item of the second
	/// and the pair goes through the binary transformation (SelectMany over a collection that does
	/// not depend on the outer item). It is kept live as a join on a key that all items share.
	/// </summary>
	internal sealed class SetView<TFirst, TSecond, TResult> : ProxyViewImpl<TResult>
	{
		internal SetView(ViewArgumentPair<TFirst, TSecond> args, BinaryTransformation<TFirst, TSecond, TResult> transformation)
			: base(new JoinView<TFirst, TSecond, bool, TResult>(
				new JoinSpec<TFirst, TSecond, bool>
				{
					outerSide = new FunctionArgument<TFirst, bool>(args.Arg1.View, new Function<TFirst, bool>((Expression<Func<TFirst, bool>>)(first => true))),
					innerSide = new FunctionArgument<TSecond, bool>(args.Arg2.View, new Function<TSecond, bool>((Expression<Func<TSecond, bool>>)(second => true))),
					isReplaceable = args.UpdateTarget
				},
				transformation))
		{
		}
	}
}

/*
 * Walks a binary tree reached through IRootHolder.Root lazily in three orders, each with an
 * explicit stack instead of recursion: pre-order (node, left, right), in-order (left, node, right)
 * and reverse in-order (right, node, left). An empty tree yields nothing and a lone root is
 * yielded at once.
 */
using System.Collections.Generic;
using C1.LiveLinq.DataStructures;

internal static class NodeTraversal<T>
{
	public static IEnumerable<RBNodeBase<T>> PreOrder(IRootHolder source)
	{
		if (source.Root == null)
			yield break;

		if (source.Root.Left == null && source.Root.Right == null)
		{
			yield return source.Root;
			yield break;
		}

		var nodes = new Stack<RBNodeBase<T>>();
		nodes.Push(source.Root);
		do
		{
			var n = nodes.Pop();
			yield return n;

			// Right is pushed before left so the left child pops first.
			if (n.Right != null)
				nodes.Push(n.Right);
			if (n.Left != null)
				nodes.Push(n.Left);
		}
		while (nodes.Count > 0);
	}

	public static IEnumerable<RBNodeBase<T>> InOrder(IRootHolder source)
	{
		if (source.Root == null)
			yield break;

		if (source.Root.Left == null && source.Root.Right == null)
		{
			yield return source.Root;
			yield break;
		}

		var nodes = new Stack<RBNodeBase<T>>();
		// Pushing the root's whole left spine makes the leftmost node pop first; for root 2 with
		// children 1 and 3 the stack is [2, 1], so 1 then 2 pop, then 3 is pushed and pops.
		for (var n = source.Root; n != null; n = n.Left)
			nodes.Push(n);

		do
		{
			var n = nodes.Pop();
			yield return n;

			n = n.Right;
			while (n != null)
			{
				nodes.Push(n);
				n = n.Left;
			}
		}
		while (nodes.Count > 0);
	}

	public static IEnumerable<RBNodeBase<T>> ReverseOrder(IRootHolder source)
	{
		if (source.Root == null)
			yield break;

		if (source.Root.Left == null && source.Root.Right == null)
		{
			yield return source.Root;
			yield break;
		}

		var nodes = new Stack<RBNodeBase<T>>();

		// Mirror of InOrder: the right spine goes first, so nodes come out largest first.
		for (var n = source.Root; n != null; n = n.Right)
			nodes.Push(n);

		do
		{
			var n = nodes.Pop();
			yield return n;

			n = n.Left;
			while (n != null)
			{
				nodes.Push(n);
				n = n.Right;
			}
		}
		while (nodes.Count > 0);
	}

	internal interface IRootHolder
	{
		RBNodeBase<T> Root { get; }
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;
using MethodBase = System.Reflection.MethodBase;

namespace C1.LiveLinq.LiveViews.Xml
{
	/// <summary>
	/// Provides static methods for <see cref="C1.LiveLinq.LiveViews.Xml"/>. 
	/// </summary>
	[Converter( typeof( XmlHintConverter ) )]
	public static class XmlExtensions
	{
		/// <summary>
		/// Every axis query goes through here, so each returned view is a set view whose rows
		/// follow the source view's rows and are rebuilt from the axis when a source row changes.
		/// </summary>
		static View<T1> UnaryView<T0,T1>(View<T0> core, XmlAxis<T0,T1> contents)
			where T0 : XContainer
			where T1 : XObject
		{
			return new UnarySetView<T0, T1>(core.MakeUnaryViewArgs(), contents).Wrapper;
		}

		/// <overloads>
		/// <para><b>XmlExtensions.Root</b> Method </para>
		/// </overloads>
		/// <summary>
		/// Returns the root element of the document.
		/// </summary>
		/// <param name="documentView">The document to get the root element of.</param>
		/// <returns>Sequence containing the root -- or null if no root element exists.</returns>
		public static View<XElement> Root( this View<XDocument> documentView )
		{
			// The view always has one row per document row, and it yields no element while that
			// document has no root.
			return UnaryView( documentView, new RootElementSelector() );
		}
		
		/// <summary>
		/// Returns a collection of child elements.
		/// </summary>
		/// <param name="view">The container whose child elements to return.</param>
		/// <returns>Containing enumerable of elements. Empty is none.</returns>
		public static View<XElement> Elements<T>( this View<T> view )
			where T : XContainer
		{
			return UnaryView( view, new ChildElementSelector<T>() );
		}

		/// <summary>
		/// Returns a filtered collection of child elements.
		/// </summary>
		/// <param name="view">The container whose child elements to return.</param>
		/// <param name="name">The name of the elements to return.</param>
		/// <returns>Containing enumerable of filtered elements. Empty is none.</returns>
		public static View<XElement> Elements<T>( this View<T> view, XName name )
			where T : XContainer
		{
			return UnaryView( view, new ChildElementSelector<T>( name ) );
		}

		/// <summary>
		/// Returns a collection of attributes of the specified element.
		/// </summary>
		/// <param name="view">The container whose attributes to return.</param>
		/// <returns>Containing the attributes. Empty view is none.</returns>
		public static View<XAttribute> Attributes( this View<XElement> view )
		{
			return UnaryView( view, new AttributeSelector() );
		}

		/// <summary>
		/// Returns a filtered collection of attributes of the specified element.
		/// </summary>
		/// <param name="view">The container whose attributes to return.</param>
		/// <param name="name">The name of the attributes to return.</param>
		/// <returns>Containing the filtered attributes. Empty view is none.</returns>
		public static View<XAttribute> Attributes( this View<XElement> view, XName name )
		{
			return UnaryView( view, new AttributeSelector( name ) );
		}

		/// <summary>
		/// Returns a collection of child nodes.
		/// </summary>
		/// <param name="view">The container whose child nodes to return.</param>
		/// <returns>Containing enumerable of nodes. Empty view is none.</returns>
		public static View<XNode> Nodes<T>( this View<T> view )
			where T : XContainer
		{
			return UnaryView( view, new ChildNodeSelector<T>() );
		}

		/// <overloads>
		/// <para><b>XmlExtensions.Descendants</b> Method </para>
		/// </overloads>
		/// <summary>
		/// Returns a collection of descendant elements.
		/// </summary>
		/// <param name="view">The container whose descendent elements are returned.</param>
		/// <returns>Containing enumerable of descendant elements.</returns>
		public static View<XElement> Descendants<T>( this View<T> view )
			where T : XContainer
		{
			// Passing false to the selector leaves the container itself out of the result, whereas
			// DescendantsAndSelf passes true to include it.
			return UnaryView( view, new DescendantSelector<T, XElement>( false ) );
		}

		/// <summary>
		/// Returns a filtered collection of descendant elements.
		/// </summary>
		/// <param name="view">The container whose descendant elements are returned.</param>
		/// <param name="name">The name of the elements to return.</param>
		/// <returns>Containing enumerable of filtered descendant elements.</returns>
		public static View<XElement> Descendants<T>( this View<T> view, XName name )
			where T : XContainer
		{
			return UnaryView( view, new DescendantSelector<T, XElement>( name, false ) );
		}

		/// <overloads>
		/// <para><b>XmlExtensions.DescendantsAndSelf</b> Method </para>
		/// </overloads>
		/// <summary>
		/// Returns a collection of descendant elements starting with the current element.
		/// </summary>
		/// <param name="view">The container whose descendent elements are returned.</param>
		/// <returns>Containing enumerable of descendant elements, starting with the current element.</returns>
		public static View<XElement> DescendantsAndSelf( this View<XElement> view )
		{
			// Here true means the starting element is included, so the view yields one more
			// element per source row than Descendants would.
			return UnaryView( view, new DescendantSelector<XElement, XElement>( true ) );
		}

		/// <summary>
		/// Returns a filtered collection of descendant elements starting with the current element.
		/// </summary>
		/// <param name="view">The container whose descendant elements are returned.</param>
		/// <param name="name">The name of the elements to return.</param>
		/// <returns>Containing enumerable of filtered descendant elements, starting with the current element.</returns>
		public static View<XElement> DescendantsAndSelf( this View<XElement> view, XName name )
		{
			return UnaryView( view, new DescendantSelector<XElement, XElement>( name, true ) );
		}

		/// <overloads>
		/// <para><b>XmlExtensions.DescendantNodes</b> Method </para>
		/// </overloads>
		/// <summary>
		/// Returns a collection of descendant nodes.
		/// </summary>
		/// <param name="view">The container whose descendants nodes are returned.</param>
		/// <returns>Containing enumerable of descendant nodes.</returns>
		public static View<XNode> DescendantNodes<T>( this View<T> view )
			where T : XContainer
		{
			return UnaryView( view, new DescendantSelector<T, XNode>( false ) );
		}

		/// <summary>
		/// Returns a collection of descendant nodes starting with the current node.
		/// </summary>
		/// <param name="view">The container whose descendant nodes are returned.</param>
		/// <returns>Containing enumerable of descendant nodes, starting with the current node.</returns>
		public static View<XNode> DescendantNodesAndSelf( this View<XElement> view )
		{
			return UnaryView( view, new DescendantSelector<XElement, XNode>( true ) );
		}
		
		/// <related type="Article" href="Publishing_Live_Data.htm">Publishing Live Data</related>
		/// <summary>
		/// Returns a live view on a <see cref="XDocument"/>.
		/// </summary>
		/// <remarks>
		/// <para>This method is used to create a live <see cref="XDocument"/> view bound to an
		/// <see cref="XDocument"/>. The view can then be bound to UI elements
		/// using <a href="Concept_DataBinding.html">framework specific data binding</a>.</para>
		/// </remarks>
		/// <remarks>
		/// Limitations of this extension method:
		/// <para>Accessing the descendant element collection with an XName argument, i.e doc.Elements(xn) may not detect changes at
		/// all, for example if the change is due to a descendant element name change, or an addition of an element with that name,
		/// at any doc's descendant.</para>
		/// <para>Also, changing a descendant element's name, may not trigger a change in descendant element collections, where no
		/// XName parameter is used, but some other filtering post-processing is made on item sequence returned.</para>
		/// <para>The reason for these deficiencies, is that the methods use XContainer.Descendants(XName xn) method. The informative
		/// specification of Descendants method states that:</para>
		/// <para><i>Even if your query contains an XML name, it is more performant to return all elements without a name, then filter
		/// the results using a LINQ query. In this scenario, the LINQ query against the element name becomes an in-memory operation.</i></para>
		/// <para>The design of this method is based in no-name element access. When element names are accessed, their change is keenly
		/// tracked, through attached annotations, but the whole collection of descendants is not, in consequence there is no haulting of
		/// the change detection if a name attribute change causes loss of capturing of names.</para>
		/// <para>For example:
		/// <code>
		/// doc.Elements(xn1).Attributes(xn2) //will not detect changes in names of elements,
		/// //nor if the name of the initial passed in element changes
		/// 
		/// doc.Descendants().Attributes(xn2) //definetly preferred over the above.
		/// 
		/// doc.Descendants(xn1).Attributes(xn2) //is not worse than the above, 
		/// //and could be better (it will hold the attributes of the descendant xn1 "Descendants"
		/// // current selection, not the selection at the time of the method call)
		/// 
		/// doc.Descendants(xn1).Attributes().Where(attr => attr.Name == xn2) //very similar to above, no difference,
		/// //except the xn2 filter is a post-processor
		/// </code>
		/// </para>
		/// </remarks>
		/// <param name="document">A live XDocument.</param>
		/// <returns>A live view bound to the XDocument.</returns>
		/// <permission cref="Precept">Control Flow</permission>
		public static View<XDocument> AsLive( this XDocument document )
		{
			// The view is cached on the document through its tracker annotation, so repeated calls
			// on the same document return the same view object.
			return document.ToLiveView( () => new XDocument() );
		}

		/// <related type="Article" href="Publishing_Live_Data.htm">Publishing Live Data</related>
		/// <summary>
		/// Returns a live view on a <see cref="XElement"/>.
		/// </summary>
		/// <remarks>
		/// <para>This method is used to create a live <see cref="XElement"/> view bound to an
		/// <see cref="XElement"/>. The view can then be bound to UI elements
		/// using <a href="Concept_DataBinding.html">framework specific data binding</a>.</para>
		/// </remarks>
		/// <remarks>
		/// Limitations of this extension method:
		/// <para>Accessing the descendant element collection with an XName argument, i.e elm.Elements(xn) may not detect changes at
		/// all, for example if the change is due to a descendant element name change, or an addition of an element with that name,
		/// at any el's descendant.</para>
		/// <para>Also, changing a descendant element's name, may not trigger a change in descendant element collections, where no
		/// XName parameter is used, but some other filtering post-processing is made on item sequence returned.</para>
		/// <para>The reason for these deficiencies, is that the methods use XContainer.Descendants(XName xn) method. The informative
		/// specification of Descendants method states that:</para>
		/// <para><i>Even if your query contains an XML name, it is more performant to return all elements without a name, then filter
		/// the results using a LINQ query. In this scenario, the LINQ query against the element name becomes an in-memory operation.</i></para>
		/// <para>The design of this method is based in no-name element access. When element names are accessed, their change is keenly
		/// tracked, through attached annotations, but the whole collection of descendants is not, in consequence there is no haulting of
		/// the change detection if a name attribute change causes loss of capturing of names.</para>
		/// <para>For example:
		/// <code>
		/// doc.Elements(xn1).Attributes(xn2) //will not detect changes in names of elements,
		/// //nor if the name of the initial passed in element changes
		/// 
		/// doc.Descendants().Attributes(xn2) //definetly preferred over the above.
		/// 
		/// doc.Descendants(xn1).Attributes(xn2) //is not worse than the above, 
		/// //and could be better (it will hold the attributes of the descendant xn1 "Descendants"
		/// // current selection, not the selection at the time of the method call)
		/// 
		/// doc.Descendants(xn1).Attributes().Where(attr => attr.Name == xn2) //very similar to above, no difference,
		/// //except the xn2 filter is a post-processor
		/// </code>
		/// </para>
		/// </remarks>
		/// <param name="element">A live XElement.</param>
		/// <returns>A live view bound to the XElement.</returns>
		/// <permission cref="Precept">Control Flow</permission>
		public static View<XElement> AsLive( this XElement element )
		{
			// As with the document overload, a second call on the same element returns the cached
			// view from its first call.
			return element.ToLiveView( () => new XElement( "element" ) );
		}

		/// <related type="Article" href="Publishing_Live_Data.htm">Publishing Live Data</related>
		/// <param name="node">A live XContainer.</param>
		/// <returns>A live view bound to the XContainer.</returns>
		/// <permission cref="Precept">Control Flow</permission>
		static View<T> ToLiveView<T>( this T node, Func<T> factory )
			where T : XContainer
		{
			// A null node must be rejected before anything else, because the next call would
			// attach an annotation to it.
			Argument.NotNull( node, "node" );

			// The view is kept in the node's tracker annotation, which ties the lifetime of the
			// view to the lifetime of the node.
			var annotation = node.GetViewCache();
			if( annotation.Tag == null )
			{
				// Passing false for ignoreDocument means a view built here is created with the
				// document taken into account.
				annotation.Tag = node.CreateLiveView( false, factory );
			}

			// The cast only holds if nothing else ever stores a value of a different type in Tag.
			return (View<T>) annotation.Tag;
		}

		/// <summary>
		/// Creates a new <see cref="XObjectTracker"/> on this XObject if it's not
		/// already been created, and returns it.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		internal static XObjectTracker GetViewCache( this XObject node )
		{
			// At most one tracker exists per node, because a new one is added only when the lookup
			// finds none.
			XObjectTracker annotation = node.Annotation<XObjectTracker>();
			if( annotation == null )
			{
				annotation = new XObjectTracker( node );
				node.AddAnnotation( annotation );
			}

			return annotation;
		}

		internal static View<T> CreateLiveView<T>( this T node, bool ignoreDocument, Func<T> factory )
			where T : XContainer
		{
			return new SingleItemView<T>( node, factory, ignoreDocument ).Wrapper;
		}

		#region IndexedAttribute / IndexedElement

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="element"></param>
		/// <returns></returns>
		/// <param name="name"></param>
		public static XHint IndexedAttribute( this XElement element, XName name )
		{
			// All of the hint methods throw whenever they are called directly, so they only serve
			// as markers inside expressions.
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="name"></param>
		/// <param name="container"></param>
		/// <returns></returns>
		public static XHint IndexedElement( this XContainer container, XName name )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="element"></param>
		/// <returns></returns>
		public static XHint IndexedElement( this XElement element )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public static XHint IndexedAttribute( this XAttribute attribute )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public static XHint IndexedAttribute( this XAttribute attribute, IndexingHintAction action )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="name"></param>
		/// <param name="element"></param>
		/// <returns></returns>
		public static XHint IndexedAttribute( this XElement element, XName name, IndexingHintAction action )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="element"></param>
		/// <returns></returns>
		public static XHint IndexedElement( this XElement element, IndexingHintAction action )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		/// <related type="Article" href="XML_Hint_Extensions_.htm">XML Hint Extensions</related>
		/// <param name="container"></param>
		/// <returns></returns>
		/// <param name="name"></param>
		public static XHint IndexedElement( this XContainer container, XName name, IndexingHintAction action )
		{
			throw Hints.CreateForcedIndexingFailureForMethod( MethodBase.GetCurrentMethod() );
		}

		#endregion
		
		internal static void Detach( this XObject node )
		{
			// LINQ to XML has two removal paths: nodes remove themselves from their parent, and
			// attributes are removed separately.
			var element = node as XNode;
			if( element != null )
			{
				// This branch handles every node type, including documents, elements, text and
				// comments.
				element.Remove();
			}
			else
			{
				( (XAttribute) node ).Remove();
			}
		}

		internal static XContainer GetParentContainer( this XObject node )
		{
			// The parent is preferred; for a node with no parent, the owning document is used when
			// there is one.
			if( node.Parent != null )
				return node.Parent;

			// For any node type other than a document, Document may itself be null, so callers can
			// get null from here as well.
			if( node.NodeType != XmlNodeType.Document )
				return node.Document;

			// A document has no container above it.
			return null;
		}

		internal static bool IsInside( this XObject node, XObject potentialAncestor )
		{
			switch( potentialAncestor.NodeType )
			{
				case XmlNodeType.Element:
					// Ancestors are walked through Parent only, so this walk never reaches a
					// document node.
					for( var parent = node.Parent; parent != null; parent = parent.Parent )
						if( ReferenceEquals( potentialAncestor, parent ) )
							return true;
					// Any ancestor type other than an element or document, such as an attribute,
					// never counts as containing the node.
					break;

				case XmlNodeType.Document:
					// This test covers the whole document, so a node without a parent element
					// still counts as inside when it is attached at the document level.
					return ReferenceEquals( node.Document, potentialAncestor );
			}

			return false;
		}

		/// <summary>
		/// Only elements, attributes, processing instructions and document types carry a name, and
		/// every other node type gives null.
		/// </summary>
		internal static XName GetNodeName( this XObject node )
		{
			switch( node.NodeType )
			{
				case XmlNodeType.Element:
					return ( (XElement) node ).Name;
				case XmlNodeType.Attribute:
					return ( (XAttribute) node ).Name;
				case XmlNodeType.ProcessingInstruction:
					return ( (XProcessingInstruction) node ).Target;
				case XmlNodeType.DocumentType:
					return ( (XDocumentType) node ).Name;

				default:
					return null;
			}
		}

		/// <summary>
		/// Attributes are absent from this switch, so renaming one throws, because an attribute's
		/// Name cannot be changed after it is created.
		/// </summary>
		internal static void SetNodeName( this XObject node, XName newName )
		{
			switch( node.NodeType )
			{
				case XmlNodeType.Element:
					( (XElement) node ).Name = newName;
					break;
				case XmlNodeType.ProcessingInstruction:
					( (XProcessingInstruction) node ).Target = Convert.ToString( newName );
					break;
				case XmlNodeType.DocumentType:
					( (XDocumentType) node ).Name = Convert.ToString( newName );
					break;
				default:
					throw ExceptionFactory.CreateUnexpectedEnumException( node.NodeType );
			}
		}

		internal static string ToDisplayText( this XObject node )
		{
			var builder = new StringBuilder();
			// Nodes are written with formatting disabled, so the text is produced without added
			// indentation or line breaks.
			BuildDocumentStringHelper( node, builder );
			return builder.ToString();
		}

		static void BuildDocumentStringHelper( XObject node, StringBuilder builder )
		{
			var xNode = node as XNode;
			if( xNode == null )
			{
				// Attributes are not nodes, so they fall back to their own ToString form.
				builder.Append( node.ToString() );
			}
			else
			{
				builder.Append( xNode.ToString( SaveOptions.DisableFormatting ) );
			}
		}

		/// <summary>
		/// The output is identical to ToDisplayText, since both use the same helper.
		/// </summary>
		internal static string ToXmlString( this XObject node )
		{
			var builder = new StringBuilder();
			BuildDocumentStringHelper( node, builder );
			return builder.ToString();
		}

		internal static ExpressionPhase ToChangeKind( this XObjectChange changeType )
		{
			// Each kind of XML change is mapped to a fixed phase. Phase5 is left out of this
			// mapping, and elsewhere it is treated as a request for a full refresh.
			switch( changeType )
			{
				case XObjectChange.Add:
					return ExpressionPhase.Phase1;
				case XObjectChange.Remove:
					return ExpressionPhase.Phase4;
				case XObjectChange.Name:
					return ExpressionPhase.Phase2;
				case XObjectChange.Value:
					return ExpressionPhase.Phase3;

				default:
					throw new ArgumentOutOfRangeException( "changeType" );
			}
		}

		/// <summary>
		/// Starts an update transaction on the specified container.
		/// </summary>
		/// <param name="node"></param>
		/// <overloads>
		/// <para><b>XmlExtensions.BeginUpdate</b> Method </para>
		/// </overloads>
		/// <remarks>
		/// This method can be used to improve the performance of a series of changes to an
		/// XML tree bound to live views. Normally the live views based upon an XML tree are updated
		/// immediately to reflect any change to it. This method delays all live view updating
		/// which can improve performance considerably. Calls to this method should be paired with calls to
		/// <see cref="EndUpdate(XContainer)"/> which completes the transaction and
		/// updates all live views.</remarks>
		public static void BeginUpdate( this XContainer node )
		{
			Argument.NotNull( node, "node" );

			// Suspension is recorded on the container's tracker, so EndUpdate must be called on
			// the same container to take effect.
			node.GetViewCache().Suspend();
		}


		/// <summary>
		/// Ends an update transaction on the specified container.
		/// </summary>
		/// <param name="node"></param>
		/// <overloads>
		/// <para><b>XmlExtensions.EndUpdate</b> Method </para>
		/// </overloads>
		/// <remarks>
		/// Changes to XContainer subtree objects during the transaction are not reflected in live views
		/// until this method is called and all calls to
		/// <see cref="BeginUpdate(XContainer)"/> have a matching <see cref="EndUpdate(XContainer)"/> call.
		/// </remarks>
		public static void EndUpdate( this XContainer node )
		{
			Argument.NotNull( node, "node" );

			// According to the remarks above, views are brought up to date only once every
			// BeginUpdate call has been matched by an EndUpdate call.
			node.GetViewCache().Resume();
		}
	}
}

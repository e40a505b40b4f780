/*
 * Maps a live WPF element tree onto a simpler tree of nodes. It decides which FrameworkElements,
 * FrameworkContentElements and HwndSources count as nodes, and answers parent, children, name,
 * caption and index queries for them. Visual children are flattened past non-hookable elements and
 * template parts, and logical-only children such as content elements come from the logical tree;
 * GetParent and GetChildren apply the same logical-parent rule, so both directions agree. Whether
 * an element is a template part is decided by GetTemplatedParent, which overrides the real
 * TemplatedParent using the static positive and negative rule tables. Each tree or property access
 * goes through a wrapper that calls directly on the owning thread and otherwise goes through
 * WPFInvoker at _dispatcherPriority; Initialize must run before captions can be read from
 * XML-bound headers or content.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace FensaRex.TestComplete5.Hook
{
/// <summary>
/// Instance state is limited to the XML flag and cached delegates; the rule tables and dispatcher
/// priority are static and shared by all instances.
/// </summary>
internal class WPFServices_Internal
{
	/// <summary>
	/// Subscribes to AssemblyLoad before testing for System.Xml.XmlAttribute, so an assembly that
	/// loads between the two steps is still caught by the handler; if the type is already present,
	/// the flag is set at once.
	/// </summary>
	public void Initialize()
    {
		System.AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
		if (!_areXmlTypesLoaded && WPFServices_Internal.FindType("System.Xml.XmlAttribute")!=null)
		{
            _areXmlTypesLoaded = true;
		}
    }

    /// <summary>
    /// Repeats the lookup on each later assembly load until the type is found; once
    /// _areXmlTypesLoaded is true, the check short-circuits and no assemblies are scanned.
    /// </summary>
    protected void CurrentDomain_AssemblyLoad(Object sender, AssemblyLoadEventArgs args)
	{
		if (!_areXmlTypesLoaded && WPFServices_Internal.FindType("System.Xml.XmlAttribute") != null) 
		{
			_areXmlTypesLoaded = true;
		}
	}
	
	/// <summary>
	/// Scans the domain's loaded assemblies in the order GetAssemblies returns them and yields the
	/// first match; with throwOnError false a missing type gives null instead of an exception, and
	/// null is also returned when no assembly has it.
	/// </summary>
	static internal Type FindType(string typeName)
	{
		Type   type    = null;
        System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (System.Reflection.Assembly assembly in assemblies)
        {
            type = assembly.GetType(typeName, /*throwOnError=*/false);
            if (type != null)
                break;
        }
        return type;
    }
	
	/// <summary>
	/// Positive rules, consulted in order by GetTemplatedParent only when an element has a real
	/// templated parent: the first rule whose non-null criteria all match clears that parent, so
	/// the template part is reported as a node of its own.
	/// </summary>
	static TCTreeCorrectionPositiveRule[] _TCTreeCorrectionPositiveRules =
	{
		// RepeatButton part of FlowDocumentPageViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Primitives.RepeatButton), typeof(System.Windows.Controls.FlowDocumentPageViewer), null, null),
		// RepeatButton part of FlowDocumentReader
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Primitives.RepeatButton), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
		// RepeatButton part of FlowDocumentScrollViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Primitives.RepeatButton), typeof(System.Windows.Controls.FlowDocumentScrollViewer), null, null),
		// Slider part of FlowDocumentPageViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Slider), typeof(System.Windows.Controls.FlowDocumentPageViewer), null, null),
		// Slider part of FlowDocumentReader
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Slider), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
		// Slider part of FlowDocumentScrollViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Slider), typeof(System.Windows.Controls.FlowDocumentScrollViewer), null, null),
		// ToggleButton part of FlowDocumentReader
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Primitives.ToggleButton), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
		// ToolBar part of DocumentViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.ToolBar), null, typeof(System.Windows.Controls.DocumentViewer), null),
		// Button part of DocumentViewer
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Button), null,typeof(System.Windows.Controls.DocumentViewer), null),
		// Menu part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Menu), null, typeof(System.Windows.Controls.StickyNoteControl), null),
		// PART_CloseButton part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_CloseButton"),
		// PART_TitleThumb part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_TitleThumb"),
		// PART_ResizeBottomRightThumb part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_ResizeBottomRightThumb"),
        // PART_ContentControl part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_ContentControl"),
		// MenuItem part of StickyNoteControl
		new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.MenuItem), null, typeof(System.Windows.Controls.StickyNoteControl), null)
	};

	/// <summary>
	/// Negative rules, consulted only when an element has no real templated parent: a match makes
	/// GetTemplatedParent return the element's visual parent, so the element is treated as a
	/// template part and folded into its ancestor instead of becoming a node.
	/// </summary>
	static TCTreeCorrectionNegativeRule[] _TCTreeCorrectionNegativeRules =
	{
		// RepeatButton part of Track
		new TCTreeCorrectionNegativeRule(typeof(System.Windows.Controls.Primitives.RepeatButton), typeof(System.Windows.Controls.Primitives.Track)),
		// Thumb part of Track
		new TCTreeCorrectionNegativeRule(typeof(System.Windows.Controls.Primitives.Thumb), typeof(System.Windows.Controls.Primitives.Track)),
		// any part of FlowDocumentView
		new TCTreeCorrectionNegativeRule("MS.Internal.Documents.FlowDocumentView", null),
		// any part of TextBoxView
		new TCTreeCorrectionNegativeRule("System.Windows.Controls.TextBoxView", null),
		// any part of AnnotationAdorner
		new TCTreeCorrectionNegativeRule("MS.Internal.Annotations.Component.AnnotationAdorner", null),
		// any part of TextBlock
		new TCTreeCorrectionNegativeRule(typeof(System.Windows.Controls.TextBlock), typeof(System.Windows.Controls.AccessText))
	};

	/// <summary>
	/// Shared by every instance; each call routed through WPFInvoker passes this priority.
	/// </summary>
	internal static DispatcherPriority _dispatcherPriority = DispatcherPriority.Normal;

	/// <summary>
	/// Only these kinds can become nodes; anything else is never added as a child and is climbed
	/// past by VisualToTCNode.
	/// </summary>
	public bool CanHookObjectBeCreated(Object obj)
	{
		if (obj is System.Windows.FrameworkElement)
			return true;
		if (obj is System.Windows.Interop.HwndSource)
			return true;
		if (obj is System.Windows.FrameworkContentElement)
			return true;
		return false;
	}

	public Object[] GetChildren(DependencyObject dependencyObject)
	{
		System.Collections.ArrayList	children = new System.Collections.ArrayList(16);
		Visual	visual = dependencyObject as Visual;
		
		if (visual != null)
		{
			// Fills the list with the nearest hookable, non-template descendants, searching
			// through elements that are not nodes.
			PushRealVisualChildren(visual, children);
			
			// some real visual children of given dependency object can has 
			// non-TCTreeNode parent, but at the same time has logical parent
			// need remove such children
			for (int i = 0; i < children.Count; i++)
			{
				DependencyObject potentialChild = (DependencyObject)children[i];
			
				DependencyObject potential_logical_parent = LogicalTreeHelper_GetParent(potentialChild);
				// A child is dropped when its logical parent is some other non-visual node; this
				// mirrors GetParent, which reports that logical parent for such a child, so the
				// child is listed under the content element instead.
				if ((potential_logical_parent != null)
					&& (potential_logical_parent != dependencyObject)
					&& !(potential_logical_parent is Visual)
					&& this.IsTCTreeNode(potential_logical_parent))
				{
					children.RemoveAt(i);
					// Stepping i back after RemoveAt keeps the element that shifted into slot i
					// from being skipped.
					i--;
				}
			}
			
			// Runs after the filter, so logical-only children, which are never Visual, are not
			// subject to it.
			PushNonVisualChildren(visual, children);
		}
		else
		{
			// Objects that are not Visual have only logical children to offer.
			PushLogicalChildren(dependencyObject, children);
		}
		
		// An element with no qualifying children gives an empty array, not null.
		Object[] a = new Object[children.Count];
		children.CopyTo(a);
		
		return a;
	}

	public DependencyObject GetParent(DependencyObject dependencyObject)
	{
        bool firstCall = true;
        if (firstCall)
		{
			firstCall = false;

			DependencyObject parent = null;
			// visual element case
			Visual visual = (dependencyObject as Visual);
			// For a visual, the raw visual parent is raised to the nearest node, then replaced by
			// a non-visual logical parent when that parent is itself a node; a visual with no
			// visual parent yields null even if it has a logical parent.
			if (visual != null)
			{
				Visual visualParent = (Visual)VisualTreeHelper_GetParent(visual);
				if (visualParent != null)
				{
					parent = this.VisualToTCNode(visualParent);

					// check logical parent
					DependencyObject logicalParent = LogicalTreeHelper_GetParent(visual);
					if (logicalParent != null && !(logicalParent is Visual))
					{
						bool parentIsTCTreeNode = IsTCTreeNode(logicalParent);
						
						// if logical parent is the target for hooking
						// use it instead of visual parent // SEE CR8995
						if (parentIsTCTreeNode)
						{
							parent = logicalParent;
						}
					}
				}
			}
			else
			{
				// Non-visual objects get their logical parent as is, even when that parent is not
				// a node.
				parent = LogicalTreeHelper_GetParent(dependencyObject);
			}
			
			return parent;
		}
		
		return null;
	}

	//
	// Returns whether descendantPretender is a descendant of ancestorPretender 
	// object.
	//
	public bool AreDescendantAndAncestor(DependencyObject descendantPretender, DependencyObject ancestorPretender)
	{
		bool result = false;
		// Walks up through GetParent, so it follows the same node-level tree as the other queries;
		// the object itself is not compared, and a null ancestorPretender gives true once the
		// chain runs out, because the final null parent is compared before the loop ends.
		DependencyObject potentialAncestor = descendantPretender;
		do
		{
			potentialAncestor = GetParent(potentialAncestor);
			if (Object.ReferenceEquals(potentialAncestor, ancestorPretender))
			{
				result = true;
				break;
			}
		} while (potentialAncestor != null);

		return result;
	}

	// checks whether the given visual is a visual root
	public bool IsVisualRoot(Visual visual)
	{
		// A root is a visual attached to a presentation source and having no visual parent; a
		// detached visual with no parent is not a root.
		PresentationSource source = PresentationSource_FromVisual(visual);
		if (source != null && VisualTreeHelper_GetParent(visual) == null)
		{
			return true;
		}

		return false;
	}

	public string GetTCNodeName(DependencyObject obj)
	{
		// Name is read by property name through GetPropertyValue; other kinds give null.
		if (obj is FrameworkElement || obj is FrameworkContentElement)
			return (string)GetPropertyValue(obj, "Name");
		return null;
	}

	// the method returns caption of Label, TextBlock or ContentControl control
	public string GetTCNodeCaption(DependencyObject obj)
	{
		// Order matters: Window and HeaderedContentControl are ContentControls too, so they are
		// tested before the general ContentControl branch, and headered controls take their
		// caption from Header and not Content.
		if (obj is FrameworkElement)
		{
			if (obj is TextBlock)
			{
				return (string)GetPropertyValue(obj, "Text");
			}
			else
			if (obj is Window)
			{
				return (string)GetPropertyValue(obj, "Title");
			}
			else
			if (obj is HeaderedContentControl || obj is HeaderedItemsControl) // CR20103
			{
				Object header = GetPropertyValue(obj, "Header");
				
				string stringHeader = null;
				// A string, TextBlock or AccessText header gives its text at once.
				if (this.TryGetStringFromPropertyValue(header, out stringHeader))
					return stringHeader;

				object headerTemplate = GetPropertyValue(obj, "HeaderTemplate");
				object headerTemplateSelector = GetPropertyValue(obj, "HeaderTemplateSelector");
				
				// The XML lookup runs only when neither HeaderTemplate nor HeaderTemplateSelector
				// is set; when either is set, stringHeader is still null from the failed lookup
				// above, so null is returned. For example, an XmlElement header with inner text
				// "abc" and no template gives "abc", but the same header with a HeaderTemplate
				// gives null.
				if ((headerTemplate == null) && (headerTemplateSelector == null) &&
					!TryGetStringFromPropertyValueFromXmlSource(header, out stringHeader))
				{
					return null;
				}
				return stringHeader;
			}
			else
			if (obj is ContentControl) // CR18797
			{
				Object content = GetPropertyValue(obj, "Content");
				
				string str = null;
				if (this.TryGetStringFromPropertyValue(content, out str))
					return str;

				object contentTemplate = GetPropertyValue(obj, "ContentTemplate");
				object contentTemplateSelector = GetPropertyValue(obj, "ContentTemplateSelector");

				// Same rule as for headers: XML-bound content is read only when neither
				// ContentTemplate nor ContentTemplateSelector is set; otherwise the caption is
				// null.
				if ((contentTemplate == null) && (contentTemplateSelector == null) &&
					!TryGetStringFromPropertyValueFromXmlSource(content, out str))
				{
					return null;
				}
				return str;
			}
			else
			if (obj is Glyphs)
				return (string)GetPropertyValue(obj, "UnicodeString");
			// Reached for a FrameworkElement that matched none of the branches above except
			// possibly Glyphs; any other element falls through to null.
			if (obj is AccessText)
				return (string)GetPropertyValue(obj, "Text"); // 10851
		}
		else
		if (obj is FrameworkContentElement)
		{
			// Among content elements only Run yields a caption.
			if (obj is Run)
			{
				return (string)GetPropertyValue(obj, "Text");
			}
		}
		return null;
	}

	public int GetTCNodeIndex(DependencyObject obj)
	{
		int index;

		Visual visual = (obj as Visual);
		// A visual root always has index 1.
		if (visual != null && IsVisualRoot(visual))
		{
			return 1;
		}

		string srcType = obj.GetType().Name;
		DependencyObject parent = this.GetParent(obj);
		// No parent, for example a non-visual with no logical parent, gives 0.
		if (parent == null)
		{
			return 0;
		}

		// When the parent is an ItemsControl and obj is one of its generated containers, the index
		// is the container's 0-based position plus one; the round trip through ContainerFromIndex
		// confirms obj really is the container at that position.
		if (parent is ItemsControl)
		{
			ItemContainerGenerator icGenerator = (ItemContainerGenerator)GetPropertyValue(parent, "ItemContainerGenerator");
			if (icGenerator != null)
			{
				index = icGenerator.IndexFromContainer(obj);
				if (index >= 0)
				{
					DependencyObject container = icGenerator.ContainerFromIndex(index);
					if (Object.ReferenceEquals(container, obj))
					{
						++index; // 1-based index
						return index;
					}
				}
			}
		}

		// Otherwise the index is obj's 1-based position among the parent's node children with the
		// same short type name from GetType().Name, so same-named types from different namespaces
		// count together. For children [Button, TextBox, Button] with obj the second Button, cnt
		// becomes 2 after the first Button, the TextBox leaves it, and the match returns 2; 0
		// means obj was not among the children.
		Object[] children = this.GetChildren(parent);
		int cnt = 1;
		index = 0;
		
		string type;
		foreach (object child in children)
		{
			if (Object.ReferenceEquals(child, obj))
			{
				index = cnt;
				break;
			}
			type = child.GetType().Name;
			if (type == srcType)
				cnt++;
		}
			
		return index;
	}
		
	/// <summary>
	/// Converts points in place: the array holds x,y pairs in fe's coordinates, and each pair is
	/// rewritten in device pixels of fe's presentation source; an odd trailing element is left
	/// unchanged by the loop.
	/// </summary>
	public void ConvertControlToWindow(FrameworkElement fe, double[] points)
	{
		// get presentation source
		PresentationSource source = PresentationSource_FromVisual(fe);
		// Without a presentation source, every element, including an odd trailing one, becomes
		// NaN.
		if (source == null)
		{
			// fail to convert
			for (int i = points.Length-1; i >= 0; i--)
				points[i] = Double.NaN;
			return;
		}

		// get root visual
		Visual	rootVisual = (Visual)GetPropertyValue(source, "RootVisual");

		// calculate geometric transform of element
		GeneralTransform relativeTransform = (GeneralTransform)WPFInvoker.CallMethod(fe, "TransformToAncestor", new object[] { rootVisual }, _dispatcherPriority);

		// get transform of root visual
		Transform rootVisualTransform = (Transform)WPFInvoker.CallStaticMethod(typeof(VisualTreeHelper), "GetTransform", new object[] { rootVisual }, rootVisual, _dispatcherPriority);
		
		// get visual offset of root visual
		Vector rootVisualOffset = (Vector)WPFInvoker.CallStaticMethod(typeof(VisualTreeHelper), "GetOffset", new object[] { rootVisual }, rootVisual, _dispatcherPriority);

		// get transform from HWND coordinates to device independent units
		CompositionTarget compositionTarget = (CompositionTarget)GetPropertyValue(source, "CompositionTarget");
		Matrix transformToDevice = (Matrix)GetPropertyValue(compositionTarget, "TransformToDevice");

		for (int i = 0; i < points.Length/2; i++)
		{
			// relative to the root
			Point point = new Point(points[i * 2], points[i * 2 + 1]);
			point = (Point)WPFInvoker.CallMethod(relativeTransform, "Transform", new object[] { point }, _dispatcherPriority);
			
			// The root's own transform is used when present, otherwise only its offset is added.
			// For example, with no root transform, offset (5, 0) and a TransformToDevice scaling
			// by 1.5, a root-relative (10, 20) becomes (15, 20) and then (22.5, 30).
			if (rootVisualTransform != null)
			{
				point = (Point)WPFInvoker.CallMethod(rootVisualTransform, "Transform", new object[] { point }, _dispatcherPriority);
			}
			else
			{
				point = Vector.Add(rootVisualOffset, point);
			}
	
			// from device independent units to HWND coordinates
			point = transformToDevice.Transform(point);
	
			// packing
			points[i * 2] = point.X;
			points[i * 2 + 1] = point.Y;
		}
	}

	// sets out var = string value out-value object
	protected bool TryGetStringFromPropertyValue(object value, out string stringValue)
	{
		// Null or any other type gives false with stringValue null; GetTCNodeCaption returns that
		// null when a template is set.
		stringValue = null;
		
		// try to cast value as string
		var str = value as string;
		if (str != null)
		{
			stringValue = str;
			return true;
		}
		
		// if value is a text block then return the text
		var textBlock = value as TextBlock;
		if (textBlock != null)
		{
			stringValue = (string)GetPropertyValue(textBlock, "Text");
			return true;
		}
		
		// if value is a access text then return the text
		var at = value as AccessText;
		if (at != null)
		{
			stringValue = (string)GetPropertyValue(at, "Text");
			return true;
		}
		
		return false;
	}

	protected bool TryGetStringFromPropertyValueFromXmlSource(object value, out string stringValue)
	{
		stringValue = null;
		// Does nothing until _areXmlTypesLoaded is set by Initialize or the assembly-load handler;
		// an XmlAttribute yields its Value and an XmlElement its InnerText.
		if (_areXmlTypesLoaded)
		{
			var attr =  value as System.Xml.XmlAttribute;
			if (attr != null)
			{
				stringValue = attr.Value;
				return true;
			}

			var ele = value as System.Xml.XmlElement;
			if (ele != null)
			{
				stringValue = ele.InnerText;
				return true;
			}
		}
		return false;
	}

	// add visual children, that currently have visual parent
	protected void PushRealVisualChildren(Visual visual, System.Collections.ArrayList children)
	{
		// Children are read one index at a time through the thread-aware wrappers.
		int count = VisualTreeHelper_GetChildrenCount(visual);
		for (int i=0; i<count; i++)
		{
			DependencyObject	obj = VisualTreeHelper_GetChild(visual, i);
			
			// A null child ends the scan of this visual outright, so its later siblings are not
			// added.
			if (obj == null)
				return;

			Visual childVisual = obj as Visual;
			if (childVisual != null)
			{
				// A hookable FrameworkElement whose GetTemplatedParent is non-null is searched
				// through, not added, so nodes inside a template surface as children of the
				// nearest node above; non-hookable visuals are searched through likewise.
				if (CanHookObjectBeCreated(childVisual))
				{
					if (childVisual is FrameworkElement)
					{
						FrameworkElement fe = childVisual as FrameworkElement;
						DependencyObject templatedParent = GetTemplatedParent(fe);
						if (templatedParent == null)
						{
							children.Add(childVisual);
						}
						else
						{
							// dig deeper 
							PushRealVisualChildren(childVisual, children);
						}
					}
					else
					{
						children.Add(childVisual);
					}
				}
				else
				{
					// dig deeper
					PushRealVisualChildren(childVisual, children);
				}
			}
		}
	}
		
	// add non-visual children, that currently have logical parent but have no visual parent
	protected void PushNonVisualChildren(Visual visual, System.Collections.ArrayList children)
	{
		// Only hookable objects that are not Visual are added, since the visual ones were already
		// gathered from the visual tree.
		System.Collections.IEnumerator objEnum = LogicalTreeHelper_GetChildren(visual);
		if (objEnum != null) 
		{
			try
			{
				while (LogicalChildrenIEnumerator_MoveNext(objEnum, visual))
				{
					Object obj = LogicalChildrenIEnumerator_getCurrent(objEnum, visual);

					if (CanHookObjectBeCreated(obj) && !(obj is Visual))
						children.Add(obj);
				}
			}
			catch (System.InvalidOperationException)
			{
				// reported CR #19754
				// The collection was modified after the enumerator was created
				// Some invalid logical children are enumerated and throw an exception.
				// Just ignore them.
			}
		}
	}

	protected void PushLogicalChildren(DependencyObject obj, System.Collections.ArrayList logicalChildren) // 9592
	{

		System.Collections.IEnumerator objEnum = LogicalTreeHelper_GetChildren(obj); 
		if (objEnum != null) 
		{
			try
			{
				while (LogicalChildrenIEnumerator_MoveNext(objEnum, obj))
				{
					Object e = LogicalChildrenIEnumerator_getCurrent(objEnum, obj);
					// Hookable logical children are added, except visuals that are not attached to
					// a presentation source.
					if (CanHookObjectBeCreated(e))
					{
						bool shouldAdd = true;
						Visual visual = e as Visual;
						if (visual != null &&  PresentationSource_FromVisual(visual) == null)
						{
							shouldAdd = false;
						}
						
						if (shouldAdd)
						{
							logicalChildren.Add(e);
						}
					}
				}
			}
			catch (System.InvalidOperationException)
			{
				// reported CR #19754
				// The collection was modified after the enumerator was created
				// Some invalid logical children are enumerated and throw an exception.
				// Just ignore them.
			}
		}
	}
	
	/// <summary>
	/// Climbs visual parents from visual itself until it reaches an object that can be hooked and
	/// has no templated parent by GetTemplatedParent, and returns it; null when the root is passed
	/// without finding one. Unlike IsTCTreeNode, no presentation source is required.
	/// </summary>
	public Visual VisualToTCNode(Visual visual)
	{
		DependencyObject priorDependencyObj = visual;

		DependencyObject templatedParent = null;
		
		if (visual is FrameworkElement)
		{
			templatedParent = GetTemplatedParent((FrameworkElement)visual);
		}
		
		while (!CanHookObjectBeCreated(priorDependencyObj) || templatedParent != null)
		{
			DependencyObject	dependencyObj = VisualTreeHelper_GetParent(priorDependencyObj);
			if (dependencyObj == null)
			{
				priorDependencyObj = null;
				break;
			}
			
			priorDependencyObj = (Visual)dependencyObj;

			templatedParent = null;
			
			if (priorDependencyObj is FrameworkElement)
			{
				templatedParent = GetTemplatedParent((FrameworkElement)priorDependencyObj);
			}
		}

		return (Visual)priorDependencyObj;
	}

	public DependencyObject ObjectToTCNode(DependencyObject obj)
	{
		if (IsTCTreeNode(obj))
			return obj;
		
		// Non-visual objects are raised through logical parents until one is a node; a null
		// logical parent ends the search with null.
		if (!(obj is Visual))
		{
			DependencyObject parent = LogicalTreeHelper_GetParent(obj);
			if (parent == null)
				return null;
				
			return ObjectToTCNode(parent);
		}

		return VisualToTCNode((Visual)obj);
	}

	public Visual ObjectToVisualTCNode(DependencyObject obj)
	{
		// Finds the node first, then, if it is not a Visual, climbs GetParent until a Visual
		// appears; null if the chain ends before one.
		DependencyObject node = ObjectToTCNode(obj);
		if (node == null)
			return null;

		if (node is Visual)
			return (Visual)node;

		DependencyObject parent = node;
		
		do
		{
			parent = GetParent(parent);
		} while ((parent!=null) && (parent is Visual == false));

		return (Visual)parent;
	}

	// specifies whether the object should be traversed 
	// by the TCTreeObject for testing
	public bool IsTCTreeNode(DependencyObject obj)
	{
		// A visual counts only when attached to a presentation source and not a template part; a
		// non-visual counts when its logical parent, checked recursively, is a node.
		if (CanHookObjectBeCreated(obj))
		{
			Visual visual = obj as Visual;
			if (visual != null)
			{
				if (IsVisualTreeNode(visual))
				{
					FrameworkElement fe = obj as FrameworkElement;
					return fe == null || GetTemplatedParent(fe) == null;
				}
			}
			else
			{
				DependencyObject logicalParent = LogicalTreeHelper_GetParent(obj);
				if (logicalParent == null)
					return false;
					
				return IsTCTreeNode(logicalParent);
			}
		}
		return false;
	}

	// returns templated parent of the "fe" argument
	// can return null if there is no any templated parent
	public DependencyObject GetTemplatedParent(FrameworkElement fe)
	{
		Type tmpltParentType = null;
		        
		// A real TemplatedParent leads to the positive rules below, which may clear it; without
		// one, the negative rules may supply the visual parent as a substitute.
		DependencyObject templatedParentResult = FrameworkElement_getTemplatedParent(fe);
		if (templatedParentResult != null)
		{
			tmpltParentType = templatedParentResult.GetType();
		}
		else
		{
			bool visualParentRetrieved = false;
			DependencyObject	visualParent = null;
			Type objType = fe.GetType();
			foreach (TCTreeCorrectionNegativeRule rule in _TCTreeCorrectionNegativeRules)
			{
				if (rule._objectType==null || IsSameTypeOrDescendant(objType, rule._objectType))
				{
					if (rule._visualParentType != null)
					{
						// The visual parent is fetched at most once across all negative rules,
						// whether or not a rule needs its type.
						if (!visualParentRetrieved)
						{
							visualParent = VisualTreeHelper_GetParent(fe);
							visualParentRetrieved = true;
						}
						
						if (visualParent == null || !IsSameTypeOrDescendant(visualParent.GetType(), rule._visualParentType))
							continue;
					}
					
					if (!visualParentRetrieved)
					{
						visualParent = VisualTreeHelper_GetParent(fe);
						visualParentRetrieved = true;
					}
					
					// The first matching rule with a non-null visual parent decides the result; a
					// match with a null visual parent lets the search go on to the next rule.
					if (visualParent != null)
						return visualParent;
				}
			}

			// No negative rule matched, so the element has no templated parent.
			return null;
		}

		Type highestTmpltParentType = null;
		// retrieve object name
		string objectName = null;
		foreach (TCTreeCorrectionPositiveRule rule in _TCTreeCorrectionPositiveRules)
		{
			// Each rule checks the object type, then the templated-parent type, then Name, then
			// the highest templated-parent type, moving to the next rule on the first mismatch;
			// Name and the highest type are read lazily and at most once.
			Type objType = fe.GetType();
			if ((rule._objectType == null) || IsSameTypeOrDescendant(objType, rule._objectType))
			{
					
				if ((rule._templatedParentType == null) || IsSameTypeOrDescendant(tmpltParentType, rule._templatedParentType))
				{
					if (rule._objectName != null)
					{
						if (objectName == null)
						{
							objectName = (string)GetPropertyValue(fe, "Name");
						}

						if (!rule._objectName.Equals(objectName))
							continue;
					}

					if (rule._highestTemplatedParentType != null)
					{
						// to get the object so slow (we have to walk from root do bottom) 
						// so we try to avoid to use it as long as it possible
						// GetHighestLevelTemplatedParent should to called only once there
						if (highestTmpltParentType == null)
						{
							// When the templated parent is not a FrameworkElement, or has no
							// templated parent of its own, its own type stands in as the highest
							// type.
							if (templatedParentResult is FrameworkElement)
							{
								DependencyObject highestTemplatedParentResult = GetHighestLevelTemplatedParent((FrameworkElement)templatedParentResult);
								if (highestTemplatedParentResult == null)
								{
									highestTmpltParentType = tmpltParentType;
								}
								else
								{
									highestTmpltParentType = highestTemplatedParentResult.GetType();
								}
							}
							else
							{
								highestTmpltParentType = tmpltParentType;
							}
						}
						
						if (highestTmpltParentType != null && !IsSameTypeOrDescendant(highestTmpltParentType, rule._highestTemplatedParentType))
							continue;
					}
					// if we are here, the we found positive rule
					// declare visual parent is not templated parent
					templatedParentResult = null;
					break;
				}
			}
		}
		
		// Either the real templated parent, or null when a positive rule matched.
		return templatedParentResult;
	}
	
	/// <summary>
	/// Follows TemplatedParent links upward until one is missing or is not a FrameworkElement, and
	/// returns the last one reached; null when fe itself has none.
	/// </summary>
	protected DependencyObject GetHighestLevelTemplatedParent(FrameworkElement fe)
	{
		DependencyObject result = null;
		DependencyObject currentTemplatedParent = FrameworkElement_getTemplatedParent(fe);
		while (currentTemplatedParent != null)
		{
			result = currentTemplatedParent;
			FrameworkElement currentfeTemplatedParent = result as FrameworkElement;
			if (currentfeTemplatedParent == null)
			{
				currentTemplatedParent = null;
			}
			else
			{
				currentTemplatedParent = FrameworkElement_getTemplatedParent(currentfeTemplatedParent);
			}
		}
		return result;
	}

	/// <summary>
	/// Matches the exact type or a class derived from it; IsSubclassOf does not match implemented
	/// interfaces.
	/// </summary>
	public bool IsSameTypeOrDescendant(Type type, Type baseType)
	{
		if (Object.ReferenceEquals(type, baseType))
			return true;
		
		if (type.IsSubclassOf(baseType))
			return true;
		
		return false;
	}

	// returns whether the visual is part of the visual tree actually
	// the visual should have visual parent or be a visual root at least
	protected bool IsVisualTreeNode(Visual visual)
	{
		// Decided solely by the presence of a presentation source; the visual parent is not
		// checked.
		return (PresentationSource_FromVisual(visual) != null);
	}

	/// <summary>
	/// Because of the Conditional attribute, calls to this method are dropped from builds where
	/// TRACE_WPF is not defined.
	/// </summary>
	[System.Diagnostics.Conditional("TRACE_WPF")]
	protected void TraceNetType(string msg, Object obj)
	{
		if (obj == null)
			return;

		string msgBuilder = obj.GetType().FullName + " (hash = " + obj.GetHashCode() + ")";
		  System.Diagnostics.Debug.WriteLine(msgBuilder);
	}

	protected object GetPropertyValue(System.Windows.Threading.DispatcherObject obj, string PropertyName)
	{
		// Calls the property getter by its accessor name, so "Name" invokes get_Name on obj
		// through WPFInvoker.CallMethod at _dispatcherPriority.
		return WPFInvoker.CallMethod(obj, "get_" + PropertyName, null, _dispatcherPriority);
	}

	/// <summary>
	/// On the object's own dispatcher thread the helper is called directly; otherwise the cached
	/// delegate and obj are handed to WPFInvoker.SyncInvoke with obj.Dispatcher and the result is
	/// cast back. The wrappers below follow the same pattern.
	/// </summary>
	protected DependencyObject VisualTreeHelper_GetParent(DependencyObject obj)
	{
		if (obj.CheckAccess())
			return VisualTreeHelper.GetParent(obj);
		else
			return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _visualTreeHelper_GetParent_Delegate, new object[] { obj });
	}

	protected int VisualTreeHelper_GetChildrenCount(DependencyObject obj)
	{
		if (obj.CheckAccess())
			return VisualTreeHelper.GetChildrenCount(obj);
		else
			return (int)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _visualTreeHelper_GetChildrenCount_Delegate, new object[] { obj });
	}

	protected DependencyObject VisualTreeHelper_GetChild(DependencyObject obj, int childIndex)
	{
		if (obj.CheckAccess())
			return VisualTreeHelper.GetChild(obj, childIndex);
		else
			return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _visualTreeHelper_GetChild_Delegate, new object[] { obj, childIndex });
	}

	protected DependencyObject LogicalTreeHelper_GetParent(DependencyObject obj)
	{
		if (obj.CheckAccess())
			return LogicalTreeHelper.GetParent(obj);
		else
			return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _logicalTreeHelper_GetParent_Delegate, new object[] { obj });
	}

	protected System.Collections.IEnumerator LogicalTreeHelper_GetChildren(DependencyObject obj)
	{
		if (obj.CheckAccess())
		{
			System.Collections.IEnumerable enumerable = LogicalTreeHelper.GetChildren(obj);
			return enumerable != null ? enumerable.GetEnumerator() : null;
		}
		else
		{
			// Off-thread, the delegate is bound to this very method and created once; when it runs
			// on the dispatcher, CheckAccess passes and the direct branch returns the enumerator.
			if (_logicalTreeHelper_GetChildren_Delegate == null)
				_logicalTreeHelper_GetChildren_Delegate = Delegate.CreateDelegate(typeof(LogicalTreeHelper_GetChildren_Delegate), this, "LogicalTreeHelper_GetChildren");
			return (System.Collections.IEnumerator)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _logicalTreeHelper_GetChildren_Delegate, new object[] { obj });
		}
	}

	protected object LogicalChildrenIEnumerator_getCurrent(System.Collections.IEnumerator enumerator, DependencyObject objForSynchronization)
	{
		if (objForSynchronization.CheckAccess())
		{
			return enumerator.Current;
		}
		else
		{
			// Current is read through a delegate bound to this enumerator, created anew on each
			// call and run on the dispatcher of objForSynchronization, the object whose children
			// are being enumerated.
			Delegate getter = Delegate.CreateDelegate(typeof(IEnumerator_getCurrent_Delegate), enumerator, typeof(System.Collections.IEnumerator).GetMethod("get_Current"));
			return WPFInvoker.SyncInvoke(objForSynchronization.Dispatcher, _dispatcherPriority, getter, null);
		}
	}
	
	protected bool LogicalChildrenIEnumerator_MoveNext(System.Collections.IEnumerator enumerator, DependencyObject objForSynchronization)
	{
		if (objForSynchronization.CheckAccess())
		{
			return enumerator.MoveNext();
		}
		else
		{
			// MoveNext is routed the same way as Current, so enumeration advances on the same
			// dispatcher that LogicalTreeHelper_GetChildren used for this object.
			Delegate method = Delegate.CreateDelegate(typeof(IEnumerator_MoveNext_Delegate), enumerator, typeof(System.Collections.IEnumerator).GetMethod("MoveNext"));
			return (bool)WPFInvoker.SyncInvoke(objForSynchronization.Dispatcher, _dispatcherPriority, method, null);
		}
	}

	protected PresentationSource PresentationSource_FromVisual(Visual obj)
	{
		if (obj.CheckAccess())
		{
			return PresentationSource.FromVisual(obj);
		}
		else
		{
			return (PresentationSource)WPFInvoker.SyncInvoke(obj.Dispatcher, _dispatcherPriority, _presentationSource_FromVisual_Delegate, new object[] { obj });
		}
	}

	protected DependencyObject FrameworkElement_getTemplatedParent(FrameworkElement fe)
	{
		if (fe.CheckAccess())
			return fe.TemplatedParent;
		else
		{
			// Binds to fe's get_TemplatedParent accessor, so the read is handed to fe's
			// dispatcher.
			Delegate getter = Delegate.CreateDelegate(typeof(FrameworkElement_getTemplatedParent_Delegate), fe, "get_TemplatedParent");
			return (DependencyObject)WPFInvoker.SyncInvoke(fe.Dispatcher, _dispatcherPriority, getter, null);
		}
	}

	/// <summary>
	/// Delegates over the static tree helpers, created once per instance and used only on the
	/// cross-thread branches of the wrappers.
	/// </summary>
	private VisualTreeHelper_GetParent_Delegate _visualTreeHelper_GetParent_Delegate = new VisualTreeHelper_GetParent_Delegate(VisualTreeHelper.GetParent);
	private VisualTreeHelper_GetChildrenCount_Delegate _visualTreeHelper_GetChildrenCount_Delegate = new VisualTreeHelper_GetChildrenCount_Delegate(VisualTreeHelper.GetChildrenCount);
	private VisualTreeHelper_GetChild_Delegate _visualTreeHelper_GetChild_Delegate = new VisualTreeHelper_GetChild_Delegate(VisualTreeHelper.GetChild);
	private LogicalTreeHelper_GetParent_Delegate _logicalTreeHelper_GetParent_Delegate = new LogicalTreeHelper_GetParent_Delegate(LogicalTreeHelper.GetParent);
	private PresentationSource_FromVisual_Delegate _presentationSource_FromVisual_Delegate = new PresentationSource_FromVisual_Delegate(PresentationSource.FromVisual);
	private delegate DependencyObject VisualTreeHelper_GetParent_Delegate(DependencyObject obj);
	private delegate int VisualTreeHelper_GetChildrenCount_Delegate(DependencyObject obj);
	private delegate DependencyObject VisualTreeHelper_GetChild_Delegate(DependencyObject obj, int childIndex);
	private delegate DependencyObject LogicalTreeHelper_GetParent_Delegate(DependencyObject obj);
	private delegate System.Collections.IEnumerator LogicalTreeHelper_GetChildren_Delegate(DependencyObject obj);
	private delegate Object IEnumerator_getCurrent_Delegate();
	private delegate bool IEnumerator_MoveNext_Delegate();
	private delegate PresentationSource PresentationSource_FromVisual_Delegate(Visual obj);
	private delegate DependencyObject FrameworkElement_getTemplatedParent_Delegate();
	private delegate Object PropertyGetter();
	/// <summary>
	/// Set once System.Xml.XmlAttribute can be found in a loaded assembly, and never reset.
	/// </summary>
	private bool _areXmlTypesLoaded;
	/// <summary>
	/// Created lazily by LogicalTreeHelper_GetChildren on its first cross-thread call.
	/// </summary>
	private Delegate _logicalTreeHelper_GetChildren_Delegate;
}
} // namespace FensaRex.TestComplete5.Hook

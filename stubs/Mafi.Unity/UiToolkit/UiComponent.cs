// Stand-in for the host game (not the game's code): UiToolkit base component and its fluent helpers.
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>A UI component: owns a VisualElement tree and a list of child components.</summary>
    public partial class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public VisualElement RootElement { get; }
        public UiComponent? Parent { get; private set; }
        public LocStrFormatted? TooltipText { get; internal set; }

        public UiComponent() : this(new VisualElement()) { }

        public UiComponent(VisualElement rootElement)
        {
            RootElement = rootElement;
        }

        /// <summary>The element children are added under (the root unless a subclass has a body).</summary>
        protected virtual VisualElement ChildrenContainer => RootElement;

        public IEnumerable<UiComponent> AllChildren => m_children;
        public int ChildrenCount => m_children.Count;
        public IVisualElementScheduler Schedule => RootElement.schedule;

        public void Add(UiComponent child)
        {
            if (child == null) return;
            InsertAt(m_children.Count, child);
        }

        public virtual void InsertAt(int index, UiComponent child)
        {
            if (child == null) return;
            child.Parent?.Remove(child);
            index = Math.Clamp(index, 0, m_children.Count);
            m_children.Insert(index, child);
            child.Parent = this;
            ChildrenContainer.Insert(Math.Min(index, ChildrenContainer.childCount), child.RootElement);
            OnChildAdded(child);
        }

        protected virtual void OnChildAdded(UiComponent child) { }

        public void Remove(UiComponent child)
        {
            if (m_children.Remove(child))
            {
                child.Parent = null;
                child.RootElement.RemoveFromHierarchy();
            }
        }

        /// <summary>Detaches this component from its parent component and from the element tree.</summary>
        public void RemoveFromHierarchy()
        {
            if (Parent != null) Parent.Remove(this);
            else RootElement.RemoveFromHierarchy();
        }

        public void Clear()
        {
            foreach (UiComponent c in m_children.ToArray()) Remove(c);
        }
    }

    /// <summary>Fluent layout and style helpers; each returns the component it was called on.</summary>
    public static partial class UiComponentExtensions
    {
        public static T Tooltip<T>(this T c, LocStrFormatted text, bool isImportant = false, bool atCursor = false, bool noDelay = false) where T : UiComponent
        {
            c.TooltipText = text;
            c.RootElement.tooltip = text.Value;
            return c;
        }

        public static T Visible<T>(this T c, bool visible) where T : UiComponent
        {
            c.RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            return c;
        }

        public static T VisibleForRender<T>(this T c, bool visible) where T : UiComponent
        {
            c.RootElement.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
            return c;
        }

        public static T Width<T>(this T c, Px width) where T : UiComponent
        {
            c.RootElement.style.width = width.ToStyle();
            return c;
        }

        public static T Height<T>(this T c, Px height) where T : UiComponent
        {
            c.RootElement.style.height = height.ToStyle();
            return c;
        }

        public static T MaxWidth<T>(this T c, Px width) where T : UiComponent
        {
            c.RootElement.style.maxWidth = width.ToStyle();
            return c;
        }

        public static T MarginLeft<T>(this T c, Px margin) where T : UiComponent
        {
            c.RootElement.style.marginLeft = margin.ToStyle();
            return c;
        }

        public static T Padding<T>(this T c, Px padding) where T : UiComponent
        {
            StyleLength v = padding.ToStyle();
            IStyle s = c.RootElement.style;
            s.paddingLeft = v; s.paddingRight = v; s.paddingTop = v; s.paddingBottom = v;
            return c;
        }

        public static T FlexGrow<T>(this T c, float grow) where T : UiComponent
        {
            c.RootElement.style.flexGrow = grow;
            return c;
        }

        public static T AlignItemsCenter<T>(this T c) where T : UiComponent
        {
            c.RootElement.style.alignItems = Align.Center;
            return c;
        }

        public static T AlignItemsStretch<T>(this T c) where T : UiComponent
        {
            c.RootElement.style.alignItems = Align.Stretch;
            return c;
        }

        public static T JustifyItemsCenter<T>(this T c) where T : UiComponent
        {
            c.RootElement.style.justifyContent = Justify.Center;
            return c;
        }

        /// <summary>Shows the component only while the predicate holds; re-checked on each update of the owner.</summary>
        public static T ObserveVisible<T>(this T c, UiComponent owner, Func<bool> predicate) where T : UiComponent
        {
            void Update() => c.Visible(predicate());
            Update();
            owner.RootElement.schedule.Execute(Update).Every(0);
            return c;
        }
    }
}

// Stand-in for the host game (not the game's code): the UI root with one container per layer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    /// <summary>A UI layer; containers are stacked by Order (higher draws on top).</summary>
    public sealed partial class UiLayer
    {
        public static readonly UiLayer HUD = new UiLayer("HUD", -3000);
        public static readonly UiLayer FULLSCREEN = new UiLayer("FULLSCREEN", -2000);
        public static readonly UiLayer WINDOWS = new UiLayer("WINDOWS", 0);
        public static readonly UiLayer FLOATERS = new UiLayer("FLOATERS", 2000);

        public readonly string Name;
        public readonly int Order;

        private UiLayer(string name, int order) { Name = name; Order = order; }

        public override string ToString() => Name;
    }

    /// <summary>The container of one layer: a full-size element under the root.</summary>
    public sealed partial class UiLayerContainer
    {
        public UiLayerContainer(UiLayer layer)
        {
            Layer = layer;
            RootElement = new VisualElement { name = "layer-" + layer.Name, pickingMode = PickingMode.Ignore };
            RootElement.style.position = Position.Absolute;
            RootElement.style.left = 0f;
            RootElement.style.top = 0f;
            RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            RootElement.style.height = new StyleLength(new Length(100f, LengthUnit.Percent));
        }

        public UiLayer Layer { get; }
        public VisualElement RootElement { get; }
    }

    public partial class UiRoot
    {
        private readonly Dictionary<UiLayer, UiLayerContainer> m_containers = new Dictionary<UiLayer, UiLayerContainer>();

        public UiRoot()
        {
            RootElement = new VisualElement { name = "ui-root", pickingMode = PickingMode.Ignore };
            RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            RootElement.style.height = new StyleLength(new Length(100f, LengthUnit.Percent));
            Panel = new HostPanel();
            Panel.visualTree.Add(RootElement);
        }

        /// <summary>host-only: the screen panel the UI lives in (laid out each frame).</summary>
        public HostPanel Panel { get; }
        public VisualElement RootElement { get; }
        public bool IsUiVisible { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUiVisibility(bool isVisible)
        {
            IsUiVisible = isVisible;
            RootElement.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void AddToLayer(UiLayer layer, UiComponent component)
        {
            getOrCreateContainer(layer).RootElement.Add(component.RootElement);
        }

        private UiLayerContainer getOrCreateContainer(UiLayer layer)
        {
            if (m_containers.TryGetValue(layer, out UiLayerContainer? c)) return c;
            c = new UiLayerContainer(layer);
            m_containers.Add(layer, c);
            int index = 0;
            foreach (UiLayerContainer other in m_containers.Values)
            {
                if (other != c && other.Layer.Order < layer.Order) index++;
            }
            RootElement.Insert(index, c.RootElement);
            return c;
        }
    }
}

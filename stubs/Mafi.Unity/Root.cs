// Stand-in for the host game (not the game's code): Mafi.Unity root types, the input manager and small utils.
using System;
using System.Collections.Generic;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace Mafi.Unity
{
    /// <summary>Something that handles Esc; returns true when it consumed the key.</summary>
    public partial interface IRootEscapeHandler
    {
        bool OnEscape();
    }

    public partial interface IRootEscapeManager
    {
        void AddRootEscapeHandler(IRootEscapeHandler handler);
        void ClearRootEscapeHandler(IRootEscapeHandler handler);
    }

    /// <summary>An input controller session (a tool, an inspector, ...).</summary>
    public partial interface IUnityInputController
    {
        void Activate();
        void Deactivate();
    }

    public partial interface IUnityInputMgr
    {
        event Action<IUnityInputController> ControllerActivated;
    }

    /// <summary>Graphics settings with temporary overrides.</summary>
    public static partial class GlobalGfxSettings
    {
        public const float DEFAULT_SHADOWS_DISTANCE = 400f;
        public static float ShadowsDistance { get; private set; } = DEFAULT_SHADOWS_DISTANCE;
        public static bool IsShadowsDistanceOverridden { get; private set; }

        public static void SetShadowsDistanceTemp(float distance)
        {
            ShadowsDistance = distance;
            IsShadowsDistanceOverridden = true;
            QualitySettings.shadowDistance = distance;
        }

        public static void ResetShadowsDistanceTemp()
        {
            ShadowsDistance = DEFAULT_SHADOWS_DISTANCE;
            IsShadowsDistanceOverridden = false;
            QualitySettings.shadowDistance = DEFAULT_SHADOWS_DISTANCE;
        }
    }

    /// <summary>Loaded assets by path.</summary>
    public partial class AssetsDb
    {
        private readonly Dictionary<string, Sprite> m_sprites = new Dictionary<string, Sprite>();

        public Sprite GetSharedSprite(string path)
        {
            if (!m_sprites.TryGetValue(path, out Sprite? sprite))
            {
                sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
                sprite.name = path;
                m_sprites.Add(path, sprite);
            }
            return sprite;
        }
    }
}

namespace Mafi.Unity.InputControl
{
    using Mafi.Unity;

    /// <summary>The input manager: active controller and the stack of Esc handlers.</summary>
    public partial class UnityInputMgr : IUnityInputMgr, IRootEscapeManager
    {
        private readonly List<IRootEscapeHandler> m_escapeHandlers = new List<IRootEscapeHandler>();

        public event Action<IUnityInputController>? ControllerActivated;

        public IUnityInputController? ActiveController { get; private set; }
        public IReadOnlyList<IRootEscapeHandler> EscapeHandlers => m_escapeHandlers;

        /// <summary>host-only: a tool or inspector session starts (the player picks a tool).</summary>
        public void ActivateNewController(IUnityInputController controller)
        {
            if (ActiveController == controller) return;
            ActiveController?.Deactivate();
            ActiveController = controller;
            controller.Activate();
            ControllerActivated?.Invoke(controller);
        }

        public void DeactivateController(IUnityInputController controller)
        {
            if (ActiveController != controller) return;
            ActiveController = null;
            controller.Deactivate();
        }

        public void AddRootEscapeHandler(IRootEscapeHandler handler)
        {
            m_escapeHandlers.Remove(handler);
            m_escapeHandlers.Add(handler);
        }

        public void ClearRootEscapeHandler(IRootEscapeHandler handler)
        {
            int index = m_escapeHandlers.LastIndexOf(handler);
            if (index < 0) return;
            if (index != m_escapeHandlers.Count - 1)
            {
                Log.Error("Clearing esc handlers out of order: " + handler.GetType().Name);
            }
            m_escapeHandlers.RemoveAt(index);
        }

        /// <summary>host-only: the Esc key was pressed. The active controller gets it first, then the handlers, newest first.</summary>
        public bool HandleEscape()
        {
            if (ActiveController != null)
            {
                DeactivateController(ActiveController);
                return true;
            }
            for (int i = m_escapeHandlers.Count - 1; i >= 0; i--)
            {
                if (i >= m_escapeHandlers.Count) continue;
                if (m_escapeHandlers[i].OnEscape()) return true;
            }
            return false;
        }
    }
}

namespace Mafi.Unity.Utils
{
    /// <summary>Something turned on and off by several users.</summary>
    public partial interface IActivator
    {
        bool IsActive { get; }
        void SetActive(bool isActive);
    }

    /// <summary>An activator that calls back when its state changes.</summary>
    public sealed partial class CallbackActivator : IActivator
    {
        private readonly Action<bool> m_onChanged;

        public CallbackActivator(Action<bool> onChanged) { m_onChanged = onChanged; }

        public bool IsActive { get; private set; }

        public void SetActive(bool isActive)
        {
            if (IsActive == isActive) return;
            IsActive = isActive;
            m_onChanged(isActive);
        }
    }
}

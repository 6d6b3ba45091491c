/*
 * Keeps the HUD drag overlay hidden whenever the game UI is hidden, a fullscreen panel is
 * detected, or a target fullscreen window is open while the show-on-fullscreen option is off.
 * Begin stores the UiRoot and looks up its private container map. LateUpdate then evaluates the
 * condition every frame and calls HudDragManipulator.SetOverlayVisible only when the result
 * changes. FullscreenUiOpen walks the containers by reflection, reading each key's Order and,
 * through GetRootElement, each value's root element; IsBusyPanel judges coverage from layout
 * bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Mafi.Unity;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace TweaksPP {
    // Hides the HUD drag overlay while the UI is hidden or a fullscreen UI is open, and shows it again afterwards.
    internal class TweaksHudOverlayGuard : MonoBehaviour {
        private UiRoot _uiRoot;
        private FieldInfo _containersField;
        private MemberInfo _rootElementMember;
        /// <summary>
        /// Null until the first evaluation, so the first LateUpdate always applies visibility;
        /// after that only changes are forwarded.
        /// </summary>
        private bool? _lastHidden;

        /// <summary>
        /// Until Begin runs with a non-null root, LateUpdate does nothing; if m_containers is not
        /// found, fullscreen panel detection always reports false and only the other two conditions
        /// decide.
        /// </summary>
        public void Begin(UiRoot uiRoot) {
            _uiRoot = uiRoot;
            if (uiRoot != null) {
                _containersField = uiRoot.GetType().GetField("m_containers", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        private void LateUpdate() {
            try {
                if (_uiRoot == null) {
                    return;
                }
                bool hidden = !_uiRoot.IsUiVisible || FullscreenUiOpen()
                    || (FullscreenWindowOverlayPatch.AnyTargetWindowOpen && !TweaksPPManager.ShowHudOnFullscreenViewsEnabled);
                if (_lastHidden.HasValue && _lastHidden.Value == hidden) {
                    return;
                }
                _lastHidden = hidden;
                HudDragManipulator.SetOverlayVisible(!hidden);
            } catch (Exception) {
                // best-effort: without the guard the overlay stays as it is
            }
        }

        // Detection via UiRoot.m_containers: only containers with Order 0 or -2000 are considered; one counts as
        // fullscreen when a visible child of its root element covers most of that root.
        private bool FullscreenUiOpen() {
            if (_containersField == null || _uiRoot == null) {
                return false;
            }
            IDictionary containers = _containersField.GetValue(_uiRoot) as IDictionary;
            if (containers == null) {
                return false;
            }
            foreach (DictionaryEntry entry in containers) {
                if (entry.Key == null || entry.Value == null) {
                    continue;
                }
                FieldInfo orderField = entry.Key.GetType().GetField("Order");
                if (orderField == null) {
                    continue;
                }
                // The unboxing cast throws if Order is not an int; LateUpdate's catch absorbs the
                // exception and visibility stays as last set.
                int order = (int)orderField.GetValue(entry.Key);
                if (order != 0 && order != -2000) {
                    continue;
                }
                // With ShowHudOnFullscreenViews enabled, Order -2000 entries don't hide the HUD.
                if (order == -2000 && TweaksPPManager.ShowHudOnFullscreenViewsEnabled) {
                    continue;
                }
                VisualElement root = GetRootElement(entry.Value);
                if (root == null || !IsBusyPanel(root)) {
                    continue;
                }
                return true;
            }
            return false;
        }

        // Busy: a visible child covers at least 70% of the root's width and 50% of its height.
        private static bool IsBusyPanel(VisualElement element) {
            Rect bounds = element.worldBound;
            // A root one pixel or smaller has no usable layout yet, so it never counts as busy.
            if (bounds.width <= 1f || bounds.height <= 1f) {
                return false;
            }
            for (int i = 0, count = element.childCount; i < count; i++) {
                VisualElement child = element[i];
                if (child.resolvedStyle.display == DisplayStyle.None) {
                    continue;
                }
                Rect childBounds = child.worldBound;
                // Example: on a 1920 by 1080 root, a 1400 by 600 child passes, since 1400 >= 1344
                // and 600 >= 540; a 1300-wide child fails the width test.
                if (childBounds.width >= bounds.width * 0.7f && childBounds.height >= bounds.height * 0.5f) {
                    return true;
                }
            }
            return false;
        }

        // RootElement is resolved by name at runtime, as a property or a field, and cached.
        private VisualElement GetRootElement(object container) {
            // The member is resolved from the first container's type and reused for all later
            // containers; if neither a property nor a field exists, nothing is cached and the
            // search repeats on the next call.
            if (_rootElementMember == null) {
                Type type = container.GetType();
                _rootElementMember = (MemberInfo)type.GetProperty("RootElement",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? type.GetField("RootElement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_rootElementMember == null) {
                    return null;
                }
            }
            if (_rootElementMember is PropertyInfo prop) {
                return prop.GetValue(container) as VisualElement;
            }
            if (_rootElementMember is FieldInfo field) {
                return field.GetValue(container) as VisualElement;
            }
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace TweaksPP
{
  /// <summary>
  /// Drag support for an HUD panel. Once engaged it reparents the panel into a
  /// shared full-viewport overlay so it can cross the normal UI bounding box.
  /// </summary>
  public class HudDragManipulator : PointerManipulator
  {
    private readonly string _elementKey;
    private readonly Action<string, Vector2> _onPositionChanged;

    private bool _isDragging;
    private bool _locked;

    private int _activePointerId;
    private Vector2 _startPointerPos;
    private Vector2 _lastPointerPos;
    private float _currentTranslateX;
    private float _currentTranslateY;
    private float _screenW;
    private float _screenH;
    private float _scaleFactor;

    private VisualElement _originalParent;
    private int _originalSiblingIndex;
    private float _baseWorldX;
    private float _baseWorldY;
    private bool _reparented;
    private VisualElement _placeholder;

    private StyleLength _origMaxHeight;
    private StyleEnum<Position> _origPosition;
    private StyleLength _origLeft;
    private StyleLength _origTop;
    private StyleLength _origRight;
    private StyleLength _origBottom;
    private StyleScale _origScale;

    private static VisualElement s_overlay; // shared full-viewport overlay layer
    private static bool s_overlayHidden; // hide-switch state for the current handler batch
    public static UiRoot UiRootRef; // set by Plugin to access tooltip layer

    private const float DRAG_THRESHOLD = 5f; // pointer travel before a press becomes a drag

    /// <summary>Shows or hides the whole overlay layer (used by the hide switch). Also
    /// remembers the state so an overlay created mid-batch (e.g. by a late drag) picks it up.</summary>
    public static void SetOverlayVisible(bool visible)
    {
      s_overlayHidden = !visible;
      if (s_overlay == null) return;
      s_overlay.style.display = visible ? new StyleEnum<DisplayStyle>(StyleKeyword.Null) : new StyleEnum<DisplayStyle>(DisplayStyle.None);
    }

    /// <summary>
    /// Anchor mode: once a dragged panel is dropped flush against a screen edge, it is
    /// anchored to that edge (float + right), and every future drag on the HUD keeps it
    /// anchored. A quick click jumps the panel back to its last pinned spot.
    /// </summary>
    private const float EDGE_SNAP_THRESHOLD = 60f; // engage anchor at/below this
    private const float SPAN_ANCHOR_LIMIT = 0.7f; // a dimension >= this * viewport is span

    private static readonly string AnchorFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings",
        "pinned_products_anchor.txt");

    private static bool s_anchorLoaded;
    private static bool s_anchorRight; private static float s_rightOffset;
    private static bool s_anchorBottom; private static float s_bottomOffset;

    private static void EnsureAnchorLoaded()
    {
      if (s_anchorLoaded) return;
      s_anchorLoaded = true;
      try
      {
        if (!File.Exists(AnchorFile)) return;
        foreach (string line in File.ReadAllLines(AnchorFile))
        {
          string[] kv = line.Split('=');
          if (kv.Length != 2) continue;
          float v;
          if (!float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
          if (kv[0].Trim() == "right") { s_anchorRight = true; s_rightOffset = v; }
          else if (kv[0].Trim() == "bottom") { s_anchorBottom = true; s_bottomOffset = v; }
        }
      }
      catch (Exception) { }
    }

    private static void SaveAnchorState()
    {
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(AnchorFile));
        List<string> lines = new List<string>();
        if (s_anchorRight) lines.Add("right=" + s_rightOffset.ToString(CultureInfo.InvariantCulture));
        if (s_anchorBottom) lines.Add("bottom=" + s_bottomOffset.ToString(CultureInfo.InvariantCulture));
        if (lines.Count > 0) File.WriteAllLines(AnchorFile, lines.ToArray());
        else if (File.Exists(AnchorFile)) File.Delete(AnchorFile);
      }
      catch (Exception) { }
    }

    /// <summary>Serialises the current anchor state to a multiplayer-transferable string.</summary>
    public static string ExportAnchorState()
    {
      EnsureAnchorLoaded();
      List<string> lines = new List<string>();
      if (s_anchorRight) lines.Add("right=" + s_rightOffset.ToString(CultureInfo.InvariantCulture));
      if (s_anchorBottom) lines.Add("bottom=" + s_bottomOffset.ToString(CultureInfo.InvariantCulture));
      return string.Join("\n", lines);
    }

    /// <summary>Applies an anchor string received from the host and persists it locally.</summary>
    public static void ImportAnchorState(string data)
    {
      s_anchorLoaded = true;
      s_anchorRight = false; s_rightOffset = 0f;
      s_anchorBottom = false; s_bottomOffset = 0f;
      if (!string.IsNullOrEmpty(data))
      {
        foreach (string rawLine in data.Split('\n'))
        {
          string[] kv = rawLine.Trim().Split('=');
          if (kv.Length != 2) continue;
          float v;
          if (!float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
          if (kv[0].Trim() == "right") { s_anchorRight = true; s_rightOffset = v; }
          else if (kv[0].Trim() == "bottom") { s_anchorBottom = true; s_bottomOffset = v; }
        }
      }
      SaveAnchorState();
    }

    public HudDragManipulator(VisualElement target, string elementKey, Action<string, Vector2> onPositionChanged)
    {
      this.target = target;
      _elementKey = elementKey;
      _onPositionChanged = onPositionChanged;
    }

    protected override void RegisterCallbacksOnTarget()
    {
      target.RegisterCallback<PointerDownEvent>(OnPointerDown);
      target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
      target.RegisterCallback<PointerUpEvent>(OnPointerUp);
      target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
    }

    protected override void UnregisterCallbacksFromTarget()
    {
      target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
      target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
      target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
      target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
    }

    /// <summary>
    /// Positions the panel with a translate offset from its base position.
    /// </summary>
    /// <remarks>
    /// <para>Strategy: reparent into a full-viewport overlay only for saved (non-zero) positions.
    /// Saved positions need the overlay so they can reach beyond panel containers, but zero
    /// offset stays fully native.</para>
    /// </remarks>
    public void SetTranslate(Vector2 offset)
    {
      // Non-zero saved offsets may need the overlay to reach outside normal panel bounds.
      if ((offset.x != 0 || offset.y != 0) && !_reparented)
      {
        ReparentToOverlay();
        if (!_reparented)
        {
          // Overlay creation failed this frame (often the target has no valid world bounds yet).
          // Retry reparenting once after layout so saved positions are not lost.
          _pendingOffset = offset;
          target.RegisterCallback<GeometryChangedEvent>(OnPendingGeometryChanged);
          return;
        }
      }

      _currentTranslateX = offset.x;
      _currentTranslateY = offset.y;

      if (_reparented)
      {
        target.style.left = offset.x;
        target.style.top = offset.y;
        ScheduleAnchorSnap(offset.x, offset.y);
      }
    }

    /// <summary>
    /// Applies the anchor rule on the next layout pass so the panel's own width/height are
    /// measured (a span panel, e.g. width >= 70%, must stay left-anchored). Only the
    /// Pinned Products panel anchors; other HUD panels are positioned plainly. No-op without
    /// anchors.
    /// </summary>
    private void ScheduleAnchorSnap(float x, float y)
    {
      if (_elementKey != "pinnedProducts") return;
      target.schedule.Execute(delegate { ApplyAnchoredPosition(x, y, false); });
    }

    // Saved-but-not-yet-reparented offset, applied once the target has measurable layout.
    private Vector2? _pendingOffset;

    private void ApplyAnchoredPosition(float x, float y, bool isFreshDrop)
    {
      Rect wb = target.worldBound;
      if (_elementKey != "pinnedProducts" || target.panel?.visualTree == null || wb.width <= 0f || wb.height <= 0f)
      {
        target.style.left = x;
        target.style.top = y;
        return;
      }

      EnsureAnchorLoaded();
      float screenW = target.panel.visualTree.worldBound.width;
      float screenH = target.panel.visualTree.worldBound.height;
      bool spanX = wb.width >= screenW * SPAN_ANCHOR_LIMIT;
      bool spanY = wb.height >= screenH * SPAN_ANCHOR_LIMIT;

      if (isFreshDrop)
      {
        float rightGap = screenW - (x + wb.width);
        float bottomGap = screenH - (y + wb.height);
        s_anchorRight = !spanX && rightGap <= EDGE_SNAP_THRESHOLD;
        s_rightOffset = s_anchorRight ? Mathf.Max(0f, rightGap) : 0f;
        s_anchorBottom = !spanY && bottomGap <= EDGE_SNAP_THRESHOLD;
        s_bottomOffset = s_anchorBottom ? Mathf.Max(0f, bottomGap) : 0f;
        SaveAnchorState();
      }
      else
      {
        bool changed = false;
        if (s_anchorRight && spanX) { s_anchorRight = false; s_rightOffset = 0f; changed = true; }
        if (s_anchorBottom && spanY) { s_anchorBottom = false; s_bottomOffset = 0f; changed = true; }
        if (changed) SaveAnchorState();
      }

      if (s_anchorRight)
      {
        target.style.left = StyleKeyword.Auto;
        target.style.right = s_rightOffset;
      }
      else
      {
        target.style.right = StyleKeyword.Auto;
        target.style.left = x;
      }
      if (s_anchorBottom)
      {
        target.style.top = StyleKeyword.Auto;
        target.style.bottom = s_bottomOffset;
      }
      else
      {
        target.style.bottom = StyleKeyword.Auto;
        target.style.top = y;
      }
    }

    private void OnPendingGeometryChanged(GeometryChangedEvent evt)
    {
      if (!_pendingOffset.HasValue || _reparented) return;
      Rect wb = target.worldBound;
      if (wb.width <= 0f || wb.height <= 0f) return;

      target.UnregisterCallback<GeometryChangedEvent>(OnPendingGeometryChanged);
      Vector2 offset = _pendingOffset.Value;
      _pendingOffset = null;
      ReparentToOverlay();
      _currentTranslateX = offset.x;
      _currentTranslateY = offset.y;
      if (_reparented)
      {
        target.style.left = offset.x;
        target.style.top = offset.y;
        ScheduleAnchorSnap(offset.x, offset.y);
      }
    }

    /// <summary>
    /// Resets the translate offset to zero and reparents back.
    /// </summary>
    public void ResetTranslate()
    {
      if (_pendingOffset.HasValue)
      {
        target.UnregisterCallback<GeometryChangedEvent>(OnPendingGeometryChanged);
        _pendingOffset = null;
      }
      _currentTranslateX = 0;
      _currentTranslateY = 0;
      if (_reparented)
      {
        ReparentBack();
      }
    }

    /// <summary>
    /// Whether the element is currently reparented into the overlay.
    /// </summary>
    public bool IsReparented => _reparented;

    /// <summary>
    /// Sets whether this manipulator prevents drag (e.g., when element is locked).
    /// </summary>
    public void SetLocked(bool locked)
    {
      _locked = locked;
      if (locked)
        CancelDrag();
    }

    /// <summary>
    /// Creates the overlay element if it doesn't exist yet, and (re)establishes its
    /// depth: right below the game's floaters layer (tooltips).
    /// </summary>
    private void EnsureOverlay()
    {
      // Re-check panel — the overlay might have been orphaned if the standalone UI
      // detached and reattached while we still held a stale reference.
      if (s_overlay != null && s_overlay.panel != null)
        return;

      // Add next to the tooltip/floater layer so the overlay can be stacked right beneath it
      // without deleting or hiding tooltips.
      VisualElement floater = GetFloatersElement();
      VisualElement parent = (floater != null && floater.parent != null)
          ? floater.parent
          : target.panel.visualTree;

      s_overlay = new VisualElement();
      s_overlay.name = "TPP_DragOverlay";
      s_overlay.pickingMode = PickingMode.Ignore;
      s_overlay.style.position = Position.Absolute;
      s_overlay.style.left = 0;
      s_overlay.style.top = 0;
      s_overlay.style.width = Length.Percent(100f);
      s_overlay.style.height = Length.Percent(100f);
      if (s_overlayHidden) s_overlay.style.display = DisplayStyle.None;
      parent.Add(s_overlay);
      PlaceOverlayBelowTooltips();
    }

    /// <summary>
    /// (Re)stacks the overlay directly under the tooltip layer so everything we reparent —
    /// pinned panel and toasts alike — always draws beneath tooltips. Idempotent; called when
    /// the overlay is created and again as each panel/toast is reparented in.
    /// </summary>
    private static void PlaceOverlayBelowTooltips()
    {
      try
      {
        if (s_overlay == null) return;
        VisualElement floatersElement = GetFloatersElement();
        if (floatersElement != null && floatersElement.parent != null &&
            floatersElement.parent == s_overlay.parent)
        {
          s_overlay.PlaceBehind(floatersElement);
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Gets the FLOATERS UiRoot element (where tooltips are hosted). Cached while it stays
    /// attached to the visual tree.
    /// </summary>
    private static VisualElement s_floatersElement;

    private static VisualElement GetFloatersElement()
    {
      if (s_floatersElement != null && s_floatersElement.parent != null) return s_floatersElement;
      try
      {
        if (UiRootRef != null)
        {
          var container = typeof(UiRoot).GetMethod("getOrCreateContainer",
              BindingFlags.NonPublic | BindingFlags.Instance)
              ?.Invoke(UiRootRef, new object[] { UiLayer.FLOATERS });
          var rootElementProp = container?.GetType().GetProperty("RootElement");
          s_floatersElement = rootElementProp?.GetValue(container) as VisualElement;
        }
      }
      catch (Exception) { }
      return s_floatersElement;
    }

    /// <summary>
    /// Reparents the target element from its original position in the visual tree
    /// into the full-viewport overlay, scaled to compensate for any game UI zoom.
    /// This allows free dragging anywhere on the screen.
    /// </summary>
    private void ReparentToOverlay()
    {
      if (_reparented) return;

      // Don't reparent if worldBound is invalid (element not yet laid out)
      // This can happen during early initialization before the first layout pass
      Rect wb = target.worldBound;
      if (wb.width <= 0 || wb.height <= 0)
        return;

      try
      {
        EnsureOverlay();

        _baseWorldX = wb.x;
        _baseWorldY = wb.y;
        _originalParent = target.parent;
        _originalSiblingIndex = _originalParent.IndexOf(target);
        _origPosition = target.style.position;
        _origLeft = target.style.left;
        _origTop = target.style.top;
        _origRight = target.style.right;
        _origBottom = target.style.bottom;
        _origMaxHeight = target.style.maxHeight;
        _origScale = target.style.scale;

        // Read ancestor scale before removal from the hierarchy.
        float ancestorScale = FindAncestorScale(target.parent);
        float elementScaleFactor = 1f;
        if (target.style.scale.keyword != StyleKeyword.Null)
          elementScaleFactor = target.style.scale.value.value.x;
        float compensation = elementScaleFactor * ancestorScale;

        if (target.resolvedStyle.position != Position.Absolute)
        {
          _placeholder = new VisualElement();
          _placeholder.name = "TPP_Placeholder";
          _placeholder.pickingMode = PickingMode.Ignore;
          _placeholder.style.width = wb.width;
          _placeholder.style.height = wb.height;
          _placeholder.style.visibility = Visibility.Hidden;
          _originalParent.Insert(_originalSiblingIndex, _placeholder);
        }

        target.RemoveFromHierarchy();
        s_overlay.Add(target);
        // Always restack so the overlay stays beneath the shared tooltip layer.
        PlaceOverlayBelowTooltips();

        if (ancestorScale != 1f)
          target.style.scale = new StyleScale(new Scale(new Vector2(compensation, compensation)));

        target.style.position = Position.Absolute;
        target.style.left = _baseWorldX;
        target.style.top = _baseWorldY;
        _reparented = true;
        target.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
      }
      catch (Exception)
      {
        // Keep the panel usable in vanilla coordinates if reparenting fails halfway.
      }
    }

    /// <summary>
    /// Recomputes the maxHeight cap whenever the element's layout changes.
    /// Keeps the panel inside the viewport after content grows larger.
    /// </summary>
    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
      if (!_reparented || target.panel == null) return;
      float screenH = target.panel.visualTree.worldBound.height;
      float panelTop = target.worldBound.y;
      float maxH = screenH - panelTop;
      if (maxH > 0 && maxH < screenH)
        target.style.maxHeight = Mathf.Max(maxH, 100f); // never shrink below 100px
    }

    /// <summary>
    /// Returns the element back to its original position in the visual tree.
    /// </summary>
    private void ReparentBack()
    {
      if (!_reparented || _originalParent == null) return;

      try
      {
        target.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        target.RemoveFromHierarchy();
        target.style.position = _origPosition;
        target.style.left = _origLeft;
        target.style.top = _origTop;
        target.style.right = _origRight;
        target.style.bottom = _origBottom;
        target.style.maxHeight = _origMaxHeight;
        target.style.scale = _origScale;

        int insertIndex = _originalSiblingIndex;
        if (_placeholder?.parent != null)
        {
          insertIndex = _originalParent.IndexOf(_placeholder);
          _placeholder.RemoveFromHierarchy();
        }
        _placeholder = null;

        if (insertIndex >= 0 && insertIndex < _originalParent.childCount)
          _originalParent.Insert(insertIndex, target);
        else
          _originalParent.Add(target);

        _reparented = false;
      }
      catch (Exception)
      {
        // Keep the native layout if the game recreates the original parent.
      }
    }

    /// <summary>
    /// Starts a drag when the configured modifier is held.
    /// </summary>
    private void OnPointerDown(PointerDownEvent evt)
    {
      if (evt.button != 0) return;
      if (_locked) return;
      if (!KeybindReader.HeldCombo("Tweaks_HudDragModifier", "LeftControl")) return;

      bool freshlyReparented = false;
      if (!_reparented)
      {
        ReparentToOverlay();
        freshlyReparented = _reparented;
      }
      _isDragging = false;
      _activePointerId = evt.pointerId;
      _startPointerPos = evt.position;
      _lastPointerPos = evt.position;
      if (freshlyReparented)
      {
        _currentTranslateX = _baseWorldX;
        _currentTranslateY = _baseWorldY;
      }
      else
      {
        _currentTranslateX = target.resolvedStyle.left;
        _currentTranslateY = target.resolvedStyle.top;
      }

      // If the panel is right/bottom-anchored, guarantee left/top take precedence for the drag
      if (_reparented && _elementKey == "pinnedProducts")
      {
        target.style.right = StyleKeyword.Auto;
        target.style.bottom = StyleKeyword.Auto;
        target.style.left = _currentTranslateX;
        target.style.top = _currentTranslateY;
      }

      _scaleFactor = FindAncestorScale(target.parent);

      if (target.panel != null && target.panel.visualTree != null)
      {
        Rect r = target.panel.visualTree.worldBound;
        _screenW = r.width;
        _screenH = r.height;
      }
      else
      {
        _screenW = Screen.width;
        _screenH = Screen.height;
      }

      PointerCaptureHelper.CapturePointer(target, evt.pointerId);
      evt.StopPropagation();
    }

    /// <summary>
    /// Updates the panel position while dragging. Screen clamping uses actual
    /// world bounds so panels can use most of the screen while staying visibly on-screen.
    /// </summary>
    private void OnPointerMove(PointerMoveEvent evt)
    {
      if (!PointerCaptureHelper.HasPointerCapture(target, evt.pointerId)) return;
      if (evt.pointerId != _activePointerId) return;

      Vector2 pointerDelta = (Vector2)evt.position - _lastPointerPos;

      if (!_isDragging)
      {
        if (((Vector2)evt.position - _startPointerPos).magnitude < DRAG_THRESHOLD) return;
        _isDragging = true;
        target.style.opacity = 0.85f;
      }

      Rect wb = target.worldBound;

      float currentWorldX = wb.x;
      float currentWorldY = wb.y;
      float w = wb.width;
      float h = wb.height;

      float proposedWorldX = currentWorldX + pointerDelta.x;
      float proposedWorldY = currentWorldY + pointerDelta.y;

      float pad = 10f;
      float minX = -pad;
      float maxX = _screenW - w + pad;
      float minY = -pad;
      float maxY = _screenH - h + pad;

      if (minX > maxX) { float t = minX; minX = maxX; maxX = t; }
      if (minY > maxY) { float t = minY; minY = maxY; maxY = t; }

      float clampedWorldX = Mathf.Clamp(proposedWorldX, minX, maxX);
      float clampedWorldY = Mathf.Clamp(proposedWorldY, minY, maxY);

      float deltaX = clampedWorldX - currentWorldX;
      float deltaY = clampedWorldY - currentWorldY;

      float newTranslateX = _currentTranslateX + (deltaX / _scaleFactor);
      float newTranslateY = _currentTranslateY + (deltaY / _scaleFactor);

      _currentTranslateX = newTranslateX;
      _currentTranslateY = newTranslateY;
      _lastPointerPos = evt.position;

      target.style.left = newTranslateX;
      target.style.top = newTranslateY;
    }

    /// <summary>
    /// Ends dragging and fires the position-changed callback if a drag occurred.
    /// </summary>
    private void OnPointerUp(PointerUpEvent evt)
    {
      if (!PointerCaptureHelper.HasPointerCapture(target, evt.pointerId)) return;
      if (evt.pointerId != _activePointerId) return;

      PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
      target.style.opacity = 1f;
      if (_isDragging)
      {
        // A real drag: the panel follows the pointer, and may snap/anchor to an edge.
        ApplyAnchoredPosition(_currentTranslateX, _currentTranslateY, true);
        _onPositionChanged?.Invoke(_elementKey, new Vector2(_currentTranslateX, _currentTranslateY));
      }
      else if (_reparented && _elementKey == "pinnedProducts")
      {
        // Click without drag: freeze the panel back to its last pinned (anchored) spot.
        ApplyAnchoredPosition(_currentTranslateX, _currentTranslateY, false);
      }
      _isDragging = false;
      evt.StopPropagation();

      // Strip keyboard focus so the game's UIKeyboardNavigationSystem does not treat
      // a click on this draggable panel as entering keyboard-nav mode.
      target.Blur();
    }

    /// <summary>
    /// Walks up the parent chain to find the first ancestor with a non-null scale.
    /// Returns 1 if none found.
    /// </summary>
    private static float FindAncestorScale(VisualElement element)
    {
      float result = 1f;
      try
      {
        VisualElement current = element;
        while (current != null)
        {
          if (current.style.scale.keyword != StyleKeyword.Null)
          {
            result = current.style.scale.value.value.x;
            break;
          }
          current = current.parent;
        }
      }
      catch (System.Exception) { }
      if (result <= 0.1f) result = 1f;
      return result;
    }

    /// <summary>
    /// Ends dragging if pointer capture is lost (e.g., window focus change).
    /// </summary>
    private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
    {
      if (_isDragging)
      {
        target.style.opacity = 1f;
        ApplyAnchoredPosition(_currentTranslateX, _currentTranslateY, true);
        _onPositionChanged?.Invoke(_elementKey, new Vector2(_currentTranslateX, _currentTranslateY));
      }
      else if (_reparented && _elementKey == "pinnedProducts")
      {
        ApplyAnchoredPosition(_currentTranslateX, _currentTranslateY, false);
      }
      _isDragging = false;
    }

    public bool IsDragging => _isDragging;

    public void CancelDrag()
    {
      ForceEndDrag();
    }

    private void ForceEndDrag()
    {
      if (_isDragging)
      {
        try { PointerCaptureHelper.ReleasePointer(target, _activePointerId); }
        catch (System.Exception) { }
        target.style.opacity = 1f;
        ApplyAnchoredPosition(_currentTranslateX, _currentTranslateY, true);
        _onPositionChanged?.Invoke(_elementKey, new Vector2(_currentTranslateX, _currentTranslateY));
      }
      _isDragging = false;
    }
  }
}

/*
 * Restyles the game's mine-tower area labels by reflecting into the tower-area overlay type and
 * its nested per-tower data, then hooking its tower-add and per-frame render methods with Harmony
 * postfixes. When a tower is added, the newest list entry gets the image swap; every render pass
 * then walks the whole list and applies or reverts the swap, line width and color, camera-damped
 * panel scale and label height. Before any inline style is overwritten it is saved in static
 * dictionaries keyed by the data object; s_swapped marks which entries carry the swap and
 * s_customized which the render pass changed, so restoring touches only those. ApplyPatches must
 * succeed and SetModPath must be called before the label texture can load.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace TweaksPP
{
  /// <summary>
  /// Vanilla extension: patches Mafi.Unity.Mine.TowerAreaStatusOverlay (the game's own tower-label
  /// system) to swap in a custom image (mininglabel.png) on the label of every mine tower and to
  /// scale / recolor the world-space label box.
  ///
  /// addTower() is postfixed to apply the image swap to the freshly added TowerOverlayData, and
  /// renderUpdate() is postfixed to re-apply scale, line width/color and area-center height every
  /// frame. Turning the setting off (or switching to the FireSalesman mode) reverts what we changed.
  ///
  /// Image swap: the first element of the overlay panel's body gets our texture as background,
  /// a fixed width, and the sibling rows get smaller vehicle icons and label fonts. The original
  /// inline styles are remembered so they can be restored.
  ///
  /// Scale: the vanilla overlay panel is a plain Panel; we scale its underlying RootElement using
  /// `style.scale` with `transformOrigin = center`.
  ///
  /// Line width / color: the overlay line has SetWidth(float) and SetColor(Color),
  /// reachable by reflection; we call them on every renderUpdate while the setting is active.
  /// </summary>
  public static class MiningTowerLabelVanillaPatch
  {
    /// <summary>
    /// Instance members of any visibility, used for the overlay's list field and the per-tower data
    /// fields.
    /// </summary>
    private const BindingFlags IBF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // ---- portable reflection refs ----
    private static System.Type s_overlayType;
    /// <summary>
    /// Nested per-tower data type; every s_data* field below is read from instances of it.
    /// </summary>
    private static System.Type s_overlayDataType;
    private static FieldInfo s_overlayListField;       // instance field  Lyst<TowerOverlayData> m_overlayData
    private static FieldInfo s_dataTowerField;         // TowerOverlayData.Tower (Tower)
    private static FieldInfo s_dataLayoutEntityField;  // TowerOverlayData.LayoutEntity (LayoutEntity)
    private static FieldInfo s_dataPanelField;         // TowerOverlayData.Panel (Panel)
    private static FieldInfo s_dataLineField;          // TowerOverlayData.Line (Line, nullable)
    private static FieldInfo s_dataCentroidField;      // TowerOverlayData.Centroid (Vector3)
    private static FieldInfo s_dataAreaCenterField;    // TowerOverlayData.AreaCenterWorld (Vector3)
    private static MethodInfo s_addTowerMethod;        // void addTower(Tower tower)
    private static MethodInfo s_renderUpdateMethod;    // void renderUpdate()
    private static MethodInfo s_computeLabelPosMethod; // Vector3 computeLabelPosition(Tower tower, LayoutEntity entity, Vector3 centroid)
    private static MethodInfo s_isLabelAboveTowerMethod; // static bool isLabelAboveTower(Tower tower, LayoutEntity entity, Vector3 centroid)
    /// <summary>
    /// Count and indexer are reached by reflection because the list's closed generic type is only
    /// known at runtime, from the list field's type.
    /// </summary>
    private static PropertyInfo s_listCountProp;       // Lyst<T>.Count
    private static PropertyInfo s_listIndexerProp;     // Lyst<T>[index]

    // ---- texture/style state ----
    private static string s_modPath;
    /// <summary>
    /// Loaded at most once and kept for the process lifetime by DontDestroyOnLoad; s_labelStyleBg
    /// wraps it so every swapped icon reuses the same background.
    /// </summary>
    private static Texture2D s_labelTexture;
    private static StyleBackground s_labelStyleBg;

    // ---- tracking ----
    private static readonly HashSet<object> s_swapped = new HashSet<object>();
    /// <summary>
    /// Entries whose scale, line or height the render pass changed, with or without the swap.
    /// </summary>
    private static readonly HashSet<object> s_customized = new HashSet<object>();
    /// <summary>
    /// Pre-swap inline styles of the icon element, keyed by data object; an entry is written only
    /// when none exists, so a repeated swap never replaces the real original with our own values,
    /// and restore removes it.
    /// </summary>
    private static readonly Dictionary<object, StyleBackground>      s_originalBg     = new Dictionary<object, StyleBackground>();
    private static readonly Dictionary<object, StyleBackgroundSize>   s_originalBgSize  = new Dictionary<object, StyleBackgroundSize>();
    private static readonly Dictionary<object, StyleBackgroundPosition> s_originalBgPosX = new Dictionary<object, StyleBackgroundPosition>();
    /// <summary>
    /// Keyed by the icon's parent element rather than the data, because the padding change is made
    /// on the body container.
    /// </summary>
    private static readonly Dictionary<VisualElement, StyleLength>    s_originalPaddingLeft = new Dictionary<VisualElement, StyleLength>();
    /// <summary>
    /// Palette chosen by the line-color setting; RenderUpdatePostfix clamps the index into range
    /// before reading it.
    /// </summary>
    internal static readonly Color[] s_lineColors =
    {
      new Color(0.31f, 0.55f, 1f),   // cyan (vanilla)
      new Color(1f, 0.86f, 0.2f),    // yellow
      new Color(1f, 0.31f, 0.31f),   // red
      new Color(0.31f, 0.86f, 0.31f),// green
      new Color(1f, 1f, 1f),         // white
      new Color(1f, 0.65f, 0f),      // orange
      new Color(0.71f, 0.39f, 1f),   // purple
    };
    private static readonly Dictionary<object, StyleLength> s_originalIconWidth = new Dictionary<object, StyleLength>();

    /// <summary>
    /// True only after both Harmony patches were installed; both postfixes return immediately while
    /// it is false.
    /// </summary>
    public static bool IsHookActive { get; private set; }

    /// <summary>
    /// Folder that EnsureTexture searches for mininglabel.png; until it is set, no image swap can
    /// happen.
    /// </summary>
    public static void SetModPath(string path) { s_modPath = path; }

    /// <summary>
    /// Resolves every reflected member and installs the two postfixes; a missing required member or
    /// any exception returns early and leaves IsHookActive false.
    /// </summary>
    public static void ApplyPatches(Harmony harmony)
    {
      try
      {
        s_overlayType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Mine.TowerAreaStatusOverlay, Mafi.Unity", "Tweaks++ Mining Tower Labels (vanilla hook)");
        if (s_overlayType == null) return;

        s_overlayDataType = s_overlayType.GetNestedType("TowerOverlayData", BindingFlags.NonPublic | BindingFlags.Public);
        if (s_overlayDataType == null) return;

        s_overlayListField = s_overlayType.GetField("m_overlayData", IBF);
        s_dataTowerField = s_overlayDataType.GetField("Tower", IBF);
        s_dataLayoutEntityField = s_overlayDataType.GetField("LayoutEntity", IBF);
        s_dataPanelField = s_overlayDataType.GetField("Panel", IBF);
        s_dataLineField = s_overlayDataType.GetField("Line", IBF);
        s_dataCentroidField = s_overlayDataType.GetField("Centroid", IBF);
        s_dataAreaCenterField = s_overlayDataType.GetField("AreaCenterWorld", IBF);

        s_addTowerMethod = s_overlayType.GetMethod("addTower", BindingFlags.Instance | BindingFlags.NonPublic);
        s_renderUpdateMethod = s_overlayType.GetMethod("renderUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
        s_computeLabelPosMethod = s_overlayType.GetMethod("computeLabelPosition", BindingFlags.Instance | BindingFlags.NonPublic);
        s_isLabelAboveTowerMethod = s_overlayType.GetMethod("isLabelAboveTower", BindingFlags.NonPublic | BindingFlags.Static);

        // computeLabelPosition and isLabelAboveTower are not required here; AdjustAreaCenter
        // returns early when either is missing, so only the height offset is lost.
        if (s_overlayListField == null || s_dataPanelField == null || s_dataLineField == null ||
            s_dataAreaCenterField == null || s_addTowerMethod == null || s_renderUpdateMethod == null)
        {
          return;
        }

        // A C# indexer shows up in reflection as the property named Item.
        System.Type lystType = s_overlayListField.FieldType;
        s_listCountProp = lystType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
        s_listIndexerProp = lystType.GetProperty("Item", BindingFlags.Instance | BindingFlags.Public);
        if (s_listCountProp == null || s_listIndexerProp == null) return;

        harmony.Patch(s_addTowerMethod, prefix: null,
          postfix: new HarmonyMethod(typeof(MiningTowerLabelVanillaPatch).GetMethod(nameof(AddTowerPostfix), BindingFlags.Public | BindingFlags.Static)));
        harmony.Patch(s_renderUpdateMethod, prefix: null,
          postfix: new HarmonyMethod(typeof(MiningTowerLabelVanillaPatch).GetMethod(nameof(RenderUpdatePostfix), BindingFlags.Public | BindingFlags.Static)));
        // Set only after both Patch calls have returned without throwing.
        IsHookActive = true;
      }
      catch (System.Exception) { }
    }

    /// <summary>
    /// Lazily load mininglabel.png and build StyleBackground.
    /// </summary>
    private static bool EnsureTexture()
    {
      // Success is cached; a missing path or file is not, so later calls try again.
      if (s_labelTexture != null) return true;
      if (string.IsNullOrEmpty(s_modPath)) return false;
      try
      {
        string texPath = Path.Combine(s_modPath, "mininglabel.png");
        if (!File.Exists(texPath)) return false;
        // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
        // image's dimensions.
        var texture = new Texture2D(2, 2);
        // An image that does not decode is not cached, so later calls try again.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texPath))) return false;
        s_labelTexture = texture;
        Object.DontDestroyOnLoad(s_labelTexture);
        s_labelStyleBg = new StyleBackground(Background.FromTexture2D(s_labelTexture));
        return true;
      }
      catch (System.Exception) { return false; }
    }

    // ---------------- patching hook ----------------

    /// <summary>
    /// Postfix on TowerAreaStatusOverlay.addTower(Tower).
    /// Grabs the just-added TowerOverlayData and applies the label image swap when the labels are
    /// enabled and the FireSalesman mode is off. RenderUpdatePostfix re-applies every frame.
    /// </summary>
    public static void AddTowerPostfix(object __instance)
    {
      // The swap is applied here only when labels are enabled and FireSalesman mode is off; in
      // other states the render postfix handles the entry.
      if (!IsHookActive) return;
      if (!TweaksPPManager.MiningTowerLabelsEnabled) return;
      if (TweaksPPManager.MiningTowerLabelsFireSalesman) return;
      try
      {
        // Takes the list's last entry as the one for the tower just added.
        object data = GetLastOverlay(__instance);
        if (data == null) return;
        object tower = s_dataTowerField.GetValue(data);
        if (!IsMineTower(tower)) return;
        ApplyImageSwapToData(data);
      }
      catch (System.Exception) { }
    }

    /// <summary>
    /// Postfix on TowerAreaStatusOverlay.renderUpdate(). Reapplies customizations to every tracked
    /// data every frame (so panels that the factory recycled, or that got re-rendered, stay in sync).
    /// </summary>
    public static void RenderUpdatePostfix(object __instance)
    {
      // Settings are read once per pass and shared by every entry in the loop below.
      if (!IsHookActive) return;
      try
      {
        bool enabled = TweaksPPManager.MiningTowerLabelsEnabled;
        // The floors keep scale and width positive: a scale setting of 0 becomes 0.01 and a width
        // of 0 becomes 0.05.
        float scale = Mathf.Max(0.01f, TweaksPPManager.MiningTowerLabelsScale);
        float towerHeight = TweaksPPManager.MiningTowerLabelsTowerHeight;
        float areaHeight = TweaksPPManager.MiningTowerLabelsAreaHeight;
        float lineW = Mathf.Max(0.05f, TweaksPPManager.MiningTowerLabelsLineWidth);
        // An out-of-range index is clamped, so 9 selects index 6 (purple) and -1 selects index 0.
        int colorIdx = Mathf.Clamp(TweaksPPManager.MiningTowerLabelsLineColorIndex, 0, s_lineColors.Length - 1);
        Color lineCol = s_lineColors[colorIdx];
        // Distance-aware compensation: the panel scale is damped by the camera-to-area distance so
        // labels do not swing as much in size when zooming.
        float zoomDamping = Mathf.Clamp01(TweaksPPManager.MiningTowerLabelsZoomDamping);
        // A floor of 1 keeps the zoomStart / distance ratio positive.
        float zoomStart = Mathf.Max(1f, TweaksPPManager.MiningTowerLabelsZoomStart);

        object list = s_overlayListField.GetValue(__instance);
        if (list == null) return;
        int count = (int)s_listCountProp.GetValue(list);
        if (count == 0) return;

        // Grab the camera once per pass.
        UnityEngine.Camera camera = UnityEngine.Camera.main;
        // One argument array is reused for every indexer call instead of allocating one per entry.
        object[] indexArgs = new object[1];
        // With zero damping or no main camera, compensation is skipped and effScale stays equal to
        // scale.
        bool zoomActive = zoomDamping > 0f && camera != null;
        UnityEngine.Vector3 cameraPos = camera != null ? camera.transform.position : UnityEngine.Vector3.zero;

        for (int i = 0; i < count; i++)
        {
          indexArgs[0] = i;
          object data = s_listIndexerProp.GetValue(list, indexArgs);
          if (data == null) continue;
          object tower = s_dataTowerField.GetValue(data);
          if (!IsMineTower(tower)) continue;

          object panel = s_dataPanelField.GetValue(data);
          object line = s_dataLineField.GetValue(data);
          if (panel == null) continue;

          // When off, only revert what we touched.
          if (!enabled)
          {
            // Only entries this code changed are restored; untouched labels are left alone while
            // the setting is off.
            if (s_swapped.Contains(data) || s_customized.Contains(data)) RestoreCustomizations(__instance, data);
            continue;
          }

          // Reapply image swap each frame (cheap, idempotent; covers panel recycling by the factory).
          // In FireSalesman mode the image swap is reverted instead.
          if (TweaksPPManager.MiningTowerLabelsFireSalesman)
          {
            // Restoring also resets scale, line width and height, but the steps below reapply
            // those in the same pass, so only the image swap stays reverted in this mode.
            if (s_swapped.Contains(data)) RestoreCustomizations(__instance, data);
          }
          else if (!s_swapped.Contains(data)) ApplyImageSwapToData(data);
          s_customized.Add(data);

          // Reapply line width/color (cheap, in case the line is (re)created on render)
          TryCallLineSetWidth(line, lineW);
          TryCallLineSetColor(line, lineCol);

          // Auto-zoom compensation. Damping at 0 keeps the user's picked scale; at 1 the icon
          // screen-size is held fixed at the `zoomStart` distance.
          float effScale = scale;
          if (zoomActive)
          {
            // Example: zoomStart 100 with the camera 400 units away gives 100 / 400 = 0.25;
            // damping 0.5 gives Lerp(1, 0.25, 0.5) = 0.625, so a scale of 1.2 becomes 0.75. At 50
            // units the ratio 2 is clamped to 1, so labels are never enlarged beyond the picked
            // scale.
            UnityEngine.Vector3 areaCenter = (UnityEngine.Vector3)s_dataAreaCenterField.GetValue(data);
            float distance = UnityEngine.Vector3.Distance(cameraPos, areaCenter);
            float zoomCompensation = Mathf.Clamp(zoomStart / Mathf.Max(distance, 1f), 0.15f, 1f);
            effScale = scale * Mathf.Lerp(1f, zoomCompensation, zoomDamping);
          }

          // Scale: every frame (the tower might get re-positioned, scale should persist).
          ApplyPanelScale(panel, effScale);

          // Area height: adjust AreaCenterWorld that the world box reads each frame in renderUpdate.
          AdjustAreaCenter(__instance, data, towerHeight, areaHeight);
        }
      }
      catch (System.Exception) { }
    }

    // ---------------- core helpers ----------------

    private static object GetLastOverlay(object instance)
    {
      // Returns null for a null or empty list.
      object list = s_overlayListField.GetValue(instance);
      if (list == null) return null;
      int count = (int)s_listCountProp.GetValue(list);
      if (count == 0) return null;
      return s_listIndexerProp.GetValue(list, new object[] { count - 1 });
    }

    private static bool IsMineTower(object tower)
    {
      // A null tower returns false; matching is by simple type name along the base-type chain, so
      // types derived from MineTower also match.
      if (tower?.GetType() == null) return false;
      // Walk up the type tree looking for MineTower.
      for (System.Type t = tower.GetType(); t != null; t = t.BaseType)
        if (t.Name == "MineTower") return true;
      return false;
    }

    private static void ApplyImageSwapToData(object data)
    {
      // Already-swapped entries return at once, which keeps the per-frame calls from the render
      // postfix cheap.
      if (s_swapped.Contains(data)) return;
      // Without the texture nothing is changed and the entry is not marked, so the next frame
      // tries again.
      if (!EnsureTexture()) return;
      try
      {
        // The icon is the first child of the panel body's root; the rows that follow it are its
        // siblings.
        VisualElement icon = GetIconRoot(data);
        if (icon == null) return;

        // Snapshot the original inline styles so RestoreCustomizations can undo ours.
        if (!s_originalBg.ContainsKey(data))
          s_originalBg[data] = icon.style.backgroundImage;
        if (!s_originalBgSize.ContainsKey(data))
          s_originalBgSize[data] = icon.style.backgroundSize;
        if (!s_originalBgPosX.ContainsKey(data))
          s_originalBgPosX[data] = icon.style.backgroundPositionX;
        if (!s_originalIconWidth.ContainsKey(data))
          s_originalIconWidth[data] = icon.style.width;

        icon.style.backgroundImage = s_labelStyleBg;
        icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
        icon.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, 0f));
        // A fixed 70px width with flexShrink 0 stops the neighbouring rows from squeezing the
        // cover-sized image.
        icon.style.width = 70f;
        icon.style.flexShrink = 0f;

        VisualElement bodyParent = icon.parent;
        if (bodyParent != null)
        {
          // Only paddingLeft is saved; paddingTop and paddingBottom are later cleared back to
          // stylesheet values.
          if (!s_originalPaddingLeft.ContainsKey(bodyParent))
            s_originalPaddingLeft[bodyParent] = bodyParent.style.paddingLeft;
          bodyParent.style.paddingTop = 1f;
          bodyParent.style.paddingBottom = 1f;
          bodyParent.style.paddingLeft = 0f;
          ShrinkVehicleIcons(bodyParent);
          ShrinkLabelFonts(bodyParent);
        }

        // Marked only after every style write succeeded; if something throws, the entry stays
        // unmarked and is retried next frame, while snapshots already taken are kept and not
        // overwritten.
        s_swapped.Add(data);
      }
      catch (System.Exception) { }
    }

    /// <summary>
    /// Read back the pre-swap inline styles and revert. Also resets panel scale, line width and color, and area height to vanilla defaults.
    /// </summary>
    private static void RestoreCustomizations(object instance, object data)
    {
      // Called only for entries in s_swapped or s_customized; it undoes the swap and resets scale,
      // line width and color and label height.
      try
      {
        VisualElement icon = GetIconRoot(data);
        // Styles are reverted only when a snapshot exists; the scale, width and height resets
        // further down run either way.
        if (icon != null && s_originalBg.TryGetValue(data, out StyleBackground origBg))
        {
          icon.style.backgroundImage = origBg;
          if (s_originalBgSize.TryGetValue(data, out StyleBackgroundSize origBgSz))
            icon.style.backgroundSize = origBgSz;
          if (s_originalBgPosX.TryGetValue(data, out StyleBackgroundPosition origBgPx))
            icon.style.backgroundPositionX = origBgPx;
          if (s_originalIconWidth.TryGetValue(data, out StyleLength origIconW))
            icon.style.width = origIconW;
          // StyleKeyword.Null removes the inline value so the stylesheet value applies again.
          icon.style.flexShrink = StyleKeyword.Null;

          VisualElement bodyParent = icon.parent;
          if (bodyParent != null)
          {
            bodyParent.style.paddingTop = StyleKeyword.Null;
            bodyParent.style.paddingBottom = StyleKeyword.Null;
            if (s_originalPaddingLeft.TryGetValue(bodyParent, out StyleLength origPadLeft))
            {
              bodyParent.style.paddingLeft = origPadLeft;
              s_originalPaddingLeft.Remove(bodyParent);
            }
            else
            {
              bodyParent.style.paddingLeft = StyleKeyword.Null;
            }
            // Icon sizes and fonts were never saved, so they are cleared to stylesheet values
            // instead of restored.
            RestoreVehicleIcons(bodyParent);
            RestoreLabelFonts(bodyParent);
          }
        }

        // Snapshots are dropped so a later swap captures fresh originals.
        s_originalBg.Remove(data);
        s_originalBgSize.Remove(data);
        s_originalBgPosX.Remove(data);
        s_originalIconWidth.Remove(data);

        // Revert scale to vanilla: identity scale.
        object panel = s_dataPanelField.GetValue(data);
        if (panel != null)
        {
          VisualElement root = GetRoot(panel);
          if (root != null)
          {
            // Identity scale returns the panel to its unscaled size.
            root.style.scale = new StyleScale(new Scale(Vector3.one));
          }
        }

        // Revert line width and color to vanilla's 0.6 and cyan
        TryCallLineSetWidth(s_dataLineField.GetValue(data), 0.6f);
        TryCallLineSetColor(s_dataLineField.GetValue(data), s_lineColors[0]);

        // Revert area center offset
        AdjustAreaCenter(instance, data, 0f, 0f);
        // Unmarking lets the next enabled frame swap this entry again.
        s_swapped.Remove(data);
        s_customized.Remove(data);
      }
      catch (System.Exception) { }
    }

    // ---------------- UI Toolkit utilities ----------------

    private static VisualElement GetIconRoot(object data)
    {
      // Returns null at any missing link in the chain and when the body root has no children.
      object panel = s_dataPanelField.GetValue(data);
      if (panel == null) return null;
      // Panel.Body → BodyPanel, BodyPanel.RootElement → VisualElement, [0] = icon
      PropertyInfo bodyProp = WalkProp(panel.GetType(), "Body");
      if (bodyProp == null) return null;
      object body = bodyProp.GetValue(panel);
      if (body == null) return null;
      PropertyInfo rootProp = WalkProp(body.GetType(), "RootElement");
      if (rootProp == null) return null;
      VisualElement bodyRoot = rootProp.GetValue(body) as VisualElement;
      if (bodyRoot == null || bodyRoot.childCount < 1) return null;
      return bodyRoot[0];
    }

    /// <summary>
    /// Searching each level with DeclaredOnly while walking base types also finds non-public
    /// properties declared on base classes, which a single GetProperty on the derived type would
    /// not return.
    /// </summary>
    private static PropertyInfo WalkProp(System.Type t, string name)
    {
      for (; t != null; t = t.BaseType)
      {
        PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (p != null) return p;
      }
      return null;
    }

    private static VisualElement GetRoot(object panel)
    {
      // The panel must be non-null; each caller checks this before calling.
      PropertyInfo rootProp = WalkProp(panel.GetType(), "RootElement");
      return rootProp?.GetValue(panel) as VisualElement;
    }

    /// <summary>
    /// Shrinks every element with a background image in the rows after the icon to 13px.
    /// </summary>
    private static void ShrinkVehicleIcons(VisualElement bodyParent)
    {
      // Starts at index 1 so the swapped label icon itself keeps its 70px width.
      for (int i = 1; i < bodyParent.childCount; i++)
        ShrinkVehicleIconsRecursive(bodyParent[i]);
    }

    private static void ShrinkVehicleIconsRecursive(VisualElement element)
    {
      if (element == null) return;
      // resolvedStyle also catches images that come from stylesheets rather than inline styles;
      // elements without a background image keep their size.
      Background bg = element.resolvedStyle.backgroundImage;
      if (bg.texture != null || bg.sprite != null || bg.vectorImage != null || bg.renderTexture != null)
      {
        element.style.width = 13f;
        element.style.height = 13f;
        element.style.minWidth = 0f;
        element.style.minHeight = 0f;
      }
      for (int i = 0; i < element.childCount; i++)
        ShrinkVehicleIconsRecursive(element[i]);
    }

    /// <summary>
    /// Sets the font size of every text element in the rows after the icon to 11px.
    /// </summary>
    private static void ShrinkLabelFonts(VisualElement bodyParent)
    {
      // Index 0 is the label icon and has no text to resize.
      for (int i = 1; i < bodyParent.childCount; i++)
        ShrinkLabelFontsRecursive(bodyParent[i]);
    }

    private static void ShrinkLabelFontsRecursive(VisualElement element)
    {
      if (element == null) return;
      // Label derives from TextElement, so the TextElement test alone already covers both.
      if (element is Label || element is TextElement)
        element.style.fontSize = 11f;
      for (int i = 0; i < element.childCount; i++)
        ShrinkLabelFontsRecursive(element[i]);
    }

    private static void RestoreLabelFonts(VisualElement bodyParent)
    {
      // Mirrors ShrinkLabelFonts and also skips index 0.
      for (int i = 1; i < bodyParent.childCount; i++)
        RestoreLabelFontsRecursive(bodyParent[i]);
    }

    private static void RestoreLabelFontsRecursive(VisualElement element)
    {
      if (element == null) return;
      if (element is Label || element is TextElement)
        element.style.fontSize = StyleKeyword.Null;
      for (int i = 0; i < element.childCount; i++)
        RestoreLabelFontsRecursive(element[i]);
    }

    private static void RestoreVehicleIcons(VisualElement bodyParent)
    {
      for (int i = 1; i < bodyParent.childCount; i++)
        RestoreVehicleIconsRecursive(bodyParent[i]);
    }

    private static void RestoreVehicleIconsRecursive(VisualElement element)
    {
      if (element == null) return;
      // Sizes are cleared on every descendant, including ones ShrinkVehicleIconsRecursive did not
      // change.
      element.style.width = StyleKeyword.Null;
      element.style.height = StyleKeyword.Null;
      element.style.minWidth = StyleKeyword.Null;
      element.style.minHeight = StyleKeyword.Null;
      for (int i = 0; i < element.childCount; i++)
        RestoreVehicleIconsRecursive(element[i]);
    }

    /// <summary>
    /// Apply scale to panel's underlying root element. Vanilla OverlayPanel is a plain Panel,
    /// so the relevant transform must be applied via RootElement.style.scale.
    /// </summary>
    private static void ApplyPanelScale(object panel, float s)
    {
      try
      {
        VisualElement root = GetRoot(panel);
        if (root == null) return;
        // z stays 1 so only the on-screen width and height change.
        root.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
        // scale: specify origin so it grows from the center instead of the top-left.
        root.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(50), 0));
      }
      catch { }
    }

    private static void TryCallLineSetWidth(object line, float w)
    {
      if (line?.GetType() == null) return;
      // Looks up SetWidth(float) by exact signature on each call; the null-conditional skips lines
      // whose type lacks it.
      try { line.GetType().GetMethod("SetWidth", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(float) }, null)?.Invoke(line, new object[] { w }); }
      catch { }
    }

    private static void TryCallLineSetColor(object line, Color c)
    {
      if (line?.GetType() == null) return;
      // Same lookup pattern as TryCallLineSetWidth, for SetColor(Color).
      try { line.GetType().GetMethod("SetColor", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Color) }, null)?.Invoke(line, new object[] { c }); }
      catch { }
    }

    /// <summary>
    /// Adjust the world-space height of the area label by overriding TowerOverlayData.AreaCenterWorld each frame.
    /// The world-space renderer reads this same field every frame, so writing to it lifts the label.
    /// When the offset is 0 the vanilla position is restored.
    /// </summary>
    private static void AdjustAreaCenter(object instance, object data, float towerHeightOffset, float areaHeightOffset)
    {
      // Without both label-position methods the height is never changed.
      if (s_computeLabelPosMethod == null || s_isLabelAboveTowerMethod == null) return;
      try
      {
        object tower = s_dataTowerField.GetValue(data);
        object entity = s_dataLayoutEntityField.GetValue(data);
        object centroid = s_dataCentroidField.GetValue(data);
        if (tower == null || entity == null) return;

        // Recompute vanilla's label position, then add our offset.
        bool vanillaPlacesAbove = (bool)s_isLabelAboveTowerMethod.Invoke(null, new object[] { tower, entity, centroid });
        Vector3 vanillaPos = (Vector3)s_computeLabelPosMethod.Invoke(instance, new object[] { tower, entity, centroid });
        // Labels placed above the tower use the tower offset; all others use the area offset.
        float height = vanillaPlacesAbove ? towerHeightOffset : areaHeightOffset;
        Vector3 newPos = new Vector3(vanillaPos.x, vanillaPos.y + height, vanillaPos.z);
        s_dataAreaCenterField.SetValue(data, newPos);
      }
      catch (System.Exception) { }
    }
  }
}

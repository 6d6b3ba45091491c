/*
 * Lets HUD panels be dragged, scaled and hidden, and stores those choices in four text files in
 * one folder under the user's application-data directory. Enable loads saved positions and scales,
 * then starts a coroutine. The coroutine waits, finds HUD parts by reflection on the controller's
 * private fields, attaches a drag handler per key, and reapplies saved scale and visibility. It
 * runs the whole pass again later for parts that appear late. Every feature shares one string key
 * per element: _scalableElements maps it to the live element, _manipulators maps it to its drag
 * handler, and the saved dictionaries hold its persisted values. Setters change a dictionary,
 * restyle the element and rewrite the matching file at once.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Mafi.Unity.Ui.Hud;

namespace TweaksPP
{
	public class HudLayoutManager
	{
		/// <summary>
		/// All four paths share one folder; each Save method creates that folder before writing,
		/// and each Load method returns empty state when its file is missing.
		/// </summary>
		private static readonly string PositionsFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings", "hud_positions.txt");

		private static readonly string ScalesFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings", "hud_scales.txt");

		private static readonly string HiddenFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings", "hud_hidden.txt");

		private static readonly string NotifHeightsFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings", "hud_notif_heights.txt");

		/// <summary>
		/// SetElementHidden refuses to hide this key, ApplyAllSavedHidden skips it, and LoadHidden
		/// drops it from the file.
		/// </summary>
		private const string CalendarChild0HideKey = "calendar_child0";

		private readonly HudController _hudController;
		private bool _enabled;
		private bool _locked;

		/// <summary>
		/// Holds at most one handler per key, because AttachElement returns early when the key is
		/// already present.
		/// </summary>
		private readonly Dictionary<string, HudDragManipulator> _manipulators = new();
		/// <summary>
		/// Translation offsets per key, valid for the screen size held in
		/// _savedResWidth/_savedResHeight; filled from the file, from drag callbacks, or from an
		/// imported snapshot.
		/// </summary>
		private readonly Dictionary<string, Vector2> _savedPositions = new();
		/// <summary>
		/// Live element per key, used by the scale and hide setters; cleared and rebuilt on each
		/// discovery pass, with external registrations added back at the end.
		/// </summary>
		private readonly Dictionary<string, VisualElement> _scalableElements = new();
		/// <summary>
		/// Scale offsets in percent, giving a factor of 1 + percent/100: 25 gives 1.25 and -20
		/// gives 0.8. SetElementScale removes a key set to 0 instead of storing it.
		/// </summary>
		private readonly Dictionary<string, int> _savedScales = new();
		/// <summary>
		/// Background plates hidden by HideDiamondPlateBackground, kept so
		/// RestoreDiamondPlateBackground can show them again.
		/// </summary>
		private readonly List<VisualElement> _hiddenElements = new();
		/// <summary>
		/// Unhiding removes a key rather than storing false, so in practice only true values are
		/// kept.
		/// </summary>
		private readonly Dictionary<string, bool> _savedHidden = new();
		/// <summary>
		/// Keyed by the bare notification tab key, without the notifTab_ prefix; a missing entry
		/// means a height of 500 or a width of 440.
		/// </summary>
		private readonly Dictionary<string, int> _notifTabHeights = new();
		private readonly Dictionary<string, int> _notifTabWidths = new();
		/// <summary>
		/// Bare tab keys and labels, refilled by each DiscoverNotificationTabs call.
		/// </summary>
		private readonly List<(string key, string label)> _notifTabEntries = new();
		private readonly List<(string key, string label)> _discoveredElements = new();
		/// <summary>
		/// The middle status bar groups; their local scale depends on the status bar's own scale,
		/// so it is recomputed whenever the parent changes.
		/// </summary>
		private readonly List<string> _statusBarChildKeys = new();
		/// <summary>
		/// Survives discovery passes, so externally registered elements are put back after
		/// DiscoverScalableElements clears the shared maps.
		/// </summary>
		private readonly Dictionary<string, (string label, VisualElement element)> _externalHudRegistry = new();
		/// <summary>
		/// Screen size at which the saved positions were recorded; zero means unknown and turns off
		/// rescaling.
		/// </summary>
		private int _savedResWidth;
		private int _savedResHeight;

		public IReadOnlyList<(string key, string label)> DiscoveredElements => _discoveredElements;
		/// <summary>
		/// Set after the first discovery pass and never reset here.
		/// </summary>
		public bool ElementsDiscovered { get; private set; }
		private object _toolbarHudInstance;
		/// <summary>
		/// The background plate after RebindNotificationPlate has moved it under the notification
		/// buttons; null until then.
		/// </summary>
		private VisualElement _notifPlate;

		public HudLayoutManager(HudController hudController)
		{
			_hudController = hudController;
		}

		public void Enable(MonoBehaviour coroutineHost)
		{
			if (_enabled) return;
			_enabled = true;
			_locked = false;

			// Load positions and scales from disk
			LoadPositions();
			LoadScales();

			// The HUD elements may not exist yet, so attaching waits for a coroutine on the given
			// host; hidden state is loaded inside that coroutine, not here.
			coroutineHost.StartCoroutine(AttachDeferred());
		}

		/// <summary>
		/// Removes every drag handler and returns each element to its untranslated place. Saved
		/// positions stay in memory and on disk, so the next Enable restores them. Clearing
		/// _enabled also makes a pending AttachDeferred pass stop at its next check.
		/// </summary>
		public void Disable()
		{
			if (!_enabled) return;
			_enabled = false;
			_locked = false;

			foreach (var kvp in _manipulators)
			{
				kvp.Value.CancelDrag();
				kvp.Value.ResetTranslate();
				// Remove our manipulator
				var target = kvp.Value.target;
				if (target != null)
					target.RemoveManipulator(kvp.Value);
			}
			_manipulators.Clear();
			RestoreDiamondPlateBackground();
		}

		public void Lock()
		{
			if (!_enabled) return;
			// Existing handlers are locked here; handlers attached later read _locked in
			// AttachElement.
			_locked = true;
			foreach (var kvp in _manipulators)
				kvp.Value.SetLocked(true);
		}

		public void Unlock()
		{
			if (!_enabled) return;
			_locked = false;
			foreach (var kvp in _manipulators)
				kvp.Value.SetLocked(false);
		}

		/// <summary>
		/// Applies scales and hidden state without any dragging. It does nothing while the position
		/// editor is on, because AttachDeferred already applies scales on that path.
		/// </summary>
		public void EnableScaleOnly(MonoBehaviour coroutineHost)
		{
			if (!_enabled)
			{
				// Position editor is disabled — apply only scales
				LoadScales();
				// Discover and apply scales after game is fully loaded
				coroutineHost.StartCoroutine(ApplyScaleDeferred());
			}
		}

		/// <summary>
		/// A percent of 0 clears the override and drops it from the file; any other value becomes
		/// the factor 1 + percent/100. The whole scales file is rewritten after every call.
		/// </summary>
		public void SetElementScale(string key, int percent)
		{
			if (percent == 0)
				_savedScales.Remove(key);
			else
				_savedScales[key] = percent;

			// Status bar: apply scale directly + reapply all children
			if (key == "m_statusBar")
			{
				if (_scalableElements.TryGetValue(key, out var statusBar) && statusBar != null)
				{
					if (percent == 0)
						statusBar.style.scale = new StyleScale(StyleKeyword.Null);
					else
					{
						// For example, 50 gives a factor of 1.5 on both axes.
						float s = 1f + (percent / 100f);
						statusBar.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
					}
				}
				// Reapply status bar children since their positions change
				foreach (var childKey in _statusBarChildKeys)
					ApplyStatusBarChildScale(childKey);
			}
			// Status bar children: handled by ApplyStatusBarChildScale below
			else if (key.StartsWith("statusBar_"))
			{
				// Only this one group is recomputed, against the status bar's current saved
				// percent.
				ApplyStatusBarChildScale(key);
			}
			// Other elements: apply scale to the element
			else
			{
				if (_scalableElements.TryGetValue(key, out var elem) && elem != null)
				{
					float scale = 1f + (percent / 100f);
					elem.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
				}
			}
			SaveScales();
		}

		/// <summary>
		/// Sets a middle status bar group's local scale so that its on-screen size equals its own
		/// saved factor. Elements inside the bar already inherit the bar's scale, so the child
		/// factor is divided by the parent factor. With the parent at 50 (1.5) and the child at 20
		/// (1.2), the child gets 0.8 locally and 1.5 × 0.8 = 1.2 on screen. With the parent at 50
		/// and the child at 0, the child gets 0.667 and stays at normal size. A group that has been
		/// dragged out of the bar uses its own factor directly.
		/// </summary>
		private void ApplyStatusBarChildScale(string childKey)
		{
			if (!_scalableElements.TryGetValue(childKey, out var child) || child == null) return;

			int parentPct = _savedScales.TryGetValue("m_statusBar", out var p) ? p : 0;
			int childPct = _savedScales.TryGetValue(childKey, out var c) ? c : 0;

			// A reparented child is not affected by the parent scale
			bool isReparented = _manipulators.TryGetValue(childKey, out var manipulator) && manipulator.IsReparented;

			// When both are 0 the inline style is cleared instead of writing 1, so stylesheet
			// rules apply again.
			if (parentPct == 0 && childPct == 0)
			{
				child.style.scale = new StyleScale(StyleKeyword.Null);
				return;
			}

			float parentS = 1f + (parentPct / 100f);
			float childS = 1f + (childPct / 100f);

			// Inside the parent: divide out the parent scale
			// Reparented: use the child scale as is
			float visual = isReparented ? childS : (childS / parentS);
			child.style.scale = new StyleScale(new Scale(new Vector2(visual, visual)));
		}

		/// <summary>
		/// Returns 0 for keys with no override, the same value as the cleared state.
		/// </summary>
		public int GetElementScale(string key)
		{
			return _savedScales.TryGetValue(key, out var v) ? v : 0;
		}

		/// <summary>
		/// Clears the inline scale on every known element, status bar groups included, and deletes
		/// the file; a failed delete is ignored.
		/// </summary>
		public void ResetAllScales()
		{
			foreach (var kvp in _scalableElements)
			{
				if (kvp.Value != null)
					kvp.Value.style.scale = new StyleScale(StyleKeyword.Null);
			}
			_savedScales.Clear();
			try { if (File.Exists(ScalesFile)) File.Delete(ScalesFile); } catch (Exception) { }
		}

		/// <summary>
		/// The status bar is hidden through visibility, so it keeps its layout slot. Other elements
		/// use display none, which takes them out of layout.
		/// </summary>
		public void SetElementHidden(string key, bool hidden)
		{
			// Never hide calendar child 0
			if (key == CalendarChild0HideKey && hidden) return;

			if (hidden)
				_savedHidden[key] = true;
			else
				_savedHidden.Remove(key);

			if (key == "m_statusBar")
			{
				// Hide the main status bar container
				if (_scalableElements.TryGetValue(key, out var statusBar) && statusBar != null)
				{
					// Visibility is inherited in UI Toolkit, so the bar's groups are set to
					// Visible explicitly to stay on screen while the bar is hidden. On unhide,
					// both the bar and its groups go back to inherited.
					statusBar.style.visibility = hidden ? Visibility.Hidden : StyleKeyword.Null;
					// Keep status bar children visible
					foreach (var kvp in _scalableElements)
						if (kvp.Key.StartsWith("statusBar_") && kvp.Value != null)
							kvp.Value.style.visibility = hidden ? Visibility.Visible : StyleKeyword.Null;
				}
			}
			else
			{
				// Normal element — use display none
				if (_scalableElements.TryGetValue(key, out var elem) && elem != null)
					elem.style.display = hidden ? DisplayStyle.None : StyleKeyword.Null;
			}
			SaveHidden();
		}

		public bool IsElementHidden(string key)
		{
			return _savedHidden.TryGetValue(key, out var h) && h;
		}

		/// <summary>
		/// Clears inline display and visibility on every known element and deletes the hidden file.
		/// </summary>
		public void ResetAllVisibility()
		{
			foreach (var kvp in _scalableElements)
			{
				if (kvp.Value != null)
				{
					kvp.Value.style.display = StyleKeyword.Null;
					kvp.Value.style.visibility = StyleKeyword.Null;
				}
			}
			_savedHidden.Clear();
			try { if (File.Exists(HiddenFile)) File.Delete(HiddenFile); } catch (Exception) { }
		}

		/// <summary>
		/// Returns true only when the element resolves to display none and this class has not
		/// hidden it, so the two causes can be told apart.
		/// </summary>
		public bool IsElementGameHidden(string key)
		{
			// Check if the game has this element hidden (toggled off via its own code)
			// Exclude elements we've hidden via our own ApplySavedHidden()
			if (_scalableElements.TryGetValue(key, out var elem) && elem != null)
			{
				return elem.resolvedStyle.display == DisplayStyle.None && !IsElementHidden(key);
			}
			return false;
		}

		// ================================================================
		//  External HUD element registration (Mods & Plugins category)
		// ================================================================

		/// <summary>
		/// Returns true if the given key is an externally-registered HUD element.
		/// </summary>
		public bool IsExternalHudElement(string key)
		{
			return !string.IsNullOrEmpty(key) && _externalHudRegistry.ContainsKey(key);
		}

		/// <summary>
		/// Register an external HUD element (typically called by another mod that has
		/// its own HUD VisualElements). Registration is idempotent — re-registering the
		/// same key with a new element simply replaces the existing one.
		/// </summary>
		public void RegisterExternalHudElement(string key, string label, VisualElement element)
		{
			if (string.IsNullOrEmpty(key) || element == null) return;
			try
			{
				// Registration first updates the registry, so a later discovery pass keeps this
				// element even if the steps below fail.
				_externalHudRegistry[key] = (label, element);
				// Load saved positions / scales / visibility now in case nothing was
				// loaded yet, so those persisted values are reapplied below.
				if (_savedPositions.Count == 0) LoadPositions();
				// LoadPositions sets the recorded screen size from the file, so this rescale
				// brings freshly loaded positions to the current screen. When positions were
				// already in memory, it acts only if the screen changed since the last rescale.
				ApplyResolutionRescale();
				if (_savedScales.Count == 0) LoadScales();
				if (_savedHidden.Count == 0) LoadHidden();

				// Toggle/slider/hide maps — always overwrite so re-registration picks up new element
				if (_scalableElements.ContainsKey(key))
				{
					// Replacing the element keeps the key's single entry in _discoveredElements;
					// only a new key adds a list entry.
					_scalableElements[key] = element;
				}
				else
				{
					_scalableElements[key] = element;
					_discoveredElements.Add((key, label));
				}

				// Drag manipulator — a new element for the key takes it over from the old one
				if (_enabled && _manipulators.TryGetValue(key, out var old) && old.target != element)
				{
					// The old handler is detached so the next check finds the key free and
					// attaches a fresh handler to the new element; while disabled, no handler is
					// made at all.
					DetachManipulator(key);
				}
				if (_enabled && !_manipulators.ContainsKey(key))
				{
					AttachElement(element, key);
				}

				// Restore any saved styling
				if (_savedScales.TryGetValue(key, out var sp))
				{
					// Integer percent divided by a float gives a fraction, so 30 becomes a factor
					// of 1.3.
					float s = 1f + sp / 100f;
					element.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
				}
				if (_savedHidden.TryGetValue(key, out var hidden) && hidden)
				{
					element.style.display = DisplayStyle.None;
				}
				// The translation applies only when a handler exists; while disabled, the saved
				// position waits in memory until AttachElement applies it.
				if (_savedPositions.TryGetValue(key, out var pos)
					&& _manipulators.TryGetValue(key, out var m))
				{
					m.SetTranslate(pos);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Unregister a previously-registered external HUD element. Clears its drag
		/// manipulator and removes it from per-element scale/hide maps.
		/// </summary>
		public void UnregisterExternalHudElement(string key)
		{
			// Saved scale, position and hidden entries for the key are kept, so a later
			// registration under the same key restores them.
			if (string.IsNullOrEmpty(key)) return;
			try
			{
				_externalHudRegistry.Remove(key);

				DetachManipulator(key);
				_scalableElements.Remove(key);
				// Walking backwards lets RemoveAt run without skipping the next entry.
				for (int i = _discoveredElements.Count - 1; i >= 0; i--)
					if (_discoveredElements[i].key == key) _discoveredElements.RemoveAt(i);
			}
			catch (Exception) { }
		}

		/// <summary>Cancel the drag of the key's manipulator and take it off its element.</summary>
		private void DetachManipulator(string key)
		{
			if (_manipulators.TryGetValue(key, out var manipulator))
			{
				// Cancelling first ends any drag in progress before the handler leaves its
				// element.
				manipulator.CancelDrag();
				// Remove our manipulator from this target
				var target = manipulator.target;
				if (target != null)
					target.RemoveManipulator(manipulator);
				_manipulators.Remove(key);
			}
		}

		/// <summary>
		/// Clears the translation on attached elements and deletes the positions file; saved scales
		/// and visibility are untouched.
		/// </summary>
		public void ResetAllPositions()
		{
			foreach (var kvp in _manipulators)
				kvp.Value.ResetTranslate();
			_savedPositions.Clear();
			try { if (File.Exists(PositionsFile)) File.Delete(PositionsFile); } catch (Exception) { }
		}

		/// <summary>
		/// Scales saved offsets by the ratio of new to old size. Going from 1920×1080 to 2560×1440
		/// gives 1.333 on both axes, so (300, -90) becomes (400, -120). Only keys with an attached
		/// handler are rescaled. A zero or negative old size makes the call do nothing.
		/// </summary>
		public void OnResolutionChanged(int oldWidth, int oldHeight, int newWidth, int newHeight)
		{
			if (oldWidth <= 0 || oldHeight <= 0) return;
			float scaleX = (float)newWidth / oldWidth;
			float scaleY = (float)newHeight / oldHeight;
			foreach (var kvp in _manipulators)
			{
				if (!_savedPositions.TryGetValue(kvp.Key, out var pos)) continue;
				var scaled = new Vector2(pos.x * scaleX, pos.y * scaleY);
				_savedPositions[kvp.Key] = scaled;
				kvp.Value.SetTranslate(scaled);
			}
			_savedResWidth = newWidth;
			_savedResHeight = newHeight;
			SavePositions();
		}

		/// <summary>
		/// Waits three seconds for the HUD, then discovers elements, applies scales, reloads and
		/// applies hidden state, and sets the pinned column count; no attach calls are made on this
		/// path.
		/// </summary>
		private IEnumerator ApplyScaleDeferred()
		{
			// Wait for HUD to fully load its elements
			yield return new WaitForSeconds(3.0f);

			var flags = BindingFlags.Instance | BindingFlags.NonPublic;

			// Discover scalable elements
			DiscoverScalableElements(flags);

			// Apply saved scales
			ApplyAllSavedScales();

			// Apply saved visibility
			LoadHidden();
			ApplyAllSavedHidden();

			// Force Pinned to single column
			ForcePinnedSingleColumn(flags);
		}

		// Counts Enable calls: a pass left over from an earlier switch-on stops.
		private int _attachRun;

		private IEnumerator AttachDeferred()
		{
			// Each start takes a new number. If run 1 is sleeping while Disable and Enable start
			// run 2, run 1 sees _attachRun == 2 when it wakes and exits.
			int run = ++_attachRun;
			// Initial attach after a short delay
			yield return new WaitForSeconds(3.0f);

			if (!_enabled || run != _attachRun) yield break;

			var flags = BindingFlags.Instance | BindingFlags.NonPublic;

			// Rescale saved positions if resolution changed since last save
			ApplyResolutionRescale();

			// Attaching comes before discovery. Discovery clears the shared maps but not
			// _manipulators, and AttachElement skips keys that already have a handler.
			AttachCalendarChildren(flags);
			AttachPinnedProducts(flags);
			AttachHudField("m_priceDisplaysContainer", flags);
			AttachHudField("m_notificationsButtons", flags);
			AttachStatusBarSubSections(flags);
			AttachToolbarFromVisualTree();
			AttachNotificationTabs(flags);
			ApplyHudBackgrounds(flags);

			// Discover scalable elements
			DiscoverScalableElements(flags);

			// Apply saved scales
			ApplyAllSavedScales();

			// Apply saved visibility
			LoadHidden();
			// LoadHidden rereads the file on each pass, so the hidden state on disk replaces the
			// in-memory map before it is applied.
			ApplyAllSavedHidden();

			// Force Pinned to single column
			ForcePinnedSingleColumn(flags);

			// Second pass for elements that appear later
			yield return new WaitForSeconds(5f);
			// The second pass repeats every step after five more seconds. Each step skips or
			// overwrites what the first pass did, so mostly elements that appeared late change.
			if (!_enabled || run != _attachRun) yield break;

			AttachCalendarChildren(flags);
			AttachPinnedProducts(flags);
			AttachHudField("m_priceDisplaysContainer", flags);
			AttachHudField("m_notificationsButtons", flags);
			AttachStatusBarSubSections(flags);
			AttachToolbarFromVisualTree();
			AttachNotificationTabs(flags);
			ApplyHudBackgrounds(flags);

			// Re-discover scalable elements (find new ones)
			DiscoverScalableElements(flags);

			// Re-apply saved scales
			ApplyAllSavedScales();

			// Re-apply saved visibility
			LoadHidden();
			ApplyAllSavedHidden();

			// Force Pinned to single column (second pass)
			ForcePinnedSingleColumn(flags);
		}

		/// <summary>
		/// Rebuilds the key-to-element maps from scratch, so elements the HUD has dropped
		/// disappear; the call order sets the order of _discoveredElements. External entries come
		/// last and get a handler only while enabled and only if they have none.
		/// </summary>
		private void DiscoverScalableElements(BindingFlags flags)
		{
			_scalableElements.Clear();
			_discoveredElements.Clear();
			_statusBarChildKeys.Clear();

			DiscoverCalendarElements(flags);
			DiscoverDirectElement("m_topLeftContainer", "Top Left Panel", flags);
			DiscoverStatusBarElements(flags);
			DiscoverDirectElement("m_notificationsButtons", "Notifications/Research", flags);
			DiscoverPinnedProductsElement(flags);
			DiscoverToolbarElement(flags);
			DiscoverNotificationTabs(flags);

			// External registrations
			foreach (var kvp in _externalHudRegistry)
			{
				_scalableElements[kvp.Key] = kvp.Value.element;
				_discoveredElements.Add((kvp.Key, kvp.Value.label));
				if (_enabled && !_manipulators.ContainsKey(kvp.Key))
					AttachElement(kvp.Value.element, kvp.Key);
			}

			ElementsDiscovered = true;
		}

		/// <summary>
		/// Keys calendar children by position among the children that have a root element:
		/// calendar_child0, calendar_child1 and so on. Child 0 is scalable but not listed. List
		/// labels are the index plus one, so calendar_child1 is shown as "Calendar 2". With no
		/// children, the whole calendar becomes a single entry.
		/// </summary>
		private void DiscoverCalendarElements(BindingFlags flags)
		{
			try
			{
				var calField = typeof(HudController).GetField("m_calendarControls", flags);
				if (calField == null) return;
				var cal = calField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (cal?.RootElement == null) return;

				int i = 0;
				foreach (var child in cal.AllChildren)
				{
					if (child.RootElement == null) continue;
					string key = $"calendar_child{i}";
					_scalableElements[key] = child.RootElement;
					if (i > 0)
						_discoveredElements.Add((key, $"Calendar {i + 1}"));
					i++;
				}

				if (i == 0)
				{
					_scalableElements["m_calendarControls"] = cal.RootElement;
					_discoveredElements.Add(("m_calendarControls", "Calendar"));
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Splits the status bar into groups by column. A column with at least two cards that have
		/// content gives one key per card (statusBar_col{g}_panel{idx}); any other column gives
		/// statusBar_col{g}. Empty columns still advance g, so the keys match the ones
		/// AttachStatusBarSubSections builds.
		/// </summary>
		private void DiscoverStatusBarElements(BindingFlags flags)
		{
			try
			{
				var statusBarField = typeof(HudController).GetField("m_statusBar", flags);
				if (statusBarField == null) return;
				var statusBarComp = statusBarField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (statusBarComp?.RootElement == null) return;

				// Collect status bar sub-groups
				var groups = new List<(string key, VisualElement element)>();
				int g = 0;

				foreach (var col in statusBarComp.AllChildren)
				{
					int count = 0;
					foreach (var child in col.AllChildren) count++;
					if (count == 0) { g++; continue; } // empty column

					// The same rule as AttachStatusBarSubSections, so both use the same keys
					if (CountRealGroups(col) >= 2)
					{
						// Multi-element column — each element is a separate group
						int idx = 0;
						foreach (var card in col.AllChildren)
						{
							int subCount = 0;
							foreach (var sub in card.AllChildren) subCount++;
							// Empty cards and cards without a root still advance idx, keeping
							// indices aligned with the attach pass, which numbers every card.
							if (card.RootElement == null || subCount == 0) { idx++; continue; }
							groups.Add(($"statusBar_col{g}_panel{idx}", card.RootElement));
							idx++;
						}
					}
					else
					{
						// Single-element column — the column itself is the group
						if (col.RootElement != null)
							groups.Add(($"statusBar_col{g}", col.RootElement));
					}
					g++;
				}

				// Parent container
				_scalableElements["m_statusBar"] = statusBarComp.RootElement;
				_discoveredElements.Add(("m_statusBar", "Main Stats"));

				// Sub-groups as children
				string[] groupNames = { "Electricity", "Unity/Population Growth", "Computing", "Ships" };
				// Only the middle groups become separate entries; the first and last stay part of
				// the main bar. With six groups, indices 1 to 4 get the four names in order. With
				// seven, the fifth middle group is labelled "Status Bar 5".
				if (groups.Count >= 2) // only if real sub-sections exist
				{
					int nameIdx = 0;
					for (int i = 1; i < groups.Count - 1; i++) // skip first and last
					{
						string name = nameIdx < groupNames.Length ? groupNames[nameIdx] : $"Status Bar {nameIdx + 1}";
						_scalableElements[groups[i].key] = groups[i].element;
						_statusBarChildKeys.Add(groups[i].key);
						_discoveredElements.Add((groups[i].key, name));
						nameIdx++;
					}
				}

			}
			catch (Exception) { }
		}

		/// <summary>
		/// Registers a controller field's component root under the field name itself, the same key
		/// AttachHudField uses.
		/// </summary>
		private void DiscoverDirectElement(string fieldName, string label, BindingFlags flags)
		{
			try
			{
				var field = typeof(HudController).GetField(fieldName, flags);
				if (field == null) return;
				var comp = field.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (comp?.RootElement == null) return;
				_scalableElements[fieldName] = comp.RootElement;
				_discoveredElements.Add((fieldName, label));
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Only the first child of the pinned container is used, under one fixed key; if that child
		/// has no root, nothing is registered.
		/// </summary>
		private void DiscoverPinnedProductsElement(BindingFlags flags)
		{
			try
			{
				var field = typeof(HudController).GetField("m_pinnedProductsContainer", flags);
				if (field == null) return;
				var comp = field.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (comp == null) return;
				foreach (var child in comp.AllChildren)
				{
					if (child.RootElement == null) break;
					_scalableElements["pinnedProducts"] = child.RootElement;
					_discoveredElements.Add(("pinnedProducts", "Pinned Products"));
					break;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Must be set before discovery for the toolbar to be found; the object is only read
		/// through reflection.
		/// </summary>
		public void SetToolbarHudInstance(object toolbarHud)
		{
			_toolbarHudInstance = toolbarHud;
		}

		/// <summary>
		/// Starts from the primary tool button row and walks up its parents until one has a
		/// resolved absolute position and a left of 0. That ancestor is registered as "toolbar".
		/// The resolved values depend on a finished layout, which the deferred passes wait for.
		/// </summary>
		private void DiscoverToolbarElement(BindingFlags flags)
		{
			try
			{
				// Find the parent VisualElement of the primary tool buttons row
				if (_toolbarHudInstance == null) return;

				var t = _toolbarHudInstance.GetType();
				var field = t.GetField("m_primaryToolButtonsRow",
					BindingFlags.NonPublic | BindingFlags.Instance);
				if (field == null) return;
				var row = field.GetValue(_toolbarHudInstance);
				if (row == null) return;

				// Get the UiComponent's RootElement
				var rootProp = row.GetType().GetProperty("RootElement",
					BindingFlags.Public | BindingFlags.Instance);
				var rowRoot = rootProp?.GetValue(row) as VisualElement;
				if (rowRoot == null) return;

				// Walk up from the button row to find the toolbar container:
				// the first ancestor that is position:absolute at left 0
				var current = rowRoot.parent;
				while (current != null)
				{
					if (current.resolvedStyle.position == Position.Absolute &&
						current.resolvedStyle.left == 0)
					{
						_scalableElements["toolbar"] = current;
						_discoveredElements.Add(("toolbar", "Shortcuts"));
						AttachElement(current, "toolbar");
						return;
					}
					current = current.parent;
				}
			}
			catch (Exception) { }
		}

		private UnityEngine.UIElements.VisualElement GetNotificationTabsColumn(BindingFlags flags)
		{
			var field = typeof(HudController).GetField("m_notificationsHud", flags);
			if (field == null) return null;
			var notificationsHud = field.GetValue(_hudController);
			if (notificationsHud == null) return null;
			var tabsColumnField = notificationsHud.GetType().GetField("m_tabsColumn", BindingFlags.NonPublic | BindingFlags.Instance);
			if (tabsColumnField == null) return null;
			var tabsColumn = tabsColumnField.GetValue(notificationsHud);
			return tabsColumn?.GetType().GetProperty("RootElement", BindingFlags.Public | BindingFlags.Instance)?.GetValue(tabsColumn) as UnityEngine.UIElements.VisualElement;
		}

		/// <summary>
		/// Reapplies width and minimum height to every tab from the saved values, using 440 and 500
		/// when a value is missing.
		/// </summary>
		private void ApplyNotifTabHeights(BindingFlags flags)
		{
			try
			{
				foreach (var tab in GetAllNotificationTabs(flags))
				{
					int height = _notifTabHeights.TryGetValue(tab.key, out var h) ? h : 500;
					int width = _notifTabWidths.TryGetValue(tab.key, out var w) ? w : 440;
					tab.el.style.width = width;
					// Use minHeight instead of height to avoid crushing content when
					// the height is smaller
					tab.el.style.minHeight = height;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Matches substrings case-insensitively, in this order, so a key containing both "Goal"
		/// and "Message" becomes "Goals". Otherwise it strips "Hud", "Tab" and "Notif"
		/// case-sensitively: "NotifLogTab" gives "Log".
		/// </summary>
		private static string GetNotifTabLabel(string tabKey)
		{
			if (tabKey.IndexOf("Alert", StringComparison.OrdinalIgnoreCase) >= 0) return "Alerts";
			if (tabKey.IndexOf("Goal", StringComparison.OrdinalIgnoreCase) >= 0) return "Goals";
			if (tabKey.IndexOf("Message", StringComparison.OrdinalIgnoreCase) >= 0) return "Messages";
			if (tabKey.IndexOf("Research", StringComparison.OrdinalIgnoreCase) >= 0) return "Research";
			return tabKey.Replace("Hud", "").Replace("Tab", "").Replace("Notif", "");
		}

		public void UpdateNotificationPanelHeight()
		{
			// The tab list is read again by reflection on every call.
			var flags = BindingFlags.Instance | BindingFlags.NonPublic;
			ApplyNotifTabHeights(flags);
		}

		public IReadOnlyList<(string key, string label)> GetNotifTabEntries()
		{
			return _notifTabEntries;
		}

		public int GetNotifTabHeight(string key)
		{
			return _notifTabHeights.TryGetValue(key, out var h) ? h : 500;
		}

		public int GetNotifTabWidth(string key)
		{
			return _notifTabWidths.TryGetValue(key, out var w) ? w : 440;
		}

		public void SetNotifTabHeight(string key, int height)
		{
			// Each change rewrites the whole sizes file and restyles every tab at once.
			_notifTabHeights[key] = height;
			SaveNotifHeights();
			UpdateNotificationPanelHeight();
		}

		public void SetNotifTabWidth(string key, int width)
		{
			_notifTabWidths[key] = width;
			SaveNotifHeights();
			UpdateNotificationPanelHeight();
		}

		/// <summary>
		/// Writes one key=height,width line per tab. Tabs with only a width are written with height
		/// 500, which reads back as the same default.
		/// </summary>
		private void SaveNotifHeights()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(NotifHeightsFile));
				var lines = new List<string>();
				foreach (var kvp in _notifTabHeights)
				{
					int w = _notifTabWidths.TryGetValue(kvp.Key, out var wv) ? wv : 440;
					lines.Add($"{kvp.Key}={kvp.Value},{w}");
				}
				// Save widths for tabs without height overrides
				foreach (var kvp in _notifTabWidths)
				{
					if (!_notifTabHeights.ContainsKey(kvp.Key))
						lines.Add($"{kvp.Key}=500,{kvp.Value}");
				}
				File.WriteAllLines(NotifHeightsFile, lines.ToArray());
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Each line must split on '=' into exactly two parts. Height and width parse
		/// independently, so "Alerts=600" sets only the height and "Alerts=x,300" sets only the
		/// width. Bad lines are skipped, and an I/O error keeps whatever was parsed before it.
		/// </summary>
		private void LoadNotifHeights()
		{
			_notifTabHeights.Clear();
			_notifTabWidths.Clear();
			try
			{
				if (!File.Exists(NotifHeightsFile)) return;
				foreach (var line in File.ReadAllLines(NotifHeightsFile))
				{
					var parts = line.Split('=');
					if (parts.Length == 2)
					{
						var nameKey = parts[0].Trim();
						var vals = parts[1].Trim().Split(',');
						if (vals.Length >= 1 && int.TryParse(vals[0].Trim(), out int h))
							_notifTabHeights[nameKey] = h;
						if (vals.Length >= 2 && int.TryParse(vals[1].Trim(), out int w))
							_notifTabWidths[nameKey] = w;
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Reloads sizes from disk on every pass, sizes each tab, and attaches a handler under
		/// "notifTab_" plus the tab key; the size maps use the bare tab key.
		/// </summary>
		private void AttachNotificationTabs(BindingFlags flags)
		{
			try
			{
				LoadNotifHeights();
				foreach (var tab in GetAllNotificationTabs(flags))
				{
					int height = _notifTabHeights.TryGetValue(tab.key, out var h) ? h : 500;
					int width = _notifTabWidths.TryGetValue(tab.key, out var w) ? w : 440;
					tab.el.style.width = width;
					tab.el.style.minHeight = height;
					string manipKey = "notifTab_" + tab.key;
					AttachElement(tab.el, manipKey);
				}
			}
			catch (Exception) { }
		}

		private void DiscoverNotificationTabs(BindingFlags flags)
		{
			try
			{
				// Sizes load only when none are in memory, so values set this session are not
				// overwritten here.
				if (_notifTabHeights.Count == 0) LoadNotifHeights();
				var tabs = GetAllNotificationTabs(flags);
				_notifTabEntries.Clear();
				foreach (var tab in tabs)
				{
					string key = "notifTab_" + tab.key;
					_scalableElements[key] = tab.el;
					_discoveredElements.Add((key, tab.label));
					_notifTabEntries.Add((tab.key, tab.label));
					int height = _notifTabHeights.TryGetValue(tab.key, out var h) ? h : 500;
					int width = _notifTabWidths.TryGetValue(tab.key, out var w) ? w : 440;
					tab.el.style.width = width;
					tab.el.style.minHeight = height;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Reads the notification HUD's tab collection by reflection, returning each tab's key,
		/// label and root element. Tabs missing a key or a root are skipped, and any missing field
		/// yields an empty list.
		/// </summary>
		private List<(string key, string label, VisualElement el)> GetAllNotificationTabs(BindingFlags flags)
		{
			var tabs = new List<(string, string, VisualElement)>();
			var field = typeof(HudController).GetField("m_notificationsHud", flags);
			if (field == null) return tabs;
			var hud = field.GetValue(_hudController);
			if (hud == null) return tabs;

			// Get m_allTabs collection
			var tabsField = hud.GetType().GetField("m_allTabs", BindingFlags.NonPublic | BindingFlags.Instance);
			if (tabsField == null) return tabs;
			var allTabs = tabsField.GetValue(hud) as System.Collections.IEnumerable;
			if (allTabs == null) return tabs;

			foreach (var tab in allTabs)
			{
				var t = tab.GetType();

				// Get m_tabKey from base class
				FieldInfo keyField = null;
				var current = t;
				// GetField with NonPublic does not return private fields declared on base classes,
				// so each type in the chain is checked with DeclaredOnly until the field is found.
				while (current != null && keyField == null)
				{
					keyField = current.GetField("m_tabKey", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
					current = current.BaseType;
				}
				string key = keyField?.GetValue(tab) as string ?? "";
				if (string.IsNullOrEmpty(key)) continue;

				// Get RootElement
				var rootProp = t.GetProperty("RootElement", BindingFlags.Public | BindingFlags.Instance);
				var rootEl = rootProp?.GetValue(tab) as VisualElement;
				if (rootEl == null) continue;

				string label = GetNotifTabLabel(key);
				tabs.Add((key, label, rootEl));
			}
			return tabs;
		}

		/// <summary>
		/// Changes only the first pinned child that has a products column: it calls that column's
		/// SetColumns with 1 and stops. With the setting off, the column count is left as it is.
		/// </summary>
		private void ForcePinnedSingleColumn(BindingFlags flags)
		{
			if (!TweaksPPManager.PinnedSingleColumnEnabled) return;
			try
			{
				var pinnedField = typeof(HudController).GetField("m_pinnedProductsContainer", flags);
				if (pinnedField == null) return;
				var container = pinnedField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (container == null) return;

				foreach (var child in container.AllChildren)
				{
					if (child == null) continue;
					var colField = child.GetType().GetField("m_productsColumn",
						BindingFlags.NonPublic | BindingFlags.Instance);
					if (colField == null) continue;
					var colObj = colField.GetValue(child);
					if (colObj == null) continue;
					var setColsMethod = colObj.GetType().GetMethod("SetColumns",
						BindingFlags.Public | BindingFlags.Instance);
					if (setColsMethod == null) break;
					setColsMethod.Invoke(colObj, new object[] { 1 });
					break;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Keys outside the status bar go first, so the bar's own factor is set before its groups
		/// divide by it. Group scales are applied only for keys listed in _statusBarChildKeys.
		/// </summary>
		private void ApplyAllSavedScales()
		{
			foreach (var kvp in _savedScales)
			{
				// Skip status bar children — handled by ApplyStatusBarChildScale
				if (kvp.Key.StartsWith("statusBar_")) continue;
				if (_scalableElements.TryGetValue(kvp.Key, out var elem) && elem != null)
				{
					float scale = 1f + (kvp.Value / 100f);
					elem.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
				}
			}
			// Now handle status bar children (after parent scale is applied)
			foreach (var childKey in _statusBarChildKeys)
				ApplyStatusBarChildScale(childKey);
		}

		/// <summary>
		/// Mirrors SetElementHidden for each saved true entry. It only hides and never unhides, so
		/// callers clear styles first when needed, as ImportLayoutSnapshot does.
		/// </summary>
		private void ApplyAllSavedHidden()
		{
			foreach (var kvp in _savedHidden)
			{
				if (!kvp.Value || kvp.Key == CalendarChild0HideKey) continue;

				if (kvp.Key == "m_statusBar")
				{
					if (_scalableElements.TryGetValue(kvp.Key, out var statusBar) && statusBar != null)
					{
						statusBar.style.visibility = Visibility.Hidden;
						foreach (var child in _scalableElements)
							if (child.Key.StartsWith("statusBar_") && child.Value != null)
								child.Value.style.visibility = Visibility.Visible;
					}
				}
				else
				{
					if (_scalableElements.TryGetValue(kvp.Key, out var elem) && elem != null)
						elem.style.display = DisplayStyle.None;
				}
			}
		}

		/// <summary>
		/// Overwrites the file with one key=percent line per override; an empty map writes an empty
		/// file.
		/// </summary>
		private void SaveScales()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(ScalesFile));
				var lines = new List<string>();
				foreach (var kvp in _savedScales)
					lines.Add($"{kvp.Key}={kvp.Value}");
				File.WriteAllLines(ScalesFile, lines.ToArray());
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A plate is any direct child of the top-left container with a child carrying the class
		/// "window" or "windowShadow". Each match is hidden with display none and recorded.
		/// </summary>
		private void HideDiamondPlateBackground(BindingFlags flags)
		{
			try
			{
				var field = typeof(HudController).GetField("m_topLeftContainer", flags);
				if (field == null) return;
				var comp = field.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (comp?.RootElement == null) return;

				foreach (var child in comp.RootElement.Children())
				{
					bool hasWindow = false;
					foreach (var grandchild in child.Children())
					{
						foreach (var cls in grandchild.GetClasses())
						{
							if (cls == "windowShadow" || cls == "window")
							{
								hasWindow = true;
								break;
							}
						}
						if (hasWindow) break;
					}
					if (hasWindow)
					{
						_hiddenElements.Add(child);
						child.style.display = DisplayStyle.None;
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Clears the inline display on every recorded plate and forgets them.
		/// </summary>
		private void RestoreDiamondPlateBackground()
		{
			foreach (var el in _hiddenElements)
			{
				if (el != null)
					el.style.display = StyleKeyword.Null;
			}
			_hiddenElements.Clear();
		}

		/// <summary>
		/// With backgrounds off, it hides the moved plate if there is one, otherwise it hides the
		/// plates in place. With backgrounds on, it shows the moved plate, or restores the hidden
		/// plates and then moves one under the notification buttons.
		/// </summary>
		private void ApplyHudBackgrounds(BindingFlags flags)
		{
			if (!TweaksPPManager.HudBackgroundsEnabled)
			{
				if (_notifPlate != null)
					_notifPlate.style.display = DisplayStyle.None;
				else
					HideDiamondPlateBackground(flags);
				return;
			}

			if (_notifPlate != null)
			{
				_notifPlate.style.display = StyleKeyword.Null;
			}
			else
			{
				RestoreDiamondPlateBackground();
				RebindNotificationPlate(flags);
			}
		}

		public void RefreshNotificationBackground()
		{
			ApplyHudBackgrounds(BindingFlags.Instance | BindingFlags.NonPublic);
		}

		/// <summary>
		/// Builds a text snapshot with the sections [POS], [SCALE], [HIDDEN], [NOTIF] and [ANCHOR],
		/// using the same line formats as the files, except that positions carry no screen size.
		/// Anchor data comes from HudDragManipulator and is split into lines.
		/// </summary>
		public string ExportLayoutSnapshot()
		{
			var lines = new List<string>();
			// Positions
			lines.Add("[POS]");
			foreach (var kvp in _savedPositions)
				lines.Add($"{kvp.Key}={kvp.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture)},{kvp.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
			// Scales
			lines.Add("[SCALE]");
			foreach (var kvp in _savedScales)
				lines.Add($"{kvp.Key}={kvp.Value}");
			// Hidden
			lines.Add("[HIDDEN]");
			foreach (var kvp in _savedHidden)
				if (kvp.Value) lines.Add(kvp.Key);
			// Notifications
			lines.Add("[NOTIF]");
			foreach (var kvp in _notifTabHeights)
			{
				int w = _notifTabWidths.TryGetValue(kvp.Key, out var wv) ? wv : 440;
				lines.Add($"{kvp.Key}={kvp.Value},{w}");
			}
			foreach (var kvp in _notifTabWidths)
				if (!_notifTabHeights.ContainsKey(kvp.Key))
					lines.Add($"{kvp.Key}=500,{kvp.Value}");
			// Anchor state
			lines.Add("[ANCHOR]");
			string anchorData = HudDragManipulator.ExportAnchorState();
			if (!string.IsNullOrEmpty(anchorData))
				lines.AddRange(anchorData.Split('\n'));

			return string.Join("\n", lines);
		}

		/// <summary>
		/// Replaces all state from a snapshot, writes every file, then restyles. Lines before any
		/// section header are ignored. Keys under [POS], [SCALE] and [NOTIF] need eq above 0, so a
		/// line starting with '=' is skipped. Under [HIDDEN], every non-empty line is taken as a
		/// key.
		/// </summary>
		public void ImportLayoutSnapshot(string data)
		{
			if (string.IsNullOrEmpty(data)) return;

			// Clear existing state
			_savedPositions.Clear();
			_savedScales.Clear();
			_savedHidden.Clear();
			_notifTabHeights.Clear();
			_notifTabWidths.Clear();

			// Parse sections
			var lines = data.Split('\n');
			string section = "";
			var anchorLines = new List<string>();
			foreach (var rawLine in lines)
			{
				// Stripping a trailing '\r' lets text with CRLF line endings parse.
				var line = rawLine.TrimEnd('\r');
				if (line.Length == 0) continue;
				if (line == "[POS]" || line == "[SCALE]" || line == "[HIDDEN]" || line == "[NOTIF]" || line == "[ANCHOR]")
				{ section = line; continue; }
				if (section == "[ANCHOR]") { anchorLines.Add(line); continue; }

				int eq = line.IndexOf('=');
				if (section == "[POS]" && eq > 0)
				{
					var parts = line.Substring(eq + 1).Split(',');
					if (parts.Length == 2 &&
						float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out float x) &&
						float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out float y))
						_savedPositions[line.Substring(0, eq)] = new Vector2(x, y);
				}
				else if (section == "[SCALE]" && eq > 0)
				{
					if (int.TryParse(line.Substring(eq + 1), out int v))
						_savedScales[line.Substring(0, eq)] = v;
				}
				else if (section == "[HIDDEN]")
				{
					_savedHidden[line] = true;
				}
				else if (section == "[NOTIF]" && eq > 0)
				{
					var vals = line.Substring(eq + 1).Split(',');
					var nameKey = line.Substring(0, eq);
					if (vals.Length >= 1 && int.TryParse(vals[0].Trim(), out int h))
						_notifTabHeights[nameKey] = h;
					if (vals.Length >= 2 && int.TryParse(vals[1].Trim(), out int w))
						_notifTabWidths[nameKey] = w;
				}
			}

			// Persist and apply
			SavePositions();
			// SavePositions above writes the current screen size, so the imported offsets are
			// stored as belonging to this screen.
			SaveScales();
			SaveHidden();
			SaveNotifHeights();

			// Restore anchor state
			HudDragManipulator.ImportAnchorState(string.Join("\n", anchorLines));

			// Apply translations
			foreach (var kvp in _manipulators)
			{
				// Keys missing from the snapshot return to zero offset.
				if (_savedPositions.TryGetValue(kvp.Key, out var pos))
					kvp.Value.SetTranslate(pos);
				else
					kvp.Value.ResetTranslate();
			}

			// Apply scales and visibility
			foreach (var kvp in _scalableElements)
			{
				if (kvp.Value != null)
				{
					// Inline styles are cleared first because the apply methods only add
					// overrides.
					kvp.Value.style.scale = new StyleScale(StyleKeyword.Null);
					kvp.Value.style.display = StyleKeyword.Null;
					kvp.Value.style.visibility = StyleKeyword.Null;
				}
			}
			ApplyAllSavedScales();
			ApplyAllSavedHidden();

			// Apply notification heights
			var flagsNotif = BindingFlags.Instance | BindingFlags.NonPublic;
			ApplyNotifTabHeights(flagsNotif);

			// Force notification rebind
			ApplyHudBackgrounds(flagsNotif);
		}

		/// <summary>
		/// Moves the top-left background plate under the notification buttons and sizes it to span
		/// the buttons and the research panel. Returns early while a previously moved plate is
		/// still in the tree.
		/// </summary>
		private void RebindNotificationPlate(BindingFlags flags)
		{
			if (_notifPlate != null && _notifPlate.parent != null) return;

			try
			{
				var tlField = typeof(HudController).GetField("m_topLeftContainer", flags);
				var tlComp = tlField?.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				var notifField = typeof(HudController).GetField("m_notificationsButtons", flags);
				var notifComp = notifField?.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				var rField = typeof(HudController).GetField("m_researchPanel", flags);
				var rComp = rField?.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;

				if (tlComp?.RootElement == null || notifComp?.RootElement == null) return;

				float bw = notifComp.RootElement.worldBound.width;
				// A width under 20 is treated as not yet measured, so fixed fallbacks are used:
				// 170 for the buttons and 230 for the research panel.
				if (bw < 20) bw = 170f;
				float rw = rComp?.RootElement != null ? rComp.RootElement.worldBound.width : 0f;
				if (rComp?.RootElement != null && rw < 20) rw = 230f;

				// The research panel is moved into the button container, 8 units to the right of
				// the buttons, so the plate behind the container covers both.
				if (rComp?.RootElement != null && rComp.RootElement.parent != notifComp.RootElement)
				{
					rComp.RootElement.RemoveFromHierarchy();
					rComp.RootElement.style.position = Position.Absolute;
					rComp.RootElement.style.left = bw + 8f;
					rComp.RootElement.style.top = 0;
					notifComp.RootElement.Add(rComp.RootElement);
				}

				VisualElement plate = null;
				foreach (var child in tlComp.RootElement.Children())
				{
					bool hasWindow = false;
					foreach (var grandchild in child.Children())
					{
						foreach (var cls in grandchild.GetClasses())
						{
							if (cls == "windowShadow" || cls == "window") { hasWindow = true; break; }
						}
						if (hasWindow) break;
					}
					if (hasWindow) { plate = child; break; }
				}

				if (plate == null) return;

				plate.RemoveFromHierarchy();
				plate.style.position = Position.Absolute;
				plate.style.left = -8f;
				plate.style.top = -4f;
				plate.style.bottom = -8f;
				plate.style.right = new StyleLength(StyleKeyword.Auto);
				// The width covers the buttons, the gap and 85% of the research panel, plus 5%.
				// With the fallbacks, (170 + 8 + 230 × 0.85) × 1.05 = 392.175.
				plate.style.width = (bw + 8f + rw * 0.85f) * 1.05f;
				// Ignoring picking lets clicks pass through the plate to the buttons.
				plate.pickingMode = PickingMode.Ignore;
				// Visible overflow keeps the plate's negative offsets from being clipped.
				notifComp.RootElement.style.overflow = Overflow.Visible;
				// Index 0 draws the plate before its siblings, that is, behind them.
				notifComp.RootElement.Insert(0, plate);
				_notifPlate = plate;
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Attaches a handler to a controller field's component root, keyed by the field name; a
		/// null root is ignored by AttachElement.
		/// </summary>
		private void AttachHudField(string fieldName, BindingFlags flags)
		{
			try
			{
				var field = typeof(HudController).GetField(fieldName, flags);
				if (field == null) return;
				var comp = field.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (comp == null) return;
				AttachElement(comp.RootElement, fieldName);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Keys every child by position, including children without a root, which AttachElement
		/// skips; a child at a given index gets the same key as in discovery only when all earlier
		/// children have roots.
		/// </summary>
		private void AttachCalendarChildren(BindingFlags flags)
		{
			try
			{
				var calField = typeof(HudController).GetField("m_calendarControls", flags);
				if (calField == null) return;
				var cal = calField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (cal == null) return;

				int i = 0;
				foreach (var child in cal.AllChildren)
				{
					string key = $"calendar_child{i}";
					AttachElement(child.RootElement, key);
					i++;
				}

				if (i == 0)
					AttachElement(cal.RootElement, "m_calendarControls");
			}
			catch (Exception) { }
		}

		private void AttachPinnedProducts(BindingFlags flags)
		{
			try
			{
				var pinnedField = typeof(HudController).GetField("m_pinnedProductsContainer", flags);
				if (pinnedField == null) return;
				var container = pinnedField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (container == null) return;

				foreach (var child in container.AllChildren)
				{
					// Only the first child is attached, matching the single key used in discovery.
					AttachElement(child.RootElement, "pinnedProducts");
					break;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Uses the same column split as discovery through CountRealGroups, but attaches to every
		/// card in a multi-group column. With no columns, the whole bar gets one handler under
		/// "m_statusBar".
		/// </summary>
		private void AttachStatusBarSubSections(BindingFlags flags)
		{
			try
			{
				var statusBarField = typeof(HudController).GetField("m_statusBar", flags);
				if (statusBarField == null) return;
				var statusBar = statusBarField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
				if (statusBar == null) return;

				int i = 0;
				foreach (var col in statusBar.AllChildren)
				{
					int subChildCount = 0;
					foreach (var sub in col.AllChildren) subChildCount++;

					if (subChildCount > 0)
					{
						if (CountRealGroups(col) >= 2)
						{
							int cardIdx = 0;
							foreach (var card in col.AllChildren)
							{
								string key = $"statusBar_col{i}_panel{cardIdx}";
								AttachElement(card.RootElement, key);
								cardIdx++;
							}
							i++;
							continue;
						}
					}
					string standaloneKey = $"statusBar_col{i}";
					AttachElement(col.RootElement, standaloneKey);
					i++;
				}

				if (i == 0)
					AttachElement(statusBar.RootElement, "m_statusBar");
			}
			catch (Exception) { }
		}

		/// <summary>Real sub-groups of a status bar column: children that have children of their own.</summary>
		private static int CountRealGroups(Mafi.Unity.UiToolkit.Component.UiComponent column)
		{
			// Counts cards that have any child: a column whose cards have 3, 0 and 2 children
			// counts 2.
			return column.AllChildren.Count(card => card.AllChildren.Any());
		}

		/// <summary>
		/// First looks for a toolbar component by field name, then scans the visual tree for an
		/// element whose class contains "toolbar" or "Toolbar" and whose layout is larger than 200
		/// wide and 30 high.
		/// </summary>
		private void AttachToolbarFromVisualTree()
		{
			try
			{
				// Try to find toolbar from any field that contains "toolbar" or "toolbox"
				var flags = BindingFlags.Instance | BindingFlags.NonPublic;
				var fields = typeof(HudController).GetFields(flags);
				foreach (var field in fields)
				{
					if (!typeof(Mafi.Unity.UiToolkit.Component.UiComponent).IsAssignableFrom(field.FieldType))
						continue;
					// Lowercasing makes the name test case-insensitive.
					var name = field.Name.ToLower();
					if (name.Contains("toolbar") || name.Contains("toolbox"))
					{
						var comp = field.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
						if (comp != null)
						{
							AttachElement(comp.RootElement, "toolbar");
							return;
						}
					}
				}

				// Fallback: search visual tree for toolbar elements
				// Try m_context first, then fall back to calendarControls' panel
				var ctxField = typeof(HudController).GetField("m_context", flags);
				if (ctxField == null) return;
				var ctx = ctxField.GetValue(_hudController);
				if (ctx == null) return;

				var rootProp = ctx.GetType().GetProperty("RootElement",
					BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				VisualElement root = null;
				if (rootProp != null)
					root = rootProp.GetValue(ctx) as VisualElement;

				if (root == null)
				{
					var calField = typeof(HudController).GetField("m_calendarControls", flags);
					if (calField != null)
					{
						var calComp = calField.GetValue(_hudController) as Mafi.Unity.UiToolkit.Component.UiComponent;
						if (calComp?.RootElement?.panel != null)
							root = calComp.RootElement.panel.visualTree;
					}
				}

				if (root == null) return;

				root.Query<VisualElement>().ForEach(el =>
				{
					// ForEach cannot stop early, so this check turns the remaining callbacks into
					// no-ops once the key has a handler.
					if (_manipulators.ContainsKey("toolbar")) return;
					var cls = el.GetClasses();
					foreach (var c in cls)
					{
						if (c.Contains("toolbar") || c.Contains("Toolbar"))
						{
							var h = el.layout.height;
							var w = el.layout.width;
							if (h > 30 && w > 200)
							{
								AttachElement(el, "toolbar");
								return;
							}
						}
					}
				});
			}
			catch (Exception) { }
		}

		/// <summary>
		/// The only place handlers are created. Null elements, keys that already have a handler,
		/// and "toolbar" are skipped. A new handler takes the current lock state and any saved
		/// offset.
		/// </summary>
		private void AttachElement(VisualElement element, string key)
		{
			if (element == null) return;
			if (_manipulators.ContainsKey(key)) return;
			if (key == "toolbar") return; // toolbar is non-movable

			var manipulator = new HudDragManipulator(element, key, OnPositionChanged);
			if (_locked)
				manipulator.SetLocked(true);
			element.AddManipulator(manipulator);
			_manipulators[key] = manipulator;

			if (_savedPositions.TryGetValue(key, out var pos))
				manipulator.SetTranslate(pos);
		}

		private void OnPositionChanged(string key, Vector2 position)
		{
			// Every drag result passed back by a handler rewrites the whole positions file.
			_savedPositions[key] = position;
			SavePositions();
		}

		/// <summary>
		/// The first two lines record the current screen size for LoadPositions and
		/// ApplyResolutionRescale. Coordinates use the invariant culture so the decimal separator
		/// is always '.'.
		/// </summary>
		private void SavePositions()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(PositionsFile));
				var lines = new List<string>();
				lines.Add($"screenWidth={Screen.width}");
				lines.Add($"screenHeight={Screen.height}");
				foreach (var kvp in _savedPositions)
					lines.Add($"{kvp.Key}={kvp.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture)},{kvp.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
				File.WriteAllLines(PositionsFile, lines.ToArray());
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Scales in-memory positions from the recorded size to the current screen without saving,
		/// then records the current size, so a second call changes nothing.
		/// </summary>
		private void ApplyResolutionRescale()
		{
			if (_savedResWidth <= 0 || _savedResHeight <= 0) return;
			if (_savedResWidth == Screen.width && _savedResHeight == Screen.height) return;
			float scaleX = (float)Screen.width / _savedResWidth;
			float scaleY = (float)Screen.height / _savedResHeight;
			var keys = new List<string>(_savedPositions.Keys);
			foreach (var key in keys)
			{
				var pos = _savedPositions[key];
				_savedPositions[key] = new Vector2(pos.x * scaleX, pos.y * scaleY);
			}
			// Update saved resolution to current
			_savedResWidth = Screen.width;
			_savedResHeight = Screen.height;
		}

		/// <summary>
		/// A file without the size lines leaves the recorded size at 0, which turns off rescaling.
		/// Lines containing more than one '=' are skipped.
		/// </summary>
		private void LoadPositions()
		{
			_savedPositions.Clear();
			try
			{
				if (!File.Exists(PositionsFile)) return;
				var lines = File.ReadAllLines(PositionsFile);
				int sw = 0, sh = 0;
				foreach (var line in lines)
				{
					var parts = line.Split('=');
					if (parts.Length == 2)
					{
						var key = parts[0].Trim();
						var val = parts[1].Trim();
						if (key == "screenWidth") { int.TryParse(val, out sw); continue; }
						if (key == "screenHeight") { int.TryParse(val, out sh); continue; }
						var coords = val.Split(',');
						if (coords.Length == 2 &&
							float.TryParse(coords[0], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out float x) &&
							float.TryParse(coords[1], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out float y))
							_savedPositions[key] = new Vector2(x, y);
					}
				}
				_savedResWidth = sw;
				_savedResHeight = sh;
			}
			catch (Exception) { }
		}

		private void LoadScales()
		{
			_savedScales.Clear();
			try
			{
				if (!File.Exists(ScalesFile)) return;
				foreach (var line in File.ReadAllLines(ScalesFile))
				{
					var parts = line.Split('=');
					// Only lines of the form key=integer are kept; anything else is skipped.
					if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int v))
						_savedScales[parts[0].Trim()] = v;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Writes only keys marked true; empty state deletes the file instead of leaving an empty
		/// one.
		/// </summary>
		private void SaveHidden()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(HiddenFile));
				var lines = new List<string>();
				foreach (var kvp in _savedHidden)
					if (kvp.Value) lines.Add(kvp.Key);
				if (lines.Count > 0)
					File.WriteAllLines(HiddenFile, lines.ToArray());
				else if (File.Exists(HiddenFile))
					File.Delete(HiddenFile);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Rebuilds the hidden map from disk. A stored calendar_child0 entry is dropped, and the
		/// file is then rewritten without it.
		/// </summary>
		private void LoadHidden()
		{
			_savedHidden.Clear();
			try
			{
				if (!File.Exists(HiddenFile)) return;
				var lines = File.ReadAllLines(HiddenFile);
				bool deprecatedCalendarChildOneFound = false;
				foreach (var line in lines)
				{
					var trimmed = line.Trim();
					if (trimmed.Length == 0) continue;
					if (trimmed == CalendarChild0HideKey)
						deprecatedCalendarChildOneFound = true;
					else
						_savedHidden[trimmed] = true;
				}

				if (deprecatedCalendarChildOneFound)
				{
					// Migrate away from the deprecated first-calendar-child hide setting.
					SaveHidden();
				}
			}
			catch (Exception) { }
		}
	}
}

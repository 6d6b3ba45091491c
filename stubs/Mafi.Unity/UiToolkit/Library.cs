// Stand-in for the host game (not the game's code): UiToolkit library components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    /// <summary>A length in pixels (or auto).</summary>
    public partial struct Px
    {
        public static readonly Px Auto = new Px(0f) { IsAuto = true };
        public readonly float Value;
        public bool IsAuto { get; private set; }

        public Px(float value) { Value = value; IsAuto = false; }

        public StyleLength ToStyle() => IsAuto ? new StyleLength(StyleKeyword.Auto) : new StyleLength(Value);
    }

    public static partial class PxExtensions
    {
        public static Px px(this int value) => new Px(value);
        public static Px pt(this int value) => new Px(value);
    }

    /// <summary>Button style.</summary>
    public partial class Button
    {
        public static readonly Button General = new Button("General");
        public static readonly Button Header = new Button("Header");
        public readonly string Name;
        private Button(string name) { Name = name; }
    }

    public partial class Row : UiComponent
    {
        private readonly List<Action<UiComponent>> m_childStyles = new List<Action<UiComponent>>();

        public Row() : this(new Px(0f)) { }

        public Row(Px gap)
        {
            Gap = gap;
            RootElement.style.flexDirection = FlexDirection.Row;
        }

        public Px Gap { get; }

        /// <summary>Adds a style applied to every child, present and future.</summary>
        public Row Add(Action<UiComponent> childStyle)
        {
            m_childStyles.Add(childStyle);
            foreach (UiComponent c in AllChildren) childStyle(c);
            return this;
        }

        protected override void OnChildAdded(UiComponent child)
        {
            foreach (Action<UiComponent> s in m_childStyles) s(child);
        }
    }

    public partial class Column : UiComponent
    {
        public Column() : this(new Px(0f)) { }

        public Column(Px gap)
        {
            Gap = gap;
            RootElement.style.flexDirection = FlexDirection.Column;
        }

        public Px Gap { get; }
    }

    public partial class ScrollColumn : Column
    {
        public ScrollColumn()
        {
            RootElement.style.overflow = Overflow.Hidden;
        }
    }

    public partial class Panel : Column
    {
        public Panel(bool withBorder = true) { }

        public Panel BodyGap(Px gap)
        {
            RootElement.style.paddingTop = gap.ToStyle();
            return this;
        }
    }

    public partial class PanelWithHeader : Panel
    {
        private readonly Row m_header = new Row();
        private readonly Label m_title = new Label(default);
        private readonly Column m_body = new Column();

        public PanelWithHeader() : base(true)
        {
            m_header.Add(m_title);
            Add(m_header);
            Add(m_body);
        }

        public Column Body => m_body;

        public PanelWithHeader Title(LocStrFormatted title)
        {
            m_title.Value(title);
            return this;
        }

        public PanelWithHeader BodyAdd(params UiComponent[] children)
        {
            foreach (UiComponent c in children) m_body.Add(c);
            return this;
        }
    }

    public partial class Label : UiComponent
    {
        public Label(LocStrFormatted text) : base(new UnityEngine.UIElements.Label())
        {
            Value(text);
        }

        public UnityEngine.UIElements.Label TextElement => (UnityEngine.UIElements.Label)RootElement;
        public string Text => TextElement.text;

        public Label Value(LocStrFormatted text)
        {
            TextElement.text = text.Value ?? "";
            return this;
        }

        public Label Color(ColorRgba color)
        {
            RootElement.style.color = new StyleColor(new UnityEngine.Color(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f));
            return this;
        }

        public Label FontBold()
        {
            RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            return this;
        }
    }

    /// <summary>A label for numbers or short values.</summary>
    public partial class Display : Label
    {
        public Display() : base(default) { }
    }

    /// <summary>Base of the clickable components: a ClickEvent on the root element calls the action.</summary>
    public abstract partial class ButtonBase : UiComponent
    {
        private Action? m_onClick;

        protected ButtonBase(Action? onClick)
        {
            m_onClick = onClick;
            RootElement.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Click(); });
        }

        public bool IsEnabled => RootElement.enabledInHierarchy;

        public void SetEnabled(bool enabled) { RootElement.SetEnabled(enabled); }

        public void OnClick(Action onClick) { m_onClick = onClick; }

        protected virtual void Click()
        {
            if (IsEnabled) m_onClick?.Invoke();
        }
    }

    public partial class ButtonText : ButtonBase
    {
        private readonly Label m_label;

        public ButtonText(Button style, LocStrFormatted text, Action? onClick = null) : base(onClick)
        {
            Style = style;
            m_label = new Label(text);
            Add(m_label);
        }

        public Button Style { get; }
        public string Text => m_label.Text;
        public bool IsCompactForInspectorHeader { get; private set; }
        /// <summary>Pending inline confirmation (set by AttachConfirmationInline, shown on click).</summary>
        public bool IsConfirming { get; private set; }

        private LocStrFormatted? m_confirmLabel;
        private Func<LocStrFormatted>? m_confirmMessage;
        private Action? m_onConfirm;
        private ButtonText? m_confirmButton;
        private Label? m_confirmText;

        public ButtonText Value(LocStrFormatted text)
        {
            m_label.Value(text);
            return this;
        }

        public ButtonText CompactForInspectorHeader()
        {
            IsCompactForInspectorHeader = true;
            RootElement.style.height = new StyleLength(24f);
            return this;
        }

        /// <summary>A click shows the message and a confirm button inline; the confirm button calls onConfirm.</summary>
        public ButtonText AttachConfirmationInline(LocStrFormatted confirmLabel, Func<LocStrFormatted> message, Action onConfirm)
        {
            m_confirmLabel = confirmLabel;
            m_confirmMessage = message;
            m_onConfirm = onConfirm;
            return this;
        }

        protected override void Click()
        {
            base.Click();
            if (!IsEnabled || m_onConfirm == null) return;
            if (IsConfirming) { hideConfirmation(); return; }
            IsConfirming = true;
            m_confirmText = new Label(m_confirmMessage!());
            m_confirmButton = new ButtonText(Button.General, m_confirmLabel!.Value, () =>
            {
                hideConfirmation();
                m_onConfirm();
            });
            Add(m_confirmText);
            Add(m_confirmButton);
        }

        private void hideConfirmation()
        {
            IsConfirming = false;
            if (m_confirmText != null) Remove(m_confirmText);
            if (m_confirmButton != null) Remove(m_confirmButton);
            m_confirmText = null;
            m_confirmButton = null;
        }
    }

    public partial class ButtonIconGlow : ButtonBase
    {
        public ButtonIconGlow(string iconAssetPath, Action? onClick = null) : base(onClick)
        {
            Icon = new Icon(iconAssetPath);
            Add(Icon);
        }

        public Icon Icon { get; }
    }

    public partial class Icon : UiComponent
    {
        public Icon(string iconAssetPath)
        {
            AssetPath = iconAssetPath;
        }

        public string AssetPath { get; }
    }

    /// <summary>A check box: a click flips the value and calls the change handlers.</summary>
    public partial class Toggle : UiComponent
    {
        private bool m_value;
        private Action<bool>? m_onValueChanged;

        public Toggle(bool value = false)
        {
            m_value = value;
            RootElement.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); flip(); });
        }

        public bool IsOn => m_value;

        /// <summary>Sets the value without calling the change handler.</summary>
        public Toggle Value(bool value)
        {
            m_value = value;
            return this;
        }

        public Toggle OnValueChanged(Action<bool> onValueChanged)
        {
            m_onValueChanged += onValueChanged;
            return this;
        }

        private void flip()
        {
            if (!RootElement.enabledInHierarchy) return;
            m_value = !m_value;
            m_onValueChanged?.Invoke(m_value);
        }
    }

    public partial class TextField : UiComponent
    {
        private readonly TextElement m_field;

        public TextField() : base(new TextElement())
        {
            m_field = (TextElement)RootElement;
            m_field.focusable = true;
        }

        public LocStrFormatted PlaceholderText { get; private set; }

        public TextField Placeholder(LocStrFormatted text)
        {
            PlaceholderText = text;
            return this;
        }

        public TextField Text(string text)
        {
            m_field.text = text ?? "";
            return this;
        }

        public string GetText() => m_field.text ?? "";
    }

    /// <summary>Tabs: a strip of tab buttons and the content of the active tab.</summary>
    public partial class TabContainer : Column
    {
        private readonly Row m_strip = new Row();
        private readonly Column m_content = new Column();
        private readonly List<(ButtonText Button, UiComponent Content)> m_tabs = new List<(ButtonText, UiComponent)>();
        private Action? m_onTabActivate;

        public TabContainer()
        {
            base.InsertAt(0, m_strip);
            base.InsertAt(1, m_content);
        }

        public int? ActiveTabIndex { get; private set; }

        public void AddTab(LocStrFormatted title, UiComponent content, bool switchTo = false, bool scroll = true)
        {
            int index = m_tabs.Count;
            ButtonText button = new ButtonText(Button.General, title, () => SwitchToTab(index));
            m_tabs.Add((button, content));
            m_strip.Add(button);
            UiComponent holder = content;
            if (scroll)
            {
                holder = new ScrollColumn();
                holder.Add(content);
            }
            holder.Visible(false);
            m_content.Add(holder);
            if (switchTo || ActiveTabIndex == null) SwitchToTab(index);
        }

        public TabContainer OnTabActivate(Action onTabActivate)
        {
            m_onTabActivate += onTabActivate;
            return this;
        }

        public void SwitchToTab(int index)
        {
            if (index < 0 || index >= m_tabs.Count) throw new ArgumentOutOfRangeException(nameof(index));
            int i = 0;
            foreach (UiComponent holder in m_content.AllChildren)
            {
                holder.Visible(i == index);
                i++;
            }
            ActiveTabIndex = index;
            m_onTabActivate?.Invoke();
        }
    }

    public partial class Window : UiComponent
    {
        private readonly Column m_frame = new Column();
        private readonly Row m_header = new Row();
        private readonly Label m_title;
        private readonly Row m_headerButtons = new Row();
        private readonly Column m_body = new Column();
        private UiRoot? m_uiRoot;
        private ButtonIconGlow? m_pinButton;
        private Vector2 m_size = new Vector2(800f, 600f);

        public Window(LocStrFormatted title, bool isFullscreen = false)
        {
            IsFullscreen = isFullscreen;
            m_title = new Label(title);
            RootElement.style.position = Position.Absolute;
            m_header.Add(m_title);
            m_header.Add(m_headerButtons);
            m_frame.Add(m_header);
            m_frame.Add(m_body);
            Add(m_frame);
        }

        public event Action? OnOpenStart;
        public event Action<Window>? OnCloseStart;

        public bool IsFullscreen { get; }
        public bool IsOpen { get; private set; }
        public bool IsPinned { get; private set; }
        public bool IsPinningEnabled { get; private set; }
        public bool IsMovable { get; private set; }
        public string Title => m_title.Text;
        public UiComponent Frame => m_frame;
        public Column Body => m_body;
        public Row HeaderButtons => m_headerButtons;

        public void WindowSize(Px width, Px height)
        {
            m_frame.Width(width).Height(height);
            this.Width(width).Height(height);
            m_size = new Vector2(width.Value, height.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(UiRoot uiRoot)
        {
            if (IsOpen) return;
            m_uiRoot = uiRoot;
            if (IsFullscreen)
            {
                RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
                RootElement.style.height = new StyleLength(new Length(100f, LengthUnit.Percent));
            }
            else
            {
                // centred on the screen
                RootElement.style.left = Math.Max(0f, (Screen.width - m_size.x) / 2f);
                RootElement.style.top = Math.Max(0f, (Screen.height - m_size.y) / 2f);
            }
            uiRoot.AddToLayer(IsFullscreen ? UiLayer.FULLSCREEN : UiLayer.WINDOWS, this);
            IsOpen = true;
            OnOpenStart?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            closeInternal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseNoFade()
        {
            closeInternal();
        }

        private void closeInternal()
        {
            if (!IsOpen) return;
            OnCloseStart?.Invoke(this);
            RootElement.RemoveFromHierarchy();
            IsOpen = false;
        }

        /// <summary>Adds the pin button to the header; a click flips IsPinned.</summary>
        public void EnablePinning()
        {
            if (IsPinningEnabled) return;
            IsPinningEnabled = true;
            m_pinButton = new ButtonIconGlow("Assets/Unity/UserInterface/General/Pin.svg", () => IsPinned = !IsPinned);
            m_header.Add(m_pinButton);
        }

        public void MakeMovable()
        {
            IsMovable = true;
        }
    }
}

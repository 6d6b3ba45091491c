// Stand-in for the host game (not the game's code): the single product picker.
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A button showing the selected product; a click opens the list, a click on an entry picks it.</summary>
    public partial class SingleProductPickerUi : Row
    {
        private readonly Func<IEnumerable<ProductProto>> m_getProducts;
        private readonly Action<ProductProto> m_onPick;
        private readonly Func<Option<ProductProto>> m_getSelected;
        private readonly Action? m_onClear;
        private readonly LocStrFormatted m_placeholder;
        private readonly ButtonText m_button;
        private readonly ButtonText? m_clearButton;
        private readonly Column m_list = new Column();

        public SingleProductPickerUi(Func<IEnumerable<ProductProto>> getProducts, Action<ProductProto> onPick,
            Func<Option<ProductProto>> getSelected, Action? onClear, LocStrFormatted placeholder,
            bool compact = false, bool allowClear = true)
        {
            m_getProducts = getProducts;
            m_onPick = onPick;
            m_getSelected = getSelected;
            m_onClear = onClear;
            m_placeholder = placeholder;
            m_button = new ButtonText(Button.General, placeholder, toggleList);
            Add(m_button);
            if (allowClear && onClear != null)
            {
                m_clearButton = new ButtonText(Button.General, new LocStrFormatted("X"), clear);
                Add(m_clearButton);
            }
            m_list.Visible(false);
            Add(m_list);
            UpdateSelected();
        }

        public bool IsListOpen { get; private set; }
        public Column List => m_list;

        /// <summary>Shows the selected product's name (or the placeholder) on the button.</summary>
        public void UpdateSelected()
        {
            Option<ProductProto> sel = m_getSelected();
            m_button.Value(sel.HasValue ? sel.Value.Strings.Name.AsFormatted : m_placeholder);
        }

        private void toggleList()
        {
            IsListOpen = !IsListOpen;
            m_list.Clear();
            if (IsListOpen)
            {
                foreach (ProductProto p in m_getProducts())
                {
                    ProductProto product = p;
                    m_list.Add(new ButtonText(Button.General, product.Strings.Name.AsFormatted, () => pick(product)));
                }
            }
            m_list.Visible(IsListOpen);
        }

        private void pick(ProductProto product)
        {
            m_onPick(product);
            IsListOpen = false;
            m_list.Clear();
            m_list.Visible(false);
            UpdateSelected();
        }

        private void clear()
        {
            m_onClear?.Invoke();
            UpdateSelected();
        }
    }
}

// Stand-in for the itext7 package (not served here): the fluent style setters shared by all elements. Every setter stores a layout
// property, so SetProperty with the same key does the same thing.
using System.Collections.Generic;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout.Borders;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace iText.Layout
{
    /// <summary>
    /// Each setter writes one entry into the element's property dictionary, where a later write to
    /// the same key replaces the earlier one, and returns the element cast to T so calls can be
    /// chained; apart from font, font size and margins, the keys are this stub's own numbers, not
    /// iText's Property constants.
    /// </summary>
    public abstract class ElementPropertyContainer<T> : IPropertyContainer, IPropertyBag
        where T : IPropertyContainer
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();

        internal ElementPropertyContainer()
        {
        }

        Dictionary<int, object> IPropertyBag.Properties => _properties;

        private T Self => (T)(object)this;

        public void SetProperty(int property, object value)
        {
            _properties[property] = value;
        }

        public T SetFont(PdfFont font)
        {
            SetProperty(Property.FONT, font);
            return Self;
        }

        public T SetFontSize(float fontSize)
        {
            SetProperty(Property.FONT_SIZE, UnitValue.CreatePointValue(fontSize));
            return Self;
        }

        public T SetFontColor(Color fontColor)
        {
            SetProperty(Property.FONT_COLOR, fontColor);
            return Self;
        }

        public T SetBold()
        {
            SetProperty(Property.BOLD, true);
            return Self;
        }

        public T SetItalic()
        {
            SetProperty(Property.ITALIC, true);
            return Self;
        }

        public T SetTextAlignment(TextAlignment alignment)
        {
            SetProperty(Property.TEXT_ALIGNMENT, alignment);
            return Self;
        }

        /// <summary>
        /// Blocks here always take the full width of their area, so there is nothing to place.
        /// </summary>
        public T SetHorizontalAlignment(HorizontalAlignment horizontalAlignment)
        {
            // The argument is dropped here, whereas iText stores it as the element's horizontal
            // alignment property.
            return Self;
        }

        public T SetBackgroundColor(Color backgroundColor)
        {
            SetProperty(Property.BACKGROUND, backgroundColor);
            return Self;
        }

        public T SetBorder(Border border)
        {
            SetProperty(Property.BORDER_TOP, border);
            SetProperty(Property.BORDER_RIGHT, border);
            SetProperty(Property.BORDER_BOTTOM, border);
            SetProperty(Property.BORDER_LEFT, border);
            return Self;
        }

        public T SetBorderTop(Border border)
        {
            SetProperty(Property.BORDER_TOP, border);
            return Self;
        }

        public T SetBorderRight(Border border)
        {
            SetProperty(Property.BORDER_RIGHT, border);
            return Self;
        }

        public T SetBorderBottom(Border border)
        {
            SetProperty(Property.BORDER_BOTTOM, border);
            return Self;
        }

        public T SetBorderLeft(Border border)
        {
            SetProperty(Property.BORDER_LEFT, border);
            return Self;
        }

        public T SetBorderTopLeftRadius(BorderRadius radius)
        {
            SetProperty(Property.BORDER_TOP_LEFT_RADIUS, radius);
            return Self;
        }

        public T SetBorderTopRightRadius(BorderRadius radius)
        {
            SetProperty(Property.BORDER_TOP_RIGHT_RADIUS, radius);
            return Self;
        }

        public T SetBorderBottomRightRadius(BorderRadius radius)
        {
            SetProperty(Property.BORDER_BOTTOM_RIGHT_RADIUS, radius);
            return Self;
        }

        public T SetBorderBottomLeftRadius(BorderRadius radius)
        {
            SetProperty(Property.BORDER_BOTTOM_LEFT_RADIUS, radius);
            return Self;
        }
    }
}

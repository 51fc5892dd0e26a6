// Stand-in for the itext7 package (not served here): margins and paddings of block elements.
using iText.Layout.Properties;

namespace iText.Layout.Element
{
    /// <summary>
    /// Margins and paddings are stored as point UnitValues; margins use iText's own key numbers,
    /// but the padding keys are this stub's internal numbers, which match no iText Property
    /// constant.
    /// </summary>
    public abstract class BlockElement<T> : ElementPropertyContainer<T>, IBlockElement
        where T : IElement
    {
        internal BlockElement()
        {
        }

        public T SetMargins(float marginTop, float marginRight, float marginBottom, float marginLeft)
        {
            SetMarginTop(marginTop);
            SetMarginRight(marginRight);
            SetMarginBottom(marginBottom);
            return SetMarginLeft(marginLeft);
        }

        public T SetMarginTop(float value)
        {
            SetProperty(Property.MARGIN_TOP, UnitValue.CreatePointValue(value));
            return (T)(object)this;
        }

        public T SetMarginRight(float value)
        {
            SetProperty(Property.MARGIN_RIGHT, UnitValue.CreatePointValue(value));
            return (T)(object)this;
        }

        public T SetMarginBottom(float value)
        {
            SetProperty(Property.MARGIN_BOTTOM, UnitValue.CreatePointValue(value));
            return (T)(object)this;
        }

        public T SetMarginLeft(float value)
        {
            SetProperty(Property.MARGIN_LEFT, UnitValue.CreatePointValue(value));
            return (T)(object)this;
        }

        public T SetPaddings(float paddingTop, float paddingRight, float paddingBottom, float paddingLeft)
        {
            SetProperty(Property.PADDING_TOP, UnitValue.CreatePointValue(paddingTop));
            SetProperty(Property.PADDING_RIGHT, UnitValue.CreatePointValue(paddingRight));
            SetProperty(Property.PADDING_BOTTOM, UnitValue.CreatePointValue(paddingBottom));
            SetProperty(Property.PADDING_LEFT, UnitValue.CreatePointValue(paddingLeft));
            return (T)(object)this;
        }
    }
}

// Stand-in for the itext7 package (not served here): a length as the report builders pass it. Lengths given to elements are
// always points; percents only size table columns, where they are taken as relative weights.
namespace iText.Layout.Properties
{
    public class UnitValue
    {
        public const int POINT = 1;

        private const int PERCENT = 2;

        public UnitValue(int unitType, float value)
        {
            Value = value;
        }

        internal float Value { get; }

        public static UnitValue CreatePointValue(float value)
        {
            return new UnitValue(POINT, value);
        }

        public static UnitValue[] CreatePercentArray(float[] values)
        {
            UnitValue[] result = new UnitValue[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = new UnitValue(PERCENT, values[i]);
            }

            return result;
        }
    }
}

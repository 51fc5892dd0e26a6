// Stand-in for the itext7 package (not served here): a length in points or percent, as the report builders pass it.
namespace iText.Layout.Properties
{
    public class UnitValue
    {
        public const int POINT = 1;

        internal const int PERCENT = 2;

        private readonly int _unitType;

        private readonly float _value;

        public UnitValue(int unitType, float value)
        {
            _unitType = unitType;
            _value = value;
        }

        internal bool IsPercent => _unitType == PERCENT;

        internal float Value => _value;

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

        /// <summary>
        /// Points as they are; a percent is taken of the given base length.
        /// </summary>
        internal float ToPoints(float baseLength)
        {
            return IsPercent ? baseLength * _value / 100f : _value;
        }
    }
}

/*
 * Counts how many decimal digits a number needs after rounding to a given maximum number of
 * places, ignoring trailing zeros.
 */
namespace System
{
    public class ConvertUtils
    {
        #region Numnber_Utilitis

        private static readonly double[] roundOffAmount =
                { 0.5, 0.05, 0.005, 0.0005, 0.00005, 0.000005, 0.0000005, 0.00000005, 0.000000005, 0.0000000005,
                    0.00000000005, 0.000000000005, 0.0000000000005,
                    0.00000000000005, 0.000000000000005, 0.0000000000000005 };

        /// <summary>
        /// Adds half a unit of the last allowed place, then shifts digits out one by one and keeps
        /// the position of the last nonzero one, so maxDecimalPlaces must be 0 to 15. Example: 1.25
        /// with 3 becomes 1.2505, giving digits 2, 5 and 0, so the result is 2.
        /// </summary>
        public static int getNumSignificantPlaces(double value, int maxDecimalPlaces)
        {
            value = Math.Abs(value) + roundOffAmount[maxDecimalPlaces];
                long intPart = (long) value;
                double decimalPart = value - intPart;
                int numSignificantPlaces = 0;
                for (int i = 0; i < maxDecimalPlaces; i++)
                {
                    decimalPart = decimalPart * 10;
                    int intPlace = (int) decimalPart;
                    decimalPart -= intPlace;
                    if (intPlace != 0)
                    {
                        numSignificantPlaces = i + 1;
                    }
            
                }
                return numSignificantPlaces;

        }
        #endregion Numnber_Utilitis
    }
}

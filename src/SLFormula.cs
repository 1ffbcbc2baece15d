namespace Bratetor.Maths
{
    /// <summary>
    /// Straight-line formula y = Slope * x + Intercept; the coefficients are public fields so
    /// that a saved calibration holds them.
    /// </summary>
    public class SLFormula
    {
        public double Slope;
        public double Intercept;
    }
}

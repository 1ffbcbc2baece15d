/*
 * Holds screen-centre coordinates and four SLFormula scales, split by below or above the
 * horizontal or vertical mean. It saves or loads them as XML through ObjectXMLSerializer.
 */
using Bratetor.Maths;
using Bratetor.Utils;

namespace Bratetor.Comms
{
    public class CalibrationData
    {
        public int ScreenCenterHorizontal;
        public int ScreenCenterVertical;
        public SLFormula lessThanVertMeanScale = new SLFormula();
        public SLFormula moreThanVertMeanScale = new SLFormula();
        public SLFormula lessThanHorzMeanScale = new SLFormula();
        public SLFormula moreThanHorzMeanScale = new SLFormula();

        public CalibrationData()
        {
            lessThanHorzMeanScale = new SLFormula();
            lessThanVertMeanScale = new SLFormula();
            moreThanHorzMeanScale = new SLFormula();
            moreThanVertMeanScale = new SLFormula();
        }

        public void SaveCalibrationData(string Path)
        {
            ObjectXMLSerializer<CalibrationData>.Save(this, Path);
        }

        public void LoadCalibrationData(string Path)
        {
            // Loading fills a temporary instance, and the four formula fields are then copied
            // over. Callers already holding this object see the loaded scales without needing a
            // new reference.
            CalibrationData tmp = ObjectXMLSerializer<CalibrationData>.Load(Path);

            lessThanHorzMeanScale = tmp.lessThanHorzMeanScale;
            lessThanVertMeanScale = tmp.lessThanVertMeanScale;
            moreThanHorzMeanScale = tmp.moreThanHorzMeanScale;
            moreThanVertMeanScale = tmp.moreThanVertMeanScale;
        }
    }
}

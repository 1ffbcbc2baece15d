using System.IO;
using Bratetor.Comms;
using Xunit;

namespace Bratetor.Comms.Tests
{
    public class CalibrationDataTests
    {
        [Fact]
        public void SavedFormulasLoadBackAndCentresKeepTheLoadersValues()
        {
            string path = Path.GetTempFileName();
            CalibrationData saved = new CalibrationData { ScreenCenterHorizontal = 400, ScreenCenterVertical = 300 };
            saved.lessThanHorzMeanScale.Slope = 1.5; saved.lessThanHorzMeanScale.Intercept = -2;
            saved.moreThanHorzMeanScale.Slope = 2.5; saved.moreThanHorzMeanScale.Intercept = 3;
            saved.lessThanVertMeanScale.Slope = 0.25; saved.lessThanVertMeanScale.Intercept = 4;
            saved.moreThanVertMeanScale.Slope = 0.75; saved.moreThanVertMeanScale.Intercept = -5;
            saved.SaveCalibrationData(path);

            CalibrationData loaded = new CalibrationData { ScreenCenterHorizontal = 7, ScreenCenterVertical = 8 };
            loaded.LoadCalibrationData(path);
            File.Delete(path);

            Assert.Equal(new[] { 1.5, -2 }, new[] { loaded.lessThanHorzMeanScale.Slope, loaded.lessThanHorzMeanScale.Intercept });
            Assert.Equal(new[] { 2.5, 3 }, new[] { loaded.moreThanHorzMeanScale.Slope, loaded.moreThanHorzMeanScale.Intercept });
            Assert.Equal(new[] { 0.25, 4 }, new[] { loaded.lessThanVertMeanScale.Slope, loaded.lessThanVertMeanScale.Intercept });
            Assert.Equal(new[] { 0.75, -5 }, new[] { loaded.moreThanVertMeanScale.Slope, loaded.moreThanVertMeanScale.Intercept });
            Assert.Equal(7, loaded.ScreenCenterHorizontal);
            Assert.Equal(8, loaded.ScreenCenterVertical);
        }
    }
}

/*
 * Defines the numeric codes that the PC and the touch controller exchange: command numbers sent to
 * the controller, report numbers coming back, packet-type markers, bootloader reply bytes, and
 * indexes for flash parameters and version strings. The code here holds no logic or state. The
 * numbers only mean something once cast, so changing a value, or reordering members that have no
 * explicit value, changes the number that code sends or matches.
 */
using System.Linq;

namespace Bratetor.Comms
{
  #region PACKET ENUMS RELATED TO COMMS PACKET BETWEEN PC & TOUCH CONTROLLER

  /// <summary>
  /// Each command has an explicit int value, so declaration order has no effect on the numbers. For
  /// example, SET_SANYO_POINT_CLICK_MODE is listed before 107 and 108 but still equals 110. The
  /// numbering has gaps, such as 33, 37 to 39, and 83 to 98.
  /// </summary>
  public enum MsgCmd :int
  {
    SSM320_RESET = 31,
    PUT_SSM320_IN_STANDBY = 32,
    SSM320_SEND_VIA_SPI = 34,
    ENTER_LOW_POWER_MODE = 35,
    SET_TOUCH_RELEASE_TIME = 36,
    SET_FRAME_AVERAGING_SAMPLES = 40,
    RESTORE_FACTORY_SETTINGS = 41,
    SET_COARSE_SENSITIVITY = 42,
    SET_THRESHOLD = 43,
    SET_AVERAGE_FRAMES = 44,
    SET_STAB_FACTOR = 45,
    SET_DEVICE_MODE = 46,
    SET_MAX_TOUCH_TIME = 47,
    SET_TX_TIMER = 48,
    SET_SUBSENSOR_OUT = 49,
    SET_AUTO_EQUALISATION = 50,
    SET_X_RESOLUTION = 51,
    SET_Y_RESOLUTION = 52,
    SET_SERIAL_NUMBER = 53,
    SET_MIN_TOUCH_TIME = 54,
    SET_USB_HEARTBEAT_STATE = 55,
    SET_FLEXI_TAIL_POSITION = 56,
    SET_AXIS_FLIPS = 57,
    SET_DELTA_MODE = 58,
    SET_POINT_CLICK_MODE = 59,
    SET_NOISE_FILTER_MASK = 60,
    CONTROLLER_RESET = 61,
    FORCE_EQUALIZATION = 62,
    SET_TOUCH_MODE = 63,
    SET_RAW_MODE = 64,
    GET_SINGLE_TOUCH_DATA = 65,
    GET_SINGLE_RAW_DATA = 66,
    STORE_CAL_DATA = 67,
    GET_CAL_DATA = 68,
    SET_PRESSURE_TRACKING_PARAMS = 69,
    SET_TEMP_COMPENSATION = 70,
    PING = 71,
    ECHO = 72,
    GET_VERSIONS = 73,
    GET_BASIC_SETTINGS = 74,
    GET_ADVANCED_SETTINGS = 75,
    GET_SYSTEM_REPORT = 76,
    SET_FLASH_PARAM_VALUE = 77,
    GET_FLASH_PARAM_VALUE = 78,
    GET_VERSION_STRING_ID = 79,
    SET_SCANNED_DATA_MODE = 81,
    SET_TEST_DATA_MODE = 82,
    START_BOOTLOADER_FROM_APPLICATION = 99,
    RESET_SYSTEM_REPORT = 100,
    OUTPUT_POINT_PREDICTIONS = 101,
    SEND_DEBUG_DATA = 102,
    SET_CALIBRATION_COEFFICIENTS = 103,
    GET_CALIBRATION_COEFFICIENTS = 104,
    START_FIXED_RAW_DATA_TIMER = 105,
    START_BAD_CRC_TIMER = 106,
    SET_SANYO_POINT_CLICK_MODE = 110,
    SET_MAX_MEAN_STANDDARDDEV_DATA_MODE = 107,
    SET_RAWDATA_16BIT_TOGGLE_DATA_MODE = 108,
    SET_WIRE_ACTIVE = 109,
    GET_WIRE_ACTIVE = 110,
    SET_DIGITAL_RESISTOR = 111,
    SET_FREQUENCY_AUTO_SCAN_DATA_MODE = 112,
    GET_STATUS_PARAM_VALUE = 113,
  }


  // command from controller
  public enum MsgRpt
  {
    /// <summary>
    /// Several report values equal the value of the command that asks for them. For example,
    /// GET_SINGLE_TOUCH_DATA and SingleTouchData are both 65, ECHO and Echo are both 72, and
    /// GET_CALIBRATION_COEFFICIENTS and CalibrationCoefficients are both 104. A cast between MsgCmd
    /// and MsgRpt therefore keeps the same number.
    /// </summary>
    Acknowledge = 6,
    NotAcknowledge = 21,

    TouchData = 63,
    RawData = 64,
    SingleTouchData = 65,
    SingleRawData = 66,
    CalibrationData = 68,

    Echo = 72,
    VersionData = 73,

    BasicSettings = 74,
    AdvancedSettings = 75,
    SystemReport = 76,
    GetFlashParamValue = 78,
    GetVersionStringId = 79,
    ScannedData = 81,
    TestData = 82,
    CalibrationCoefficients = 104,
    MaxMeanStandDevData = 107,
    ActiveWireStatus = 110,
    GetStatusParamValue = 113,
  }

  /// <summary>
  /// There are three packet kinds with explicit values 102, 104 and 106. Any other number cast to
  /// this type gives an unnamed value rather than an error.
  /// </summary>
  public enum PacketType
  {
    MasterRequest = 102,
    SlaveBroadcast = 104,
    SlaveResponse = 106
  }

  /// <summary>
  /// First byte of a bootloader reply; 0xAA is a further valid reply outside this list.
  /// </summary>
  public enum ResponseCode : byte
  {
    /// <summary>
    /// The byte base type lets a received reply byte be cast straight to this enum. Values run from
    /// 0x01 to 0x09, so a cast byte outside that range, 0xAA among them, has no name here.
    /// </summary>
    COMMAND_OK = 0x01,
    COMMAND_ERROR = 0x02,
    COMMAND_WRITING_IN_PROGRESS = 0x03,
    COMMAND_ERROR_WRITING = 0x04,
    COMMAND_READING_IN_PROGRESS = 0x05,
    COMMAND_ERROR_READING = 0x06,
    COMMAND_SPLASH_SCREEN_SIZE = 0x07,
    CONVERT_OK = 0x08,
    CONVERT_ERROR = 0x09,
  }

  public enum FlashParamId : int
  {
    /// <summary>
    /// Members after this one carry no explicit value, so each is one more than the previous.
    /// Inserting or removing a member renumbers every later id.
    /// </summary>
    DEVICE_MODE_FLASH_ID = 0,
    GLASS_THICKNESS_FLASH_ID,
    LOWER_THRESHOLD_FLASH_ID,
    UPPER_THRESHOLD_FLASH_ID,
    NUM_X_PIXELS_FLASH_ID,
    NUM_Y_PIXELS_FLASH_ID,
    FLEXI_POSITION_FLASH_ID,
    PIXEL_AVERAGING_FLASH_ID,
    STAB_FACTOR_FLASH_ID,
    MIN_TOUCH_TIME_FLASH_ID,
    MAX_TOUCH_TIME_FLASH_ID,
    TX_TIMER_PERIOD_FLASH_ID,
    AUTO_EQUALIZATION_STATE_FLASH_ID,
    TEMPERATURE_COMPENSATION_STATE_FLASH_ID,
    USB_HEARTBEAT_STATE_FLASH_ID,
    FLIP_X_FLASH_ID,
    FLIP_Y_FLASH_ID,
    DELTA_OUTPUT_STATE_FLASH_ID,
    POINT_CLICK_STATE_FLASH_ID,
    CUSTOM_FRAME_AVERAGING_ENABLED_FLASH_ID,
    FRAME_AVERAGING_SAMPLES_FLASH_ID,
    PRESSURE_TRACKING_STATE_FLASH_ID,
    PRESSURE_TRACKING_MARGIN_FLASH_ID,
    PRESSURE_TRACKING_HISTORY_FLASH_ID,
    NOISE_FILTER_MASK_FLASH_ID,
    NOISE_FILTER_NUM_PEAKS_SINGLE_TOUCH_FLASH_ID,
    NOISE_FILTER_NUM_PEAKS_DUAL_TOUCH_FLASH_ID,
    X_WIRES_SCAN_MASK_FLASH_ID,
    Y_WIRES_SCAN_MASK_FLASH_ID,
    MAXMIN_FILTER_VALUE_FLASH_ID,
    NOISE_RECOVERY_TIME_FLASH_ID,
    SANYO_POINT_CLICK_MODE_FLASH_ID,
    MRI_HW_TIMER_BASE_FLASH_ID,
    MRI_HW_TIMER_MULTIPLIER_FLASH_ID,
    PERCENTAGE_SCANNER_ENABLED_FLASH_ID,
    SHORT_DURATION_EQUALIZATION_FLASH_ID,
    NUMBER_RESAMPLE_AVERAGING_SAMPLES_FLASH_ID,
    SENSE_MULTIPLICATION_FACTOR_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_TIMER_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_NOISE_FILTER_MASK_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_MIN_TOUCH_TIME_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_NUMBER_RESAMPLE_AVERAGING_SAMPLES_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_NOISE_FILTER_NUM_PEAKS_SINGLE_TOUCH_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_NOISE_FILTER_NUM_PEAKS_DUAL_TOUCH_FLASH_ID,
    FIRST_TOUCH_PROTECT_MODE_AUTO_EQUALIZATION_STATE_FLASH_ID,
    /// <summary>
    /// This member acts as a count of the public ids before it and takes the value 45, after
    /// DEVICE_MODE_FLASH_ID at 0 through FIRST_TOUCH_PROTECT_MODE_AUTO_EQUALIZATION_STATE_FLASH_ID
    /// at 44.
    /// </summary>
    NUMBER_OF_PUBLIC_FLASH_IDS,
    /// <summary>
    /// The value 45 + 1 = 46 matches what implicit numbering would give anyway. The members that
    /// follow continue upward from 46.
    /// </summary>
    BALLY_X_MIN_FLASH_ID = NUMBER_OF_PUBLIC_FLASH_IDS + 1,
    BALLY_Y_MIN_FLASH_ID,
    BALLY_X_MAX_FLASH_ID,
    BALLY_Y_MAX_FLASH_ID,
    CONFIG_OPTIONS_FLASH_ID,
    COMMS_TYPE_FLASH_ID,
    PCB_REVISION_FLASH_ID,
    DEBUG_DATA_1_FLASH_ID,
    DEBUG_DATA_2_FLASH_ID,
    DEBUG_DATA_3_FLASH_ID,
    DEBUG_DATA_4_FLASH_ID,
    NUM_FLASH_WRITES_FLASH_ID,
    /// <summary>
    /// This member counts every id and resolves to 58, since the twelve members from 46 to 57 come
    /// before it.
    /// </summary>
    NUMBER_OF_FLASH_IDS,
  }

  public enum VersionStringId : int
  {
    BOOTLOADER_FIRMWARE_VERSION_STRING_ID = 0,
    APPLICATION_FIRMWARE_VERSION_STRING_ID,
    HARDWARE_VERSION_STRING_ID,
    APPLICATION_FIRMWARE_CUSTOMIZATION_VERSION_STRING_ID,
    /// <summary>
    /// This member counts the version string ids and resolves to 4, after the four ids numbered 0
    /// to 3.
    /// </summary>
    NUM_VERSION_STRING_IDS
  };

  #endregion
}

/*
 * Byte-valued codes for capture image sizes, numbered without gaps from 0x00 to 0x20, with one
 * more value set apart at 0xff.
 */
namespace Entities.DeviceOriented.Dahua {
  /// <summary>
  /// The byte base type makes every member fit in a single byte, so a cast from a byte yields a
  /// member name for 0x00 through 0x20 and for 0xff.
  /// </summary>
  public enum DahuaImageSizes : byte {
    CaptureSizeD1 = 0x00,
    CaptureSizeHd1 = 0x01,
    CaptureSizeBcif = 0x02,
    CaptureSizeCif = 0x03,
    CaptureSizeQcif = 0x04,
    CaptureSizeVga = 0x05,
    CaptureSizeQvga = 0x06,
    CaptureSizeSvcd = 0x07,
    CaptureSizeQqvga = 0x08,
    CaptureSizeSvga = 0x09,
    CaptureSizeXvga = 0x0a,
    CaptureSizeWxga = 0x0b,
    CaptureSizeSxga = 0x0c,
    CaptureSizeWsxga = 0x0d,
    CaptureSizeUxga = 0x0e,
    CaptureSizeWuxga = 0x0f,
    CaptureSizeLtf = 0x10,
    CaptureSize720 = 0x11,
    CaptureSize1080 = 0x12,
    CaptureSize1_3M = 0x13,
    CaptureSize_2M = 0x14,
    CaptureSize_5M = 0x15,
    CaptureSize_3M = 0x16,
    CaptureSize5_0M = 0x17,
    CaptureSize1_2M = 0x18,
    CaptureSize1408X1024 = 0x19,
    CaptureSize_8M = 0x1a,
    CaptureSize2560X1920 = 0x1b,
    CaptureSize960H = 0x1c,
    CaptureSize960Х720 = 0x1d,
    CaptureSizeNhd = 0x1e,
    CaptureSizeQnhd = 0x1f,
    CaptureSizeQqnhd = 0x20,

    /// <summary>
    /// CaptureSizeNr lies outside the consecutive run, so code that steps through sizes from 0x00
    /// upward does not reach it after 0x20.
    /// </summary>
    CaptureSizeNr = 0xff,
  }
}

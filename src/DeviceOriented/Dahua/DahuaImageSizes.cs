namespace Entities.DeviceOriented.Dahua {
  /// <summary>
  /// The byte values run in sequence from 0x00 to 0x20 and must not be renumbered.
  /// </summary>
  public enum DahuaImageSizes : byte {
    CaptureSizeD1 = (byte)0x00,
    CaptureSizeHd1 = (byte)0x01,
    CaptureSizeBcif = (byte)0x02,
    CaptureSizeCif = (byte)0x03,
    CaptureSizeQcif = (byte)0x04,
    CaptureSizeVga = (byte)0x05,
    CaptureSizeQvga = (byte)0x06,
    CaptureSizeSvcd = (byte)0x07,
    CaptureSizeQqvga = (byte)0x08,
    CaptureSizeSvga = (byte)0x09,
    CaptureSizeXvga = (byte)0x0a,
    CaptureSizeWxga = (byte)0x0b,
    CaptureSizeSxga = (byte)0x0c,
    CaptureSizeWsxga = (byte)0x0d,
    CaptureSizeUxga = (byte)0x0e,
    CaptureSizeWuxga = (byte)0x0f,
    CaptureSizeLtf = (byte)0x10,
    CaptureSize720 = (byte)0x11,
    CaptureSize1080 = (byte)0x12,
    CaptureSize1_3M = (byte)0x13,
    CaptureSize_2M = (byte)0x14,
    CaptureSize_5M = (byte)0x15,
    CaptureSize_3M = (byte)0x16,
    CaptureSize5_0M = (byte)0x17,
    CaptureSize1_2M = (byte)0x18,
    CaptureSize1408X1024 = (byte)0x19,
    CaptureSize_8M = (byte)0x1a,
    CaptureSize2560X1920 = (byte)0x1b,
    CaptureSize960H = (byte)0x1c,
    /// <summary>
    /// The "Х" in this name is a Cyrillic letter, not a Latin X, so anyone typing the name must use
    /// the same character.
    /// </summary>
    CaptureSize960Х720 = (byte)0x1d,
    CaptureSizeNhd = (byte)0x1e,
    CaptureSizeQnhd = (byte)0x1f,
    CaptureSizeQqnhd = (byte)0x20,

    /// <summary>
    /// Placed at 0xff, apart from the run of sizes, so new sizes can be added up to 0x20 and beyond
    /// without clashing with it.
    /// </summary>
    CaptureSizeNr = (byte)0xff,
  }
}

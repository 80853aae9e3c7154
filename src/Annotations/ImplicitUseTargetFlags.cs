using System;

namespace Entities.Annotations {
  /// <summary>
  /// Specify what is exactly marked as used implicitly when using [<see cref="T:Entities.Annotations.UsedImplicitlyAttribute" />].
  /// </summary>
  [Flags]
  public enum ImplicitUseTargetFlags {
    /// <summary>
    /// Default and Itself share the value 1, and WithMembers is 1 | 2 = 3.
    /// </summary>
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members,
  }
}

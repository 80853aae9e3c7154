using System;

namespace Entities.Annotations {
  /// <summary>
  /// Specifies a reason for implicit usage of an element.
  /// </summary>
  [Flags]
  public enum ImplicitUseKindFlags {
    /// <summary>
    /// Default is the sum of the three flags below it, 1 | 2 | 4 = 7; changing any of their values
    /// changes Default too.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
  }
}

using System;

namespace Entities.Annotations {
  /// <summary>
  /// Indicates that the marked attribute should be used only on attributes that are derived from specific type
  /// </summary>
  [BaseTypeRequired(typeof (Attribute))]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  public sealed class BaseTypeRequiredAttribute : Attribute {
    /// <summary>
    /// Stored as given; the constructor never checks for null, so a caller that passes null breaks
    /// the NotNull promise on BaseType.
    /// </summary>
    public BaseTypeRequiredAttribute([NotNull] Type baseType) {
      BaseType = baseType;
    }

    [NotNull]
    public Type BaseType { get; private set; }
  }
}

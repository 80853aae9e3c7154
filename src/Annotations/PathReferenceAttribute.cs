using System;

namespace Entities.Annotations {
  /// <summary>
  /// Indicates that a parameter or a method is a path to a file or a folder.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public class PathReferenceAttribute : Attribute {
  }
}

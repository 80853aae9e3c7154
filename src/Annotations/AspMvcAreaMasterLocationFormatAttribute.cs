/*
 * Repeatable assembly-level marker attribute whose constructor takes a format string and does not
 * keep it.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute {
    /// <summary>
    /// The argument stays only in the attribute's metadata, since no member holds it.
    /// </summary>
    public AspMvcAreaMasterLocationFormatAttribute(string format) {
    }
  }
}

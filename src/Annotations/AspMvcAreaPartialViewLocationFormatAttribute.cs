/*
 * Repeatable assembly-level marker attribute whose constructor takes a format string and keeps no
 * copy of it.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute {
    public AspMvcAreaPartialViewLocationFormatAttribute(string format) {
    }
  }
}

/*
 * Repeatable assembly-level marker attribute whose constructor takes a format string and does not
 * keep it.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcMasterLocationFormatAttribute : Attribute {
    public AspMvcMasterLocationFormatAttribute(string format) {
    }
  }
}

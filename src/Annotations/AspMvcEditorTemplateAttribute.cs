/*
 * Empty sealed marker attribute that can be placed only on parameters.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute {
  }
}

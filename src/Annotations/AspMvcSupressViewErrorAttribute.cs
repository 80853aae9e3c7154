/*
 * Empty sealed marker attribute that can be placed on classes and methods.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute {
  }
}

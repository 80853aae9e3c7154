/*
 * Empty marker attribute that can be placed only on parameters and properties.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
  public sealed class AspMvcActionSelectorAttribute : Attribute {
  }
}

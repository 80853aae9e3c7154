/*
 * Sealed subclass of PathReferenceAttribute with no members, usable on methods and parameters.
 */
using System;

namespace Entities.Annotations {
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute {
  }
}

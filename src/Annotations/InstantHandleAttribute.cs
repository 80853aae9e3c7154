using System;

namespace Entities.Annotations {
  /// <summary>
  /// Indicates that the marked parameter is completely handled while the invoked method is on the stack.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute {
  }
}

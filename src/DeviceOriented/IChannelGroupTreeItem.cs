/*
 * Contract for a named tree node whose children are other nodes of the same interface, added,
 * removed and enumerated through Childs.
 */
using System.Collections.Generic;

namespace Entities.DeviceOriented {
  public interface IChannelGroupTreeItem {
    string Name { get; }
    void Add(IChannelGroupTreeItem channelGroupTreeItem);
    void Remove(IChannelGroupTreeItem channelGroupTreeItem);
    IEnumerable<IChannelGroupTreeItem> Childs { get; }
  }
}

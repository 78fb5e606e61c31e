using System;
using System.Collections.Generic;
using VideoOS.Platform;

namespace Spotlight.Milestone
{
    /// <summary>
    /// Reads items from the client's configuration.
    /// </summary>
    internal static class API
    {
        /// <summary>
        /// The views of every view group, found by walking the groups down.
        /// </summary>
        internal static List<Item> GetViews()
        {
            return FindByKind(ClientControl.Instance.GetViewGroupItems(), Kind.View, new List<Item>());
        }

        internal static List<Item> GetCameras()
        {
            return FindByKind(Configuration.Instance.GetItemsByKind(Kind.Camera), Kind.Camera, new List<Item>());
        }

        private static List<Item> FindByKind(List<Item> items, Guid kind, List<Item> found)
        {
            foreach (var item in items)
            {
                if (item.FQID.Kind == kind)
                    found.Add(item);
                FindByKind(item.GetChildren(), kind, found);
            }
            return found;
        }
    }
}

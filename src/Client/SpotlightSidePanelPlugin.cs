using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using Spotlight.Background;
using NLog;


namespace Spotlight.Client
{
    /// <summary>
    /// Spotlight side panel plugin.
    /// </summary>
    public class SpotlightSidePanelPlugin : SidePanelPlugin
    {

        /// <summary>
        /// Gets plugin instance Id.
        /// </summary>
        public override System.Guid Id => SpotlightDefinition.SpotlightSidePanel;

        /// <summary>
        /// Gets plugin name.
        /// </summary>
        public override string Name => Spotlight.Properties.Resources.PluginName;

        /// <summary>
        /// Gets a list of places where the side panel can be inserted.
        /// </summary>
        public override List<SidePanelPlaceDefinition> SidePanelPlaceDefinitions => new List<SidePanelPlaceDefinition>
        {
            new SidePanelPlaceDefinition
            {
                // The panel is offered only in the built-in Live workspace, and only while it is
                // in the Live state.
                WorkSpaceId = ClientControl.LiveBuildInWorkSpaceId,
                WorkSpaceStates = new List<WorkSpaceState> { WorkSpaceState.Live }
            }
        };

        /// <summary>
        /// Initializes plugin on opening of Client environment.
        /// </summary>
        public override void Init()
        {
        }

        /// <summary>
        /// Closes plugin on closing of Client environment.
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Generates WPF UserControl presenting this side panel.
        /// </summary>
        /// <returns></returns>
        public override VideoOS.Platform.Client.SidePanelWpfUserControl GenerateWpfUserControl()
        {
            // A new control is built on every call; this class keeps no reference to it.
            return new SidePanelWpfUserControl();
        }
    }
}

using System.Windows.Forms;

namespace DriveLedTray
{
    internal static class TrayVisualStyle
    {
        /// <summary>
        /// Gives a tray menu the look of the system's menus: system renderer, no image margin.
        /// </summary>
        public static void Apply(ContextMenuStrip menu)
        {
            menu.RenderMode = ToolStripRenderMode.System;
            menu.ShowImageMargin = false;
        }
    }
}

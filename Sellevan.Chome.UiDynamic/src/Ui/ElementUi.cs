using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sellevan.UiDynamic.Engine;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Ui
{
    /// <summary>
    /// Builds the page definition loaded for the driver: the tile on the
    /// home screen and the page of buttons behind it.
    ///
    /// Every button is keyed and commanded by its element index.
    /// </summary>
    public static class ElementUi
    {
        /// <summary>Where buttons are shown when the tile's press action goes to the page.</summary>
        public const string MainPageId = "MainPage";

        /// <summary>The tile's press action when it sends a command.</summary>
        public const string TileCommand = "tilecommand";

        /// <summary>Builds the page. Spinning names the elements whose press is being processed; they show a spinner in place of their icon (and the tile does while any element that updates it is spinning).</summary>
        public static string Build(UiDynamicConfig config, ICollection<string> spinning = null)
        {
            // The page is built as literal XML text. Every attribute value that comes from
            // configuration goes through Escape, and every attribute is double-quoted.
            var xml = new StringBuilder();

            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<uidefinition>");
            xml.AppendLine("  <version ver=\"1.0\" />");

            AppendTile(xml, config, spinning);

            xml.AppendLine("  <layouts>");
            xml.AppendLine("    <layout id=\"" + MainPageId + "\" title=\"" + Escape(TitleFor(config)) + "\" isdefaultlayout=\"#true\">");
            xml.AppendLine("      <controls>");

            // This counts only visible elements, so a configuration whose elements are all hidden
            // still gets the placeholder below.
            int count = 0;
            foreach (Element element in config.Elements)
            {
                if (!element.Visible)
                {
                    continue;
                }

                AppendElement(xml, element, spinning);
                count++;
            }

            if (count == 0)
            {
                xml.AppendLine("        <textdisplay id=\"empty\" title=\"No buttons yet\" line1label=\"Add buttons in the UI Dynamic setup app.\" />");
            }

            xml.AppendLine("      </controls>");
            xml.AppendLine("    </layout>");
            xml.AppendLine("  </layouts>");
            xml.AppendLine("</uidefinition>");

            return xml.ToString();
        }

        /// <summary>
        /// For example, index 3 gives "press_3". The control id "el_3" and this command carry the
        /// same index.
        /// </summary>
        public static string PressCommand(int index)
        {
            return "press_" + index.ToString();
        }

        /// <summary>
        /// The tile. Its press either sends the tile command or shows the
        /// main page. A busy tile shows a spinner in place of its icon.
        /// </summary>
        private static void AppendTile(StringBuilder xml, UiDynamicConfig config, ICollection<string> spinning)
        {
            // An empty or missing tile icon falls back to the default keypad icon.
            string icon = string.IsNullOrEmpty(config.Tile.Icon) ? Icons.DefaultTile : config.Tile.Icon;

            // A spinner while any element that updates the tile is processing.
            if (spinning != null && spinning.Count > 0 && config.Elements.Any(element => element.UpdatesTile && spinning.Contains(element.Id)))
            {
                icon = Icons.Spinner;
            }

            // Command and ForwardToElement send the tile command; OpenPage opens the main page.
            string press = config.Tile.PressBehaviour != TilePressBehaviour.OpenPage
                ? "action=\"command:" + TileCommand + "\""
                : "navigation=\"show:" + MainPageId + "\"";

            xml.AppendLine("  <tile icon=\"" + Icons.Literal(icon) + "\" status=\"{tileStatus}\""
                + " showinhomepage=\"#true\" showinroompage=\"#true\" " + press + " />");
        }

        private static void AppendElement(StringBuilder xml, Element element, ICollection<string> spinning)
        {
            ElementState state = element.Current;

            // The shown label comes from the current state. It falls back to the element name when
            // there is no state or the state has no label.
            string label = state == null ? element.Name : state.Label ?? element.Name;
            string icon = state == null ? null : state.Icon;
            string action = "command:" + PressCommand(element.Index);

            // A spinner while the press is being processed, whether the element is a button
            // or a status-and-button.
            if (spinning != null && spinning.Contains(element.Id))
            {
                icon = Icons.Spinner;
            }

            // For a status-and-button, the element name is the control label, the state label is
            // the status, and the spinner replaces the status icon.
            if (element.Kind == ElementKind.StatusAndButton)
            {
                xml.AppendLine("        <statusandbutton id=\"el_" + element.Index.ToString() + "\" label=\"" + Escape(element.Name)
                    + "\" status=\"" + Escape(label) + "\" buttonlabel=\"" + Escape(NextLabel(element))
                    + "\" buttonaction=\"" + action + "\"" + IconAttr(" statusicon", icon) + " />");
            }
            else
            {
                xml.AppendLine("        <button id=\"el_" + element.Index.ToString() + "\" label=\"" + Escape(label) + "\""
                    + IconAttr(" icon", icon) + " action=\"" + action + "\" />");
            }
        }

        /// <summary>What the button cycles the status to.</summary>
        private static string NextLabel(Element element)
        {
            if (!element.HasStates)
            {
                return "Change";
            }

            // The index wraps to the first state. For example, with 3 states and current state 2,
            // next is 0.
            int next = (element.CurrentState + 1) % element.States.Count;
            ElementState state = element.State(next);

            return state != null && !string.IsNullOrEmpty(state.Label) ? state.Label : "Change";
        }

        private static string IconAttr(string name, string icon)
        {
            // An empty icon leaves the attribute out entirely rather than writing an empty value.
            return string.IsNullOrEmpty(icon) ? string.Empty : name + "=\"" + Icons.Literal(icon) + "\"";
        }

        private static string TitleFor(UiDynamicConfig config)
        {
            return string.IsNullOrEmpty(config.Tile.Text) ? "Buttons" : config.Tile.Text;
        }

        /// <summary>
        /// Null and empty both give an empty string.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // The "&" replacement must run first. Otherwise the "&" in entities added by the later
            // replacements would be escaped a second time.
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}

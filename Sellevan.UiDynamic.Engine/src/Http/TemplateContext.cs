using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.UiDynamic.Engine.Http
{
    /// <summary>The values an action template can use, and the rendering of its tokens.</summary>
    public class TemplateContext
    {
        private static readonly Regex Token = new Regex(
            @"\{(element\.index|element\.name|state\.index|state\.label|timestamp|var\.[^{}]+)\}");

        /// <summary>The element the action runs for.</summary>
        public Element Element { get; set; }

        /// <summary>The state the element moved to.</summary>
        public int? StateIndex { get; set; }

        /// <summary>The configured variables.</summary>
        public IDictionary<string, string> Variables { get; set; }

        /// <summary>When the transition happened.</summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Replaces the known tokens; one whose value is missing renders empty and any other
        /// {text} is left as it is.
        /// </summary>
        public string Render(string template)
        {
            return template == null ? string.Empty : Token.Replace(template, match => Value(match.Groups[1].Value) ?? string.Empty);
        }

        private string Value(string token)
        {
            switch (token)
            {
                case "element.index":
                    return Element?.Index.ToString(CultureInfo.InvariantCulture);
                case "element.name":
                    return Element?.Name;
                case "state.index":
                    return StateIndex?.ToString(CultureInfo.InvariantCulture);
                case "state.label":
                    return StateIndex.HasValue ? Element?.State(StateIndex.Value)?.Label : null;
                case "timestamp":
                    return Timestamp?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }

            // Only var.NAME is left, as the pattern admits nothing else.
            string value = null;
            Variables?.TryGetValue(token.Substring(4), out value);
            return value;
        }
    }
}

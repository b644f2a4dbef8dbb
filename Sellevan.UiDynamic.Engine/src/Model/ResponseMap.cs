using System;
using System.Collections.Generic;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>Turns a device's reply into one of the element's states.</summary>
    public class ResponseMap
    {
        /// <summary>The rules, tried in order.</summary>
        public List<ResponseRule> Rules { get; set; } = new List<ResponseRule>();

        /// <summary>The State of the first rule whose text occurs in the response, ignoring case; null when none does.</summary>
        public int? Map(string response)
        {
            if (string.IsNullOrEmpty(response) || Rules == null) return null;
            foreach (var rule in Rules)
            {
                // An empty Contains would match every response, so such a rule is skipped.
                if (rule != null && !string.IsNullOrEmpty(rule.Contains)
                    && response.IndexOf(rule.Contains, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return rule.State;
                }
            }

            return null;
        }
    }

    /// <summary>One response rule: text to look for and the state it means.</summary>
    public class ResponseRule
    {
        /// <summary>The text to find in the response.</summary>
        public string Contains { get; set; }

        /// <summary>The state index the text maps to.</summary>
        public int State { get; set; }
    }
}

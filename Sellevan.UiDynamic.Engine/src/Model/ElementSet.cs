using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// The live elements, addressed by index (1..999, unique) or id. Readers get an immutable
    /// snapshot that is swapped whole on <see cref="ReplaceAll"/>.
    /// </summary>
    public class ElementSet
    {
        private readonly object _gate = new object();
        private volatile IReadOnlyList<Element> _snapshot;

        /// <summary>Builds the set by the same rule as <see cref="ReplaceAll"/>.</summary>
        public ElementSet(IEnumerable<Element> elements)
        {
            ReplaceAll(elements);
        }

        /// <summary>The current elements; the same sequence on every read until the next ReplaceAll.</summary>
        public IReadOnlyList<Element> Elements => _snapshot;

        /// <summary>How many elements the set holds.</summary>
        public int Count => _snapshot.Count;

        /// <summary>The element with this index, or null.</summary>
        public Element ByIndex(int index)
        {
            return _snapshot.FirstOrDefault(element => element.Index == index);
        }

        /// <summary>The element with this id, or null.</summary>
        public Element ById(string id)
        {
            return _snapshot.FirstOrDefault(element => string.Equals(element.Id, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Keeps, in order and normalised, each element whose index is in 1..999 and not already
        /// taken; the rest are dropped.
        /// </summary>
        public void ReplaceAll(IEnumerable<Element> elements)
        {
            var kept = new List<Element>();
            var taken = new HashSet<int>();
            foreach (var element in elements ?? Enumerable.Empty<Element>())
            {
                // Indexes name the buttons and commands (press_N), so they must be in range and unique.
                if (element == null || element.Index < 1 || element.Index > 999 || !taken.Add(element.Index)) continue;
                element.Normalise();
                kept.Add(element);
            }

            lock (_gate)
            {
                _snapshot = kept.AsReadOnly();
            }
        }
    }
}

/*
 * Holds one stretch of road as a fixed number of parallel ways, each an ordered list of items that
 * the builder fills through AddItem. Readers get arrays copied from the lists, so changing such an
 * array does not change the section, though the items inside are the same objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class RacingLineSection : IEnumerable<RacingLineItem[]>
    {
        private List<RacingLineItem>[] _ways;

        private bool _isOnRoundabout;

        internal RacingLineSection(int wayCount, bool isOnRoundabout)
        {
            // The way count is fixed here, and AddItem, the indexer and GetItemCount throw for a
            // way index outside 0 to wayCount - 1.
            _ways = new List<RacingLineItem>[wayCount];

            for (int i = 0; i < wayCount; i++)
            {
                _ways[i] = new List<RacingLineItem>();
            }

            _isOnRoundabout = isOnRoundabout;
        }

        public int WayCount
        {
            get
            {
                return _ways.Length;
            }
        }

        public bool IsOnRoundabout
        {
            get
            {
                return _isOnRoundabout;
            }
        }

        [HideInInspector]
        internal RacingLineItem[] this[int index]
        {
            get
            {
                // Each call builds a new array, so its cost grows with the way's length.
                return _ways[index].ToArray();
            }
        }

        public IEnumerator<RacingLineItem[]> GetEnumerator()
        {
            foreach (var way in _ways)
            {
                yield return way.ToArray();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void AddItem(int wayIndex, RacingLineItem item)
        {
            _ways[wayIndex].Add(item);
        }

        /// <summary>
        /// The builder reads only way 0, to size each section's share of the merged line.
        /// </summary>
        internal int GetItemCount(int wayIndex)
        {
            return _ways[wayIndex].Count;
        }
    }
}

/*
 * Describes four markers as parallel static collections, where the entry at the same position in
 * each list belongs to one marker. For example, position 1 is "Cyan", type toner, color #00FFFF,
 * level 100, low level 10 and high level 100. If an entry is added to or removed from one list,
 * the same must be done in every other list, or the positions stop matching.
 */
using System;
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes
{
    public static class Markers
    {
        public static readonly ICollection<string> MarkerNames = ClearOnFirstAddList<String>.Create
        (
            "Black",
            "Cyan",
            "Magneta",
            "Yellow"
        );

        public static readonly ICollection<int> MarkerHighLevels = ClearOnFirstAddList<int>.Create
        (
            100,
            100,
            100,
            100
        );

        public static readonly ICollection<int> MarkerLevels = ClearOnFirstAddList<int>.Create
        (
            100,
            100,
            100,
            100
        );


        /// <summary>
        /// Each low threshold of 10 sits well below the current level of 100.
        /// </summary>
        public static readonly ICollection<int> MarkerLowLevels = ClearOnFirstAddList<int>.Create
        (
            10,
            10,
            10,
            10
        );

        public static readonly ICollection<string> MarkerTypes = ClearOnFirstAddList<String>.Create
        (
            "toner",
            "toner",
            "toner",
            "toner"
        );

        /// <summary>
        /// Colors are hex RGB strings in the same order as MarkerNames, for example "#FF00FF" for
        /// the third marker.
        /// </summary>
        public static readonly ICollection<string> MarkerColors = ClearOnFirstAddList<string>.Create
        (
            "#000000",
            "#00FFFF",
            "#FF00FF",
            "#FFFF00"
        );
    }
}

/*
 * Serializable data holder that pairs a duplicate-free set of guest ids with an optional count.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    [Serializable]
    public class FixedPriceMealDto
    {
        public FixedPriceMealDto() { }

        public FixedPriceMealDto(int? fpmCount)
        {
            FpmCount = fpmCount;
        }

        /// <summary>
        /// Initialized inline, so both constructors start with an empty, non-null set.
        /// </summary>
        public HashSet<Guid> Guests { get; set; } = new HashSet<Guid>();
        public int? FpmCount { get; set; }
    }
}

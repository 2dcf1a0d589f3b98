/*
 * Serializable data holder pairing an optional FpmCount with a set of guest Guids; both
 * constructors leave Guests empty but non-null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    [Serializable]
    public class FixedPriceMealDto
    {
        /// <summary>
        /// Being a HashSet, adding the same Guid twice keeps one entry.
        /// </summary>
        public HashSet<Guid> Guests { get; set; } = new HashSet<Guid>();

        public FixedPriceMealDto()
        {
        }

        public FixedPriceMealDto(int? fpmCount)
        {
            FpmCount = fpmCount;
        }

        public int? FpmCount { get; set; }
    }
}

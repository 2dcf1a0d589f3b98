/*
 * Holds the unsaved fixed-price-meal settings for one order in memory, together with pending
 * guest-id renames. A null state means no fixed-price meal. A state with an empty guest set means
 * the whole order, and a non-empty set means only those guests. Callers change the state through
 * the Initialize and Remove methods, then call Save to write it to the order or delete it. Any
 * removal that empties the guest set clears the whole state, so an emptied split never turns into
 * a whole-order meal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    internal class FixedPriceMealState
    {
        /// <summary>
        /// Null means no fixed-price meal, a non-null state with no guests means whole order, and a
        /// non-null state with guests means split by guests. GetConsolidatedIsFpm and
        /// RemoveChildOrderGuestsAndClearCacheIfNeed depend on this reading.
        /// </summary>
        private FixedPriceMealDto _unsavedState;
        /// <summary>
        /// Maps old guest ids to new ones. Entries are added by AddGuestIdMapping and used up by
        /// TryLoadToCache.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _guestIdMappings = new Dictionary<Guid, Guid>();

        public int? FpmCount => _unsavedState?.FpmCount;

        /// <summary>
        /// Requires split state containing the guest and throws otherwise. Removing the last guest
        /// clears the state, so the next Save deletes the stored data.
        /// </summary>
        public void RemoveGuestAndClearCacheIfNeed(Guid guestId)
        {
            if (_unsavedState == null)
                throw new InvalidOperationException("Cannot remove guest with fpm. Current state is null.");

            if (_unsavedState.Guests.Contains(guestId) == false)
                throw new InvalidOperationException("Cannot remove guest with fpm. Guest already without fpm.");

            _unsavedState.Guests.Remove(guestId);

            if (_unsavedState.Guests.Count == 0)
                ClearCache();
        }

        /// <summary>
        /// A null state deletes the order's stored record, and otherwise the current state is
        /// written, so Save always mirrors the in-memory state.
        /// </summary>
        public void Save(IOrder order, IOperationService service)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            if (service == null) throw new ArgumentNullException(nameof(service));

            if (_unsavedState == null)
                XmlHelper.DeleteFpmDto(order, service);
            else
                XmlHelper.SaveFpmDto(order, service, _unsavedState);
        }

        /// <summary>
        /// Discards any unsaved state and reloads from the order. For example, stored guests {A, B}
        /// with a pending mapping A→C become {C, B}, and the A mapping is dropped.
        /// </summary>
        public void TryLoadToCache(Guid orderId)
        {
            _unsavedState = XmlHelper.LoadFpmDtoSafe(PluginContext.Operations.GetOrderById(orderId));

            if (_unsavedState == null) return;
            if (_unsavedState.Guests.Count == 0) return;

            var mappedGuests = _unsavedState
                .Guests
                .Where(x => _guestIdMappings.ContainsKey(x))
                .Select(x => (oldId: x, newId: _guestIdMappings[x]))
                .ToList();

            if (mappedGuests.Count == 0) return;

            // Mapped guests are renamed; unmapped ids are kept unchanged.
            _unsavedState.Guests = mappedGuests.Select(x => x.newId)
                .Concat(_unsavedState.Guests.Where(x => !_guestIdMappings.ContainsKey(x))).ToHashSet();
            // Each mapping is applied once. Mappings whose old id is not among the stored guests
            // stay pending for a later load.
            mappedGuests.ForEach(x => _guestIdMappings.Remove(x.oldId));
        }

        public void ClearCache()
        {
            _unsavedState = null;
        }

        /// <summary>
        /// Throws if any state exists, including split state; consolidated mode is only valid while
        /// the guest set stays empty.
        /// </summary>
        public void InitializeAsConsolidated(int? fpmCount = null)
        {
            if (_unsavedState != null)
                throw new InvalidOperationException("Cannot initialize fpm state. Current fpm state is not null.");

            _unsavedState = new FixedPriceMealDto(fpmCount);
        }

        public void InitializeAsSplitByGuestsIfNeedAndAddGuest(Guid guestId, bool checkExists = true, int? fpmCount = null)
        {
            // Creates state when absent. If a consolidated state exists, adding a guest turns it
            // into a split state.
            _unsavedState ??= new FixedPriceMealDto();

            // With checkExists false, re-adding an existing guest is a silent no-op on the set.
            // The meal count is overwritten only when one is supplied.
            if (checkExists && _unsavedState.Guests.Contains(guestId))
                throw new InvalidOperationException("Cannot add guest with fpm. Guest already with fpm.");

            _unsavedState.Guests.Add(guestId);
            if (fpmCount != null) _unsavedState.FpmCount = fpmCount;
        }

        /// <summary>
        /// Throws in split mode, so callers must check the mode first or use GetIsSplitByGuestFpm.
        /// </summary>
        public bool GetConsolidatedIsFpm()
        {
            if (_unsavedState == null) return false;

            if (_unsavedState.Guests.Count > 0)
                throw new InvalidOperationException("Cannot get consolidated fpm state. Guests collection is not empty.");

            return true;
        }

        public bool GetIsSplitByGuestFpm(Guid selectedGuestId)
        {
            if (_unsavedState == null) return false;

            return _unsavedState.Guests.Contains(selectedGuestId);
        }

        /// <summary>
        /// Keeps only guests still in the given collection; removing all is allowed here and clears
        /// the state rather than leaving an empty set, which would read as whole-order.
        /// </summary>
        public void RemoveExcludedGuestsFromSplitByGuestFpm(ICollection<Guid> guests)
        {
            if (_unsavedState == null) return;

            if (_unsavedState.Guests.Count == 0)
                throw new InvalidOperationException("Cannot update fpm state. Guests collection is empty.");

            // can delete all and it's valid result

            var guestsToExclude = _unsavedState.Guests.Where(g => !guests.Contains(g)).ToList();
            foreach (var excludedGuestId in guestsToExclude)
            {
                _unsavedState.Guests.Remove(excludedGuestId);
            }

            if (_unsavedState.Guests.Count == 0)
                ClearCache();
        }

        /// <summary>
        /// Returns the child order's guests that have a fixed-price meal. In consolidated state
        /// this is empty, because the guest set is empty.
        /// </summary>
        public HashSet<Guid> GetFpmGuestsForChildOrder(IOrder childOrder)
        {
            if (_unsavedState == null)
                throw new InvalidOperationException($"Cannot get fpm guests for child order {childOrder.Id} because fpm state is null.");

            return childOrder.Guests.Where(x => _unsavedState.Guests.Contains(x.Id)).Select(x => x.Id).ToHashSet();
        }

        public void RemoveChildOrderGuestsAndClearCacheIfNeed(IOrder childOrder)
        {
            if (_unsavedState == null)
                throw new InvalidOperationException($"Cannot sync fpm guests for order {childOrder.Id} because fpm state is null.");

            if (_unsavedState.Guests.Count == 0)
                throw new InvalidOperationException($"Cannot sync fpm guests for order {childOrder.Id} because fpm state initialized as {nameof(PaymentScopeState.WholeOrder)}.");

            var guestsIds = childOrder.Guests.Select(x => x.Id).ToHashSet();

            // Keeps only guests present in the child order: {A, B, C} with child guests {B, D}
            // leaves {B}.
            _unsavedState.Guests.RemoveWhere(x => !guestsIds.Contains(x));

            if (_unsavedState.Guests.Count == 0)
                ClearCache();
        }

        public bool IsEmpty()
        {
            return _unsavedState == null;
        }

        /// <summary>
        /// Dictionary.Add throws if an old id already has a pending mapping.
        /// </summary>
        public void AddGuestIdMapping(IEnumerable<(Guid oldId, Guid newId)> guestIdMappings)
        {
            foreach (var (oldId, newId) in guestIdMappings)
            {
                _guestIdMappings.Add(oldId, newId);
            }
        }
    }
}

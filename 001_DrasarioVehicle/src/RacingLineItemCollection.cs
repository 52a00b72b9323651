/*
 * Represents a racing line position that has several alternatives at one block index and time. The
 * base part holds the main item, and an array holds co-items; each co-item stores its array index
 * and a back-reference to this collection. Setup, width and binding calls go to the main item and
 * then to each co-item, while rebinding checks the co-items first. Merging appends a copy of an
 * incoming item as a new co-item unless an existing item already matches within the given distance
 * and direction tolerances. Containment queries test the main item and, for junctions or full
 * exploration, also the co-items, keeping the nearest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
	[System.Serializable]
	public sealed class RacingLineItemCollection : RacingLineItem
	{
		/// <summary>
		/// Co-items in CoItemIndex order; adding one replaces the whole array rather than resizing
		/// it.
		/// </summary>
		[SerializeField, HideInInspector] private RacingLineItem[] _coItems;
		/// <summary>
		/// Only written by InitializeSerializedData; the base item itself is always initialized
		/// with false.
		/// </summary>
		[SerializeField, HideInInspector] private bool _isJunctionItem;

		/// <summary>
		/// Wraps a single alternative as co-item 0 and points it back at this collection.
		/// </summary>
		internal RacingLineItemCollection(int blockIndex, float blockTime, RacingLineItem item, RacingLineItem coItem) : base(blockIndex, blockTime, item)
		{
			coItem.CoItemIndex = 0;
			coItem.MainItem = this;
			_coItems = new RacingLineItem[] { coItem };
		}

		/// <summary>
		/// Stores the caller's array itself, not a copy, after numbering each entry by its position
		/// and pointing it back at this collection.
		/// </summary>
		internal RacingLineItemCollection(int blockIndex, float blockTime, RacingLineItem item, RacingLineItem[] coItems) : base(blockIndex, blockTime, item)
		{
			for (int i = 0; i < coItems.Length; i++)
			{
				RacingLineItem coItem = coItems[i];
				coItem.CoItemIndex = i;
				coItem.MainItem = this;
			}
			_coItems = coItems;
		}

		public override bool IsMultiWayItem
		{
			get { return true; }
		}

		public RacingLineItem[] CoItems
		{
			get { return _coItems; }
		}

		public int CoItemCount
		{
			get { return _coItems.Length; }
		}

		public override bool IsJunctionItem
		{
			get { return _isJunctionItem; }
		}

		internal override void InitializeSerializedData(int index, bool isJunctionItem)
		{
			base.InitializeSerializedData(index, false); //isJunctionItem will be set for the main item
			for (int i = 0; i < CoItemCount; i++)
				_coItems[i].InitializeSerializedData(-i - 1, false); //negative index
			_isJunctionItem = isJunctionItem;
		}

		internal override RacingLineItem[] GetItems()
		{
			List<RacingLineItem> items = new List<RacingLineItem>();
			// The main item comes first, then the co-items in index order, so a collection with
			// two co-items yields three entries.
			items.Add(this);
			items.AddRange(_coItems);
			return items.ToArray();
		}

		internal override RacingLineItem GetItem(int coItemIndex)
		{
			// -1 selects the main item; any other value is used directly as an array index, so
			// anything outside 0..CoItemCount-1 except -1 throws.
			if (coItemIndex == -1)
				return base.GetItem(coItemIndex);
			return _coItems[coItemIndex];
		}

		internal override RacingLineItem Clone()
		{
			// Deep-copies every co-item; the new collection's constructor then renumbers the
			// copies and points them at the new collection, leaving the originals attached here.
			List<RacingLineItem> coItems = new List<RacingLineItem>();
			for (int i = 0; i < CoItemCount; i++)
				coItems.Add(_coItems[i].Clone());
			return new RacingLineItemCollection(BlockIndex, BlockTime, this, coItems.ToArray());
		}

		internal override bool HasItemAlignedTo(Vector3 forward)
		{
			// True if the main item or any co-item is aligned, checked in that order with an early
			// exit.
			if (base.HasItemAlignedTo(forward))
				return true;
			for (int i = 0; i < CoItemCount; i++)
				if (_coItems[i].HasItemAlignedTo(forward))
					return true;
			return false;
		}

		internal override void InitializeInternalData()
		{
			base.InitializeInternalData();
			for (int i = 0; i < CoItemCount; i++)
			{
				RacingLineItem coItem = _coItems[i];
				coItem.InitializeInternalData();
				// Re-links each co-item to this collection after its own initialization runs.
				coItem.MainItem = this;
			}
		}

		internal override void SetVehicleHalfWidth(float lateralOffset)
		{
			base.SetVehicleHalfWidth(lateralOffset);
			for (int i = 0; i < CoItemCount; i++)
				_coItems[i].SetVehicleHalfWidth(lateralOffset);
		}

		private void AddCoItem(RacingLineItem coItem)
		{
			// The new co-item takes the current length as its index before being appended, keeping
			// CoItemIndex equal to its array position.
			coItem.CoItemIndex = _coItems.Length;
			coItem.MainItem = this;
			List<RacingLineItem> coItems = new List<RacingLineItem>(_coItems);
			coItems.Add(coItem);
			_coItems = coItems.ToArray();
		}

		internal override bool CanMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item)
		{
			// Co-items are tested before the main item, so when several match, item is the first
			// matching co-item.
			for (int i = 0; i < CoItemCount; i++)
				if (_coItems[i].CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item))
					return true;
			return base.CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item);
		}

		private bool _TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct)
		{
			// True means nothing was added; false means a new co-item built from otherItem at this
			// collection's block index and time was appended.
			RacingLineItem item;
			if (CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item))
				return true; //already has an identical item

			AddCoItem(new RacingLineItem(BlockIndex, BlockTime, otherItem));
			return false;
		}

		protected override bool TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item)
		{
			// The merged result is always this collection, whatever the input.
			item = this;
			if (otherItem is RacingLineItemCollection)
			{
				bool canMerge = _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct);
				RacingLineItemCollection collectionOtherItem = (RacingLineItemCollection)otherItem;
				for (int i = 0; i < collectionOtherItem.CoItemCount; i++)
				{
					RacingLineItem coItem = collectionOtherItem.CoItems[i];
					// &= does not short-circuit, so every co-item of the other collection is
					// merged even after an earlier one was added; canMerge ends true only if all
					// of them were already present.
					canMerge &= _TryMergeWith(coItem, maxDistanceOffset, minForwardDotProduct);
				}
				return canMerge;
			}

			return _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct);
		}

		internal override bool TryRebindWithPreviousItem(RacingLineItem previousItem, float maxDistanceOffset, float minForwardDotProduct)
		{
			// Co-items are rebound first; the first failure returns false before the main item is
			// tried.
			for (int i = 0; i < CoItemCount; i++)
				if (!_coItems[i].TryRebindWithPreviousItem(previousItem, maxDistanceOffset, minForwardDotProduct))
					return false;
			return base.TryRebindWithPreviousItem(previousItem, maxDistanceOffset, minForwardDotProduct);
		}

		internal override bool TryRebindWithNextItem(RacingLineItem nextItem, float maxDistanceOffset, float minForwardDotProduct)
		{
			for (int i = 0; i < CoItemCount; i++)
				if (!_coItems[i].TryRebindWithNextItem(nextItem, maxDistanceOffset, minForwardDotProduct))
					return false;
			return base.TryRebindWithNextItem(nextItem, maxDistanceOffset, minForwardDotProduct);
		}

		internal override void BindWithPreviousItem(RacingLineItem previousItem)
		{
			// The main item and all co-items bind to the same neighbour.
			base.BindWithPreviousItem(previousItem);
			for (int i = 0; i < CoItemCount; i++)
				_coItems[i].BindWithPreviousItem(previousItem);
		}

		internal override void BindWithNextItem(RacingLineItem nextItem)
		{
			base.BindWithNextItem(nextItem);
			for (int i = 0; i < CoItemCount; i++)
				_coItems[i].BindWithNextItem(nextItem);
		}

		internal override bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem, out bool isReversedItem, out float distance, out Vector3 mainItemNearestPosition, out float mainItemNearestPositionLerpCoefficient, out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient, out float lateralCoefficient, out float lateralDeviationCoefficient, out float signedWidth, bool widthLimit, bool exploreAllItems)
		{
			bool found = false;
			if (base.Contains(point, direction, rejectReversedItem, out isReversedItem, out distance, out mainItemNearestPosition, out mainItemNearestPositionLerpCoefficient, out nearestItem, out nearestPosition, out nearestPositionLerpCoefficient, out lateralCoefficient, out lateralDeviationCoefficient, out signedWidth, widthLimit, exploreAllItems))
			{
				found = true;
				// With a width limit, a hit on the main item returns at once with the main item's
				// results, and the co-items are not examined.
				if (widthLimit)
					return true;
			}

			// Outside junctions and without full exploration, the co-items are ignored.
			if (!exploreAllItems && !IsJunctionItem)
				return found;

			for (int i = 0; i < CoItemCount; i++)
			{
				RacingLineItem coItem = _coItems[i];
				bool coItemIsReversedItem;
				float coItemDistance;
				float coItemNearestPositionLerpCoefficient;
				Vector3 coItemNearestPosition;
				float coItemLateralCoefficient;
				float coItemLateralDeviationCoefficient;
				float coItemSignedWidth;
				// Co-items use the shorter overload, so mainItemNearestPosition and its
				// coefficient always stay those of the main item.
				found |= coItem.Contains(point, direction, rejectReversedItem, out coItemIsReversedItem, out coItemDistance, out coItemNearestPosition, out coItemNearestPositionLerpCoefficient, out coItemLateralCoefficient, out coItemLateralDeviationCoefficient, out coItemSignedWidth, widthLimit);
				//The chosen item is the one with the least distance.
				if (coItemDistance < distance)
				{
					isReversedItem = coItemIsReversedItem;
					distance = coItemDistance;
					nearestItem = coItem;
					nearestPosition = coItemNearestPosition;
					nearestPositionLerpCoefficient = coItemNearestPositionLerpCoefficient;
					lateralCoefficient = coItemLateralCoefficient;
					lateralDeviationCoefficient = coItemLateralDeviationCoefficient;
					signedWidth = coItemSignedWidth;
				}
			}
			return found;
		}
	}
}

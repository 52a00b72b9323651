/*
 * Stores an ordered chain of racing-line items and answers queries over it. Items are serialized
 * in two lists, split by runtime type. Initialize rebuilds the runtime order from them by
 * consecutive Index; it links neighbours, accumulates distances and applies the closed flag. It
 * must run before any query on a freshly deserialized line. Queries find the item nearest a point,
 * walk a length along the chain, extract turns and step a position simulation. Clone and MergeWith
 * build new linked lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// One turn found by TryGetTurns: a span between two items, with its length and its angle in
    /// degrees.
    /// </summary>
    public struct RacingLineTurn
    {
        RacingLineItem _firstItem;
        RacingLineItem _lastItem;
        float _length;
        float _angleInDeg;

        public RacingLineTurn(RacingLineItem firstItem, RacingLineItem lastItem, float length, float angleInDeg)
        {
            _firstItem = firstItem;
            _lastItem = lastItem;
            _length = length;
            _angleInDeg = angleInDeg;
        }

        public RacingLineItem FirstItem => _firstItem;
        public RacingLineItem LastItem => _lastItem;
        public float Length => _length;
        public float AngleInDeg => _angleInDeg;
    }

    [Serializable]
    public class RacingLine
    {
        /// <summary>
        /// Runtime order, not serialized, so it stays empty after deserialization until Initialize
        /// rebuilds it.
        /// </summary>
        List<RacingLineItem> _items = new List<RacingLineItem>();

        /// <summary>
        /// Serialized storage; Add fills it by runtime type, and TryFindItem searches it when
        /// rebuilding _items.
        /// </summary>
        [SerializeField, HideInInspector] List<RacingLineItemCollection> _itemCollections = new List<RacingLineItemCollection>();
        [SerializeField, HideInInspector] List<RacingLineItem> _pureItems = new List<RacingLineItem>();

        internal RacingLine() { }

        public bool IsValid => ItemCount > 1;

        /// <summary>
        /// Returns a copy, so changing the array does not reorder the line.
        /// </summary>
        public RacingLineItem[] Items => _items.ToArray();
        public int ItemCount => _items == null ? 0 : _items.Count;
        [HideInInspector] public RacingLineItem FirstItem => ItemCount <= 0 ? null : _items[0];
        [HideInInspector] public RacingLineItem LastItem => ItemCount <= 0 ? null : _items[ItemCount - 1];

        public bool IsClosed
        {
            // Counts as closed only with three or more items and the last item linked forward to
            // the first.
            get { return ItemCount > 2 && LastItem.NextItem == FirstItem; }
            internal set 
            {
                int count = ItemCount;

                if (count > 0)
                {
                    // Setting true on a line of one or two items unlinks the last item instead of
                    // closing the line.
                    bool close = count > 2 && value;
                    BindItems(LastItem, close ? FirstItem : null);
                }
            }
        }

        [HideInInspector] public RacingLineItem this[int index] => _items[index];

        /// <summary>
        /// Unlinks every item's neighbours in all three lists, then empties the lists and sets them
        /// to null; ItemCount then reports 0 through its null check.
        /// </summary>
        public void Clear()
        {
            if (_pureItems != null)
            {
                for (int i = 0; i < _pureItems.Count; ++i)
                {
                    _pureItems[i].NextItem = default;
                    _pureItems[i].PreviousItem = default;
                }

                _pureItems.Clear();
                _pureItems = null;
            }

            if (_itemCollections != null)
            {
                for (int i = 0; i < _itemCollections.Count; ++i)
                {
                    _itemCollections[i].NextItem = default;
                    _itemCollections[i].PreviousItem = default;
                }

                _itemCollections.Clear();
                _itemCollections = null;
            }

            if (_items != null)
            {
                for (int i = 0; i < _items.Count; ++i)
                {
                    _items[i].NextItem = default;
                    _items[i].PreviousItem = default;
                }

                _items.Clear();
                _items = null;
            }
        }

        internal RacingLine Clone()
        {
            RacingLine racingLine = new RacingLine();

            // Each clone is appended and then bound to the clone added before it; on the first
            // pass that predecessor is null.
            for (int i = 0; i < ItemCount; ++i)
            {
                RacingLineItem lastLayoutItem = racingLine.LastItem;
                racingLine.Add(_items[i].Clone());
                racingLine.BindItems(lastLayoutItem, racingLine.LastItem);
            }

            // The closed state is copied last, once all items exist, so the setter can link the
            // last item to the first.
            racingLine.IsClosed = IsClosed;

            return racingLine;
        }

        /// <summary>
        /// Searches plain items first, then collections, so a duplicate Index resolves to the plain
        /// item. It reads the serialized lists, not _items.
        /// </summary>
        internal bool TryFindItem(int index, out RacingLineItem item)
        {
            for (int i = 0; i < _pureItems.Count; ++i)
            {
                RacingLineItem pureItem = _pureItems[i];

                if (pureItem.Index == index)
                {
                    item = pureItem;
                    return true;
                }
            }

            for (int i = 0; i < _itemCollections.Count; ++i)
            {
                RacingLineItemCollection itemCollection = _itemCollections[i];

                if (itemCollection.Index == index)
                {
                    item = itemCollection;
                    return true;
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Links both ways; either side may be null, and the non-null side is still given its
        /// possibly null neighbour.
        /// </summary>
        internal void BindItems(RacingLineItem previousItem, RacingLineItem item)
        {
            if (item != null)
                item.BindWithPreviousItem(previousItem);

            if (previousItem != null)
                previousItem.BindWithNextItem(item);
        }

        internal bool CanBeClosed()
        {
            if (ItemCount <= 2)
                return false;

            RacingLineItem lastItem = LastItem;
            RacingLineItem firstItem = FirstItem;

            // The closing segment runs from the last item to the first. It is rejected if
            // TryGetForward fails, and otherwise needs a dot product above 0.7 with the first
            // item's forward.
            if (!RacingLineItem.TryGetForward(lastItem.Position, firstItem.Position, out Vector3 forward, out float length))
                return false;

            return Common.Vector3Extensions.DotProduct(forward, firstItem.Forward) > 0.7f;
        }

        public void Initialize(bool isClosed)
        {
            RacingLineItem previousItem = null;
            int index = 0;
            _items.Clear();
            float distance = 0.0f;

            // Tries indices 0, 1, 2, … and stops at the first one not found, so a gap drops every
            // later item. Each lookup is a linear search.
            while (TryFindItem(index++, out RacingLineItem currentItem))
            {
                currentItem.InitializeInternalData();

                if (previousItem != null)
                    BindItems(previousItem, currentItem);

                // Runs a second time once the item is bound to its predecessor.
                currentItem.InitializeInternalData();
                // Distances accumulate: first three offsets of a, 5 and 3 give distances of a, a+5
                // and a+8.
                distance += currentItem.PositionOffsetFromPreviousItemMagnitude;
                currentItem.Distance = distance;
                _items.Add(currentItem);
                previousItem = currentItem;
            }

            IsClosed = isClosed;
        }

        /// <summary>
        /// Keeps the serialized lists in step with _items; it does not bind neighbours, which
        /// callers do with BindItems.
        /// </summary>
        internal void Add(RacingLineItem item)
        {
            _items.Add(item);

            if (item is RacingLineItemCollection)
                _itemCollections.Add((RacingLineItemCollection)item);
            else
                _pureItems.Add(item);
        }

        internal void SetVehicleHalfWidth(float vehicleHalfWidth)
        {
            for (int i = 0; i < _items.Count; ++i)
                _items[i].SetVehicleHalfWidth(vehicleHalfWidth);
        }

        internal bool TryGetInitialNearestData(
            Vector3 point,
            Vector3 forward,
            bool rejectReversedItem,
            bool isOnWrongWay,
            bool widthLimit,
            out Vector3 mainItemNearestPosition,
            out float mainItemNearestPositionLerpCoefficient,
            out RacingLineItem nearestItem,
            out Vector3 nearestPosition,
            out float nearestPositionLerpCoefficient,
            out float lateralCoefficient,
            out float lateralDeviationCoefficient,
            out float signedWidth)
        {
            // On the wrong way, the reversed heading is passed to each item's Contains test.
            Vector3 referenceForward = isOnWrongWay ? -forward : forward;
            float nearestPositionSqrMagnitude = float.MaxValue;

            mainItemNearestPosition = Vector3.zero;
            mainItemNearestPositionLerpCoefficient = 0.0f;
            // These defaults are returned if no item reports anything below float.MaxValue; the
            // first item is then the nearest.
            nearestItem = FirstItem;
            nearestPosition = Vector3.zero;
            nearestPositionLerpCoefficient = 0.0f;
            lateralCoefficient = 0.0f;
            lateralDeviationCoefficient = 0.0f;
            signedWidth = 0.0f;

            bool pointContained = false;

            for (int i = 0; i < ItemCount; ++i)
            {
                if (_items[i].Contains(point, referenceForward, rejectReversedItem, out bool isOnPreviousItem, out float localSqrMagnitude, out Vector3 localMainItemNearestPosition, out float localMainItemNearestPositionLerpCoefficient, out RacingLineItem localNearestItem, out Vector3 localNearestPosition, out float localNearestPositionLerpCoefficient, out float localLateralCoefficient, out float localLateralDeviationCoefficient, out float localSignedWidth, widthLimit, true))
                {
                    // Once any item contains the point, only containing items compete on squared
                    // distance. The first containing item replaces a non-containing best even when
                    // that one is closer.
                    if (!pointContained || localSqrMagnitude < nearestPositionSqrMagnitude)
                    {
                        nearestPositionSqrMagnitude = localSqrMagnitude;
                        mainItemNearestPosition = localMainItemNearestPosition;
                        mainItemNearestPositionLerpCoefficient = localMainItemNearestPositionLerpCoefficient;
                        nearestItem = localNearestItem;
                        nearestPosition = localNearestPosition;
                        nearestPositionLerpCoefficient = localNearestPositionLerpCoefficient;
                        lateralCoefficient = localLateralCoefficient;
                        lateralDeviationCoefficient = localLateralDeviationCoefficient;
                        signedWidth = localSignedWidth;
                    }

                    pointContained = true;
                }
                else if (!pointContained && localSqrMagnitude < nearestPositionSqrMagnitude)
                {
                    nearestPositionSqrMagnitude = localSqrMagnitude;
                    mainItemNearestPosition = localMainItemNearestPosition;
                    mainItemNearestPositionLerpCoefficient = localMainItemNearestPositionLerpCoefficient;
                    nearestItem = localNearestItem;
                    nearestPosition = localNearestPosition;
                    nearestPositionLerpCoefficient = localNearestPositionLerpCoefficient;
                    lateralCoefficient = localLateralCoefficient;
                    lateralDeviationCoefficient = localLateralDeviationCoefficient;
                    signedWidth = localSignedWidth;
                }
            }

            // True if any item contains the point; the outputs then describe the closest
            // containing item, otherwise the closest item overall.
            return pointContained;
        }

        /// <summary>
        /// Pairs items by index, so the other line needs at least as many items. Links are retried
        /// both ways under the same thresholds, and across the ends when closed. The final IsClosed
        /// assignment then binds or unbinds the last and first items directly.
        /// </summary>
        internal RacingLine MergeWith(RacingLine otherRacingLine, float maxDistanceOffset, float minForwardDotProduct)
        {
            RacingLine racingLine = new RacingLine();
            RacingLineItem[] otherItems = otherRacingLine.Items;

            for (int i = 0; i < ItemCount; ++i)
                racingLine.Add(_items[i].MergeWith(otherItems[i], maxDistanceOffset, minForwardDotProduct));

            RacingLineItem[] items = racingLine.Items;

            for (int i = 1; i < ItemCount; ++i)
                items[i].TryRebindWithPreviousItem(items[i - 1], maxDistanceOffset, minForwardDotProduct);

            for (int i = 0; i < ItemCount - 1; ++i)
                items[i].TryRebindWithNextItem(items[i + 1], maxDistanceOffset, minForwardDotProduct);

            if (IsClosed)
            {
                RacingLineItem firstItem = racingLine.FirstItem;
                RacingLineItem lastItem = racingLine.LastItem;

                firstItem.TryRebindWithPreviousItem(lastItem, maxDistanceOffset, minForwardDotProduct);
                lastItem.TryRebindWithNextItem(firstItem, maxDistanceOffset, minForwardDotProduct);
            }

            racingLine.IsClosed = IsClosed;

            return racingLine;
        }

        public Vector3 GetPositionFrom(RacingLineItem initialItem, Vector3 initialPosition, float length, float lateralCoefficient, float lateralDeviationCoefficient)
        {
            return initialItem.GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient);
        }

        public Vector3 GetPositionFrom(RacingLineItem initialItem, Vector3 initialPosition,
            float length, float lateralCoefficient, float lateralDeviationCoefficient, out RacingLineItem item, out float lerpCoefficient)
        {
            return initialItem.GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient, out item, out lerpCoefficient);
        }

        public Vector3 GetPositionFrom(RacingLineItem initialItem, Vector3 initialPosition,
            float length, float lateralCoefficient, float lateralDeviationCoefficient,
            ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance,
            ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
            out RacingLineItem item, out float lerpCoefficient)
        {
            Vector3 position = initialItem.GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient, ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, out lerpCoefficient);

            // Each distance becomes length minus the recursion's value; with length 50 and a
            // reported 30, the caller gets 20.
            minSignedCurvatureRadiusDistance = length - minSignedCurvatureRadiusDistance;
            maxNegativeSlopeRadiusDistance = length - maxNegativeSlopeRadiusDistance;

            return position;
        }

        public bool TryGetTurns(float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, out RacingLineTurn[] turns)
        {
            if (!IsValid)
            {
                turns = null;
                return false;
            }

            List<RacingLineTurn> turnList = new List<RacingLineTurn>();
            RacingLineItem lastItem = LastItem;

            // Each search restarts from the previous turn's last item, so consecutive turns share
            // that item. The loop ends when TryGetNextTurn reports no further turn.
            for (RacingLineItem firstItem = FirstItem; firstItem.TryGetNextTurn(lastItem, minLength, absMinAngleInDeg, absMaxCurvatureRadius, out RacingLineItem turnFirstItem, out RacingLineItem turnLastItem, out float turnLength, out float turnAngleInDeg); firstItem = turnLastItem)
                turnList.Add(new RacingLineTurn(turnFirstItem, turnLastItem, turnLength, turnAngleInDeg));

            // True with an empty array means the line is valid but has no turn within the limits.
            turns = turnList.ToArray();

            return true;
        }

        public void ClearItemsPhysicalParameters()
        {
            for (int i = 0; i < _items.Count; ++i)
                _items[i].ClearPhysicalParameters();
        }

        public bool TrySimulateItemsPosition(bool isComputingShortestPath, float deltaTime)
        {
            // Needs a first item that has a next item. The first item is simulated with no
            // predecessor, then the recursion starts from its successor. Forces are applied to all
            // items only if both calls succeed.
            RacingLineItem firstItem = _items[0];

            if (!firstItem.TrySimulatePosition(isComputingShortestPath, deltaTime, default))
                return false;

            if (!firstItem.NextItem.TrySimulatePositionRec(isComputingShortestPath, deltaTime, firstItem))
                return false;

            for (int i = 0; i < _items.Count; ++i)
                _items[i].ApplyForce(deltaTime);

            return true;
        }
    }
}

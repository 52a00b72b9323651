/*
 * Walks the linked items of a RacingLine forward or backward through their NextItem and
 * PreviousItem links, optionally bounded by a first and a last item. The first move lands on the
 * bound item, or on the line's end item when no bound is given. Later moves stop at the bound,
 * stop at the end of an open line, or wrap around a closed line while counting laps. The object is
 * its own enumerable, so every enumeration through it shares one cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.Vehicle
{
    public class RacingLineEnumerator<T> : IEnumerable<T>, IEnumerator<T>
        where T : RacingLineItem
    {
        private RacingLine _racingLine;

        private T _firstItem;
        private T _lastItem;
        private T _currentItem;

        /// <summary>
        /// Net number of wraps: +1 each time MoveNext passes the line's last item and -1 each time
        /// MovePrevious passes its first item, so it can go negative.
        /// </summary>
        private int _lapCount;

        /// ==========================

        internal RacingLineEnumerator(RacingLine racingLine)
        {
            _racingLine = racingLine;

            Reset();
        }

        internal RacingLineEnumerator(RacingLine racingLine, T firstItem, T lastItem)
        {
            _racingLine = racingLine;

            _firstItem = firstItem;
            _lastItem = lastItem;

            Reset();
        }

        /// =========================        

        public T FirstItem
        {
            get
            {
                return _firstItem;
            }
        }

        public T LastItem
        {
            get
            {
                return _lastItem;
            }
        }

        /// ==========================

        object IEnumerator.Current
        {
            get
            {
                return _currentItem;
            }
        }

        public T Current
        {
            get
            {
                return _currentItem;
            }
            set
            {
                _currentItem = value;
            }
        }

        public bool IsAtFirstItem
        {
            get
            {
                // A null bound never matches, so an unbounded walk ends only at an open line's
                // end.
                return (_firstItem != null) && (_currentItem == _firstItem);
            }
        }

        public bool IsAtLastItem
        {
            get
            {
                return (_lastItem != null) && (_currentItem == _lastItem);
            }
        }

        public bool IsAtLimitItem
        {
            get
            {
                return IsAtFirstItem || IsAtLastItem;
            }
        }

        public int LapCount
        {
            get
            {
                return _lapCount;
            }
        }

        /// =======================================

        public IEnumerator<T> GetEnumerator()
        {
            // Resets before returning this, so a foreach restarts the walk from the beginning; the
            // non-generic version returns this as is.
            Reset();

            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        /// =======================================

        public bool MovePrevious()
        {
            if (_currentItem == null)
            {
                // With no current item, the walk starts from the last bound or, without one, the
                // line's last item, and returns false if that is null.
                _currentItem = (_lastItem != null) ? _lastItem : (T)_racingLine.LastItem;

                return _currentItem != null;
            }
            else
            {
                if (IsAtFirstItem)
                {
                    // A bounded walk stops on reaching its first item, checked before any wrap.
                    return false;
                }

                if (_currentItem == _racingLine.FirstItem)
                {
                    if (_racingLine.IsClosed)
                    {
                        // A closed line wraps to the item before its last item, not to the last
                        // item itself, mirroring MoveNext.
                        _currentItem = (T)_racingLine.LastItem.PreviousItem;

                        _lapCount--;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    _currentItem = (T)_currentItem.PreviousItem;
                }
            }

            return true;
        }

        public bool MoveNext()
        {
            if (_currentItem == null)
            {
                _currentItem = (_firstItem != null) ? _firstItem : (T)_racingLine.FirstItem;

                return _currentItem != null;
            }
            else
            {
                if (IsAtLastItem)
                {
                    return false;
                }

                if (_currentItem == _racingLine.LastItem)
                {
                    if (_racingLine.IsClosed)
                    {
                        // Wrapping goes to the item after FirstItem, so FirstItem itself is not
                        // revisited: from the last item of a closed line, LapCount becomes 1 and
                        // Current becomes the second item.
                        _currentItem = (T)_racingLine.FirstItem.NextItem;

                        _lapCount++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    _currentItem = (T)_currentItem.NextItem;
                }
            }

            return true;
        }

        public void Reset()
        {
            _currentItem = null;

            _lapCount = 0;
        }

        public void Dispose()
        {
            // Only the cursor is cleared; LapCount keeps its value until Reset.
            _currentItem = null;

            GC.SuppressFinalize(this);
        }
    }
}

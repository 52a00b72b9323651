/*
 * Keeps a bounded history of serialized vehicle snapshots for scrubbing. Buffers are allocated
 * once and move between a free queue and the ordered history list: WriteData fills a free buffer
 * and recycles the oldest when full, while StopRewinding and Clear give later entries back.
 * StartRewinding freezes the history into an array that TryRewind indexes as the current index
 * moves, and the 0..1 coefficient maps onto that index. Optional user data objects read and write
 * their own fields and are told when rewinding starts and stops.
 */
using Drasario.Common;
using Drasario.Serialization;

using System;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Vehicle
{
    
    public class Rewinder : IDisposable
    {
        private SerializationWriter _writer;

        private int _maxFrameCount;
        private Queue<byte[]> _dataBuffers;
        private List<byte[]> _data;

        /// <summary>
        /// Frozen copy of _data made by StartRewinding; TryRewind reads from it.
        /// </summary>
        private byte[][] _dataArray;

        private bool _isRewinding;
        /// <summary>
        /// Index of the newest written snapshot, or of the one restored while rewinding; -1 before
        /// any write.
        /// </summary>
        private int _currentFrameIndex = -1;
        private float _coefficient = 1f;

        private IRewinderUserData[] _userData;

        /// <summary>
        /// Allocates all maxFrameCount buffers up front, so storing a snapshot does not allocate.
        /// </summary>
        internal Rewinder(int bufferSize, int maxFrameCount, IRewinderUserData[] userData)
        {
            _writer = Replay.CreateWriterInstance(new byte[bufferSize]);

            _maxFrameCount = maxFrameCount;
            _dataBuffers = new Queue<byte[]>(maxFrameCount);
            for (int i = 0; i < maxFrameCount; ++i)
                _dataBuffers.Enqueue(new byte[bufferSize]);

            _data = new List<byte[]>(maxFrameCount);

            _userData = userData;
        }

        public SerializationWriter Writer => _writer;

        public bool IsRewinding => _isRewinding;

        public int DataCount => _data.Count;

        public int CurrentFrameIndex => _currentFrameIndex;

        public float Coefficient
        {
            get => _coefficient;

            set => _coefficient = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Releases the collections but leaves the writer open, because Dispose(false) skips it;
        /// Close or IDisposable.Dispose closes it.
        /// </summary>
        internal void Destroy()
        {
            _data.Clear();
            _data = null;
            _dataArray = null;            

            _dataBuffers.Clear();
            _dataBuffers = null;

            _userData = null;

            Dispose(false);
        }

        internal virtual void Close()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _writer.Close();
                _writer = null;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        internal void Clear()
        {
            while (_data.Count > 0)
                _dataBuffers.Enqueue(_data.RemoveLast());

            _dataArray = null;

            _coefficient = 1f;
        }

        internal bool TryWriteUserData()
        {
            if (_userData == null)
                return false;

            for (int i = 0; i < _userData.Length; ++i)
                _userData[i].TryWrite(_writer);

            return true;
        }

        internal bool TryReadUserData(SerializationReader reader, float timeOffset)
        {
            if (_userData == null)
                return false;

            for (int i = 0; i < _userData.Length; ++i)
                _userData[i].TryRead(reader, timeOffset);

            return true;
        }

        /// <summary>
        /// The oldest entry is recycled as soon as the list reaches _maxFrameCount, so at most
        /// _maxFrameCount - 1 snapshots remain and one buffer stays free for the next dequeue. The
        /// writer is then positioned after its header for the next snapshot.
        /// </summary>
        internal void WriteData()
        {
            byte[] buffer = _dataBuffers.Dequeue();
            _writer.ContentToArray(buffer);
            _data.Add(buffer);

            if (_data.Count >= _maxFrameCount)
                _dataBuffers.Enqueue(_data.RemoveFirst());

            _writer.SeekAfterHeader();

            _currentFrameIndex = _data.Count - 1;
        }

        /// <summary>
        /// With no snapshots the result is -1 and false, and with a single snapshot it is 0.
        /// </summary>
        internal bool TryGetCoefficient(out float coefficient)
        {
            int count = _data.Count;

            if (count == 0)
            {
                coefficient = -1f;
                return false;
            }

            if (count == 1)
            {
                coefficient = 0f;
                return true;
            }

            coefficient = Utils.ClampedIntervalLerp(_currentFrameIndex, 0, count - 1, 0f, 1f);
            return true;
        }

        /// <summary>
        /// No snapshots yields -1 and false, and a single snapshot is index 0. Otherwise the
        /// clamped coefficient is interpolated over 0 to count - 1 and truncated by the int cast.
        /// </summary>
        internal bool TryGetCurrentFrameIndex(float coefficient, out int currentFrameIndex)
        {
            int count = _data.Count;

            if (count == 0)
            {
                currentFrameIndex = -1;
                return false;
            }

            if (count == 1)
            {
                currentFrameIndex = 0;
                return true;
            }

            currentFrameIndex = (int)Utils.Lerp(0, count - 1, Mathf.Clamp01(coefficient));
            return true;
        }

        internal bool TryGetCurrentFrameIndex(out int currentFrameIndex)
        {
            return TryGetCurrentFrameIndex(_coefficient, out currentFrameIndex);
        }

        internal void StartRewinding()
        {
            _dataArray = _data.ToArray();
            _isRewinding = true;
            _coefficient = 1f;

            if (_userData != null)
            {
                for (int i = 0; i < _userData.Length; ++i)
                    _userData[i].StartRewinding();
            }
        }

        /// <summary>
        /// Converts a signed time to whole frames, rounding down, then clamps to the history. With
        /// a 0.02 s step, -0.05 s gives floor(-2.5) = -3, so index 10 becomes 7.
        /// </summary>
        internal bool TryRewind(float timeShift, out byte[] data, out int frameOffset)
        {
            int shift = (int)Mathf.Floor(timeShift / Dynamics.FixedDeltaTime);
            int currentFrameIndex = Mathf.Clamp(_currentFrameIndex + shift, 0, _data.Count - 1);

            return TryRewind(currentFrameIndex, out data, out frameOffset);
        }

        /// <summary>
        /// Returns false for the current index so that no snapshot is reloaded; otherwise it hands
        /// back the snapshot and the signed index distance moved.
        /// </summary>
        internal bool TryRewind(int currentFrameIndex, out byte[] data, out int frameOffset)
        {
            if (currentFrameIndex == _currentFrameIndex)
            {
                data = null;
                frameOffset = 0;
                return false;
            }

            data = _dataArray[currentFrameIndex];
            frameOffset = currentFrameIndex - _currentFrameIndex;
            _currentFrameIndex = currentFrameIndex;

            return true;
        }

        /// <summary>
        /// Snapshots after the current index return to the pool, so the next WriteData appends
        /// right after the restored one.
        /// </summary>
        internal void StopRewinding()
        {
            if (_userData != null)
            {
                for (int i = 0; i < _userData.Length; ++i)
                    _userData[i].StopRewinding();
            }

            while (_data.Count > _currentFrameIndex + 1)
                _dataBuffers.Enqueue(_data.RemoveLast());

            _isRewinding = false;
        }
    }
}

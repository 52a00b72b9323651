/*
 * Contract for extra data a rewinder stores. It reports a buffer size, writes and reads with a
 * time offset, reacts to rewinding start and stop, and is destroyed.
 */
using Drasario.Serialization;

namespace Drasario.Vehicle
{
  public interface IRewinderUserData
  {
    #region Methods
    void Destroy();
    int GetBufferSize();
    bool TryWrite(SerializationWriter writer);
    bool TryRead(SerializationReader reader, float timeOffset);
    void StartRewinding();
    void StopRewinding();
    #endregion
  }
}

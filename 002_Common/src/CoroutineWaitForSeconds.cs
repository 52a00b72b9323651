/// <summary>
/// A coroutine that wait X-seconds
/// </summary>
public class CoroutineWaitForSeconds {
  /// <summary>
  /// Measured from the creation of the CoroutineEx that wraps this object.
  /// </summary>
  public float Seconds;

  public CoroutineWaitForSeconds(float seconds) {
    Seconds = seconds;
  }
}

/*
 * Callback signature for racing line events: the sender and an EventType.
 */
namespace Drasario.Vehicle
{
  public delegate void RacingLineEventHandler(object sender, EventType eventType);
}

/*
 * Callback signature for dynamics events: the sender and which EventType occurred.
 */
using System;

namespace Drasario.Vehicle
{
  public delegate void DynamicsEvent(Object sender, EventType eventType);
}

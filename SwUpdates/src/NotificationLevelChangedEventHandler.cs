/*
 * Callback signature for notification level changes, carrying only the sender.
 */
using System;

namespace SwUpdates
{
    public delegate void NotificationLevelChangedEventHandler(Object oSender);
}

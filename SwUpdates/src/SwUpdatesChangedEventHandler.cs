/*
 * Callback signature for update changes, passing sender plus SwUpdatesChangedEventArgs details.
 */
using System;

namespace SwUpdates
{
    public delegate void SwUpdatesChangedEventHandler(Object oSender, SwUpdatesChangedEventArgs e);
}

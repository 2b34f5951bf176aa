/*
 * Declares the reconnect callback, which receives the last receive time.
 */
using System;

namespace com.torvinex.network {
    public delegate void NetworkConnectedAfterRetry(DateTime lastMessageReceiveTime);
}

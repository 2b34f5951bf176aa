/*
 * Declares the retry-close callback, which receives the last receive time.
 */
using System;

namespace com.torvinex.network {
    public delegate void NetworkCloseForRetry(DateTime lastMessageReceiveTime);
}

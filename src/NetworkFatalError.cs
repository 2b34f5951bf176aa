/*
 * Error kinds, and the callback DalneTec fires when retries run out.
 */
namespace com.torvinex.network {
    public enum NetworkErrorType {
        UNKNOWN,
        DISCONNECT,
        TIMEOUT,
        DECODE
    }
        
    public delegate void NetworkFatalError(NetworkErrorType errorType);
}

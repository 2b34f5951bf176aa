/*
 * Gateway statuses in the server header. DalneTec acts on wait-and-retry and redirect itself and
 * queues all other statuses for dispatch.
 */
namespace com.torvinex.network.proto {
    
    /** 
    * Gateway status code to end user client.
    */
    public enum GatewayStatus {
        GW_OK = 1,
        GW_ERROR = 2,
        GW_WAIT_AND_RETRY = 3,
        GW_UNDER_MAINTENANCE = 4,
        GW_FORCED_UPGRADE_REQUIRED = 5,
        GW_ACCESS_DENIED = 6,
        GW_NO_HTTP_RESPONSE = 10,
        GW_REDIRECT = 11,
        GW_UNDER_MAINTENANCE_ALLOW_OFFLINE = 12,
        UNUSED13 = 13,
        UNUSED14 = 14
    }
}

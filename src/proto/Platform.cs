namespace com.torvinex.network.proto {
    
    /**
    * platforms supported by game server
    */
    public enum Platform {
        /// <summary>
        /// Generated enum; values must match the server's.
        /// </summary>
        NA = 0,
        IOS = 1,
        ANDROID = 2,
        WEB = 3,
        WINDOWS_PHONE = 4,
        UNUSED5 = 5,
        UNUSED6 = 6
    }
}

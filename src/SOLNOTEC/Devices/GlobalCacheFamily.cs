namespace SOLNOTEC.Devices
{
    /// <summary>
    ///  Global Caché product family, as selected from the beacon model
    /// </summary>
    public enum GlobalCacheFamily
    {
        /// <summary>
        /// globalConnect is the zero value, which Parse leaves when no model rule matches.
        /// </summary>
        globalConnect,
        iTach,
        flex,
        gc100,
    }

    /// <summary>
    ///  A port on a module of a Global Caché unit
    /// </summary>
    public interface IGlobalCachePort
    {
        /// <summary>
        /// Module and Port together address one connector, as in the "module:port" commands a unit
        /// is sent.
        /// </summary>
        int Module { get; }
        int Port { get; }
    }
}

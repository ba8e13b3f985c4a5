namespace Dordatia.Moon
{
    /// <summary>
    /// Implemented by an add-on dll beside the installed exe. The class needs a parameterless
    /// constructor; App creates it at startup and calls Initialize with the shared Api.
    /// </summary>
    public interface IPlugin
    {
        void Initialize(Api api);
    }
}

using LensControlService.Interfaces.ClientContext;

namespace LensControlService
{
    /// <summary>
    /// The client context that GlobalConstants detects from the flavour files next to the service.
    /// </summary>
    public class ClientContextProvider : IClientContextProvider
    {
        public Context Context => GlobalConstants.ClientContext switch
        {
            ClientContext.ZOOM => Context.Zoom,
            ClientContext.MTR or ClientContext.PCROOM or ClientContext.DESKTOP_WIN or ClientContext.DESKTOP_MAC => Context.Desktop,
            _ => Context.Unknown
        };

        public bool IsRoom => GlobalConstants.IsRoomSystem;
        public string Pid => GlobalConstants.ProductId;
        public string AppName => GlobalConstants.AppName;
        public string ProxyAgent => GlobalConstants.ProxyAgent;
        public string Family => GlobalConstants.Family;

        /// <summary>
        /// A room system has no user to dismiss its devices, so it keeps listing all of them.
        /// </summary>
        public bool IncludeAllDevices => IsRoom;
    }
}

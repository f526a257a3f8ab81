/*
 * Names the network this PC is on, for the send window's heading.
 */
using Windows.Networking.Connectivity;

namespace Garrinia.App.Services;

public static class NetworkInfo
{
    /// <summary>
    /// The connected network's profile name (a Wi-Fi SSID or "Network 2"), or null when offline or
    /// when Windows won't say.
    /// </summary>
    public static string? CurrentNetworkName()
    {
        try
        {
            return NetworkInformation.GetInternetConnectionProfile()?.ProfileName;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

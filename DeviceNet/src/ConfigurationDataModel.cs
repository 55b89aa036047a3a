using System;

/// <summary>
/// Serialisable settings holder. The endpoint stays empty unless it is set.
/// </summary>
[Serializable]
public class ConfigurationDataModel
{
    public string ServerEndpoint = String.Empty;
    /// <summary>
    /// When set, discovery binds to this one address and is sent to it, instead of being
    /// broadcast from every local address (127.0.0.1 keeps runs on this machine).
    /// </summary>
    public string DiscoveryAddress = String.Empty;
}

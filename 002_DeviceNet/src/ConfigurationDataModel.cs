using System;

/// <summary>
/// Serialisable settings holder. The endpoint stays empty unless it is set.
/// </summary>
[Serializable]
public class ConfigurationDataModel
{
    public string ServerEndpoint = String.Empty;
}

#pragma warning disable
/// <summary>
/// Holds the Fody and Costura version strings stamped into this assembly.
/// </summary>
internal class ProcessedByFody
{
    /// <summary>
    /// The version of Fody that was used to build the assembly.
    /// </summary>
    internal const string FodyVersion = "3.3.5.0";
    /// <summary>
    /// The version of Costura that was used to build the assembly.
    /// </summary>
    internal const string Costura = "3.3.2.0";
}
#pragma warning restore

/// <summary>
/// Constants should only be put inside this class file if they are used in more than 1 other class 
/// <para>
///     This is done as not to clutter the other files and to eliminate the need to put the same constant
///     in 2 different places
/// </para>
/// </summary>
public static class UniversalConstantMembers
{
    public static readonly string ConfigFileName = "Config";
    public static readonly string WandFileName = "WandSamples";
    public static readonly string FileFormat = ".json";
    public static readonly string CalibrationFolderName = "FilesCreatedOn";
    /// <summary>
    /// Two-digit day, month abbreviation in the current culture, then two-digit year.
    /// </summary>
    public static readonly string CalibrationFileDateFormat = "ddMMMyy";
    /// <summary>
    /// These two are mutable statics shared by every user of the class.
    /// </summary>
    public static bool FolderCreated = false;
    public static bool DebugFlag = false;
}

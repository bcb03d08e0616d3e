namespace DalvoLor
{
    /// <summary>
    /// The theme choice. System follows the Windows app theme; the lower-cased name is what the
    /// pages send and receive.
    /// </summary>
    internal enum AppearanceMode
    {
        Blue,
        Dark,
        Orange,
        System
    }
}

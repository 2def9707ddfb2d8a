/*
 * Identifies where a license is read from: files or a database.
 */
namespace Brironix.BraraLia.EnvironmentDetection
{
    public enum LicenseSource
    {
        FileSystem = 1,
        Database = 2,
    }
}

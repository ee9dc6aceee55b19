/*
 * Plain data record for one licensed device: id, name, optional last-seen.
 */
namespace PririNix
{
    public sealed class LicenseDevice
    {
        public string Id;
        public string Name;
        public long?  LastSeen;
    }
}

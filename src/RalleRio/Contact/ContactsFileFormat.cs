/*
 * Kinds of contact file, stored as one byte; zero means the format is unknown.
 */
namespace RalleRio.Contact
{
    public enum ContactsFileFormat : byte
    {
        Unknown = 0x00,
        vCard = 0x01,
        WinContact = 0x02
    }
}

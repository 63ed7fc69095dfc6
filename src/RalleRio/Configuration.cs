/*
 * Two enums, sync direction and a no-vCards action, each ending in Unknown.
 */
namespace RalleRio
{
    public enum SyncDirection { fast, twoway, fromclient, fromserver, Unknown }
    public enum NoVCardsAction { GetFromServer, DeleteOnServer, TryAgain, AbortSync, Unknown }
}

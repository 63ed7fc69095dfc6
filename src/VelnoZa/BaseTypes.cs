/*
 * Small shared types: an emptiness check, item kinds and a message callback.
 */
namespace VelnoZa
{
    public interface IEmptyable
    {
        bool IsEmpty();
    }

    public enum ItemType
    {
        Contact,

    }

    public delegate void SimpleMessageEventHandler(string message);
}

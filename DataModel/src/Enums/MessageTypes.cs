/*
 * Kinds of message stored for the back office.
 */
namespace DataModel
{
    public enum MessageTypes
    {
        Error
    }
}

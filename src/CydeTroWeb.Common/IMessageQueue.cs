/*
 * Abstraction for posting a text message to a named queue.
 */
namespace CydeTroWeb.Common
{
    public interface IMessageQueue
    {
        void PutMessage(string queueName, string message);
    }
}

/*
 * Which side of a conversation spoke: the agent or the consumer.
 */
namespace TranscriptionDataProcessor.Models.Enums
{
    public enum SpokenBy
    {
        Agent,
        Consumer
    }
}

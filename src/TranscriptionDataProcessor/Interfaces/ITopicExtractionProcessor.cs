/*
 * Contract for extracting key phrases from a block of text asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TranscriptionDataProcessor.Interfaces
{
    public interface ITopicExtractionProcessor
    {
        Task<List<string>> GetKeyPrases(string text);
    }
}

/*
 * Storage contract for interactions: lookup by recording and customer, filtered queries and
 * listing by company, plus add and update.
 */
using System.Collections.Generic;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository.Interactions;

namespace VoiceAnalytics.Repository.Interfaces
{
    public interface IInteractionRepository
    {
        /// <summary>
        /// It returns a sequence, so one recording and customer may map to several interactions.
        /// </summary>
        IEnumerable<Interaction> Get(string recordingId, string customerId);
        bool Exists(string recordingId, string customerId);
        IEnumerable<Interaction> Query(string companyId, InteractionQuery query);
        IEnumerable<Interaction> GetAll(string companyId);
        void Add(Interaction interaction);
        void Update(Interaction interaction);
    }
}

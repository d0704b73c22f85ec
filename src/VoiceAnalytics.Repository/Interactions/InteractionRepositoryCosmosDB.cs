using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository.Interfaces;

namespace VoiceAnalytics.Repository.Interactions
{
    /// <summary>
    /// Interactions in the "Interactions" collection: Interaction documents, their company in CustomerId.
    /// </summary>
    public class InteractionRepositoryCosmosDB : IInteractionRepository
    {
        private readonly CosmosCollection interactions;

        public InteractionRepositoryCosmosDB(DocumentClient client, string databaseId)
        {
            interactions = new CosmosCollection(client, databaseId, "Interactions");
        }

        /// <summary>
        /// The interactions of the recording; of every customer when customerId is null.
        /// </summary>
        public IEnumerable<Interaction> Get(string recordingId, string customerId)
        {
            if (customerId == null)
                return interactions.Query<Interaction>("SELECT * FROM c WHERE c.RecordingId = @recordingId",
                    new SqlParameter("@recordingId", recordingId));
            return interactions.Query<Interaction>("SELECT * FROM c WHERE c.RecordingId = @recordingId AND c.CustomerId = @customerId",
                new SqlParameter("@recordingId", recordingId), new SqlParameter("@customerId", customerId));
        }

        public bool Exists(string recordingId, string customerId)
        {
            return Get(recordingId, customerId).Any();
        }

        /// <summary>
        /// The company's interactions of the query's conversation and profile (a null field does not filter).
        /// </summary>
        public IEnumerable<Interaction> Query(string companyId, InteractionQuery query)
        {
            string sql = "SELECT * FROM c WHERE c.CustomerId = @companyId";
            var parameters = new List<SqlParameter> { new SqlParameter("@companyId", companyId) };
            if (query.ConversationId != null)
            {
                sql += " AND c.ConversationId = @conversationId";
                parameters.Add(new SqlParameter("@conversationId", query.ConversationId));
            }
            if (query.ProfileId != null)
            {
                sql += " AND ARRAY_CONTAINS(c.Profiles, @profileId)";
                parameters.Add(new SqlParameter("@profileId", StoredId(query.ProfileId)));
            }
            return interactions.Query<Interaction>(sql, parameters.ToArray());
        }

        public IEnumerable<Interaction> GetAll(string companyId)
        {
            return interactions.Query<Interaction>("SELECT * FROM c WHERE c.CustomerId = @companyId",
                new SqlParameter("@companyId", companyId));
        }

        public void Add(Interaction interaction)
        {
            interactions.Create(interaction);
        }

        /// <summary>
        /// Replaces the stored interaction of the same recording, customer and time span with this newly generated
        /// one, which takes over the stored interaction's id; adds it when there is none.
        /// </summary>
        public void Update(Interaction interaction)
        {
            var stored = Get(interaction.RecordingId, interaction.CustomerId).FirstOrDefault(i =>
                i.CustomerId == interaction.CustomerId &&
                i.RecordingTimeSpan.Start == interaction.RecordingTimeSpan.Start &&
                i.RecordingTimeSpan.End == interaction.RecordingTimeSpan.End);
            if (stored == null)
            {
                interactions.Upsert(interaction);
                return;
            }
            interaction.InteractionId = stored.InteractionId;
            interactions.Replace(stored.InteractionId.ToString(), interaction);
        }

        /// <summary>
        /// Deletes the interaction with this id, if it belongs to the company; of any company when companyId is null.
        /// </summary>
        public void DeleteById(string id, string companyId)
        {
            var found = companyId == null
                ? interactions.Query<Interaction>("SELECT * FROM c WHERE c.id = @id", new SqlParameter("@id", StoredId(id)))
                : interactions.Query<Interaction>("SELECT * FROM c WHERE c.id = @id AND c.CustomerId = @companyId",
                    new SqlParameter("@id", StoredId(id)), new SqlParameter("@companyId", companyId));
            foreach (var interaction in found)
                interactions.Delete(interaction.InteractionId.ToString());
        }

        /// <summary>
        /// A Guid as stored (lower case, with hyphens); any other text unchanged.
        /// </summary>
        private static string StoredId(string id)
        {
            Guid guid;
            return Guid.TryParse(id, out guid) ? guid.ToString() : id;
        }
    }
}

/*
 * Gives synchronous access to one Cosmos DB collection: parameterized SQL queries, document
 * create, replace, upsert and delete, and user-defined functions. Each of these blocks on the
 * matching async DocumentClient call. Every operation first calls EnsureExists, which checks for
 * or creates the database and collection once per instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Microsoft.Azure.Documents.Linq;

namespace VoiceAnalytics.Repository
{
    /// <summary>
    /// One unpartitioned Cosmos DB collection. It and its database are created on first use, when missing;
    /// a newly created collection is handed to onCreated (to load its server-side functions).
    /// </summary>
    internal class CosmosCollection
    {
        private readonly DocumentClient client;
        private readonly string databaseId;
        private readonly string collectionId;
        private readonly Action<CosmosCollection> onCreated;
        private readonly object sync = new object();
        /// <summary>
        /// Set once the database and collection are known to exist. It is read and written only
        /// while holding sync.
        /// </summary>
        private bool exists;

        public CosmosCollection(DocumentClient client, string databaseId, string collectionId, Action<CosmosCollection> onCreated = null)
        {
            this.client = client;
            this.databaseId = databaseId;
            this.collectionId = collectionId;
            this.onCreated = onCreated;
        }

        private Uri CollectionUri => UriFactory.CreateDocumentCollectionUri(databaseId, collectionId);

        public List<T> Query<T>(string sql, params SqlParameter[] parameters)
        {
            EnsureExists();
            var spec = new SqlQuerySpec(sql, new SqlParameterCollection(parameters));
            // Each ExecuteNextAsync call returns one page. The loop drains every page into one
            // list, so a large result is held fully in memory.
            var query = client.CreateDocumentQuery<T>(CollectionUri, spec, new FeedOptions { EnableCrossPartitionQuery = true }).AsDocumentQuery();
            var results = new List<T>();
            while (query.HasMoreResults)
            {
                results.AddRange(query.ExecuteNextAsync<T>().GetAwaiter().GetResult());
            }
            return results;
        }

        public void Create(object document)
        {
            EnsureExists();
            client.CreateDocumentAsync(CollectionUri, document).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The document is addressed by id, and the call fails if no document has that id.
        /// </summary>
        public void Replace(string id, object document)
        {
            EnsureExists();
            client.ReplaceDocumentAsync(UriFactory.CreateDocumentUri(databaseId, collectionId, id), document).GetAwaiter().GetResult();
        }

        public void Upsert(object document)
        {
            EnsureExists();
            // Creates the document, or overwrites the one with the same id.
            client.UpsertDocumentAsync(CollectionUri, document).GetAwaiter().GetResult();
        }

        public void Delete(string id)
        {
            EnsureExists();
            client.DeleteDocumentAsync(UriFactory.CreateDocumentUri(databaseId, collectionId, id)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Creates the user-defined function, or replaces it when it exists.
        /// </summary>
        public void UpsertUserDefinedFunction(string id, string body)
        {
            EnsureExists();
            var function = new UserDefinedFunction { Id = id, Body = body };
            client.UpsertUserDefinedFunctionAsync(CollectionUri, function).GetAwaiter().GetResult();
        }

        private void EnsureExists()
        {
            lock (sync)
            {
                if (exists)
                    return;
                // This runs under the lock, so concurrent first calls on this instance create the
                // database and collection only once.
                client.CreateDatabaseIfNotExistsAsync(new Database { Id = databaseId }).GetAwaiter().GetResult();
                var response = client.CreateDocumentCollectionIfNotExistsAsync(UriFactory.CreateDatabaseUri(databaseId),
                    new DocumentCollection { Id = collectionId }).GetAwaiter().GetResult();
                // The flag is set before onCreated runs. A callback that calls this collection's
                // methods, such as UpsertUserDefinedFunction, then returns from EnsureExists at
                // once instead of recursing, because the lock is reentrant on the same thread. If
                // the callback throws, it is not run again.
                exists = true;
                // Created comes back only when this call made the collection. An existing
                // collection gives OK, and the callback is skipped.
                if (response.StatusCode == HttpStatusCode.Created)
                    onCreated?.Invoke(this);
            }
        }
    }
}

/*
 * Gives LINQ access to the AgentCommands table and works like a data context. Callers queue
 * deletes and replaces with DeleteObject and UpdateObject, then call SaveChanges to run them one
 * at a time.
 */
using System.Collections.Generic;
using System.Linq;
using CydeTroWeb.Common;
using Microsoft.WindowsAzure.Storage.Table;

namespace DataServiceConnection
{
    public class TableService : ITableService
    {
        private readonly CloudTable agentCommands;
        private readonly List<TableOperation> pending = new List<TableOperation>();

        public TableService(string account, byte[] key)
        {
            agentCommands = StorageAccount.Get(account, key).CreateCloudTableClient().GetTableReference("AgentCommands");
        }

        public IQueryable<AgentCommand> AgentCommands
        {
            get
            {
                agentCommands.CreateIfNotExists();
                return agentCommands.CreateQuery<AgentCommand>();
            }
        }

        public void DeleteObject(AgentCommand command)
        {
            pending.Add(TableOperation.Delete(command));
        }

        public void UpdateObject(AgentCommand command)
        {
            // Replace uses the entity's ETag, so it fails if the row changed after the entity was
            // read.
            pending.Add(TableOperation.Replace(command));
        }

        public void SaveChanges()
        {
            // Each operation is removed only after it succeeds. If one throws, it and the later
            // ones stay pending for the next SaveChanges.
            foreach (var operation in pending.ToList())
            {
                agentCommands.Execute(operation);
                pending.Remove(operation);
            }
        }
    }
}

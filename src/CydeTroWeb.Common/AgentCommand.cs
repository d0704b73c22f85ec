using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace CydeTroWeb.Common
{
    /// <summary>
    /// A command sent to an agent, stored in the AgentCommands table with the command id as PartitionKey.
    /// </summary>
    public class AgentCommand : TableEntity
    {
        public string Status { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}

using System.Linq;

namespace CydeTroWeb.Common
{
    /// <summary>
    /// The AgentCommands table. Deletes and updates are queued and carried out by SaveChanges.
    /// </summary>
    public interface ITableService
    {
        IQueryable<AgentCommand> AgentCommands { get; }

        void DeleteObject(AgentCommand command);

        void UpdateObject(AgentCommand command);

        void SaveChanges();
    }
}

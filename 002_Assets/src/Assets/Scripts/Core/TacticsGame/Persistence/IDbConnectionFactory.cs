/*
 * Contract that creates DbConnection instances and reports a provider name string.
 */
using System.Data.Common;

namespace TacticsGame.Persistence
{
    public interface IDbConnectionFactory
    {
        DbConnection Create();
        string ProviderName { get; }
    }
}

/*
 * Dispose closes the command, then the connection, only once.
 */
namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    internal sealed partial class ValueLookup
    {
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            command.Dispose();
            connection.Dispose();
        }
    }
}

/*
 * Stores the facade passed to the primary constructor in a readonly field.
 */
namespace WELVORO.Api.Mcp;

public sealed partial class WelvoroLiveTradingMcpTools(IWelvoroMcpFacade facade)
{
    private readonly IWelvoroMcpFacade _facade = facade;
}

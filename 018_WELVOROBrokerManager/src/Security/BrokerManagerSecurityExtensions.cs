/*
 * Adds ordered gates to the request pipeline. A disallowed Host gets 400, and a disallowed Origin
 * gets 403. CORS runs next, and then an optional bearer check returns 401. A gate stops a request
 * by returning without calling next.
 */
namespace WELVORO.BrokerManager.Security;

public static class BrokerManagerSecurityExtensions
{
    public static WebApplication UseBrokerManagerSecurity(
        this WebApplication app,
        BrokerManagerSecurityBoundary boundary)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(boundary);

        app.Use(async (context, next) =>
        {
            if (!boundary.IsHostAllowed(context.Request.Host))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            await next();
        });

        app.Use(async (context, next) =>
        {
            // A request with no Origin passes, but one with several Origin values is refused even
            // if each would be allowed.
            if (context.Request.Headers.TryGetValue("Origin", out var origin)
                && (origin.Count != 1
                    || !boundary.IsOriginAllowed(origin[0]!)))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            await next();
        });

        app.UseCors();

        // The bearer middleware is registered only when the boundary requires it.
        if (boundary.RequiresBearer)
        {
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path;
                // A GET to the health path skips the token check, and the path match ignores case.
                if (HttpMethods.IsGet(context.Request.Method)
                    && path.Equals(BrokerManagerSecurityBoundary.HealthPath, StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }

                if (!boundary.TryAuthenticateBearer(context.Request))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    // The Bearer challenge header tells the client which scheme the 401 expects.
                    context.Response.Headers.WWWAuthenticate = "Bearer";
                    return;
                }

                await next();
            });
        }

        return app;
    }
}

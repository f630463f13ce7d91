using WELVORO.Api.Models;

public partial class Program
{
    /// <summary>A worker's answer relayed as it came: its status, content type and body.</summary>
    private static IResult ToProxyResult((int StatusCode, string ContentType, string Body) response) =>
        Results.Content(response.Body, response.ContentType, System.Text.Encoding.UTF8, response.StatusCode);

    private static ErrorResponse ToErrorResponse(Exception exception) => new() { Error = exception.Message };
}

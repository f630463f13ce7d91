/*
 * HTTP handlers that create and cancel event reminders through EventReminderService and turn each
 * outcome into a status code: a validation message gives 400, an InvalidOperationException from
 * creation gives 409, a missing reminder gives 404, and success gives 201 or 200.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Endpoints;

public static partial class CalendarV2Endpoints
{
    public static async Task<IResult> CreateAsync(
        EventReminderService service,
        EventReminderRequest request,
        CancellationToken cancellationToken)
    {
        // Validation runs first, so an invalid request never reaches the service's create call.
        var validationError = service.Validate(request);
        if (validationError is not null)
        {
            return Error(StatusCodes.Status400BadRequest, Localization.Messages.FcW(), validationError);
        }

        try
        {
            var (reminder, created) = await service.CreateAsync(request, cancellationToken).ConfigureAwait(false);
            // The flag reports whether a new reminder was made; when false, the returned reminder
            // is sent with 200 instead of 201.
            return created ? Results.Json(reminder, statusCode: StatusCodes.Status201Created) : Results.Ok(reminder);
        }
        catch (InvalidOperationException exception)
        {
            return Error(StatusCodes.Status409Conflict, Localization.Messages.Fcw(), exception.Message);
        }
    }

    public static async Task<IResult> CancelAsync(
        string id,
        EventReminderService service,
        CancellationToken cancellationToken)
    {
        var reminder = await service.CancelAsync(id, cancellationToken).ConfigureAwait(false);
        // A null result means no reminder matched the id, which is embedded in the 404 message.
        return reminder is null
            ? Error(StatusCodes.Status404NotFound, Localization.Messages.FcX(), Localization.Messages.Fcx() + id + Localization.Messages.BwD())
            : Results.Ok(reminder);
    }
}

using WELVORO.Api.Services.Notifications;

public partial class Program
{
    // The event reminders: one service, also run in the background to fire the due reminders.
    static partial void AddNotificationServices(IServiceCollection services)
    {
        services.AddSingleton<EventReminderService>();
        services.AddHostedService(sp => sp.GetRequiredService<EventReminderService>());
    }
}

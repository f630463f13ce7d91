using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddUiControlServices(IServiceCollection services) => services.AddSingleton<UiControlService>();
}

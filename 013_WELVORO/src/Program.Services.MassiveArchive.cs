using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddMassiveArchiveServices(IServiceCollection services) => services.AddSingleton<MassiveArchiveCoordinator>();
}

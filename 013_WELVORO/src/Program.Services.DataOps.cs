using WELVORO.Api.Services.DataOps;

public partial class Program
{
    static partial void AddDataOpsServices(IServiceCollection services) => services.AddSingleton<DataLibraryService>();
}

/*
 * Builds the MAUI app: registers the client service and the main page as singletons, configures
 * the font mapper, then builds it.
 */
namespace pl.elmetix.MyDeskViewerA;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<eViewClientService>();
        builder.Services.AddSingleton<MainPage>();

        AptosFontMapper.Configure();
        return builder.Build();
    }
}

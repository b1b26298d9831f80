using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace Solterix.NetCore;

public static class QuasarApplication
{
    /// <summary>
    /// Serves the UI's static files and answers client-side routes with its index.html.
    /// </summary>
    public static WebApplication AddQuasarApplication(this WebApplication app, string uiPath)
    {
        var fileProvider = new PhysicalFileProvider(uiPath);

        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });
        app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = fileProvider });

        return app;
    }
}

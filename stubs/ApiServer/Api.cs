// Stand-in for the game's web API: a small HTTP server on 127.0.0.1 answering the routes the game
// calls, in the envelope ApiEnvelope reads ({success, data} or {success:false, error, code}).
// Settings (appsettings.json, environment variables such as Api__RequiredVersion, or command-line
// arguments such as --Api:RequiredVersion=1.0.0): the address it listens on, the version a build
// must have to play multiplayer, and the matchmaking switch the info read carries.
namespace ApiServer
{
    public static class Api
    {
        public static WebApplication Build(string[] _args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = _args, ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(builder.Configuration["Api:Url"] ?? "http://127.0.0.1:3001");
            var app = builder.Build();
            var api = app.MapGroup("/api/v1");

            api.MapGet("/info", (IConfiguration _config) => Ok(new
            {
                version = _config["Api:RequiredVersion"] ?? "1.0.0",
                matchmaking = _config["Api:Matchmaking"] ?? "host",
            }));

            return app;
        }

        static IResult Ok(object _data) => Results.Json(new { success = true, data = _data });
    }
}

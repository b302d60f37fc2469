// Stand-in for the SLM licence server the panel calls (License:ServerUrl): it answers every request,
// whatever its slm_action (slm_activate, slm_check, slm_deactivate, ...), with a refusal. No key is ever accepted.

var builder = WebApplication.CreateBuilder(args);
// The port comes from --urls; without it the stand-in listens on 127.0.0.1:5099 only.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5099");

var app = builder.Build();

app.Run(async context =>
{
    var action = context.Request.Query["slm_action"].ToString();
    if (string.IsNullOrEmpty(action) && context.Request.HasFormContentType)
        action = (await context.Request.ReadFormAsync())["slm_action"].ToString();

    // The panel reads "result" (anything but "success" is a refusal) and shows "message".
    // Status "blocked" is a second guard: the panel also requires status "active".
    await context.Response.WriteAsJsonAsync(new
    {
        result = "error",
        status = "blocked",
        message = "Invalid license key: this licence server accepts no key.",
        error_code = 60,
        slm_action = action,
    });
});

app.Run();

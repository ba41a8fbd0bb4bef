// Stand-in for the outside services that ZALVETIA calls, which can't be had here; started by the
// README's test command. The e-invoice exchange service (EInvoice.cs) listens on
// http://localhost:5080.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(5080));
var app = builder.Build();
EInvoice.Map(app);
app.Run();

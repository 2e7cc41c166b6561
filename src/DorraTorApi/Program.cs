/*
 * Sets up the web host: configuration, a logger, the SQL helper and the DorraTor service as
 * singletons, an in-memory EF Core context and the controllers.
 */
using DorraTor.Data;
using DorraTor.Interfaces;
using DorraTorApi.Data;
using DorraTorApi.Interfaces;
using DorraTorApi.Services;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IConfigurationRoot>(builder.Configuration);
// Components that take a plain ILogger get one with the category DorraTor.
builder.Services.AddSingleton<ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("DorraTor"));
builder.Services.AddSingleton<ISQLQuery, SQLQuery>();
builder.Services.AddSingleton<IDorraTorService, DorraTorService>();
// The in-memory database lives inside the process, so its contents are gone once the host exits.
builder.Services.AddDbContext<DorraTorContext>(options => options.UseInMemoryDatabase("DorraTor"));
builder.Services.AddControllers();

var app = builder.Build();

// SqlServerDiagnose runs on foreground threads: stop every AG so that the host can exit.
app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<IDorraTorService>().DeleteAll());
app.MapControllers();
app.Run();

/*
 * Builds the host, gives its configuration to AppSettings before any reader needs it, registers
 * the database context, CORS and controllers, then serves.
 */
using CryptoDataModel;
using cryptows.classes;

var builder = WebApplication.CreateBuilder(args);
AppSettings.Configuration = builder.Configuration;

builder.Services.AddDbContext<CryptoContext>();
builder.Services.AddCors(options => options.AddPolicy("SiteCorsPolicy",
    policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();
app.UseCors();
app.MapControllers();
app.Run();

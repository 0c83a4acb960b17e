// Stands in for the nopCommerce host program: placeholder until the host is written.
var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/", () => "host stand-in");
app.Run();

// Stand-in for the broker's trading server (placeholder until its issue lands).
var app = WebApplication.CreateBuilder(args).Build();
app.Run();

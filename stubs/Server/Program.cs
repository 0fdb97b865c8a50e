// Заменитель: один процесс, который играет сервер платформы RalreDex и сайт клиники на WordPress
// с плагином RalreDex. Запуск: dotnet stubs/Server/bin/Release/net10.0/RalreDex.StubServer.dll --urls http://127.0.0.1:<порт>
using RalreDex.StubServer;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = new StubState();
SitePluginRoutes.Use(app, state);
PlatformRoutes.UseDeviceAuthentication(app, state);
PlatformRoutes.Map(app, state);
AdminRoutes.Map(app, state);
app.Run();

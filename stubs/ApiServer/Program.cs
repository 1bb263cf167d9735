// Stands in for the JALTAZO portal API (a stand-in, not the real server).
using SydeVex.ApiServer;

ApiServerApp.Create(args).Run();

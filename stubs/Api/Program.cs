// Stand-in for the backend API: entry point.
using VelteTec.Stubs.Api;

ApiServer.Build(args).Run();

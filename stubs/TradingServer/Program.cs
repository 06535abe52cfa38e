// Stand-in for the broker's trading server: entry point. Everything else lives in StandInServer.Build.
TradingServer.StandInServer.Build(args).Run();

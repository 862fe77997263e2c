// Stand-in for the Quorum workspace server: the entry point; everything is built in QuorumServerApp so tests can host it.
using QuorumServer;

var app = QuorumServerApp.Build(args);
app.Run();

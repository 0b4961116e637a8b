// Stand-in for the product's backend API (not in the files): runs the in-memory stand-in as a program.
// dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using PeldaTia.Stubs.ApiServer;

await ApiStandIn.Build(args).RunAsync();

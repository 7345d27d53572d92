// Starts the stand-in for the coffee machine vendor's API server until Ctrl+C.
using CoffeeMachineApi;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: CoffeeMachineApi <prefix, e.g. http://localhost:5080/> <sales.json> <login> <password>");
    return 1;
}
using (new ApiServer(args[0], args[1], args[2], args[3]))
{
    Console.WriteLine($"Listening on {args[0]}");
    Thread.Sleep(Timeout.Infinite);
}
return 0;

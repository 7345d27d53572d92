/*
 * Runs the plugin outside the POS front. An in-memory front serves as log, operation and
 * integration service. Its data storage sits in the program's data folder, and it holds one
 * terminal group led by the host terminal, one externally processed payment type and three priced
 * products. The plugin runs until Enter is pressed, and then the orders it made are printed with
 * their guests, items, payments, state and comment.
 */
using System;
using System.IO;
using System.Linq;
using Get.Front.Plugin.CoffeeMachine;
using Resto.Front.Api;

// Does the front's part: builds an in-memory front, fills PluginContext and creates the plugin.
var front = new InMemoryFront(Path.Combine(AppContext.BaseDirectory, "data"))
{
    HostTerminal = new Terminal()
};
front.TerminalsGroups.Add(new TerminalsGroup { MainTerminal = front.HostTerminal, DefaultTable = new Table() });
front.PaymentTypes.Add(new PaymentType { Id = Guid.Parse("0c0ffee0-0000-4000-8000-0000000000aa"), Name = "Coffee machine", CanBeExternalProcessed = true });
front.Products.Add(new Product { Id = Guid.Parse("0c0ffee0-0000-4000-8000-000000000101"), Name = "Espresso", Price = 120m });
front.Products.Add(new Product { Id = Guid.Parse("0c0ffee0-0000-4000-8000-000000000102"), Name = "Cappuccino", Price = 180m });
front.Products.Add(new Product { Id = Guid.Parse("0c0ffee0-0000-4000-8000-000000000103"), Name = "Latte", Price = 200m });

PluginContext.Log = front;
PluginContext.Operations = front;
PluginContext.Integration = front;

var plugin = new CoffeeMachinePlugin();
Console.WriteLine("Press Enter to stop the plugin.");
Console.ReadLine();
plugin.Dispose();

// Orders is read after Dispose, and each read returns a copy taken under the front's lock.
foreach (var order in front.Orders)
{
    Console.WriteLine($"Order {order.Number}: guest {string.Join(", ", order.Guests.Select(g => g.Name))}; "
        + $"items {string.Join(", ", order.Items.Select(i => $"{i.Amount} x {i.Product.Name} ({i.Product.Price})"))}; "
        + $"payments {string.Join(", ", order.Payments.Select(p => $"{p.Type.Name} {p.Sum}"))}; "
        + $"{(order.IsClosed ? "closed" : "open")}; comment: {order.Comment}");
}

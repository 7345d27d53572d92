using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CoffeeMachineApi;
using Get.Front.Plugin.CoffeeMachine.Properties;
using Resto.Front.Api;
using Xunit;

namespace Get.Front.Plugin.CoffeeMachine.Tests
{
    /// <summary>
    /// Runs CoffeeMachinePlugin as the front creates it, against the in-memory front and the
    /// vendor API stand-in on a free loopback port.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private const string Seed = "2024-03-13T20:08:48";
        /// <summary>
        /// These product ids go into each sale's code_ext; a sale whose code_ext is null or names
        /// no product gives no order.
        /// </summary>
        private static readonly Guid Espresso = Guid.NewGuid();
        private static readonly Guid Latte = Guid.NewGuid();
        private readonly PaymentType paymentType = new PaymentType { Name = "Coffee machine", CanBeExternalProcessed = true };
        private readonly Table table = new Table();
        private readonly string salesPath = Path.GetTempFileName();
        private readonly InMemoryFront front;
        private readonly ApiServer server;

        public PluginTests()
        {
            front = new InMemoryFront(Path.Combine(Path.GetTempPath(), "coffee-plugin-" + Guid.NewGuid())) { HostTerminal = new Terminal() };
            // This group's main terminal is not the host, so its default table is not used; orders
            // land on the second group's table.
            front.TerminalsGroups.Add(new TerminalsGroup { MainTerminal = new Terminal(), DefaultTable = new Table() });
            front.TerminalsGroups.Add(new TerminalsGroup { MainTerminal = front.HostTerminal, DefaultTable = table });
            front.PaymentTypes.Add(new PaymentType { Name = "Cash" });
            front.PaymentTypes.Add(paymentType);
            front.Products.Add(new Product { Id = Espresso, Name = "Espresso", Price = 120m });
            front.Products.Add(new Product { Id = Latte, Name = "Latte", Price = 200m });
            PluginContext.Log = front;
            PluginContext.Operations = front;
            PluginContext.Integration = front;

            // Binding port 0 lets the system pick a free port, which is then released for the
            // server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Loopback only, because ApiServer throws on any other prefix.
            server = new ApiServer($"http://127.0.0.1:{port}/", salesPath, "barista", "secret");

            Config.Default["Url"] = $"http://127.0.0.1:{port}";
            Config.Default["Login"] = "barista";
            Config.Default["Pass"] = "secret";
            Config.Default["DeviceId"] = 1;
            Config.Default["DefaultPaymentTypeId"] = paymentType.Id.ToString();
            Config.Default["ObservarTimeoutInSec"] = 1;
            Config.Default["PrintInfo"] = true;
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public void StartTurnsEachKnownSaleOfTheDeviceIntoOneClosedOrder()
        {
            // The sales get stock ids P100X to P105X. Sale 1 becomes an Espresso order, sale 2 has
            // no code_ext, sale 3 names no product and sale 4 loses its stock id below. Sale 5
            // becomes a Latte order, and sale 6 is for device 2, which the server filters out.
            WriteSales((1, Espresso, 120m), (1, null, 120m), (1, Guid.NewGuid(), 90m), (1, Espresso, 120m), (1, Latte, 200m), (2, Espresso, 120m));
            // The fourth sale's stock id can't be parsed: that sale is skipped and the cycle goes on.
            File.WriteAllText(salesPath, File.ReadAllText(salesPath).Replace("P103X", "PX"));

            var plugin = new CoffeeMachinePlugin();
            Assert.Contains("Get.Front.Plugin.CoffeeMachine: Плагин успешно запущен!", front.Notifications);
            Assert.Contains(front.LogLines, l => l.Contains($"{paymentType.Id} Coffee machine"));
            WaitForSync(Seed);
            plugin.Dispose();

            Assert.Equal(new[] { Espresso, Latte }, front.Orders.Select(o => Assert.Single(o.Items).Product.Id));
            foreach (var order in front.Orders)
            {
                Assert.True(order.IsClosed);
                Assert.Same(table, order.Table);
                Assert.Equal("CoffeeMachine with id 1", Assert.Single(order.Guests).Name);
                Assert.Equal(1m, order.Items[0].Amount);
                var payment = Assert.Single(order.Payments);
                Assert.Same(paymentType, payment.Type);
                // Each sale's value equals its product's price, so the payment covers the order
                // and PayOrder closes it.
                Assert.Equal(order.Items[0].Product.Price, payment.Sum);
            }

            // A second start over the same file must move the last update again, yet add no order
            // for sales already imported.
            plugin = new CoffeeMachinePlugin();
            WaitForSync(DbManager.GetValueByKey(Consts.LastUpdateKey));
            plugin.Dispose();
            Assert.Equal(2, front.Orders.Length);
        }

        [Fact]
        public void UnderpaidSaleLeavesItsOrderOpenWithComment()
        {
            // 150 is below Latte's 200, so the front's PayOrder throws and the order stays open.
            WriteSales((1, Latte, 150m));

            var plugin = new CoffeeMachinePlugin();
            WaitForSync(Seed);
            plugin.Dispose();

            var order = Assert.Single(front.Orders);
            Assert.False(order.IsClosed);
            Assert.Equal("Ошибкка при закрытии заказа из кофейного аппарата", order.Comment);
            Assert.Contains($"Ошибкка при закрытии заказа номер {order.Number} из кофейного аппарата", front.Errors);
        }

        [Theory]
        [InlineData("DefaultPaymentTypeId", "not a guid", "Get.Front.Plugin.CoffeeMachine: Проверьте корректность идентификатора типа оплат для закрытия заказа")]
        [InlineData("DefaultPaymentTypeId", "0c0ffee0-0000-4000-8000-000000000000", "Get.Front.Plugin.CoffeeMachine: Не удается найти тип оплат с идентификатором из конфиг файла")]
        [InlineData("Pass", "wrong", "Get.Front.Plugin.CoffeeMachine: Проверьте правильность настроек в конфигурационном файле")]
        public void RefusedStartShowsErrorAndRunsNoCycle(string setting, string value, string error)
        {
            WriteSales((1, Espresso, 120m));
            // The rows set a payment type id that is no Guid, a Guid that names no payment type,
            // and a wrong password that the server's login answers with 401.
            Config.Default[setting] = value;

            new CoffeeMachinePlugin();
            // 2.5 s spans two one-second cycles; no order and the seeded last update show that
            // none ran.
            Thread.Sleep(2500);

            Assert.Contains(error, front.Errors);
            Assert.Empty(front.Orders);
            Assert.Equal(Seed, DbManager.GetValueByKey(Consts.LastUpdateKey));
        }

        [Fact]
        public void StartOnTerminalThatIsNoGroupsMainShowsErrorInsteadOfThrowing()
        {
            // The new host terminal leads no group, so no default table can be found.
            front.HostTerminal = new Terminal();

            new CoffeeMachinePlugin();

            Assert.Contains("Get.Front.Plugin.CoffeeMachine: Не удается найти стол по умолчанию для этого терминала", front.Errors);
            Assert.Empty(front.Notifications);
        }

        [Fact]
        public void RestartWithinOneIntervalLeavesOneLoop()
        {
            WriteSales();
            // No plugin is created here, so the store is seeded before the job runs.
            DbManager.InitDb();
            SalesDownloaderJob.Start();
            SalesDownloaderJob.Stop();
            SalesDownloaderJob.Start();
            Thread.Sleep(1500);
            // Each cycle logs in once, so login log lines count cycles.
            var before = front.LogLines.Count(l => l.Contains("Login response received"));
            Thread.Sleep(2000);
            var cycles = front.LogLines.Count(l => l.Contains("Login response received")) - before;
            SalesDownloaderJob.Stop();

            // Between 1.5 s and 3.5 s the new loop logs in twice; the stopped one must not go on.
            Assert.InRange(cycles, 1, 3);
        }

        private void WriteSales(params (int Device, Guid? CodeExt, decimal Value)[] sales)
        {
            // Sale i gets id i+1, stock id P10{i}X and minute i of one morning, so these patterns
            // hold for at most ten sales.
            File.WriteAllText(salesPath, "[" + string.Join(",", sales.Select((s, i) =>
                $"{{\"id\": {i + 1}, \"machine_id\": {s.Device}, \"stock_id\": \"P10{i}X\", " +
                $"\"code_ext\": {(s.CodeExt.HasValue ? $"\"{s.CodeExt}\"" : "null")}, \"value\": {s.Value}, \"date\": \"2025-06-01T09:0{i}:00\"}}")) + "]");
        }

        private static void WaitForSync(string lastUpdate)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms until the stored last update differs from the given value, and
            // fails after 30 s.
            while (DbManager.GetValueByKey(Consts.LastUpdateKey) == lastUpdate)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "no sync cycle finished");
                Thread.Sleep(100);
            }
        }
    }
}

// Stand-in for the POS front itself: an in-memory front that the example and the tests put into
// PluginContext. It keeps its orders, messages and log lines and prints each message as it comes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    public class InMemoryFront : IOperationService, IIntegrationService, ILog
    {
        // The plugin's job writes from its own thread while the host reads.
        private readonly object sync = new object();
        private readonly List<Order> orders = new List<Order>();
        private readonly List<string> errors = new List<string>();
        private readonly List<string> notifications = new List<string>();
        private readonly List<string> logLines = new List<string>();
        private readonly string dataStorageDirectoryPath;

        public InMemoryFront(string dataStorageDirectoryPath)
        {
            this.dataStorageDirectoryPath = Directory.CreateDirectory(dataStorageDirectoryPath).FullName;
        }

        public Terminal HostTerminal { get; set; }
        public List<TerminalsGroup> TerminalsGroups { get; } = new List<TerminalsGroup>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Product> Products { get; } = new List<Product>();

        public Order[] Orders => Locked(() => orders.ToArray());
        public string[] Errors => Locked(() => errors.ToArray());
        public string[] Notifications => Locked(() => notifications.ToArray());
        public string[] LogLines => Locked(() => logLines.ToArray());

        public string GetDataStorageDirectoryPath() => dataStorageDirectoryPath;

        public void Info(string message) => Keep(logLines, "INFO " + message);
        public void Warn(string message) => Keep(logLines, "WARN " + message);
        public void Error(string message) => Keep(logLines, "ERROR " + message);
        public void AddErrorMessage(string message, string source) => Keep(errors, message, "ERROR MESSAGE: ");
        public void AddNotificationMessage(string message, string source) => Keep(notifications, message, "NOTIFICATION: ");

        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => TerminalsGroups;
        public ITerminal GetHostTerminal() => HostTerminal;
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IReadOnlyList<IProduct> GetActiveProducts() => Products;
        public ICredentials AuthenticateByPin(string pin) => new Credentials { Pin = pin };
        public IEditSession CreateEditSession() => new EditSession();
        public IOrder GetOrderById(Guid orderId) => Locked(() => orders.First(o => o.Id == orderId));

        public IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            lock (sync)
            {
                foreach (var order in session.Orders)
                {
                    order.Number = orders.Count + 1;
                    orders.Add(order);
                }
            }
            return session;
        }

        /// <summary>
        /// Closes an open order whose payments cover its items, as the front does; refuses otherwise.
        /// </summary>
        public void PayOrder(ICredentials credentials, IOrder order)
        {
            var o = (Order)order;
            lock (sync)
            {
                var sum = o.Items.Sum(i => i.Product.Price * i.Amount);
                if (o.IsClosed || o.Payments.Sum(p => p.Sum) < sum)
                {
                    throw new InvalidOperationException($"Order {o.Number} can not be closed: it is closed or its payments don't cover {sum}");
                }
                o.IsClosed = true;
            }
        }

        public void ChangeOrderComment(string comment, IOrder order, ICredentials credentials)
        {
            lock (sync)
            {
                ((Order)order).Comment = comment;
            }
        }

        private T Locked<T>(Func<T> read)
        {
            lock (sync)
            {
                return read();
            }
        }

        private void Keep(List<string> list, string line, string label = "")
        {
            lock (sync)
            {
                list.Add(line);
            }
            Console.WriteLine(label + line);
        }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public ITerminal MainTerminal { get; set; }
        public ITable DefaultTable { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool CanBeExternalProcessed { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public class Credentials : ICredentials
    {
        public string Pin { get; set; }
    }

    public class OrderGuest : IOrderGuestStub
    {
        public string Name { get; set; }
    }

    public class Order : IOrder, IOrderStub
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public ITable Table { get; internal set; }
        public List<OrderGuest> Guests { get; } = new List<OrderGuest>();
        public List<(Product Product, decimal Amount)> Items { get; } = new List<(Product, decimal)>();
        public List<(IPaymentType Type, decimal Sum)> Payments { get; } = new List<(IPaymentType, decimal)>();
        public string Comment { get; internal set; }
        public bool IsClosed { get; internal set; }
    }

    /// <summary>
    /// Builds new orders; SubmitChanges numbers them and hands the session back as its result.
    /// </summary>
    public class EditSession : IEditSession, IEditSessionResult
    {
        internal List<Order> Orders { get; } = new List<Order>();

        public IOrderStub CreateOrder(IEnumerable<ITable> tables)
        {
            var order = new Order { Table = tables.First() };
            Orders.Add(order);
            return order;
        }

        public IOrderGuestStub AddOrderGuest(string name, IOrderStub orderStub)
        {
            var guest = new OrderGuest { Name = name };
            ((Order)orderStub).Guests.Add(guest);
            return guest;
        }

        public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub orderStub, IOrderGuestStub orderGuestStub)
        {
            ((Order)orderStub).Items.Add(((Product)product, amount));
        }

        public void AddExternalPaymentItem(decimal value, bool isInAmountLimitPayment, IPaymentType paymentType, IOrderStub orderStub)
        {
            ((Order)orderStub).Payments.Add((paymentType, value));
        }

        public IOrder Get(IOrderStub orderStub) => (Order)orderStub;
    }
}

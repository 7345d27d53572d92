// Stand-in for the POS front's plugin API (Resto.Front.Api): only the types and members that the
// plugin calls. The front is a host program and is not rebuilt; InMemoryFront plays its part.
using System;
using System.Collections.Generic;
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
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// Set by the host before it creates the plugin.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationService
    {
        IReadOnlyList<ITerminalsGroup> GetTerminalsGroups();
        ITerminal GetHostTerminal();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IProduct> GetActiveProducts();
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession);
        IOrder GetOrderById(Guid orderId);
        void PayOrder(ICredentials credentials, IOrder order);
        void ChangeOrderComment(string comment, IOrder order, ICredentials credentials);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IPaymentType TryGetPaymentTypeById(this IOperationService operations, Guid paymentTypeId)
        {
            return operations.GetPaymentTypes().FirstOrDefault(t => t.Id == paymentTypeId);
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Only carries the module id. Licensing belongs to the real front and is not rebuilt here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalsGroup
    {
        ITerminal MainTerminal { get; }
        ITable DefaultTable { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool CanBeExternalProcessed { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IOrderStub CreateOrder(IEnumerable<ITable> tables);
        IOrderGuestStub AddOrderGuest(string name, IOrderStub orderStub);
        void AddOrderProductItem(decimal amount, IProduct product, IOrderStub orderStub, IOrderGuestStub orderGuestStub);
        void AddExternalPaymentItem(decimal value, bool isInAmountLimitPayment, IPaymentType paymentType, IOrderStub orderStub);
    }

    public interface IEditSessionResult
    {
        /// <summary>
        /// The order that the stub became when the changes were submitted.
        /// </summary>
        IOrder Get(IOrderStub orderStub);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface IOrderGuestStub
    {
    }
}

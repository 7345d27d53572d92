/*
 * Runs a background loop that turns fetched sales into paid orders. Each cycle waits the
 * configured interval, logs in, and fetches the configured device's sales from the stored last
 * sync time up to now. It then creates one order per sale on CoffeeMachinePlugin.DefaultTable,
 * paid by an external payment of CoffeeMachinePlugin.DefaultPaymentType. All orders are created
 * first and paid in a second pass, and then the stored sync time moves to the fetch's upper bound.
 * The loop depends on the plugin's static fields and on DbManager.InitDb having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Get.Front.Plugin.CoffeeMachine.ApiClient.Models;
using Get.Front.Plugin.CoffeeMachine.Properties;

namespace Get.Front.Plugin.CoffeeMachine
{
    public static class SalesDownloaderJob
    {
        /// <summary>
        /// Each Start replaces this source, so Stop cancels only the latest one.
        /// </summary>
        private static CancellationTokenSource cancelTokenSource;

        public static void Start()
        {
            cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The wait comes before each cycle, so the first sync runs one interval after
                    // Start; an interval of 60 gives a 60000 ms wait. The delay itself ignores the
                    // token.
                    Task.Delay(Config.Default.ObservarTimeoutInSec * 1000).Wait();
                    Execute();
                }
            });
        }

        public static void Stop()
        {
            // Null-conditional, so calling Stop before Start only logs.
            cancelTokenSource?.Cancel();
            PluginContext.Log.Info("SalesDownloaderJob stopped");
        }

        private static void Execute()
        {
            // Any failure outside the per-sale and per-payment handlers, such as the login, the
            // fetch or a null sales list, ends the cycle early and is logged below. The stored
            // time stays unchanged, and the loop still runs the next cycle.
            try
            {
                var apiClient = new ApiClient.ApiClient();

                // A fresh login in each cycle supplies the token for GetSales.
                var resp = apiClient.Login(new LoginReq { Username = Config.Default.Login, Password = Config.Default.Pass });

                var lastUpdate = DbManager.GetValueByKey(Consts.LastUpdateKey);
                // Local time in the sortable "s" format. It is this fetch's inclusive upper bound
                // and, once stored, the next cycle's lower bound.
                var nextUpdate = DateTime.Now.ToString("s");

                List<GetSalesResp> getSalesResp = apiClient.GetSales(lastUpdate, nextUpdate, Config.Default.DeviceId, resp.Token);

                var createdOrders = new List<IOrder>();
                // Every order below is created and paid with the configured PIN's credentials.
                var creds = PluginContext.Operations.AuthenticateByPin(Config.Default.Pin);

                foreach (GetSalesResp sale in getSalesResp)
                {
                    try
                    {
                        if (!sale.CodeExt.HasValue)
                        {
                            PluginContext.Log.Error($"sale with id: {sale.Id} not contatins codeExt");
                            continue;
                        }

                        IReadOnlyList<IProduct> products =  PluginContext.Operations.GetActiveProducts();
                        var pluCode = Helpers.ConvertPluToCode(sale.StockId);

                        // The product is matched by its id against CodeExt; pluCode is computed but
                        // not used in the match. A StockId that fails to parse, like any failure in
                        // this sale, is logged and the sale is skipped.
                        IProduct product = products.Where(p => p.Id == sale.CodeExt.Value).FirstOrDefault();

                        if (product == null)
                        {
                            PluginContext.Log.Error($"Can not find product with index: {sale.CodeExt.Value} " +
                                                    $"for sale with id {sale.Id}");
                            continue;
                        }

                        // The order, the guest, one unit of the product and the external payment
                        // are staged in one edit session. SubmitChanges then applies them together
                        // with the PIN credentials, and the unit count is 1 whatever the sale's
                        // Quantity.
                        IEditSession edit = PluginContext.Operations.CreateEditSession();
                        var newOrderStub = edit.CreateOrder(new List<ITable> { CoffeeMachinePlugin.DefaultTable });
                        var orderGuestStub = edit.AddOrderGuest($"CoffeeMachine with id {Config.Default.DeviceId}", newOrderStub);

                        edit.AddOrderProductItem(1, product: product,
                            orderStub: newOrderStub,
                            orderGuestStub:orderGuestStub);

                        edit.AddExternalPaymentItem(
                            value: sale.Price, 
                            isInAmountLimitPayment: true, 
                            paymentType: CoffeeMachinePlugin.DefaultPaymentType, 
                            orderStub: newOrderStub);

                        var resultOrder = PluginContext.Operations.SubmitChanges(creds, edit);

                        // The stub resolves to the created order, which is read again by id to get
                        // the IOrder passed to PayOrder.
                        var orderToClose = resultOrder.Get(newOrderStub);
                        var order = PluginContext.Operations.GetOrderById(orderToClose.Id);

                        createdOrders.Add(order);
                        PluginContext.Log.Info($"Order with id {order.Id} created");
                    }
                    catch (Exception err)
                    {
                        PluginContext.Log.Error($"Error while creating order for sale with id: {sale.Id} {err}");
                    }
                }

                // Paying starts only after every sale has been tried. A failed payment is logged,
                // shown to the user and noted in the order comment, and the loop goes on. Failed
                // sales and payments do not stop the sync time from advancing.
                foreach (var order in createdOrders)
                {
                    try
                    {
                        PluginContext.Operations.PayOrder(creds, order);
                        PluginContext.Log.Info($"Order with id {order.Id} and number: {order.Number} paid");
                    }
                    catch (Exception err)
                    {
                        PluginContext.Log.Error($"Error while paying order with id: {order.Id} and number: {order.Number} {err}");
                        PluginContext.Operations.AddErrorMessage($"Ошибкка при закрытии заказа номер {order.Number} из кофейного аппарата", "RalsaZa Plugin");
                        PluginContext.Operations.ChangeOrderComment("Ошибкка при закрытии заказа из кофейного аппарата", order, creds);
                    }
                }

                // The sync time advances only when the whole cycle completes. If the login or the
                // fetch fails, the same window is fetched again next time.
                DbManager.UpdateCachedValueByKey(nextUpdate, Consts.LastUpdateKey);
            }
            catch (Exception err)
            {
                PluginContext.Log.Error($"PosStateObserver error {err}");
            }
        }
    }
}

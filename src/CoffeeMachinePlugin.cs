/*
 * Starts the plugin inside the host front application. The constructor resolves the default table
 * and payment type into static fields, prepares the SQLite store, makes a trial login, and only
 * then starts the background sales job that reads those statics. Each failed check shows an error
 * message, logs a warning and returns early, so the job never starts. Dispose stops the job,
 * waits, and then disposes the stored subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Get.Front.Plugin.CoffeeMachine.ApiClient.Models;
using Get.Front.Plugin.CoffeeMachine.Properties;

using Thread = System.Threading.Thread;

namespace Get.Front.Plugin.CoffeeMachine
{
    [PluginLicenseModuleId(21016318)]
    // ReSharper disable once UnusedType.Global
    public class CoffeeMachinePlugin : IFrontPlugin
    {
        /// <summary>
        /// SalesDownloaderJob reads both statics for every order it creates, so they must be set
        /// before SalesDownloaderJob.Start.
        /// </summary>
        public static ITable DefaultTable;
        public static IPaymentType DefaultPaymentType;

        private readonly Stack<IDisposable> subs = new Stack<IDisposable>();

        public CoffeeMachinePlugin()
        {
            // Logs each payment type's id, name and external-processing flag; DefaultPaymentTypeId
            // must match one of these ids.
            if (Config.Default.PrintInfo) PrintPaymentTypes();

            // Takes the default table of the group whose main terminal is this host. If there is
            // no such group, the plugin shows an error and does not start.
            DefaultTable = PluginContext.Operations.GetTerminalsGroups()
                .Where(g => g.MainTerminal?.Id == PluginContext.Operations.GetHostTerminal().Id).Select(g => g.DefaultTable)
                .FirstOrDefault();

            if (DefaultTable == null)
            {
                PluginContext.Operations.AddErrorMessage("Get.Front.Plugin.CoffeeMachine: Не удается найти стол по умолчанию для этого терминала", "Get.Front.Plugin.CoffeeMachine");
                PluginContext.Log.Warn("Can not find default table: host terminal is not the main terminal of any terminal group");

                return;
            }

            PluginContext.Log.Info($"table id {DefaultTable.Id}");

            // Must run before the job starts, since it sets the connection string that every
            // DbManager call uses.
            DbManager.InitDb();

            PluginContext.Log.Info("last update: " + DbManager.GetValueByKey(Consts.LastUpdateKey));

            // A value that is not a valid Guid takes the else branch.
            if (Guid.TryParse(Config.Default.DefaultPaymentTypeId, out var paymentTypeId))
            {
                DefaultPaymentType = PluginContext.Operations.TryGetPaymentTypeById(paymentTypeId);

                if (DefaultPaymentType == null)
                {
                    PluginContext.Operations.AddErrorMessage("Get.Front.Plugin.CoffeeMachine: Не удается найти тип оплат с идентификатором из конфиг файла", "Get.Front.Plugin.CoffeeMachine");
                    PluginContext.Log.Warn("Can not get payment type with id " + Config.Default.DefaultPaymentTypeId);

                    return;
                }
            }
            else
            {
                PluginContext.Operations.AddErrorMessage("Get.Front.Plugin.CoffeeMachine: Проверьте корректность идентификатора типа оплат для закрытия заказа",
                    "Get.Front.Plugin.CoffeeMachine");
                PluginContext.Log.Warn("Can not parse payment type id from value " + Config.Default.DefaultPaymentTypeId);

                return;
            }

            var apiClient = new ApiClient.ApiClient();

            try
            {
                // The returned token is discarded; the call only checks that the configured URL
                // and credentials work. Any exception, not just a WebException, lands in the catch
                // below without starting the job.
                apiClient.Login(new LoginReq { Username = Config.Default.Login, Password = Config.Default.Pass });
                PluginContext.Operations.AddNotificationMessage("Get.Front.Plugin.CoffeeMachine: Плагин успешно запущен!", "Get.Front.Plugin.CoffeeMachine");
                SalesDownloaderJob.Start();
            }
            catch (Exception err)
            {
                PluginContext.Operations.AddErrorMessage("Get.Front.Plugin.CoffeeMachine: Проверьте правильность настроек в конфигурационном файле", "Get.Front.Plugin.CoffeeMachine");
                PluginContext.Log.Warn($"Config values may be incorrect {err}");
            }
        }

        private void PrintPaymentTypes()
        {
            var tps = PluginContext.Operations.GetPaymentTypes();
            PluginContext.Log.Info("PaymentTypes:");
            foreach (var tp in tps)
                PluginContext.Log.Info(
                    $"{tp.Id} {tp.Name} " + $"can be external processed: {tp.CanBeExternalProcessed}");
        }

        public void Dispose()
        {
            try
            {
                SalesDownloaderJob.Stop();
                // Cancellation is checked only at the top of the job loop, so a delay or sync
                // cycle already running carries on; this pause comes before the subscriptions are
                // disposed.
                Thread.Sleep(5000);
                // A Stack enumerates newest first, so subscriptions are disposed in reverse order
                // of being pushed.
                foreach (var disposable in subs) disposable.Dispose();
                PluginContext.Log.Info("Disposed successfully!");
            }
            catch (Exception err)
            {
                PluginContext.Log.Error($"Plugin disposing error \n{err}");
            }
        }
    }
}
